/*
 * Supplies WPF binding converters for the designer UI. They turn a dynamically typed payload into
 * a visibility, a guid into a thumbnail bitmap found through App.MainModel, two text lengths into
 * a star row height, MahApps pack icon kinds into vector DrawingImages, and a control size into a
 * proportional margin. The last converter returns true when all bound values are equal to the
 * first and non-null, or when all of them are null. Only the margin converter keeps state: its
 * relative thickness is fixed when it is constructed. No converter here produces a usable value
 * from ConvertBack, so bindings that use them must be one-way.
 */
namespace DiagramDesigner.Converters
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using MahApps.Metro.IconPacks;
    using ToolboxDesigner.Core;

    /// <summary>
    ///   Converts any payload to a visibility.
    /// </summary>
    internal class ValueTypeToVisibilityConverter : IValueConverter
    {
        /// <inheritdoc/>
        public object Convert( object value, System.Type targetType, object parameter, CultureInfo culture )
        {
            // A null payload is hidden at once, without reaching the dynamic call below.
            if( value == null )
            { return Visibility.Collapsed; }

            try
            {
                // Late binding requires the payload to expose a PropertyDescriptor with a
                // ValueType that can be assigned to a string. A missing member or an incompatible
                // type throws a runtime binder exception, and the catch below handles it.
                string valueKind = ( ( dynamic )value ).PropertyDescriptor.ValueType;
                if( string.IsNullOrEmpty( valueKind ) )
                { return Visibility.Collapsed; }

                return Visibility.Visible;
            }
            catch
            {
                // Any failure, including a payload with no such members, hides the element instead
                // of letting the exception reach the binding.
                return Visibility.Collapsed;
            }
        }

        /// <inheritdoc/>
        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // Only the forward direction is supported, so this converter suits one-way bindings
            // only.
            throw new NotImplementedException();
        }
    }

    /// <summary>
    ///   Converts between a guid and an image.
    /// </summary>
    internal class GuidToImageConverter : IValueConverter
    {
        /// <inheritdoc/>
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // Guid.Empty counts as "no image" and falls through to the null result.
            if( value is Guid && ( Guid )value != Guid.Empty )
            {
                // The thumbnail is looked up by the guid's string form. A null result means there
                // is no thumbnail, and the method returns null.
                FileInfo file = App.MainModel.GetFileThumbImage( ( ( Guid )value ).ToString() );
                if( file != null )
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole image into memory during EndInit, so the bitmap does
                    // not depend on the file after it loads.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri( file.FullName );
                    img.EndInit();

                    return img;
                }
            }
            else if( value is ImageType && ( value as ImageType ).Id != Guid.Empty )
            {
                // An ImageType with a non-empty Id is passed through unchanged, so the binding
                // target receives the object itself and not a bitmap.
                return value;
            }

            // Null is also returned for unknown payload types and empty ids.
            return null;
        }

        /// <inheritdoc/>
        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // This converter cannot turn an image back into a guid.
            throw new NotImplementedException();
        }
    }

    /// <summary>
    ///   Multi value converter to convert a row size to a gridlength.
    /// </summary>
    internal class MultiLargeTextToRowHeightConverter : IMultiValueConverter
    {
        /// <inheritdoc/>
        public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
        {
            string starSize = "*";
            try
            {
                // String interpolation turns a null value into an empty string, so a missing value
                // counts as short text.
                string oldValue = $"{values[0]}";
                string newValue = $"{values[1]}";
                string thresholds = $"{parameter}";

                // The parameter holds three ';'-separated sizes, used when both texts are short,
                // when one is long, and when both are long. For example, with "1*;2*;3*", one text
                // of 250 characters and one of 10, split[1] gives "2*" and the result is 2 star.
                // If there are too few parts, an IndexOutOfRangeException falls to the catch and
                // the result is 100 star.
                string[] split = thresholds.Split( new char[] { ';' } );
                if( oldValue.Length > 200 && newValue.Length > 200 )
                {
                    starSize = split[2];
                }
                else if( oldValue.Length > 200 || newValue.Length > 200 )
                {
                    starSize = split[1];
                }
                else
                {
                    starSize = split[0];
                }

                // Removing the star lets "2*" and "2" parse the same way. A bare "*" becomes empty
                // and maps to the 100-star default.
                starSize = starSize.Replace( "*", "" );
                if( starSize.Length == 0 )
                { return new GridLength( 100, GridUnitType.Star ); }

                // double.Parse uses the current culture. A non-numeric part throws and ends at the
                // 100-star fallback.
                return new GridLength( double.Parse( starSize ), GridUnitType.Star );
            }
            catch
            {
            }

            // This fallback is reached only when parsing or indexing failed inside the try.
            return new GridLength( 100, GridUnitType.Star );
        }

        /// <inheritdoc/>
        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
        {
            // Row heights cannot be mapped back to the texts.
            throw new NotImplementedException();
        }
    }

    /// <summary>
    ///   Converter to convert a package icon kind to an image source.
    /// </summary>
    public class PackIconEntypoImageSourceConverter : PackIconImageSourceConverterBase<PackIconEntypoKind>
    {
        /// <inheritdoc/>
        protected override ImageSource CreateImageSource( object value, Brush foregroundBrush, double penThickness )
        {
            // The value must be a PackIconEntypoKind; any other type makes this cast throw.
            PackIconEntypo packIcon = new PackIconEntypo() { Kind = ( PackIconEntypoKind )value };
            // The icon's path data is parsed into geometry. It is filled and outlined with the
            // same brush, and the stroke width comes from penThickness.
            var drawingImage = new GeometryDrawing()
            {
                Geometry = Geometry.Parse( packIcon.Data ),
                Brush = foregroundBrush,
                Pen = new Pen( foregroundBrush, penThickness ),
            };

            // The group flips the geometry vertically with a (1, -1) scale. The FontAwesome
            // converter does the same, while the Material, MaterialLight, Modern and Octicons
            // converters below add no transform.
            var drawingGroup = new DrawingGroup()
            {
                Children = { drawingImage },
                Transform = new ScaleTransform( 1, -1 )
            };

            return new DrawingImage() { Drawing = drawingGroup };
        }
    }

    /// <summary>
    ///   Converter to convert a package icon kind to an image source.
    /// </summary>
    public class PackIconFontAwesomeImageSourceConverter : PackIconImageSourceConverterBase<PackIconFontAwesomeKind>
    {
        /// <inheritdoc/>
        protected override ImageSource CreateImageSource( object value, Brush foregroundBrush, double penThickness )
        {
            // The value must be a PackIconFontAwesomeKind, or the cast throws.
            PackIconFontAwesome packIcon = new PackIconFontAwesome() { Kind = ( PackIconFontAwesomeKind )value };
            var drawingImage = new GeometryDrawing()
            {
                Geometry = Geometry.Parse( packIcon.Data ),
                Brush = foregroundBrush,
                Pen = new Pen( foregroundBrush, penThickness ),
            };

            var drawingGroup = new DrawingGroup()
            {
                Children = { drawingImage },
                Transform = new ScaleTransform( 1, -1 )
            };

            return new DrawingImage() { Drawing = drawingGroup };
        }
    }

    /// <summary>
    ///   Converter to convert a package icon kind to an image source.
    /// </summary>
    public class PackIconMaterialImageSourceConverter : PackIconImageSourceConverterBase<PackIconMaterialKind>
    {
        /// <inheritdoc/>
        protected override ImageSource CreateImageSource( object value, Brush foregroundBrush, double penThickness )
        {
            // The pattern is the Entypo one without the vertical flip, so the path data is drawn
            // as it stands.
            PackIconMaterial packIcon = new PackIconMaterial() { Kind = ( PackIconMaterialKind )value };
            var drawingImage = new GeometryDrawing()
            {
                Geometry = Geometry.Parse( packIcon.Data ),
                Brush = foregroundBrush,
                Pen = new Pen( foregroundBrush, penThickness ),
            };

            var drawingGroup = new DrawingGroup()
            {
                Children = { drawingImage },
            };

            return new DrawingImage() { Drawing = drawingGroup };
        }
    }

    /// <summary>
    ///   Converter to convert a package icon kind to an image source.
    /// </summary>
    public class PackIconMaterialLightImageSourceConverter : PackIconImageSourceConverterBase<PackIconMaterialLightKind>
    {
        /// <inheritdoc/>
        protected override ImageSource CreateImageSource( object value, Brush foregroundBrush, double penThickness )
        {
            // The value must be a PackIconMaterialLightKind, or the cast throws.
            PackIconMaterialLight packIcon = new PackIconMaterialLight() { Kind = ( PackIconMaterialLightKind )value };
            var drawingImage = new GeometryDrawing()
            {
                Geometry = Geometry.Parse( packIcon.Data ),
                Brush = foregroundBrush,
                Pen = new Pen( foregroundBrush, penThickness ),
            };

            var drawingGroup = new DrawingGroup()
            {
                Children = { drawingImage },
            };

            return new DrawingImage() { Drawing = drawingGroup };
        }
    }

    /// <summary>
    ///   Converter to convert a package icon kind to an image source.
    /// </summary>
    public class PackIconModernImageSourceConverter : PackIconImageSourceConverterBase<PackIconModernKind>
    {
        /// <inheritdoc/>
        protected override ImageSource CreateImageSource( object value, Brush foregroundBrush, double penThickness )
        {
            // The value must be a PackIconModernKind, or the cast throws.
            PackIconModern packIcon = new PackIconModern() { Kind = ( PackIconModernKind )value };
            var drawingImage = new GeometryDrawing()
            {
                Geometry = Geometry.Parse( packIcon.Data ),
                Brush = foregroundBrush,
                Pen = new Pen( foregroundBrush, penThickness ),
            };

            var drawingGroup = new DrawingGroup()
            {
                Children = { drawingImage },
            };

            return new DrawingImage() { Drawing = drawingGroup };
        }
    }

    /// <summary>
    ///   Converter to convert a package icon kind to an image source.
    /// </summary>
    public class PackIconOcticonsImageSourceConverter : PackIconImageSourceConverterBase<PackIconOcticonsKind>
    {
        /// <inheritdoc/>
        protected override ImageSource CreateImageSource( object value, Brush foregroundBrush, double penThickness )
        {
            // The value must be a PackIconOcticonsKind, or the cast throws.
            PackIconOcticons packIcon = new PackIconOcticons() { Kind = ( PackIconOcticonsKind )value };
            var drawingImage = new GeometryDrawing()
            {
                Geometry = Geometry.Parse( packIcon.Data ),
                Brush = foregroundBrush,
                Pen = new Pen( foregroundBrush, penThickness ),
            };

            var drawingGroup = new DrawingGroup()
            {
                Children = { drawingImage },
            };

            return new DrawingImage() { Drawing = drawingGroup };
        }
    }

    /// <summary>
    ///   Converter for relative margin to margin.
    /// </summary>
    public class RelativeMarginToMarginConverter : IMultiValueConverter
    {
        /// <summary>
        ///   Relative sub-margins of width and height component.
        /// </summary>
        private Thickness relativeMargin_ = new Thickness( 0.1, 0.1, 0.1, 0.65 );

        /// <summary>
        ///   Initializes a new instance of the <see cref="RelativeMarginToMarginConverter"/> class.
        /// </summary>
        public RelativeMarginToMarginConverter()
        {
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="RelativeMarginToMarginConverter"/> class.
        /// </summary>
        /// <param name="relativeMargin">
        ///   Relative sub-margins of width and height component.
        /// </param>
        public RelativeMarginToMarginConverter( Thickness relativeMargin )
        {
            // The supplied fractions replace the default of 0.1 on three sides and 0.65 at the
            // bottom for this instance.
            this.relativeMargin_ = relativeMargin;
        }

        /// <inheritdoc/>
        public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
        {
            Double width = System.Convert.ToDouble( values[ 0 ] );
            Double height = System.Convert.ToDouble( values[ 1 ] );
            // An optional third binding scales every side uniformly. With only two values the
            // factor stays 1.
            Double hestwidth = 1;
            if( values.Length >= 3 )
            { hestwidth = System.Convert.ToDouble( values[ 2 ] ); }

            // Left and right scale with the width, top and bottom with the height. For example,
            // with width 200, height 100, the default fractions and a factor of 1, the result is
            // (20, 10, 20, 65).
            return new Thickness(
                                    width * this.relativeMargin_.Left * hestwidth,
                                    height * this.relativeMargin_.Top * hestwidth,
                                    width * this.relativeMargin_.Right * hestwidth,
                                    height * this.relativeMargin_.Bottom * hestwidth );
        }

        /// <inheritdoc/>
        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
        {
            // Returning null gives the binding engine no source values to push back.
            return null;
        }
    }

    /// <summary>
    ///   Converter for verifying equality/null.
    /// </summary>
    internal class MultiValueEqualityConverter : IMultiValueConverter
    {
        /// <inheritdoc/>
        public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
            => values?.All( o => o != null && o.Equals( values[ 0 ] ) ) == true
                || values?.All( o => o == null ) == true;

        /// <inheritdoc/>
        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
        {
            // Only the forward comparison is supported. Note that a mix of null and non-null
            // values yields false, because neither condition holds.
            throw new NotImplementedException();
        }
    }
}
