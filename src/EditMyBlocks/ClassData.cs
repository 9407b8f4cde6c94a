using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using EditMyBlocks.XAML;

namespace EditMyBlocks
{
    /// <summary>
    /// Why a package file could not be loaded.
    /// </summary>
    public class Error
    {
        public string Message { get; }

        public Error(string message)
        {
            Message = message;
        }

        public override string ToString() => Message;
    }

    /// <summary>
    /// One local block package: a toolbox file with its toolboxes (categories) and their blocks,
    /// loaded, edited in memory and saved back.
    /// </summary>
    public class ClassData
    {
        private const string TemplateResource = "DiagramDesigner.Resources.MyBlocksTemplate.xaml";

        private readonly List<ClassCategory> Categories = new List<ClassCategory>();

        public ResourceDictionary Data { get; private set; }

        public string FileName { get; set; } = "";

        /// <summary>
        /// Folder that SaveFile copies the previous file into; none while empty.
        /// </summary>
        public string BackupPath { get; set; } = "";

        /// <summary>
        /// Reads the file; the error, or null when it loaded. A failed load leaves no categories.
        /// </summary>
        public Error LoadFile(string fileName)
        {
            try
            {
                FileName = fileName;
                SetData(Serializer.Deserialize<ResourceDictionary>(File.ReadAllText(fileName, Encoding.UTF8)));
                return null;
            }
            catch (Exception ex)
            {
                SetData(null);
                return new Error(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// An empty package from the program's My Blocks template: one toolbox "MyBlocks" with a
        /// new key, captioned in the language given ("ru-RU" or else English).
        /// </summary>
        public void LoadDefaultData(string language)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TemplateResource))
            using (var reader = new StreamReader(stream))
            {
                string template = reader.ReadToEnd();
                template = template.Replace("[[NAME]]", language == "ru-RU" ? "Мои блоки" : "My Blocks");
                template = template.Replace("[[GUID]]", Guid.NewGuid().ToString().Replace("-", "").ToLower());
                SetData(Serializer.Deserialize<ResourceDictionary>(template));
            }
        }

        private void SetData(ResourceDictionary data)
        {
            Data = data;
            Categories.Clear();
            if (data == null)
                return;

            foreach (var toolboxSettings in data.ToolboxSettings)
                Categories.Add(new ClassCategory(this, toolboxSettings));
        }

        /// <summary>
        /// The first toolbox of the file, or null when the file holds none.
        /// </summary>
        public ClassCategory GetCategory() => Categories.FirstOrDefault();

        /// <summary>
        /// Writes the package to the file given. A file already there is first copied into
        /// BackupPath, named with the time of the save.
        /// </summary>
        public void SaveFile(string fileName)
        {
            if (!string.IsNullOrEmpty(BackupPath) && File.Exists(fileName))
            {
                Directory.CreateDirectory(BackupPath);
                string backup = Path.Combine(BackupPath, Path.GetFileNameWithoutExtension(fileName) + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + Path.GetExtension(fileName));
                File.Copy(fileName, backup, true);
            }

            File.WriteAllBytes(fileName, Serializer.Serialize(Data));
        }

        public void SaveFileWithoutBackup()
        {
            File.WriteAllBytes(FileName, Serializer.Serialize(Data));
        }

        /// <summary>
        /// Leaves one block of each internal name in every toolbox: the one with the highest
        /// version, the first of them on a tie.
        /// </summary>
        public void CorrectDuplicateBlocks()
        {
            foreach (var category in Categories)
            {
                var items = category.ToolboxSettings.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection.ToolboxItemSettings;
                var keep = items
                    .GroupBy(i => i.InternalName ?? "")
                    .Select(g => g.OrderByDescending(i => ClassAttributes.ToInt(i.Version)).First())
                    .ToList();
                items.RemoveAll(i => !keep.Contains(i));
            }
        }

        /// <summary>
        /// The file name, as a list of packages shows it.
        /// </summary>
        public override string ToString() => Path.GetFileName(FileName);
    }
}
