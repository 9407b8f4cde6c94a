// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    /// <summary>
    /// Rank of a category in the grid; lower ranks come first, unranked categories last.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class CategoryOrderAttribute : Attribute
    {
        public CategoryOrderAttribute(string name, int order)
        {
            Name = name;
            Order = order;
        }

        public string Name { get; }

        public int Order { get; }
    }

    /// <summary>
    /// Rank of a property within its category.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class PropertyOrderAttribute : Attribute
    {
        public PropertyOrderAttribute(int order, UsageContextEnum usageContext)
        {
            Order = order;
        }

        public int Order { get; }
    }

    public enum UsageContextEnum
    {
        Categorized
    }
}
