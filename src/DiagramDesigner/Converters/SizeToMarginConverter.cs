/*
 * Turns a numeric size into a Thickness whose left edge is pulled back by that size and whose top
 * edge comes from the converter parameter, for one-way bindings only. Values that are not doubles
 * pass through unchanged, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DiagramDesigner.Converters
{
    /// <summary>
    /// Size Converter for dynamic margins in xaml
    /// </summary>
    class SizeToMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
            {
                double height = (double)value;

                if (parameter is string)
                {
                    var x1 = parameter as string;

                    // A string that does not parse leaves the value at 0: value 20 with "5" gives
                    // (-20, 5, 0, 0), and with "abc" gives (-20, 0, 0, 0).
                    double.TryParse(x1, out double right);

                    var t2 = new Thickness(-height, right, 0, 0);
                    return t2;
                }
                else
                {
                    double x2 = System.Convert.ToDouble(parameter);
                    var t1 = new Thickness(-height, x2, 0, 0);
                    return t1;
                }
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
