/*
 * Converter that maps true to Collapsed and false to Visible, and maps a visibility back to a
 * bool.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DiagramDesigner.Converters
{
    public class BoolToInvertVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool.
            return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both Hidden and Collapsed convert back to true, so the round trip is lossy for
            // Hidden.
            return (Visibility)value != Visibility.Visible;
        }
    }
}
