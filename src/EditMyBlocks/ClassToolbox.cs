using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using EditMyBlocks.XAML;

namespace EditMyBlocks
{
    /// <summary>
    /// One block of a toolbox. DisplayName, FriendlyName and Version are the texts a grid of
    /// blocks shows; the block's own values are those of ToolboxItemSettings.
    /// </summary>
    public class ClassToolbox
    {
        public ClassCategory Parent { get; }

        public ToolboxItemSettings ToolboxItemSettings { get; set; } = new ToolboxItemSettings();

        public string DisplayName { get; set; }

        public string FriendlyName { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// The file of the package the block belongs to.
        /// </summary>
        public string FileName => Parent?.FileName ?? "";

        public ClassToolbox(ClassCategory parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// The block's name, tooltip, size and version as typed values, written through to its
        /// settings.
        /// </summary>
        public ClassAttributes GetAttributes() => new ClassAttributes(ToolboxItemSettings);

        /// <summary>
        /// The block's code; stored as a CDATA section, so it keeps its line breaks and quotes.
        /// </summary>
        public string FullCode
        {
            get => ToolboxItemSettings.ToolboxItemSettingsCode?.Value ?? "";
            set => ToolboxItemSettings.ToolboxItemSettingsCode = new XmlDocument().CreateCDataSection(value ?? "");
        }

        /// <summary>
        /// Adds the five connectors of a plain block: inputs at the top and on the left, the next
        /// step at the bottom and on the right, the error exit lower on the right.
        /// </summary>
        public void AddFiveConnection()
        {
            if (ToolboxItemSettings.ToolboxItemSettingsConnectorsSettings == null)
                ToolboxItemSettings.ToolboxItemSettingsConnectorsSettings = new ToolboxItemSettingsConnectorsSettings();
            var connectors = ToolboxItemSettings.ToolboxItemSettingsConnectorsSettings;
            if (connectors.ConnectorsSettingsCollection == null)
                connectors.ConnectorsSettingsCollection = new ConnectorsSettingsCollection();
            if (connectors.ConnectorsSettingsCollection.ConnectorSettings == null)
                connectors.ConnectorsSettingsCollection.ConnectorSettings = new List<ConnectorSettings>();

            var list = connectors.ConnectorsSettingsCollection.ConnectorSettings;
            list.Add(Connector("Input", "Top", "0.5,0", true));
            list.Add(Connector("InputLeft", "Left", "0,0.5", true));
            list.Add(Connector("Next", "Bottom", "0.5,1", false));
            list.Add(Connector("NextRight", "Right", "1,0.35", false));
            list.Add(Connector("Error", "Right", "1,0.75", false));
        }

        private static ConnectorSettings Connector(string name, string orientation, string position, bool input)
        {
            return new ConnectorSettings
            {
                Name = name,
                Caption = "",
                Orientation = orientation,
                RelativePosition = position,
                MaxInConnections = input ? null : "0",
                MaxOutConnections = input ? "0" : null,
            };
        }

        /// <summary>
        /// Gives the functions that the code defines names of this block ("function Get" in the
        /// block MyBlockA becomes "function MyBlockA_Get", and its calls with it), so the code of
        /// two blocks never defines the same function.
        /// </summary>
        public void ChangeNameFunction()
        {
            string code = FullCode;
            string prefix = ToolboxItemSettings.InternalName + "_";
            if (code.Length == 0 || prefix.Length == 1)
                return;

            var names = Regex.Matches(code, @"(?im)^\s*function\s+([\w-]+)")
                .Cast<Match>()
                .Select(m => m.Groups[1].Value)
                .Where(n => !n.StartsWith(prefix))
                .Distinct()
                .ToList();

            foreach (var name in names)
                code = Regex.Replace(code, @"(?<![\w-])" + Regex.Escape(name) + @"(?![\w-])", prefix + name);

            FullCode = code;
        }
    }
}
