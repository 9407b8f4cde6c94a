/*
 * One-way converter that renders true as bold and false as normal font weight.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DiagramDesigner.Converters
{
    public class BoolToFontWeightConverter : DependencyObject, IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool, because the cast does no type check.
            return (bool)value ? FontWeights.Bold : FontWeights.Normal;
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
