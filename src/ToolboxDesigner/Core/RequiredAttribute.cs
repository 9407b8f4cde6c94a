using System;

namespace ToolboxDesigner.Core
{
    /// <summary>
    /// Marks a block property in the property grid as one that must be filled in.
    /// </summary>
    public class RequiredAttribute : Attribute
    {
        public RequiredAttribute(bool isRequired)
        {
            IsRequired = isRequired;
        }

        public bool IsRequired { get; }
    }
}
