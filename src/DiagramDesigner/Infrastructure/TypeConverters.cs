using System;
using System.ComponentModel;
using System.Globalization;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Infrastructure
{
    /// <summary>
    /// Converts a property value type from and to the text the property grid edits: from a
    /// string through the type's string constructor, to a string through its ToString.
    /// </summary>
    public abstract class StringTypeConverter<T> : TypeConverter where T : class
    {
        protected abstract T FromString(string value);

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string s) return FromString(s);
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is T) return value.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    public class ExpressionTypeConverter : StringTypeConverter<Expression>
    {
        protected override Expression FromString(string value) => new Expression(value);
    }

    public class ImageTypeConverter : StringTypeConverter<ImageType>
    {
        protected override ImageType FromString(string value) => new ImageType(value);
    }
}
