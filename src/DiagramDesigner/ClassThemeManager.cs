using System;
using System.Windows.Media;
using ToolboxDesigner.Core;

namespace DiagramDesigner
{
    /// <summary>
    /// Holds the theme chosen at start and turns the colours that the code writes for the light
    /// theme into their dark counterparts: in the dark theme the lightness of a colour is
    /// mirrored (black text becomes white, a white background becomes black, navy becomes a light
    /// blue) while hue, saturation and alpha stay. In the light theme every colour passes as is.
    /// </summary>
    public class ClassThemeManager
    {
        public bool IsDarkTheme { get; private set; }

        public string ImgPropertyUri { get; } = "pack://application:,,,/DiagramDesigner;component/Images/Property.png";
        public string ImgMethodUri { get; } = "pack://application:,,,/DiagramDesigner;component/Images/Method.png";
        public string ImgClassUri { get; } = "pack://application:,,,/DiagramDesigner;component/Images/Class.png";

        public string ImgProperty => ImgPropertyUri;
        public string ImgMethod => ImgMethodUri;
        public string ImgClass => ImgClassUri;

        /// <summary>
        /// The text colour of the theme: black on light, white on dark.
        /// </summary>
        public SolidColorBrush ForegroundBrush { get; }

        public ClassThemeManager(bool isDarkTheme)
        {
            IsDarkTheme = isDarkTheme;
            ForegroundBrush = new SolidColorBrush(Apply(Colors.Black));
            ForegroundBrush.Freeze();
        }

        public Color Apply(Color color)
        {
            if (!IsDarkTheme) return color;
            MirrorLightness(color.R, color.G, color.B, out byte r, out byte g, out byte b);
            return Color.FromArgb(color.A, r, g, b);
        }

        public System.Drawing.Color Apply(System.Drawing.Color color)
        {
            if (!IsDarkTheme) return color;
            MirrorLightness(color.R, color.G, color.B, out byte r, out byte g, out byte b);
            return System.Drawing.Color.FromArgb(color.A, r, g, b);
        }

        /// <summary>
        /// The block's text colour (a "#AARRGGBB" string) follows the theme.
        /// </summary>
        public void Apply(ref ToolboxItemSettings toolbox)
        {
            if (!IsDarkTheme || toolbox == null) return;
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(toolbox.TextColor);
                toolbox.TextColor = Apply(color).ToString();
            }
            catch { }
        }

        /// <summary>
        /// A Windows Forms form and all its controls take the theme's colours.
        /// </summary>
        public void Apply(System.Windows.Forms.Form form)
        {
            if (!IsDarkTheme || form == null) return;
            ApplyTree(form);
        }

        public void ApplyControl<T>(ref T control) where T : System.Windows.Forms.Control
        {
            if (!IsDarkTheme || control == null) return;
            control.BackColor = Apply(control.BackColor);
            control.ForeColor = Apply(control.ForeColor);
        }

        private void ApplyTree(System.Windows.Forms.Control control)
        {
            control.BackColor = Apply(control.BackColor);
            control.ForeColor = Apply(control.ForeColor);
            foreach (System.Windows.Forms.Control child in control.Controls)
            {
                ApplyTree(child);
            }
        }

        /// <summary>
        /// HSL lightness L becomes 1 - L.
        /// </summary>
        private static void MirrorLightness(byte r, byte g, byte b, out byte ro, out byte go, out byte bo)
        {
            double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
            double max = Math.Max(rd, Math.Max(gd, bd));
            double min = Math.Min(rd, Math.Min(gd, bd));
            double l = (max + min) / 2;
            double h = 0, s = 0;
            double d = max - min;
            if (d > 0)
            {
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                if (max == rd) h = (gd - bd) / d + (gd < bd ? 6 : 0);
                else if (max == gd) h = (bd - rd) / d + 2;
                else h = (rd - gd) / d + 4;
                h /= 6;
            }
            l = 1 - l;
            if (s == 0)
            {
                ro = go = bo = (byte)Math.Round(l * 255);
                return;
            }
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            ro = (byte)Math.Round(HueToRgb(p, q, h + 1.0 / 3) * 255);
            go = (byte)Math.Round(HueToRgb(p, q, h) * 255);
            bo = (byte)Math.Round(HueToRgb(p, q, h - 1.0 / 3) * 255);
        }

        private static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }
    }
}
