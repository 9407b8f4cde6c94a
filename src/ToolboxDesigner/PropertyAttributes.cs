/*
 * Plain holder of per-property metadata: category, description, display name, read-only flag,
 * value type and extra attributes for the dynamic descriptors.
 */
using System;
using System.Collections.Generic;

namespace ToolboxDesigner
{
    public class PropertyAttributes
    {
        public string Category { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public bool IsReadOnly { get; set; }
        public Type ItemSourceType { get; set; } = null;
        public string ValueType { get; set; }
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
    }
}
