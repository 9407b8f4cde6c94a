/*
 * One-way converter that turns a bool into a background brush: opaque mid-grey for true, fully
 * transparent for false.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DiagramDesigner.Converters
{
    public class BoolToBackgroundConverter : DependencyObject, IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool. An alpha of 0 makes the false brush invisible
            // whatever its RGB values are.
            return (bool)value ? new SolidColorBrush(Color.FromRgb(128, 128, 128)) : new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
        }

        /// <summary>
        /// Binding.DoNothing leaves the source unchanged, so the converter only works in one
        /// direction.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
