// Stand-in for the MahApps.Metro library: only the members this program uses.
using System.Windows;
using System.Windows.Media;

namespace MahApps.Metro
{
    /// <summary>
    /// Switches the application between the light and the dark theme.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Applies the theme named <paramref name="themeName"/> ("BaseLight" or "BaseDark") to the
        /// whole application by overriding the system colours that the plain WPF controls use.
        /// </summary>
        public static void ChangeAppTheme(Application app, string themeName)
        {
            bool dark = themeName == "BaseDark";
            SetBrush(app, SystemColors.WindowBrushKey, dark, Color.FromRgb(0x25, 0x25, 0x25));
            SetBrush(app, SystemColors.ControlBrushKey, dark, Color.FromRgb(0x2D, 0x2D, 0x30));
            SetBrush(app, SystemColors.WindowTextBrushKey, dark, Colors.WhiteSmoke);
            SetBrush(app, SystemColors.ControlTextBrushKey, dark, Colors.WhiteSmoke);
        }

        private static void SetBrush(Application app, object key, bool dark, Color color)
        {
            if (dark)
                app.Resources[key] = new SolidColorBrush(color);
            else
                app.Resources.Remove(key);
        }
    }
}
