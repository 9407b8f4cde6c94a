/*
 * Value converter that shows a bound value with a leading "$" and removes leading "$" signs again
 * when text is written back.
 */
using System;
using System.Windows.Data;

namespace DiagramDesigner.Converters
{
    public class AddDollarTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value formats to an empty string, so the result is just "$".
            return "$" + string.Format("{0}", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // TrimStart removes every leading "$", so "$$x" becomes "x", not "$x".
            return string.Format("{0}", value).TrimStart('$');
        }
    }
}
