/*
 * Tree item for one diagram file: editing DisplayName renames the file on disk, always with the
 * diagram extension, and then resets the name to what the disk shows.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using System;
using System.IO;
using System.Windows;

namespace DiagramDesigner.ViewModels
{
    class FileViewModel : Models.TreeViewItem
    {
        public FileViewModel(FileInfo file)
        {
            // File must be set before DisplayName, whose setter reads File.Name; the names are
            // equal, so no rename happens here.
            File = file;
            DisplayName = File.Name;
        }

        public FileInfo File { get; set; }

        public DirectoryInfo Directory
        {
            get => File.Directory;
        }

        private string _displayName;
        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (SetProperty(ref _displayName, value) && File.Name != DisplayName)
                    Rename();
            }
        }

        private void Rename()
        {
            try
            {
                try
                {
                    // Any typed extension is replaced: 'plan.txt' becomes 'plan.' followed by
                    // Variables.DiagramExtension, in the same folder.
                    var newFileName = Path.GetFileNameWithoutExtension(DisplayName) + "." + Variables.DiagramExtension;
                    var newName = Path.Combine(File.DirectoryName, newFileName);
                    File.MoveTo(newName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Languages.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Resets to the real name: the old one after a failed move, or the new one after
                // FileInfo.MoveTo updates the instance. Matching names stop a second rename.
                DisplayName = File.Name;
            }
        }
    }
}
