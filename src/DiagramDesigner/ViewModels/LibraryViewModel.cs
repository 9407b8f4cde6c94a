/*
 * Backs the template library view: it lists the library directory as a flat observable collection
 * with non-hidden folders first and diagram files after them, and keeps that list in step as
 * folders and diagrams are created, renamed or deleted. When the root has no diagram files left
 * after a deletion, a null entry takes their place, and it is removed again when a file is added.
 * Entries inside subfolders are handled by the folder view models' Update and Remove methods.
 * CreateTemplate loads a library diagram into a fresh diagram model and turns its selected blocks
 * into a Template. Paths are compared through NormalizePath.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using LightInject;
using MVVM_Framework;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ToolboxDesigner.Core;
using System.IO;
using static MainHelpers.Paths;

namespace DiagramDesigner.ViewModels
{
    internal class LibraryViewModel : ViewModelBase
    {
        #region [Properties and fields]
        /// <summary>
        /// Holds FileSystemViewModel entries first, then FileViewModel entries, then possibly a
        /// null placeholder; the insert logic below depends on this order.
        /// </summary>
        public ObservableCollection<object> FileSystem { get; set; } = new ObservableCollection<object>();

        public ICommand DeleteCommand { get; }

        public ICommand CreateNewFolderCommand { get; }

        public ICommand CreateNewFolderRootCommand { get; }

        public ICommand RenameCommand { get; }

        DirectoryInfo libraryDirectory = null;

        #endregion

        #region [Constructor]

        /// <summary>
        /// Creates the library directory if it is missing, then fills the list with non-hidden
        /// subfolders followed by the diagram files in the root.
        /// </summary>
        public LibraryViewModel()
        {
            try
            {
                libraryDirectory = new DirectoryInfo(PathLibrary);
                if (!libraryDirectory.Exists)
                    libraryDirectory.Create();
                var directories = libraryDirectory.GetDirectories();
                foreach (var directory in directories)
                {
                    if (directory.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                    FileSystem.Add(new FileSystemViewModel(directory));
                }
                var files = libraryDirectory.EnumerateDiagramFiles();
                if (files.Count() > 0) FileSystem.AddRange(files);

                // Delete and Rename are enabled only when a non-null item is passed, so the null
                // placeholder cannot be acted on.
                DeleteCommand = new DelegateCommand<object>(DeleteObject,
                    o => o != null);
                CreateNewFolderCommand = new DelegateCommand<DirectoryInfo>(CreateNewFolder);
                CreateNewFolderRootCommand = new DelegateCommand<DirectoryInfo>(CreateNewFolderRoot);
                RenameCommand = new DelegateCommand<object>((obj) => Rename(obj),
               o => o != null);
            }
            catch{ }
        }

        /// <summary>
        /// Only switches the item into edit mode; the rename itself is left to the item view model.
        /// </summary>
        void Rename(object obj)
        {
            var dirModel = obj as FileSystemViewModel;
            if (dirModel != null) dirModel.IsEditMode = true;

            var fileModel = obj as FileViewModel;
            if (fileModel != null) fileModel.IsEditMode = true;
        }
        #endregion

        #region [Working with library file system]

        /// <summary>
        /// Returns null when the import fails or throws; otherwise the Template always carries the
        /// diagram properties, and it carries a copy of the blocks only if something stays selected
        /// after Start and ReturnOrStop blocks are deselected.
        /// </summary>
        public Template CreateTemplate(FileInfo template,bool remove_Start=true, bool remove_ReturnOrStop = true)
        {
            try
            {
                // Translation is turned on only while the template loads; the finally block turns
                // it off on every path, including exceptions.
                App.MainModel.Toolbox.paletteService.EnableTranslate = true;
                var diagram = App.Container.Create<DiagramViewModel>();
                diagram.IsFastLoad = false;

                if (diagram.ImportFromFile(template.FullName, true))
                {
                    diagram.SelectionService.SelectAllForTemplate();
                    // Names are compared case-insensitively, and each flag deselects only its own
                    // block type, e.g. remove_Start false keeps Start blocks in the copy.
                    var blocks = diagram.Blocks.Where(block => block.Content is ToolboxItemSettings _tbsettings && 
                    ( 
                       (remove_Start && String.Equals(_tbsettings.InternalName, "Start",StringComparison.InvariantCultureIgnoreCase)) ||
                       (remove_ReturnOrStop && String.Equals(_tbsettings.InternalName, "ReturnOrStop", StringComparison.InvariantCultureIgnoreCase))
                    ));
                    foreach (var item in blocks) diagram.SelectionService.RemoveFromSelection(item);

                    if (diagram.SelectionService.CurrentSelection.Count > 0)
                    {
                        return new Template() { Diagram = diagram.Copy(), Properties = diagram.Properties };
                    }
                    else
                    {
                        return new Template() { Properties = diagram.Properties };
                    }
                }
            }
            catch{}
            finally
            {
                App.MainModel.Toolbox.paletteService.EnableTranslate = false;
            }
            return null;
        }

        /// <summary>
        /// Asks for a name with the source name as default, copies the file under that name into
        /// the target or root folder, then shows the new entry; a cancelled dialog or a failed copy
        /// (for example, a name already taken) leaves everything as it was.
        /// </summary>
        public void AddDiagramToLibrary(FileInfo diagramFile, DirectoryInfo targetDirectory)
        {
            var newNameForDiagram = ShowInputDialog(Languages.Properties.Resources.EnterNewDiagramTemplateName, Path.GetFileNameWithoutExtension(diagramFile.Name));
            if (newNameForDiagram == null) return;

            if (targetDirectory == null) targetDirectory = libraryDirectory;
            string newFilenameForDiagram = Path.Combine(targetDirectory.FullName, newNameForDiagram + "." + Variables.DiagramExtension);

            FileInfo newFileInfo;
            try { newFileInfo = diagramFile.CopyTo(newFilenameForDiagram); }
            catch (Exception) { return; }

            bool directoryInRoot = NormalizePath(targetDirectory.FullName) == NormalizePath(libraryDirectory.FullName);
            if (directoryInRoot)
            {
                // Files are inserted after the folders, so the insert index starts at the folder
                // count. It grows by one per root diagram file already listed, until the first unlisted
                // file is found.
                var directorisCount = FileSystem.OfType<FileSystemViewModel>().Count();
                // Walks the root diagram files in the order EnumerateDiagramFiles gives and counts
                // each one already listed; the first unlisted file marks where the new entry goes.
                // For example, with 2 folders and listed files a and c, the file list a, b, c
                // places the new entry at index 3.
                var files = libraryDirectory.EnumerateDiagramFiles().Select(f => f.File).ToArray();
                for (int i = 0; i < files.Length; i++)
                {
	                var file = files[i];
	                if (!FileSystem.OfType<FileViewModel>().Any(f => f.File.FullName == file.FullName))
	                {
		                FileSystem.Insert(directorisCount, new FileViewModel(newFileInfo));
		                // Once a real file entry exists, the null placeholder for an empty file
		                // list is dropped.
		                if (FileSystem.OfType<FileViewModel>().Count() > 0) FileSystem.Remove(null);
		                return;
	                }
	                directorisCount++;
                }

            }
            else
            {
                // For a subfolder, each top-level folder model is offered the directory, and the
                // first one whose Update returns true ends the search.
                foreach (var folder in FileSystem.OfType<FileSystemViewModel>())
                    if (folder.Update(targetDirectory)) return;
            }
        }

        /// <summary>
        /// Ignores its argument and always creates the folder in the library root.
        /// </summary>
        private void CreateNewFolderRoot(DirectoryInfo parentDirectory)
        {
            CreateNewFolder(null);
        }

        /// <summary>
        /// A null parent means the library root; a cancelled dialog creates nothing, and a failed
        /// create (such as an invalid name) leaves the list unchanged.
        /// </summary>
        private void CreateNewFolder(DirectoryInfo parentDirectory)
        {
            string name = ShowInputDialog(Languages.Properties.Resources.EnterNewFolderName, Languages.Properties.Resources.NewFolder);
            if (parentDirectory == null) parentDirectory = libraryDirectory;
            if (name != null)
            {
                try { parentDirectory.CreateSubdirectory(name); }
                catch (Exception) { return; }

                bool directoryInRoot = NormalizePath(parentDirectory.FullName) == NormalizePath(libraryDirectory.FullName);
                if (directoryInRoot)
                {
	                // Counts listed non-hidden folders in the order GetDirectories returns them,
	                // and the first unlisted one is inserted at that count, so folders keep that
	                // order ahead of the files.
	                var directorisCount = 0;
	                foreach (var dir in libraryDirectory.GetDirectories())
	                {
		                if (dir.Attributes.HasFlag(FileAttributes.Hidden)) continue;
		                if (!FileSystem.OfType<FileSystemViewModel>().Any(f => f.Folder.FullName == dir.FullName))
		                {
			                FileSystem.Insert(directorisCount,new FileSystemViewModel(dir));
			                return;
		                }
		                directorisCount++;
	                }
                }
                else
                {
                    foreach (var folder in FileSystem.OfType<FileSystemViewModel>())
                        if (folder.Update(parentDirectory)) return;

                }
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed, otherwise the entered text, which
        /// may be empty.
        /// </summary>
        private string ShowInputDialog(string message, string inputText)
        {
            var dialog = new InputBoxWindow();
            dialog.FormCaption = Settings.Instance.DesignerName;
            dialog.LabelCaption = message;
            dialog.DefaultValue = inputText;
            dialog.Owner = Application.Current.MainWindow;
            if (!dialog.ShowDialog().GetValueOrDefault()) return null;
            return dialog.InputValue;
        }

        /// <summary>
        /// Asks for confirmation, deletes directories recursively, and refuses read-only files with
        /// an error box; the list is updated only if the delete succeeded.
        /// </summary>
        private void DeleteObject(object obj)
        {
            try
            {
	            var result = MessageBox.Show(Languages.Properties.Resources.AreYouSureDeleteObjectFromLibrary, "",
	                MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
	            if (result == MessageBoxResult.Yes)
	            {
	                var fsObject = CastToFileSystemInfo(obj);
	                if (fsObject == null) return;

	                try
	                {
	                    if (fsObject is DirectoryInfo)
	                        (fsObject as DirectoryInfo).Delete(true);
	                    else
	                    {
	                        if ((fsObject.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
	                        {
	                            MessageBox.Show(Languages.Properties.Resources.ObjectCanNotBeDeleted,
	                            Languages.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
	                            return;
	                        }
	                        fsObject.Delete();
	                    }
	                }
	                catch (Exception) { return; }

	                RemoveFromFilesSystem(obj);
	            }
           }
            catch { }
        }

        /// <summary>
        /// Maps a folder or file view model to its underlying file system object and gives null for
        /// anything else, including the placeholder.
        /// </summary>
        private static FileSystemInfo CastToFileSystemInfo(object obj)
        {
            if (obj is FileSystemViewModel)
                return (obj as FileSystemViewModel).Folder;

            if (obj is FileViewModel)
                return (obj as FileViewModel).File;

            return null;
        }

        /// <summary>
        /// Tries the root list first, then asks each folder model to remove the item from its own
        /// children; after a root removal leaves no file entries, a single null placeholder is
        /// added.
        /// </summary>
        private void RemoveFromFilesSystem(object obj)
        {
            if (!FileSystem.Remove(obj))
            {
                foreach (var directory in FileSystem.OfType<FileSystemViewModel>())
                    if (directory.Remove(obj)) return;
            }
            else
            {
	            if (FileSystem.OfType<FileViewModel>().Count() == 0 && !FileSystem.Contains(null)) FileSystem.Add(null);
            }
        }

        /// <summary>
        /// Makes paths comparable: resolves them through a Uri to a full local path, trims trailing
        /// separators and upper-cases them, so "C:\Lib\" and "c:\lib" both become "C:\LIB".
        /// </summary>
        public static string NormalizePath(string path)
        {
            return Path.GetFullPath(new Uri(path).LocalPath)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       .ToUpperInvariant();
        }

        #endregion
    }
}
