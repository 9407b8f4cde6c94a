using System.Collections.Generic;
using System.IO;
using System.Linq;
using EditMyBlocks.XAML;

namespace EditMyBlocks
{
    /// <summary>
    /// One toolbox of a package file and its blocks. Caption and Version are the texts a grid of
    /// packages shows; the file's own values are those of ToolboxSettings.
    /// </summary>
    public class ClassCategory
    {
        public ClassData Parent { get; }

        public ToolboxSettings ToolboxSettings { get; }

        public string Caption { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// The package's file name without folder and extension.
        /// </summary>
        public string Name => Path.GetFileNameWithoutExtension(FileName);

        public string FileName => Parent?.FileName ?? "";

        public ClassCategory(ClassData parent, ToolboxSettings toolboxSettings)
        {
            Parent = parent;
            ToolboxSettings = toolboxSettings;
            Caption = toolboxSettings.Caption;
            Version = toolboxSettings.Version;
        }

        private List<ToolboxItemSettings> Items
        {
            get
            {
                if (ToolboxSettings.ToolboxSettingsItemsSettings == null)
                    ToolboxSettings.ToolboxSettingsItemsSettings = new ToolboxSettingsItemsSettings();
                if (ToolboxSettings.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection == null)
                    ToolboxSettings.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection = new ToolboxItemSettingsCollection();
                return ToolboxSettings.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection.ToolboxItemSettings;
            }
        }

        /// <summary>
        /// The blocks of this toolbox in file order.
        /// </summary>
        public List<ClassToolbox> GetToolbox()
        {
            return Items.Select(i => new ClassToolbox(this) { ToolboxItemSettings = i }).ToList();
        }

        /// <summary>
        /// Appends the blocks (of another package, too) to this toolbox.
        /// </summary>
        public void AddToolbox(IEnumerable<ClassToolbox> toolboxes)
        {
            foreach (var toolbox in toolboxes)
                AddToolbox(toolbox, false);
        }

        /// <summary>
        /// Adds the block. With replace, a block of the same internal name takes its place
        /// instead, so a block brought back from a diagram updates the one in the library.
        /// </summary>
        public void AddToolbox(ClassToolbox toolbox, bool replace)
        {
            var items = Items;
            int index = replace ? items.FindIndex(i => i.InternalName == toolbox.ToolboxItemSettings.InternalName) : -1;
            if (index >= 0)
                items[index] = toolbox.ToolboxItemSettings;
            else
                items.Add(toolbox.ToolboxItemSettings);
        }

        public void DeleteToolbox(ClassToolbox toolbox)
        {
            Items.Remove(toolbox.ToolboxItemSettings);
        }
    }
}
