// Stand-in for the MahApps.Metro.IconPacks library: only the members this program uses.
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MahApps.Metro.IconPacks
{
    /// <summary>
    /// Converts an icon kind of one pack to an image; the derived class draws the image.
    /// The converter parameter may give the brush (black by default).
    /// </summary>
    public abstract class PackIconImageSourceConverterBase<TKind> : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is TKind))
                return null;
            return CreateImageSource(value, parameter as Brush ?? Brushes.Black, 0.25);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected abstract ImageSource CreateImageSource(object value, Brush foregroundBrush, double penThickness);
    }
}
