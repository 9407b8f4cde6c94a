/*
 * One-way converter that colours true red and uses the application's theme foreground brush for
 * false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DiagramDesigner.Converters
{
    public class BoolToForegroundConverter : DependencyObject, IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The theme brush is read from App.cThemeManager on each conversion, so false values
            // follow whatever theme is active when the binding updates.
            return (bool)value ? new SolidColorBrush(Color.FromRgb(255, 0, 0)) : App.cThemeManager.ForegroundBrush;
        }

        /// <summary>
        /// Writes back are discarded, so the binding stays one-way.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
