/*
 * One-way converter that shows true as italic and false as normal font style.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DiagramDesigner.Converters
{
    public class BoolToFontItalicConverter : DependencyObject, IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool, because the cast does no type check.
            return (bool)value ? FontStyles.Italic : FontStyles.Normal;
        }

        /// <summary>
        /// Writes back to the source are ignored through Binding.DoNothing.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
