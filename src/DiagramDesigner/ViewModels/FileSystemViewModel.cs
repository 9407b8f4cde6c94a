/*
 * Lazily loaded folder node for a file tree. A node holds a null placeholder while its folder has
 * any entries. Expanding it replaces the placeholder with child folder nodes, skipping hidden
 * ones, followed by diagram file items. Editing DisplayName renames the folder on disk and then
 * resets the name to what the disk shows. Update finds the node for a changed directory and
 * inserts the first on-disk entry missing from its children; Remove deletes an item from this node
 * or its descendants.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace DiagramDesigner.ViewModels
{
    class FileSystemViewModel : Models.TreeViewItem
    {
        /// <summary>
        /// Holds child folder nodes, diagram file items, or the null placeholder before the first
        /// expansion.
        /// </summary>
        public ObservableCollection<Object> Folders { get; set; } = new ObservableCollection<Object>();
        private DirectoryInfo folder;
        private bool isExpanded;

        public FileSystemViewModel(DirectoryInfo directory)
        {
            // Folder must be set first: its setter adds the placeholder, and the DisplayName
            // setter reads Folder.Name. Since the name equals Folder.Name, no rename happens here.
            Folder = directory;
            DisplayName = Folder.Name;
        }

        private string _displayName;
        public string DisplayName
        {
            get => _displayName;
            set
            {
                {
                    // A rename runs only when the new text differs both from the old display name
                    // and from the folder's real name.
                    if (SetProperty(ref _displayName, value) && Folder.Name != DisplayName)
                        Rename();
                }
            }
        }

        public DirectoryInfo Directory
        {
            get => Folder;
        }

        public virtual DirectoryInfo Folder
        {
            get => folder;
            set
            {
                SetProperty(ref folder, value);
                AddPlaceholderFolder();
            }
        }

        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                // & evaluates both sides; the folder reloads only when the value changed to true,
                // so collapsing keeps the loaded children.
                if (SetProperty(ref isExpanded, value) & value == true)
                {
                    RefreshFolder();
                }
            }
        }

        /// <summary>
        /// Rebuilds the children from disk on each expansion and clears the placeholder. Folders
        /// come first, in the order GetDirectories returns them, then diagram files.
        /// </summary>
        private void RefreshFolder()
        {
            Folders.Clear();

            var directories = Folder.GetDirectories();

            foreach (var directory in directories)
            {
                if (directory.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    continue;
                }
                Folders.Add(new FileSystemViewModel(directory));
            }

            Folders.AddRange(Folder.EnumerateDiagramFiles());
        }

        protected void AddPlaceholderFolder()
        {
            // Any file or folder, hidden or not, adds the placeholder, so a folder holding only
            // hidden or non-diagram entries still gets one.
            if (Folder?.GetFileSystemInfos().Length > 0)
            {
                Folders.Add(null);
            }
        }

        /// <summary>
        /// Moves the folder within its parent. On failure the error is shown and the DirectoryInfo
        /// keeps its old path; on success MoveTo points it at the new one. The finally resets
        /// DisplayName to Folder.Name, which reverts a failed name, and since the names then match,
        /// no second rename starts.
        /// </summary>
        private void Rename()
        {
            try
            {
                try
                {
                    string newName = Path.Combine(Folder.Parent.FullName, DisplayName);
                    Folder.MoveTo(newName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Languages.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {   
                DisplayName = Folder.Name;
            }
        }

        /// <summary>
        /// Returns true only when obj was a direct child of this node; otherwise it tries every
        /// child folder, whose results are not passed up, and returns false.
        /// </summary>
        public bool Remove(Object obj)
        {
            if (!Folders.Remove(obj))
            Folders.OfType<FileSystemViewModel>().ToList().ForEach(f => f.Remove(obj));
            else 
                return true;

            return false;
        }

        /// <summary>
        /// Returns true when this node or a descendant stands for directory. On the matching node
        /// it compares the visible subfolders on disk, then the diagram files, with its children,
        /// and inserts the first missing one at its on-disk position. ind counts the entries
        /// scanned so far. Example: disk folders A, B, C with children A and C give ind 1, so B
        /// goes in at index 1. Nothing is inserted when all are present, and a match still returns
        /// true.
        /// </summary>
        public bool Update(DirectoryInfo directory)
        {
            if (this.folder.FullName == directory.FullName)
            {
                int ind = -1;
                FileSystemInfo newItem = null;
                var dirs = Folder.GetDirectories().Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden));
                foreach (var dir in dirs)
                {
                    ind++;
                    if (!Folders.OfType<FileSystemViewModel>().Any(f => f.Folder.FullName == dir.FullName))
                    {
                        newItem = dir;
                        break;
                    }
                }

                if (newItem == null)
                {
                    // Only diagram files are listed in the tree, so only they are compared.
                    var files = Folder.EnumerateDiagramFiles().Select(f => f.File);
                    foreach (var file in files)
                    {
                        ind++;
                        if (!Folders.OfType<FileViewModel>().Any(f => f.File.FullName == file.FullName))
                        {
                            newItem = file;
                            break;
                        }
                    }
                }

                if (newItem != null)
                {
                    if (newItem is DirectoryInfo)
                        Folders.Insert(ind, new FileSystemViewModel(newItem as DirectoryInfo));
                    else
                        Folders.Insert(ind, new FileViewModel(newItem as FileInfo));
                }

                return true;
            }

            // The search descends only into folder children and stops at the first match.
            foreach (var item in Folders.OfType<FileSystemViewModel>())
                if (item.Update(directory))
                    return true;
            return false;
        }

        public override string ToString()
        {
            return Folder.ToString();
        }
    }
}
