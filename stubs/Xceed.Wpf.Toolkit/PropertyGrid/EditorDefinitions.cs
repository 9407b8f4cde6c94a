// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// Gives EditingTemplate to every property whose name or type is listed in TargetProperties.
    /// The template's data is the property's PropertyItem (Value, PropertyName, ...).
    /// </summary>
    public class EditorTemplateDefinition
    {
        public IList TargetProperties { get; set; } = new List<object>();

        public DataTemplate EditingTemplate { get; set; }

        internal bool Matches(string propertyName, Type propertyType)
        {
            return TargetProperties.Cast<object>().Any(t => t is Type type ? type.IsAssignableFrom(propertyType) : propertyName == t as string);
        }
    }

    /// <summary>
    /// A definition naming the property itself wins over one naming its type.
    /// </summary>
    public class EditorDefinitionCollection : Collection<EditorTemplateDefinition>
    {
        internal EditorTemplateDefinition Find(string propertyName, Type propertyType)
        {
            return this.FirstOrDefault(d => d.TargetProperties.Contains(propertyName)) ?? this.FirstOrDefault(d => d.Matches(propertyName, propertyType));
        }
    }
}
