using System;

namespace ToolboxDesigner.Core
{
    /// <summary>
    /// Marks a block property in the property grid with the result of its PowerShell check.
    /// </summary>
    public class PSVerifiedAttribute : Attribute
    {
        public PSVerifiedAttribute(bool isPSVerified)
        {
            IsPSVerified = isPSVerified;
        }

        public bool IsPSVerified { get; }
    }
}
