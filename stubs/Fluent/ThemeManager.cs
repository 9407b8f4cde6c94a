// Stand-in for the Fluent.Ribbon library: only the members this program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fluent
{
    /// <summary>
    /// Switches the ribbon controls between the light and the dark theme.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Applies the theme named <paramref name="themeName"/> ("BaseLight" or "BaseDark") to the
        /// ribbon controls of the application by an implicit style for each.
        /// </summary>
        public static void ChangeAppTheme(Application app, string themeName)
        {
            foreach (var type in new[] { typeof(Button), typeof(SplitButton), typeof(MenuItem) })
            {
                if (themeName != "BaseDark")
                {
                    app.Resources.Remove(type);
                    continue;
                }
                var style = new Style(type);
                style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30))));
                style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.WhiteSmoke));
                app.Resources[type] = style;
            }
        }
    }
}
