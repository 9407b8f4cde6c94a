/*
 * Holds one diagram project as a tree of folder, file and link items rooted at Instance, together
 * with a references list and a properties object, and exposes the WPF commands that the project
 * tree binds to. Command predicates and handlers take a full path or an item, look it up with
 * GetFolderItem, GetFileItem or GetLinkItem, change the tree through ProjectFolderItem methods,
 * and then call OnChangeInstance so the tree binding and project statistics refresh. Cut and copy
 * put a "Kind|||path" string on the system clipboard, and the paste handlers parse it. Saving runs
 * through ToFile and SaveToFile, which write the tree as indented JSON after SaveBackup keeps up
 * to twenty numbered copies in a hidden .backup folder. FromFile reads either the object format or
 * a bare list of files. Unsaved changes are found by comparing CalculateHash with the value stored
 * after the last construction, load, save or clear.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Windows;
using ICSharpCode.AvalonEdit;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
using MVVM_Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace DiagramDesigner.ViewModels
{
    class ProjectViewModel : ViewModelBase
    {
        /// <summary>
        /// The start-edit and select events are never raised directly by a handler; each is queued
        /// on the UI dispatcher at Render priority, so subscribers run after the current command
        /// has returned and the tree has seen the collection change.
        /// </summary>
        public event EventHandler<ProjectFolderItem> StartEditFolderItem;
        public event EventHandler<ProjectFileItem> StartEditFileItem;
        public event EventHandler<ProjectFolderItem> SelectFolderItem;
        public event EventHandler<ProjectFileItem> SelectFileItem;
        public event EventHandler<ProjectLinkItem> SelectLinkItem;

        /// <summary>
        /// Backing field for Header; it starts as the localized "new project" text and Clear resets
        /// it to that text again.
        /// </summary>
        private string _header = Languages.Properties.Resources.NewProject;
        /// <summary>
        /// Root folder of the project tree; it is also the first and only element of
        /// ProjectFolders, and Clear replaces it with a fresh root.
        /// </summary>
        private ProjectFolderItem _instance;
        /// <summary>
        /// Backing field for ProjectFile. Clear writes it directly, which skips the setter's
        /// backup-folder work and the property-change notification.
        /// </summary>
        private FileInfo _projectfile;

        /// <summary>
        /// Each command is built in the constructor with a handler and, for most, a CanExecute
        /// predicate that turns its argument into a string and matches it against the tree's full
        /// paths.
        /// </summary>
        public ICommand SaveAsCommand { get; }
        public ICommand FolderAddNewCommand { get; }
        public ICommand FolderAddExistsCommand { get; }
        public ICommand FolderAddLinkExistsCommand { get; }
        public ICommand FolderAddUrlLinkExistsCommand { get; }
        public ICommand FolderNewFolderCommand { get; }
        public ICommand FolderAddFolderExistsCommand { get; }
        public ICommand ImportAllFromCommand { get; }
        public ICommand CorrectPathLinksCommand { get; }
        public ICommand FolderCutCommand { get; }
        public ICommand FolderCopyCommand { get; }
        public ICommand FolderPasteCommand { get; }
        public ICommand FolderDeleteCommand { get; }
        public ICommand FolderRenameCommand { get; }
        public ICommand FolderShowCommand { get; }
        public ICommand RemoveUnusedDiagramCommand { get; }
        public ICommand ProjectPropertiesCommand { get; }
        public ICommand FileSetMainCommand { get; }
        public ICommand FileAddProjectCommand { get; }
        public ICommand FileCutCommand { get; }
        public ICommand FileCopyCommand { get; }
        public ICommand FileDeleteCommand { get; }
        public ICommand FileRenameCommand { get; }
        public ICommand FileShowCommand { get; }
        public ICommand UrlLinkShowPropertyCommand { get; }
        public ICommand ItemRenameCommand { get; }
        public ICommand ItemDeleteCommand { get; }
        public ICommand ItemCutCommand { get; }
        public ICommand ItemCopyCommand { get; }
        public ICommand ItemPasteCommand { get; }
        public ICommand AddReferenceCommand { get; }
        public ICommand ReferenceDeleteCommand { get; }
        public ICommand ReferenceShowCommand { get; }
        /// <summary>
        /// Файл проекта
        /// </summary>
        public FileInfo ProjectFile
        {
            get { return _projectfile; }
            set
            {
                // The backup work only runs when the value really changes and the new value is
                // non-null, so setting the same file twice does not sweep old backups again.
                if (SetProperty(ref _projectfile, value))
                {
                    if (_projectfile != null)
                    {
                        try
                        {
                            // Backups live in a ".backup" directory beside the project file;
                            // SaveBackup reads BackupPath later to decide where copies go.
                            BackupPath = new DirectoryInfo(Path.Combine(_projectfile.DirectoryName, ".backup"));
                            if (!BackupPath.Exists)
                            {
                                BackupPath.Create();
                                // A new DirectoryInfo is created after Create so the object
                                // reflects the directory that now exists before its Attributes are
                                // changed to add Hidden.
                                BackupPath = new DirectoryInfo(BackupPath.FullName);
                                BackupPath.Attributes |= FileAttributes.Hidden;
                            }
                            // Every time a project file is set, numbered backups older than thirty
                            // days are removed; any IO failure here is swallowed so opening or
                            // saving a project is not blocked.
                            DeleteOldBackups(BackupPath);
                        }
                        catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Заголовок
        /// </summary>
        public string Header
        {
            get { return _header; }
            // The root item's DisplayName follows the header only when the value actually changes,
            // so the tree's top node shows the project file name after ToFile or FromFile assign
            // it.
            set { if (SetProperty(ref _header, value)) { Instance.DisplayName = value; } }
        }
        /// <summary>
        /// Заголовок (для титла окна)
        /// </summary>
        public string HeaderForTitle
        {
            // For a header such as "Plan.proj" the title shows "Plan"; an empty header shows the
            // localized "no name" text instead.
            get { return _header.IsEmpty() ? Languages.Properties.Resources.NoName : Path.GetFileNameWithoutExtension(_header); }
        }
        /// <summary>
        /// Экземпляр проекта
        /// </summary>
        public ProjectFolderItem Instance
        {
            get { return _instance; }
        }
        /// <summary>
        /// Ссылка на Робот
        /// </summary>
        public FileInfo ProjectRobot { get; set; } = null;
        /// <summary>
        /// Ссылки
        /// </summary>
        public ReferencesFolder References = new ReferencesFolder();
        /// <summary>
        /// Свойства проекта
        /// </summary>
        public PropertiesObject Properties = new PropertiesObject();
        /// <summary>
        /// Путь для "бэкапов"
        /// </summary>
        public DirectoryInfo BackupPath { get; set; } = null;
        /// <summary>
        /// Вспомогательный класс для TreeView
        /// </summary>
        public IList Children
        {
            // A new CompositeCollection is built on every read: the References node first, then
            // the top-level folders. OnChangeInstance raises a change for "Children" so the bound
            // tree re-reads it and picks up structural edits.
            get
            {
                CompositeCollection compositeCollection = new CompositeCollection();

                compositeCollection.Add(new CollectionContainer() { Collection = new object[] { References } });
                compositeCollection.Add(new CollectionContainer() { Collection = ProjectFolders });
                return compositeCollection;
            }
        }
        /// <summary>
        /// Папки верхнего уровня
        /// </summary>
        public ObservableCollection<ProjectFolderItem> ProjectFolders = new ObservableCollection<ProjectFolderItem>();


        public bool IsEmptyProject
        {
            get
            {
                // A project with no file on disk counts as empty. So does one whose only diagram
                // is not yet part of the project, as after starting a new project before its first
                // save.
                if (ProjectFile == null) return true;
                var files = Diagrams;
                if (files.Length == 1)
                {
                    if (files[0].IsNotInProject) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Baseline for StateChanged. It is set in the constructor, after ToFile writes, after
        /// FromFile loads, and in Clear.
        /// </summary>
        int previousHash = 0;
        /// <summary>
        /// Проверка на то, что проект был изменён (если выдаёт "false" - то запросто можно сохранять)
        /// </summary>
        public bool StateChanged
        {
            // Each read recomputes the whole hash, and CalculateHash also calls OnChangeInstance,
            // so polling this property refreshes the tree binding as a side effect.
            get { return previousHash == CalculateHash() ? false : true; }
        }

        /// <summary>
        /// Возвращает главную диаграмму
        /// </summary>
        public DiagramViewModel MainDiagram
        {
            // Reading this property can change the project: GetMainDiagram may set a main flag or
            // create a new diagram when none exists.
            get { return GetMainDiagram(); }
        }
        /// <summary>
        /// Возвращает все диграммы
        /// </summary>
        public ProjectFileItem[] Diagrams
        {
            // A fresh array from the root is returned on every read; callers that loop over it
            // more than once keep a local copy.
            get { return Instance.GetAllDiagram(); }
        }
        /// <summary>
        /// GetMainDiagram reads this flag, and the only value ever assigned to it is true.
        /// </summary>
        bool IsFirstGetMainDiagram = true;

        public ProjectViewModel()
        {
            // The root is created with a null parent folder and expanded, so the tree opens
            // showing its top level.
            _instance = new ProjectFolderItem(null);
            _instance.IsExpanded = true;
            ProjectFolders.Add(_instance);
            SaveAsCommand = new DelegateCommand(SaveAs);

            FolderAddNewCommand = new DelegateCommand(OnFolderAddNew, IsNewAddFolderCorrect);
            FolderAddExistsCommand = new DelegateCommand(OnFolderAddExists, IsNewAddFolderCorrect);
            FolderNewFolderCommand = new DelegateCommand(OnFolderNewFolder, IsNewAddFolderCorrect);
            FolderAddFolderExistsCommand = new DelegateCommand(OnFolderAddFolderExists, IsNewAddFolderCorrect);
            FolderAddLinkExistsCommand = new DelegateCommand(OnFolderAddLinkExists, IsNewAddFolderCorrect);
            FolderAddUrlLinkExistsCommand = new DelegateCommand(OnFolderAddUrlLinkExists, IsNewAddFolderCorrect);
            // Import-all and link-path correction share the add-folder predicate, so they are
            // enabled only on the project root or a known folder of a non-empty project.
            ImportAllFromCommand = new DelegateCommand(OnImportAllFrom, IsNewAddFolderCorrect);
            CorrectPathLinksCommand = new DelegateCommand(OnCorrectPathLinks, IsNewAddFolderCorrect);

            FolderCutCommand = new DelegateCommand(OnFolderCut, IsFolderCorrect);
            FolderCopyCommand = new DelegateCommand(OnFolderCopy, IsFolderCorrect);
            // Both paste commands share ClipboardExistsPaste, which reads the system clipboard
            // each time CanExecute is queried.
            FolderPasteCommand = new DelegateCommand(OnFolderPaste, ClipboardExistsPaste);
            FolderDeleteCommand = new DelegateCommand(OnFolderDelete, IsFolderCorrect);
            FolderRenameCommand = new DelegateCommand(OnFolderRename, IsFolderCorrect);
            FolderShowCommand = new DelegateCommand(OnFolderShow, IsFolderCorrect);
            RemoveUnusedDiagramCommand = new DelegateCommand(RemoveUnusedDiagram, IsRemoveUnusedDiagram);
            ProjectPropertiesCommand = new DelegateCommand(OnProjectProperties, IsProjectProperties);

            FileAddProjectCommand = new DelegateCommand(OnFileAddProject, IsItemCorrectForAddProject);
            FileSetMainCommand = new DelegateCommand(OnFileSetMain, FileItemNotMain);
            FileCutCommand = new DelegateCommand(OnFileCut, FileItemNotSaved);
            FileCopyCommand = new DelegateCommand(OnFileCopy, FileItemNotSaved);
            FileRenameCommand = new DelegateCommand(OnFileRename, FileItemNotSaved);
            FileDeleteCommand = new DelegateCommand(OnFileDelete, IsItemCorrectForDelete);
            FileShowCommand = new DelegateCommand(OnFileShow, IsItemCorrectForShow);
            UrlLinkShowPropertyCommand = new DelegateCommand(OnUrlLinkShowProperty, IsItemUrlLink);

            ItemRenameCommand = new DelegateCommand(OnItemRename, IsItemCorrect);
            ItemDeleteCommand = new DelegateCommand(OnItemDelete, IsItemCorrectForDelete);
            ItemCutCommand = new DelegateCommand(OnItemCut, IsItemCorrect);
            ItemCopyCommand = new DelegateCommand(OnItemCopy, IsItemCorrect);
            ItemPasteCommand = new DelegateCommand(OnItemPaste, ClipboardExistsPaste);

            // The add and delete reference commands have no predicate, so they are always enabled;
            // OnReferenceDelete ignores paths that match no reference.
            AddReferenceCommand = new DelegateCommand(OnAddReference);
            ReferenceDeleteCommand = new DelegateCommand(OnReferenceDelete);
            ReferenceShowCommand = new DelegateCommand(OnReferenceShow, IsReferenceCorrectForShow);

            // Taking the baseline hash last means a freshly built project reports no unsaved
            // changes.
            previousHash = CalculateHash();
        }

        #region References
        /// <summary>
        /// Opens the add-reference form on the shared References object; the form edits that object
        /// in place, and only an OK result triggers a tree refresh.
        /// </summary>
        void OnAddReference(object obj)
        {
            var wnd = new FormAddReference();
            wnd.References = References;
            if (wnd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OnChangeInstance();
            }
        }

        /// <summary>
        /// Enabled only for a reference whose value matches the argument and which is marked
        /// external. Other references have no file to reveal in Explorer, so the command stays
        /// disabled for them.
        /// </summary>
        bool IsReferenceCorrectForShow(object arg)
        {
            string file = $"{arg}";
            if (file.IsEmpty()) return false;
            ReferencesItem fileItem = References.GetItem(file);
            if (fileItem != null)
            {
                if (fileItem.IsExternal) return true;
                else return false;
            }
            return false;
        }
        void OnReferenceShow(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            try
            {
                // Explorer's "/select," switch opens the parent folder with the file highlighted;
                // the quotes keep paths with spaces as one argument. A failure to start Explorer
                // is ignored.
                string args = @"/select, " + '\"' + file + '\"';
                System.Diagnostics.Process.Start("explorer.exe", args);
            }
            catch { }
        }
        /// <summary>
        /// Looks the reference up by its value, unlike IsItemCorrectForDelete, which matches
        /// references by display name.
        /// </summary>
        void OnReferenceDelete(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            ReferencesItem fileItem = References.GetItem(file);
            if (fileItem == null) return;
            References.Items.Remove(fileItem);
            OnChangeInstance();
        }
        #endregion

        #region Add fileItem
        /// <summary>
        /// Enabled only when the project has been saved and the path names either a file item that
        /// is still outside the project or any link item.
        /// </summary>
        bool IsItemCorrectForAddProject(object arg)
        {
            if (ProjectFile == null) return false;
            string item = $"{arg}";
            if (item.IsEmpty()) return false;
            ProjectFileItem fileItem = GetFileItem(item);
            if (fileItem != null)
            {
                if (!fileItem.IsNotInProject) return false;
                else return true;
            }
            else
            {
                ProjectLinkItem linkItem = GetLinkItem(item);
                if (linkItem != null)
                {
                    return true;
                }
                else return false;
            }
        }
        #endregion

        #region Delete
        /// <summary>
        /// References are matched by display name, folders always qualify, files only when they are
        /// inside the project, and any link qualifies.
        /// </summary>
        bool IsItemCorrectForDelete(object arg)
        {
            string item = $"{arg}";
            if (item.IsEmpty()) return false;
            ReferencesItem reference = References.GetItem2DisplayName(item);
            if (reference != null) return true;
            ProjectFolderItem folderItem = GetFolderItem(item);
            if (folderItem != null) return true;
            ProjectFileItem fileItem = GetFileItem(item);
            if (fileItem != null)
            {
                if (fileItem.IsNotInProject) return false;
                else return true;
            }
            else
            {
                ProjectLinkItem linkItem = GetLinkItem(item);
                if (linkItem != null) return true;
                else return false;
            }
        }
        #endregion

        #region Show / Selection
        /// <summary>
        /// A file must be inside the project before Explorer can show it; links always qualify.
        /// </summary>
        bool IsItemCorrectForShow(object arg)
        {
            string item = $"{arg}";
            if (item.IsEmpty()) return false;
            ProjectFileItem fileItem = GetFileItem(item);
            if (fileItem != null)
            {
                if (fileItem.IsNotInProject) return false;
                else return true;
            }
            else
            {
                ProjectLinkItem linkItem = GetLinkItem(item);
                if (linkItem != null)
                {
                    return true;
                }
                else return false;
            }
        }
        /// <summary>
        /// Gives the URL-link property dialog its enabled state; a path that matches a file or
        /// folder rather than a link returns false.
        /// </summary>
        bool IsItemUrlLink(object arg)
        {
            string item = $"{arg}";
            if (item.IsEmpty()) return false;
            ProjectLinkItem linkItem = GetLinkItem(item);
            if (linkItem != null)
            {
                return linkItem.IsUrlLink;
            }
            else return false;
        }
        /// <summary>
        /// A file item outside the project is moved into the root folder, and its parent is
        /// expanded and the item selected so the tree shows where it landed. Files already in the
        /// project are left alone.
        /// </summary>
        void OnFileAddProject(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem != null)
            {
                if (!fileItem.IsNotInProject) return;
                Instance.MoveFileItem(fileItem, Instance);
                OnChangeInstance();
                fileItem.Folder.IsExpanded = true;
                fileItem.IsSelected = true;
                OnChangeInstance();
            }
            else
            {
                ProjectLinkItem linkItem = GetLinkItem(file);
                if (linkItem != null)
                {
                    // For a link, MoveLinkItem is called with the link's own folder and may return
                    // a file item, which is then expanded and selected. A null result still
                    // triggers a refresh.
                    fileItem = Instance.MoveLinkItem(linkItem, linkItem.Folder);
                    if (fileItem != null)
                    {
                        OnChangeInstance();
                        fileItem.Folder.IsExpanded = true;
                        fileItem.IsSelected = true;
                    }
                    OnChangeInstance();
                }
            }
        }
        /// <summary>
        /// Passes the folder path to Explorer as its only argument, which opens that folder; start
        /// failures are swallowed.
        /// </summary>
        void OnFolderShow(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", folder);
            }
            catch { }
        }
        void OnFileShow(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            try
            {
                string args = @"/select, " + '\"' + file + '\"';
                System.Diagnostics.Process.Start("explorer.exe", args);
            }
            catch { }
        }
        #endregion
        #region Folder Operations

        /// <summary>
        /// Checks that the add folder is correct
        /// </summary>
        /// <param name="arg">Folder path</param>
        /// <returns></returns>
        bool IsNewAddFolderCorrect(object arg)
        {
            // Nothing can be added until the project has been saved with content; after that the
            // target must be the root path itself or the path of a folder already in the tree.
            if (IsEmptyProject) return false;
            string folder = $"{arg}";
            if (folder.IsEmpty()) return false;
            else if (Instance.ThisPath.FullName == folder) return true;
            else
            {
                var folderItem = GetFolderItem(folder);
                if (folderItem == null) return false;
                else return true;
            }
        }

        /// <summary>
        /// Checks that the selected item is a folder
        /// </summary>
        /// <param name="arg">Folder path</param>
        /// <returns></returns>
        bool IsFolderCorrect(object arg)
        {
            if (IsEmptyProject) return false;
            string folder = $"{arg}";
            if (folder.IsEmpty()) return false;
            else if (Instance.ThisPath.FullName == folder) return false;
            else return true;
        }

        /// <summary>
        /// Checks that unused diagrams can be removed from the folder
        /// </summary>
        /// <param name="arg">Folder path</param>
        /// <returns></returns>
        bool IsRemoveUnusedDiagram(object arg)
        {
            // Uses the same rule as IsNewAddFolderCorrect: the project root or any known folder.
            if (IsEmptyProject) return false;
            string folder = $"{arg}";
            if (folder.IsEmpty()) return false;
            else if (Instance.ThisPath.FullName == folder) return true;
            else
            {
                var folderItem = GetFolderItem(folder);
                if (folderItem == null) return false;
                else return true;
            }
        }

        /// <summary>
        /// Checks that the project properties can be displayed
        /// works for project level
        /// </summary>
        /// <param name="arg">Folder path</param>
        /// <returns></returns>
        bool IsProjectProperties(object arg)
        {
            if (IsEmptyProject) return false;
            string folder = $"{arg}";
            if (folder.IsEmpty()) return false;
            else if (Instance.ThisPath.FullName == folder) return true;
            else return false;
        }
        /// <summary>
        /// Checks that the item is correct
        /// </summary>
        /// <param name="arg">Folder path</param>
        /// <returns></returns>
        bool IsItemCorrect(object arg)
        {
            // Enables generic rename, cut and copy for folders other than the root and for files
            // that belong to the project; links and references return false here.
            if (IsEmptyProject) return false;
            string folder = $"{arg}";
            if (folder.IsEmpty()) return false;
            else if (Instance.ThisPath.FullName == folder) return false;
            else
            {
                var folderItem = GetFolderItem(folder);
                if (folderItem != null) return true;
                else
                {
                    var fileItem = GetFileItem(folder);
                    if (fileItem == null) return false;
                    else if (fileItem.IsNotInProject) return false;
                    else return true;
                }
            }
        }
        void OnFileSetMain(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem == null) return;
            // Only diagrams can be main. ClearMain runs first so that at most one diagram carries
            // the flag after the change.
            if (!fileItem.IsDiagram) return;
            ClearMain();
            fileItem.Main = true;
            OnChangeInstance();
        }

        void ClearMain()
        {
            foreach (var item in Diagrams) item.Main = false;
        }
        /// <summary>
        /// Enabled only for an in-project diagram that is not already main, so the command is
        /// hidden on the current main diagram.
        /// </summary>
        bool FileItemNotMain(object arg)
        {
            string file = $"{arg}";
            if (file.IsEmpty()) return false;
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem == null) return false;
            else if (fileItem.IsNotInProject) return false;
            else if (!fileItem.IsDiagram) return false;
            else if (fileItem.Main) return false;
            else return true;
        }
        /// <summary>
        /// Item commands receive the tree item itself and forward its full path to the folder or
        /// file handler. Files outside the project are skipped.
        /// </summary>
        void OnItemCut(object obj)
        {
            var folderItem = obj as ProjectFolderItem;
            if (folderItem != null)
            {
                OnFolderCut(folderItem.ThisPath.FullName);
            }
            var fileItem = obj as ProjectFileItem;
            if (fileItem != null)
            {
                if (fileItem.IsNotInProject) return;
                OnFileCut(fileItem.ThisPath.FullName);
            }
        }
        void OnItemCopy(object obj)
        {
            var folderItem = obj as ProjectFolderItem;
            if (folderItem != null)
            {
                OnFolderCopy(folderItem.ThisPath.FullName);
            }
            var fileItem = obj as ProjectFileItem;
            if (fileItem != null)
            {
                if (fileItem.IsNotInProject) return;
                OnFileCopy(fileItem.ThisPath.FullName);
            }
        }
        /// <summary>
        /// Paste only applies when the target is a folder; other item types are ignored.
        /// </summary>
        void OnItemPaste(object obj)
        {
            var folderItem = obj as ProjectFolderItem;
            if (folderItem != null)
            {
                OnFolderPaste(folderItem.ThisPath.FullName);
            }
        }
        /// <summary>
        /// Checks each item type in turn. A reference goes to OnReferenceDelete by value, while
        /// files and links both go to OnFileDelete, which finds the matching item again.
        /// </summary>
        void OnItemDelete(object obj)
        {
            var reference = obj as ReferencesItem;
            if (reference != null)
            {
                OnReferenceDelete(reference.ItemValue);
            }
            var folderItem = obj as ProjectFolderItem;
            if (folderItem != null)
            {
                OnFolderDelete(folderItem.ThisPath.FullName);
            }
            var fileItem = obj as ProjectFileItem;
            if (fileItem != null)
            {
                if (fileItem.IsNotInProject) return;
                OnFileDelete(fileItem.ThisPath.FullName);
            }
            var linkItem = obj as ProjectLinkItem;
            if (linkItem != null)
            {
                OnFileDelete(linkItem.ThisPath.FullName);
            }
        }
        /// <summary>
        /// Rename only switches the item into edit mode; the tree's editor completes the change
        /// elsewhere.
        /// </summary>
        void OnItemRename(object obj)
        {
            var folderItem = obj as ProjectFolderItem;
            if (folderItem != null)
            {
                OnFolderRename(folderItem.ThisPath.FullName);
            }
            var fileItem = obj as ProjectFileItem;
            if (fileItem != null)
            {
                if (fileItem.IsNotInProject) return;
                OnFileRename(fileItem.ThisPath.FullName);
            }
        }
        void OnFolderDelete(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem folderItem = GetFolderItem(folder);
            if (folderItem == null) return;
            // The delete dialog has three results: Cancel leaves the folder alone, Abort calls
            // RemoveFolderItem with true, and OK calls it with false. Any other result removes
            // nothing but still refreshes the tree.
            ProjectItemDeleteWindow form = new ProjectItemDeleteWindow();
            form.LabelText = string.Format(Languages.Properties.Resources.FormProjectItemDeleteText, folderItem.DisplayName);
            form.Owner = Application.Current.MainWindow;
            form.ShowDialog();
            if (form.ThisDialogResult == System.Windows.Forms.DialogResult.Cancel) return;
            else if (form.ThisDialogResult == System.Windows.Forms.DialogResult.Abort)
            {
                Instance.RemoveFolderItem(folderItem, true);
            }
            else if (form.ThisDialogResult == System.Windows.Forms.DialogResult.OK)
            {
                Instance.RemoveFolderItem(folderItem, false);
            }
            OnChangeInstance();
        }
        void OnFileDelete(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            string name = Path.GetFileName(file);
            ProjectItemDeleteWindow form = new ProjectItemDeleteWindow();
            form.LabelText = string.Format(Languages.Properties.Resources.FormProjectItemDeleteText, name);
            form.Owner = Application.Current.MainWindow;
            form.ShowDialog();
            // Abort maps to true and OK to false; any other result leaves the value null and the
            // method returns without removing anything.
            bool? hide = null;
            if (form.ThisDialogResult == System.Windows.Forms.DialogResult.Cancel) return;
            else if (form.ThisDialogResult == System.Windows.Forms.DialogResult.Abort)
            {
                hide = true;
            }
            else if (form.ThisDialogResult == System.Windows.Forms.DialogResult.OK)
            {
                hide = false;
            }
            if (!hide.HasValue) return;
            // The path is tried as a file item first, then as a link. On the Abort path a backup
            // copy is written before removal, and the matching editor tab is closed before the
            // tree refreshes.
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem != null)
            {
                if (hide.Value) SaveBackup(fileItem.ThisPath.FullName);
                Instance.RemoveFileItem(fileItem, hide.Value);
                App.MainModel.RemoveTabItem(fileItem);
                OnChangeInstance();
            }
            else
            {
                ProjectLinkItem linkItem = GetLinkItem(file);
                if (linkItem != null)
                {
                    if (hide.Value) SaveBackup(linkItem.ThisPath.FullName);
                    Instance.RemoveLinkItem(linkItem, hide.Value);
                    App.MainModel.RemoveTabItem(linkItem);
                    OnChangeInstance();
                }
            }
        }

        void OnFileCut(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem == null) return;
            // The clipboard payload is "FileCut|||" followed by the full path, for example
            // "FileCut|||C:\proj\a.ext"; the paste handlers split on "|||" and take the last part.
            string command = "FileCut" + "|||" + fileItem.ThisPath.FullName;
            Clipboard.SetText(command);
        }
        void OnFileCopy(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem == null) return;
            string command = "FileCopy" + "|||" + fileItem.ThisPath.FullName;
            Clipboard.SetText(command);
        }
        /// <summary>
        /// The target must be the root or a known folder, and the clipboard must hold a
        /// dropped-file list or text starting with one of the four internal prefixes. Clipboard
        /// access errors, such as another process holding it, simply disable paste.
        /// </summary>
        bool ClipboardExistsPaste(object arg)
        {
            try
            {
                if (IsEmptyProject) return false;
                string folder = $"{arg}";
                if (folder.IsEmpty()) return false;
                if (Instance.ThisPath.FullName != folder)
                {
                    ProjectFolderItem folderItem = GetFolderItem(folder);
                    if (folderItem == null) return false;
                }
                if (Clipboard.ContainsFileDropList()) return true;
                else if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    if (text.StartsWith("FolderCut") ||
                        text.StartsWith("FolderCopy") ||
                        text.StartsWith("FileCut") ||
                        text.StartsWith("FileCopy"))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
        void OnFolderPaste(object obj)
        {
            string toFolder = $"{obj}";
            if (toFolder.IsEmpty()) return;
            ProjectFolderItem folderItem = GetFolderItem(toFolder);
            // An unknown target path falls back to the project root, so paste always has somewhere
            // to go.
            if (folderItem == null) folderItem = Instance;
            if (Clipboard.ContainsFileDropList())
            {
                var lstFiles = Clipboard.GetFileDropList();
                // The clipboard is cleared before the items are processed, so one cut or copy can
                // be pasted only once.
                Clipboard.Clear();
                foreach (string item in lstFiles)
                {
                    OnFolderPaste_ImportItem(folderItem, item);
                }
            }
            else if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                Clipboard.Clear();

                // The prefixes are checked independently, but each text starts with at most one of
                // them, so a single handler runs.
                if (text.StartsWith("FolderCut")) OnFolderPaste_FolderCut(folderItem, text);
                if (text.StartsWith("FolderCopy")) OnFolderPaste_FolderCopy(folderItem, text);

                if (text.StartsWith("FileCut")) OnFolderPaste_FileCut(folderItem, text);
                if (text.StartsWith("FileCopy")) OnFolderPaste_FileCopy(folderItem, text);
            }
        }
        /// <summary>
        /// Import all item (file or folder)
        /// </summary>
        /// <param name="item">toFolder</param>
        /// <param name="file">file</param>
        public void OnFolderPaste_ImportItem(ProjectFolderItem item, string file)
        {
            var fileInfo = new FileInfo(file);
            if (fileInfo.Attributes.HasFlag(FileAttributes.Directory))
            {
                item.ImportDirectory(file, false);
            }
            else
            {
                item.ImportFile(file, true);
            }
            OnChangeInstance();
            item.IsExpanded = true;
            item.IsSelected = true;
        }
        /// <summary>
        /// Move folders from commands
        /// </summary>
        /// <param name="command">Внутренняя команда</param>
        public void OnFolderPaste_FolderCut(ProjectFolderItem toFolder, string command)
        {
            try
            {
                // For "FolderCut|||C:\proj\A" the split gives ["FolderCut", "C:\proj\A"] and
                // LastOrDefault picks the path.
                string[] arr = command.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
                var item = arr.LastOrDefault();
                if (item.IsEmpty()) return;
                var folderItem = GetFolderItem(item);
                // Pasting a folder into the folder that already contains it does nothing. Any
                // exception, including a path that no longer matches a folder, ends the paste
                // silently through the catch.
                if (folderItem.Folder == toFolder) return;
                Instance.MoveFolderItem(folderItem, toFolder);
                OnChangeInstance();
                folderItem.IsExpanded = true;
                folderItem.IsSelected = true;
            }
            catch { }
        }
        void OnFolderPaste_FolderCopy(ProjectFolderItem toFolder, string command)
        {
            try
            {
                string[] arr = command.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
                var item = arr.LastOrDefault();
                if (item.IsEmpty()) return;
                var folderItem = GetFolderItem(item);
                if (folderItem.Folder == toFolder) return;
                // A copy is made by importing the source directory's contents under the target
                // rather than by moving the tree item, so the original folder stays where it was.
                var newFolderItem = toFolder.ImportDirectory(item, false);
                OnChangeInstance();
                newFolderItem.IsExpanded = true;
                newFolderItem.IsSelected = true;
            }
            catch { }
        }
        /// <summary>
        /// Move fileItem from commands
        /// </summary>
        /// <param name="command">Внутренняя команда</param>
        /// <param name="toFolder">В какую папку</param>
        public void OnFolderPaste_FileCut(ProjectFolderItem toFolder, string command)
        {
            try
            {
                string[] arr = command.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
                var item = arr.LastOrDefault();
                if (item.IsEmpty()) return;
                ProjectFileItem fileItem = GetFileItem(item);
                // A cut file is moved through the root's MoveFileItem, and its new parent is then
                // expanded and the item selected.
                Instance.MoveFileItem(fileItem, toFolder);
                OnChangeInstance();
                fileItem.Folder.IsExpanded = true;
                fileItem.IsSelected = true;
            }
            catch { }
        }
        void OnFolderPaste_FileCopy(ProjectFolderItem toFolder, string command)
        {
            try
            {
                string[] arr = command.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
                var item = arr.LastOrDefault();
                if (item.IsEmpty()) return;
                ProjectFileItem fileItem = GetFileItem(item);
                // A copy imports the source path into the target folder. The lookup result above
                // is not used, and the new item returned by ImportFile is the one selected.
                ProjectFileItem newFileItem = toFolder.ImportFile(item, true);
                OnChangeInstance();
                newFileItem.Folder.IsExpanded = true;
                newFileItem.IsSelected = true;
            }
            catch { }
        }
        void OnFolderCopy(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem folderItem = GetFolderItem(folder);
            if (folderItem == null) return;
            // The folder payload has the same "Kind|||path" shape as the file payloads; Explorer
            // cannot read this text as a file list.
            string command = "FolderCopy" + "|||" + folderItem.ThisPath.FullName;
            Clipboard.SetText(command);
        }
        void OnFolderCut(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem folderItem = GetFolderItem(folder);
            if (folderItem == null) return;
            string command = "FolderCut" + "|||" + folderItem.ThisPath.FullName;
            Clipboard.SetText(command);
        }
        /// <summary>
        /// Insert folder
        /// </summary>
        /// <param name="obj"></param>
        void OnFolderAddFolderExists(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) projectFolder = Instance;
            projectFolder.IsExpanded = true;
            var dlg = new CommonOpenFileDialog();
            dlg.IsFolderPicker = true;

            // The dialog carries an extra checkbox; when it is ticked, the chosen directory is
            // imported as links instead of copies.
            CommonFileDialogCheckBox checkAddLink = new CommonFileDialogCheckBox("checkAsLink", Languages.Properties.Resources.AddFilesAsLink, false);

            dlg.Controls.Add(checkAddLink);
            try { dlg.InitialDirectory = Settings.Instance.PreviousDirectory; }
            catch { }
            if (dlg.ShowDialog(App.MainWindowHandle) != CommonFileDialogResult.Ok) return;
            // The remembered directory becomes the parent of the picked folder, so the next dialog
            // opens one level above the last choice.
            Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);
            bool load_as_link = checkAddLink.IsChecked;
            var newProjectFolder = projectFolder.ImportDirectory(dlg.FileName, load_as_link);
            OnChangeInstance();
            newProjectFolder.IsExpanded = true;
            newProjectFolder.IsSelected = true;
        }

        /// <summary>
        /// Asks for a directory and hands it to CorrectPathLinks on the chosen project folder.
        /// Unlike the add handlers, an unknown folder path stops here instead of falling back to
        /// the root.
        /// </summary>
        void OnCorrectPathLinks(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) return;
            projectFolder.IsExpanded = true;
            var dlg = new CommonOpenFileDialog();
            dlg.IsFolderPicker = true;
            try { dlg.InitialDirectory = Settings.Instance.PreviousDirectory; }
            catch { }
            if (dlg.ShowDialog(App.MainWindowHandle) != CommonFileDialogResult.Ok) return;
            // Here the picked folder itself is remembered, not its parent.
            Settings.Instance.PreviousDirectory = dlg.FileName;
            projectFolder.CorrectPathLinks(dlg.FileName);
            OnChangeInstance();
            projectFolder.IsExpanded = true;
            projectFolder.IsSelected = true;
        }

        /// <summary>
        /// New sub folder
        /// </summary>
        /// <param name="obj"></param>
        void OnFolderNewFolder(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) projectFolder = Instance;
            projectFolder.IsExpanded = true;
            // The name is unique against directories in the project's own directory and against
            // the target folder's subfolders; see GenerateNameFolder.
            string name = GenerateNameFolder(projectFolder);
            ProjectFolderItem newItem = projectFolder.AddFolder(name);
            OnChangeInstance();
            // The tree needs the new node before it can start in-place editing, so the request is
            // queued at Render priority instead of being raised at once.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                StartEditFolderItem?.Invoke(this, newItem);
            }), DispatcherPriority.Render);
        }
        void OnImportAllFrom(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null)
            {
                // A path equal to the root's path selects the root; any other unknown path stops
                // the command.
                if (Instance.ThisPath.FullName == folder) projectFolder = Instance;
            }
            if (projectFolder == null) return;
            projectFolder.IsExpanded = true;

            if (MessageBox.Show(
                Languages.Properties.Resources.ProjectImportAllQuestion,
                Languages.Properties.Resources.ProjectImportAllCaption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.No) return;

            // After confirmation, the folder's own directory on disk is imported into the same
            // tree folder without the link option, which pulls in files present on disk but not
            // yet listed.
            projectFolder.ImportDirectory(projectFolder.ThisPath.FullName, false);
            OnChangeInstance();
            projectFolder.IsExpanded = true;
            projectFolder.IsSelected = true;
        }
        /// <summary>
        /// Insert fileItem
        /// </summary>
        /// <param name="obj"></param>
        void OnFolderAddExists(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) projectFolder = Instance;
            projectFolder.IsExpanded = true;
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Multiselect = true;
            string ext = Variables.DiagramExtension;
            // For a diagram extension "ext" the filter reads "Diagram files (*.ext)|*.ext|All
            // files (*.*)|*.*", with the labels coming from the localized resources.
            ofd.Filter = Languages.Properties.Resources.DiagramFiles + " (*." + ext + ")|*." + ext + "|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
            try { ofd.InitialDirectory = Settings.Instance.PreviousDirectory; }
            catch { }
            ProjectFileItem retFileItem = null;
            if (ofd.ShowDialog().GetValueOrDefault())
            {
                // Every selected file is imported in dialog order and the remembered directory is
                // updated each time. Only the item returned for the last file is expanded and
                // selected.
                foreach (string item in ofd.FileNames)
                {
                    Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(item);
                    retFileItem = projectFolder.ImportFile(item, true);
                }
                OnChangeInstance();
                if (retFileItem != null)
                {
                    retFileItem.Folder.IsExpanded = true;
                    retFileItem.IsSelected = true;
                }
            }
        }
        /// <summary>
        /// Addlinks
        /// </summary>
        /// <param name="obj"></param>
        void OnFolderAddLinkExists(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) projectFolder = Instance;
            projectFolder.IsExpanded = true;
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Multiselect = true;
            string ext = Variables.DiagramExtension;
            ofd.Filter = Languages.Properties.Resources.DiagramFiles + " (*." + ext + ")|*." + ext + "|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
            try { ofd.InitialDirectory = Settings.Instance.PreviousDirectory; }
            catch { }
            ProjectLinkItem retLinkItem = null;
            if (ofd.ShowDialog().GetValueOrDefault())
            {
                foreach (string item in ofd.FileNames)
                {
                    Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(item);
                    // ImportLink adds a reference to the file at its current location instead of
                    // importing the file.
                    retLinkItem = projectFolder.ImportLink(item);
                }
                OnChangeInstance();
                if (retLinkItem != null)
                {
                    retLinkItem.Folder.IsExpanded = true;
                    retLinkItem.IsSelected = true;
                }
            }
        }
        /// <summary>
        /// Add link web
        /// </summary>
        /// <param name="obj"></param>
        void OnFolderAddUrlLinkExists(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) projectFolder = Instance;
            projectFolder.IsExpanded = true;

            AddWebLinkWindow addWebLink = new AddWebLinkWindow();
            addWebLink.Owner = Application.Current.MainWindow;
            ProjectLinkItem retLinkItem = null;
            if (addWebLink.ShowDialog().GetValueOrDefault())
            {
                string fileName = addWebLink.FileName;
                // A name typed without an extension, such as "Report", becomes "Report.process"
                // before the link is created.
                if (Path.GetExtension(fileName) == "") fileName += ".process";
                retLinkItem = projectFolder.ImportLink(fileName, addWebLink.UrlLink);
                OnChangeInstance();
                if (retLinkItem != null)
                {
                    retLinkItem.Folder.IsExpanded = true;
                    retLinkItem.IsSelected = true;
                }
            }
        }
        void OnUrlLinkShowProperty(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            ProjectLinkItem linkItem = GetLinkItem(file);
            if (linkItem == null) return;
            AddWebLinkWindow addWebLink = new AddWebLinkWindow();
            addWebLink.Owner = Application.Current.MainWindow;
            addWebLink.FileName = linkItem.DisplayName;
            addWebLink.UrlLink = linkItem.UrlLink;
            // The dialog opens in edit mode showing the current name, URL and flags, but on OK
            // only the two update flags are written back to the link.
            addWebLink.UrlLinkUpdateOpenProject = linkItem.UrlLinkUpdateOpenProject;
            addWebLink.UrlLinkUpdatePublish = linkItem.UrlLinkUpdatePublish;
            addWebLink.IsEdit = true;
            if (addWebLink.ShowDialog().GetValueOrDefault())
            {
                linkItem.UrlLinkUpdateOpenProject = addWebLink.UrlLinkUpdateOpenProject;
                linkItem.UrlLinkUpdatePublish = addWebLink.UrlLinkUpdatePublish;
                OnChangeInstance();
            }
        }

        /// <summary>
        /// New fileItem
        /// </summary>
        /// <param name="obj"></param>
        void OnFolderAddNew(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) projectFolder = Instance;
            projectFolder.IsExpanded = true;

            // NewDiagram creates the diagram with an empty name argument, and in-place editing of
            // the new node is then started through the dispatcher so the user can rename it at
            // once.
            ProjectFileItem newItem = App.MainModel.NewDiagram(projectFolder, "");
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                StartEditFileItem?.Invoke(this, newItem);
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Remove all unused diagrams
        /// </summary>
        /// <param name="obj"></param>
        void RemoveUnusedDiagram(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem projectFolder = GetFolderItem(folder);
            if (projectFolder == null) projectFolder = Instance;
            // Only reports candidates to the log; nothing is deleted until the user confirms
            // through the log entry's command, which leads to RemoveFileItems.
            RemoveUnusedDiagramProcessed(projectFolder);
        }
        void OnProjectProperties(object obj)
        {
            // An index of -1 opens the properties window without asking for a particular tab.
            ShowProjectProperties(-1);
        }

        public void ShowProjectProperties(int indexTab)
        {
            try
            {
                ProjectPropertiesWindow projectProperties = new ProjectPropertiesWindow();
                projectProperties.Owner = Application.Current.MainWindow;
                // The window works on a copy, so cancelling discards its edits; only an OK result
                // replaces Properties with a copy of the edited object. Any exception, for example
                // with no project file yet, closes silently.
                projectProperties.Properties = Properties.Copy();
                projectProperties.ProjectFullName = ProjectFile.FullName;
                projectProperties.IndexTab = indexTab;
                if (projectProperties.ShowDialog().GetValueOrDefault())
                {
                    Properties = projectProperties.Properties.Copy();
                }
            }
            catch { }
        }
        /// <summary>
        /// The check is only that the path names a file item inside the project; unsaved edits
        /// inside the diagram are not examined.
        /// </summary>
        bool FileItemNotSaved(object arg)
        {
            string file = $"{arg}";
            if (file.IsEmpty()) return false;
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem == null) return false;
            else if (fileItem.IsNotInProject) return false;
            else return true;
        }
        void OnFileRename(object obj)
        {
            string file = $"{obj}";
            if (file.IsEmpty()) return;
            ProjectFileItem fileItem = GetFileItem(file);
            if (fileItem == null) return;
            if (fileItem.IsNotInProject) return;
            fileItem.IsEditMode = true;
        }
        void OnFolderRename(object obj)
        {
            string folder = $"{obj}";
            if (folder.IsEmpty()) return;
            ProjectFolderItem folderItem = GetFolderItem(folder);
            if (folderItem == null) return;
            folderItem.IsEditMode = true;
        }
        #endregion

        /// <summary>
        /// Returns the main chart. If there is no such chart, it takes it and makes it main
        /// </summary>
        /// <returns></returns>
        public DiagramViewModel GetMainDiagram()
        {
            // When a main diagram exists it is passed to ClearMainFlag on every call, because the
            // flag read below only ever holds true.
            DiagramViewModel mainDiagram = Instance.GetMainDiagram();
            if (mainDiagram != null)
            {
                if (IsFirstGetMainDiagram)
                {
                    Instance.ClearMainFlag(mainDiagram);
                    IsFirstGetMainDiagram = true;
                }
                return mainDiagram;
            }
            else
            {
                // With no main diagram, every flag is cleared and the first diagram is promoted.
                // If the project has no diagrams at all, a new one is created in the root,
                // promoted, and then fetched again.
                Instance.ClearMainFlag(null);
                mainDiagram = Instance.SetMainFirst();
                if (mainDiagram != null) return mainDiagram;
                App.MainModel.NewDiagram(Instance, "");
                Instance.SetMainFirst();
                return Instance.GetMainDiagram();
            }
        }

        /// <summary>
        /// Сохраняет резервную копию файла
        /// </summary>
        /// <param name="fileName">Полный путь к файлу</param>
        public void SaveBackup(string fileName)
        {
            // The backup keeps the file's own extension; project saves use the other overload to
            // pass the project extension explicitly.
            SaveBackup(fileName, Path.GetExtension(fileName), false);
        }
        /// <summary>
        /// Сохраняет резервную копию файла
        /// </summary>
        /// <param name="fileName">Полный путь к файлу</param>
        public void SaveBackup(string fileName, string _ext, bool isNotInProject = false)
        {
            try
            {
                if (!File.Exists(fileName)) return;
                DirectoryInfo pathBackup = null;
                try
                {
                    pathBackup = App.MainModel.Project.BackupPath;
                }
                catch { }
                // Files outside the project, or a missing project backup path, put their backups
                // in a ".backup" folder next to the file itself.
                if (pathBackup == null | isNotInProject)
                {
                    pathBackup = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(fileName), ".backup"));
                }
                // Refresh is needed because the DirectoryInfo may be cached from earlier, and the
                // folder could have been removed since then.
                pathBackup.Refresh();
                if (!pathBackup.Exists)
                {
                    pathBackup.Create();
                    pathBackup = new DirectoryInfo(pathBackup.FullName);
                    pathBackup.Attributes |= FileAttributes.Hidden;
                }
                _ext = _ext.TrimStart(new char[] { '.' });
                // Backups are named "name [n].ext". The loop leaves ok at the first free slot and
                // max_ok at the highest existing one. With "[1]" and "[2]" present it ends with
                // max_ok = "[2]" and ok = "[3]"; with none present max_ok stays empty and ok is
                // "[1]".
                int i = 1;
                var ok = Path.Combine(pathBackup.FullName, Path.GetFileNameWithoutExtension(fileName) + $" [{i}].{_ext}");

                var max_ok = "";
                while (File.Exists(ok))
                {
                    // When all twenty slots exist, the loop reaches i = 21 with ok = "[20]". If
                    // "[20]" already matches the file, nothing is written. Otherwise every slot
                    // shifts down by one ("[2]" becomes "[1]" and so on, dropping the old "[1]"),
                    // which frees "[20]" for the new copy.
                    if (i > 20)
                    {
                        if (ClassSystem.CalculateHash(ok) == ClassSystem.CalculateHash(fileName)) return;
                        int ii = 2;
                        while (ii <= 20)
                        {
                            try
                            {
                                var del = Path.Combine(pathBackup.FullName, Path.GetFileNameWithoutExtension(fileName) + $" [{ii - 1}].{_ext}");
                                var ren = Path.Combine(pathBackup.FullName, Path.GetFileNameWithoutExtension(fileName) + $" [{ii}].{_ext}");
                                if (File.Exists(del)) File.Delete(del);
                                File.Move(ren, del);
                                if (File.Exists(ren)) File.Delete(ren);
                            }
                            catch { }
                            ii++;
                        }
                        break;
                    }
                    max_ok = ok;
                    ok = Path.Combine(pathBackup.FullName, Path.GetFileNameWithoutExtension(fileName) + $" [{i}].{_ext}");
                    i++;
                }

                // If the newest existing backup hashes the same as the file, no new copy is made,
                // so repeated saves of unchanged content do not fill the slots.
                if (max_ok.Length > 0)
                {
                    var hash_max_ok = ClassSystem.CalculateHash(max_ok);
                    var hash_fileName = ClassSystem.CalculateHash(fileName);

                    if (hash_max_ok == hash_fileName) return;
                }

                File.Copy(fileName, ok, true);
                // The copy's write time is set to now so that DeleteOldBackups measures its age
                // from when the backup was taken rather than from the source file's last edit.
                File.SetLastWriteTime(ok, DateTime.Now);
            }
            catch { }
        }
        static void DeleteOldBackups(DirectoryInfo backupPath)
        {
            // A file is removed only if the later of its creation and last-write times is over
            // thirty days old and its name ends in " [digits].ext", the SaveBackup naming. Other
            // files in the folder are kept, and errors on single files are skipped.
            DateTime actualDate = DateTime.Now.AddDays(-30);
            foreach (FileInfo item in backupPath.GetFiles())
            {
                try
                {
                    DateTime date = item.CreationTime > item.LastWriteTime ? item.CreationTime : item.LastWriteTime;
                    if ((date < actualDate)
                        && (Regex.IsMatch(item.Name, " \\[\\d+\\]\\.[^.]+$"))) item.Delete();
                }
                catch { }
            }
        }

        /// <summary>
        /// Закрывает проект с подтверждением
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Returns true when closing may go ahead: nothing changed, the user chose Yes (the
            // project is saved first), or the user chose No. Cancel or closing the message box
            // returns false.
            if (StateChanged)
            {
                switch (MessageBox.Show(
                    string.Format(Languages.Properties.Resources.SaveAfterCloseProjectMessage, Header),
                    Languages.Properties.Resources.SaveAfterCloseTitle,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question))
                {
                    case MessageBoxResult.Yes: Save(); return true;
                    case MessageBoxResult.No: return true;
                    default: return false;
                }
            }
            return true;
        }

        public void Save()
        {
            try
            {
                // A project never written to disk goes through SaveAs. Otherwise the current file
                // is backed up before ToFile overwrites it, and any exception is swallowed.
                if (ProjectFile == null) SaveAs();
                else
                {
                    SaveBackup(ProjectFile.FullName, Variables.ProjectExtension, false);
                    ToFile(ProjectFile.FullName);
                }
            }
            catch { }
        }
        public void SaveAs()
        {
            // When the main model holds a pending path for a project being created, the project is
            // written there without a dialog. That path is then cleared whether or not the write
            // succeeded.
            if (App.MainModel.CreateProject_FullPathProject.IsNotEmpty())
            {
                try
                {
                    Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(App.MainModel.CreateProject_FullPathProject);
                    ToFile(App.MainModel.CreateProject_FullPathProject);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.StackTrace, ex.Message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                App.MainModel.CreateProject_FullPathProject = "";
            }
            else
            {

                string ext = Variables.ProjectExtension;
                SaveFileDialog saveFileDialog = new SaveFileDialog();

                saveFileDialog.Title = Languages.Properties.Resources.SaveProjectAs;
                saveFileDialog.FileName = Header;
                saveFileDialog.Filter = Languages.Properties.Resources.ProjectFiles + " (*." + ext + ")|*." + ext + "|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
                saveFileDialog.InitialDirectory = Settings.Instance.PreviousDirectory;
                if (saveFileDialog.ShowDialog().GetValueOrDefault())
                {
                    try
                    {
                        Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(saveFileDialog.FileName);
                        ToFile(saveFileDialog.FileName);
                        // Only the dialog branch asks the main model to update the window title
                        // after writing.
                        App.MainModel.OnChangeTitle();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Вызывать при любом изменении состояния проекта
        /// </summary>
        public void OnChangeInstance()
        {
            // Does nothing while App.MainModel is null. Otherwise it updates the project
            // statistics and tells the tree to rebuild Children.
            if (App.MainModel != null)
            {
                App.MainModel.UpdateStatProject();
                OnPropertyChanged("Children");
            }
        }

        /// <summary>
        /// Calculates the hash of the project state
        /// </summary>
        /// <returns></returns>
        public int CalculateHash()
        {
            // Computing the hash refreshes the tree binding first and fills null property fields
            // with empty values, so the call changes state as well as reading it.
            OnChangeInstance();
            // A 17/23 multiply-add hash. Each value h gives hash = hash * 23 + h, so starting from
            // 17 one reference with hash 5 yields 17 * 23 + 5 = 396. The sum wraps around in the
            // default unchecked integer arithmetic instead of failing.
            int hash = 17;
            // References and properties only count for a non-empty project; folders, files and
            // links below always count.
            if (!IsEmptyProject)
            {
                if (References != null)
                {
                    if (References.Items == null) References.Items = new ReferencesItemCollection();
                    foreach (ReferencesItem row in References.Items)
                    {
                        hash = hash * 23 + row.DisplayName.GetHashCode();
                    }
                }
                if (Properties != null)
                {
                    if (Properties.RobotName == null) Properties.RobotName = "";
                    if (Properties.RobotVersion == null) Properties.RobotVersion = "";
                    if (Properties.Description == null) Properties.Description = "";
                    if (Properties.InParams == null) Properties.InParams = new System.Collections.Generic.List<ParamObject>();
                    if (Properties.OutParams == null) Properties.OutParams = new System.Collections.Generic.List<ParamObject>();
                    hash = hash * 23 + Properties.RobotName.GetHashCode();
                    hash = hash * 23 + Properties.RobotVersion.GetHashCode();
                    hash = hash * 23 + Properties.Description.GetHashCode();
                    hash = hash * 23 + Properties.AllowedRunWithoutConfirm.GetHashCode();
                    hash = hash * 23 + Properties.PythonModules.GetHashCode();
                    hash = hash * 23 + Properties.DisableVisibleInParams.GetHashCode();
                    hash = hash * 23 + Properties.DisableVisibleOutParams.GetHashCode();
                    hash = hash * 23 + Properties.TotalBlockExecutionDelay.GetHashCode();
                    hash = hash * 23 + Properties.ModelAutoDesigner.GetHashCode();
                    hash = hash * 23 + Properties.ModelAIServer.GetHashCode();
                    foreach (ParamObject row in Properties.InParams)
                    {
                        hash = hash * 23 + row.Name.GetHashCode();
                        hash = hash * 23 + row.Type.GetHashCode();
                        hash = hash * 23 + row.TypeField.GetHashCode();
                        hash = hash * 23 + row.Title.GetHashCode();
                        hash = hash * 23 + row.Description.GetHashCode();
                        hash = hash * 23 + row.Required.GetHashCode();
                    }
                    foreach (ParamObject row in Properties.OutParams)
                    {
                        hash = hash * 23 + row.Name.GetHashCode();
                        hash = hash * 23 + row.Type.GetHashCode();
                        hash = hash * 23 + row.Description.GetHashCode();
                    }
                    // Properties.Settings is not null-guarded above, unlike InParams and
                    // OutParams.
                    foreach (SettingObject row in Properties.Settings)
                    {
                        hash = hash * 23 + row.Name.GetHashCode();
                        hash = hash * 23 + row.Type.GetHashCode();
                        hash = hash * 23 + row.Description.GetHashCode();
                    }
                }
            }
            foreach (var row in Instance.GetAllFolders())
            {
                hash = hash * 23 + row.DisplayName.GetHashCode();
                if (row.Folder != null)
                {
                    hash = hash * 23 + row.Folder.DisplayName.GetHashCode();
                }
            }
            foreach (var row in Instance.GetAllFiles())
            {
                // Multiplying by 2 for the main diagram makes a change of main flag alter the hash
                // even though the file list is the same. Showing, Pinned and TabIndexOrder are
                // included, so opening, pinning or reordering tabs also counts as a change.
                hash = hash * 23 + row.DisplayName.GetHashCode() * (row.Main ? 2 : 1);
                hash = hash * 23 + row.Showing.GetHashCode();
                hash = hash * 23 + row.Pinned.GetHashCode();
                hash = hash * 23 + row.TabIndexOrder.GetHashCode();
                if (row.Folder != null)
                {
                    hash = hash * 23 + row.Folder.DisplayName.GetHashCode();
                }
            }
            foreach (var row in Instance.GetAllLinks())
            {
                // Links are keyed by full path instead of display name, so retargeting a link to
                // another location marks the project as changed.
                hash = hash * 23 + row.FullPath.GetHashCode();
                hash = hash * 23 + row.UrlLink.GetHashCode();
                hash = hash * 23 + row.UrlLinkUpdateOpenProject.GetHashCode();
                hash = hash * 23 + row.UrlLinkUpdatePublish.GetHashCode();
                hash = hash * 23 + row.Showing.GetHashCode();
                hash = hash * 23 + row.Pinned.GetHashCode();
                hash = hash * 23 + row.TabIndexOrder.GetHashCode();
                if (row.Folder != null)
                {
                    hash = hash * 23 + row.Folder.DisplayName.GetHashCode();
                }
            }
            return hash;
        }

        /// <summary>
        /// Проверить все диаграммы на случай их изменения
        /// </summary>
        /// <returns></returns>
        public bool CheckNeedRebuild()
        {
            // Returns true as soon as any diagram reports unsaved edits or a version difference;
            // errors on one diagram are skipped and checking moves on to the next.
            try
            {
                foreach (var row in Diagrams)
                {
                    try
                    {
                        if (row.Diagram.IsChanged || row.Diagram.DifferentVersion) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Calls LockVersion on every diagram, ignoring failures on any of them.
        /// </summary>
        public void LockVersion()
        {
            try
            {
                foreach (var row in Diagrams)
                {
                    try
                    {
                        row.Diagram.LockVersion();
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Автоматическая генерация имени для новой диаграммы
        /// </summary>
        /// <returns></returns>
        internal string GenerateNameDiagram()
        {
            // The name starts at "<NewDiagram> 1" and the number rises while a diagram file with
            // that name exists in the project's own directory.
            int i = 1;
            string fileName = string.Format("{0} {1}", Languages.Properties.Resources.NewDiagram, i);
            if (ProjectFile != null)
            {
                var folderPath = ProjectFile.DirectoryName;
                string newPath = Path.Combine(folderPath, fileName + "." + Variables.DiagramExtension);
                while (File.Exists(newPath))
                {
                    i++;
                    fileName = string.Format("{0} {1}", Languages.Properties.Resources.NewDiagram, i);
                    newPath = Path.Combine(folderPath, fileName + "." + Variables.DiagramExtension);
                }
            }
            // After the disk check, the number also rises past any project diagram whose short
            // name matches, ignoring case. Setting ii to -1 restarts the scan from the first
            // diagram after each bump. For example, with "… 1" on disk and a diagram named "… 2",
            // the result is "… 3".
            var diagrams = Diagrams;
            if (diagrams.Length > 0)
            {
                for (int ii = 0; ii < diagrams.Length; ii++)
                {
                    if (diagrams[ii].Diagram.ShortDisplayName.ToLower() == fileName.ToLower())
                    {
                        i++;
                        fileName = string.Format("{0} {1}", Languages.Properties.Resources.NewDiagram, i);
                        ii = -1;
                    }
                    else
                    {
                    }
                }
            }
            return fileName;
        }
        /// <summary>
        /// Автоматическая генерация имени для новой папки
        /// </summary>
        /// <param name="mainFolder">В какой папке (ссылка на папку)</param>
        /// <returns></returns>
        internal string GenerateNameFolder(ProjectFolderItem mainFolder)
        {
            // Disk collisions are checked only against directories directly in the project file's
            // directory, not inside mainFolder's own path.
            int i = 1;
            string folderName = string.Format("{0} {1}", Languages.Properties.Resources.NewFolder, i);
            if (ProjectFile != null)
            {
                var folderPath = ProjectFile.DirectoryName;
                string newPath = Path.Combine(folderPath, folderName);
                while (Directory.Exists(newPath))
                {
                    i++;
                    folderName = string.Format("{0} {1}", Languages.Properties.Resources.NewFolder, i);
                    newPath = Path.Combine(folderPath, folderName);
                }
            }
            // Sibling names in mainFolder are compared without regard to case, and the scan
            // restarts after each bump so earlier siblings are checked against the new number too.
            for (int ii = 0; ii < mainFolder.Folders.Count; ii++)
            {
                if (mainFolder.Folders[ii].DisplayName.ToLower() == folderName.ToLower())
                {
                    i++;
                    folderName = string.Format("{0} {1}", Languages.Properties.Resources.NewFolder, i);
                    ii = -1;
                }
                else
                {
                }
            }
            return folderName;
        }

        /// <summary>
        /// To file
        /// </summary>
        /// <param name="fileName">Файл</param>
        internal void ToFile(string fileName)
        {
            try
            {
                var prevProjectFile = ProjectFile;
                // Setting ProjectFile here runs the setter's backup-folder creation and cleanup
                // for the target location before anything is written.
                ProjectFile = new FileInfo(fileName);
                // The root is re-anchored to the new file's directory before the main diagram is
                // resolved, so relative paths follow the new location.
                Instance.SetData(null, ProjectFile.DirectoryName);
                GetMainDiagram();
                // When the only diagram is still outside the project, it is exported first. If it
                // is still outside afterwards, for example because the export dialog was
                // cancelled, the method returns without writing the project file.
                if (IsEmptyProject)
                {
                    foreach (var item in Diagrams)
                    {
                        if (item.IsDiagram && item.IsNotInProject)
                        {
                            item.Diagram.ExportToFileAs();
                            if (item.IsNotInProject) return;
                        }
                    }
                }
                // Saving under a different path deletes the previous project file from disk and
                // removes it from the recent-projects list.
                if (prevProjectFile != null && ProjectFile.FullName != prevProjectFile.FullName)
                {
                    if (App.MainModel.LastTenProjects.Contains(prevProjectFile.FullName)) App.MainModel.LastTenProjects.Remove(prevProjectFile.FullName);
                    File.Delete(prevProjectFile.FullName);
                }
                Header = ProjectFile.Name;
                SaveToFile(fileName);
                // The baseline hash is updated only after the write succeeds, so a failed save
                // keeps StateChanged true.
                previousHash = CalculateHash();

                App.MainModel?.EnsureSolutionForStandaloneProject(this);
            }
            catch (Exception ex)
            {
                // Exceptions from the steps above, including the rethrow from SaveToFile, are
                // logged here and not passed on to the caller.
                App.cLog.Error(ex);
            }
        }
        /// <summary>
        /// Save to file
        /// </summary>
        /// <param name="fileName">Файл</param>
        internal void SaveToFile(string fileName)
        {
            try
            {
                ProjectObject projectObject = Instance.ToProjectObject();
                // The executing assembly's version is stamped into the saved object on each save.
                projectObject.ProductVersion = $"{Assembly.GetExecutingAssembly().GetName().Version}";
                // References are stored by their values; FromFile rebuilds ReferencesItem objects
                // from those values.
                foreach (var row in References.Items)
                {
                    projectObject.References.Items.Add(row.ItemValue);
                }
                // A null Properties is replaced with a default object before serializing, so the
                // saved JSON always carries a properties section.
                if (this.Properties == null) this.Properties = new PropertiesObject();
                projectObject.Properties = this.Properties.Copy();
                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(projectObject, Newtonsoft.Json.Formatting.Indented).ToString();
                File.WriteAllText(fileName, jsonString, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                // The rethrow lets ToFile skip its hash reset and follow-up steps when the write
                // fails.
                throw;
            }
        }
        /// <summary>
        /// From file
        /// </summary>
        /// <param name="fileName">Файл</param>
        internal void FromFile(string fileName)
        {
            string jsonString;
            try
            {
                jsonString = File.ReadAllText(fileName, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool lastVersionProject = false;
            // Text that still uses the misspelled key "RealtivePath" is rewritten to
            // "RelativePath" before parsing, and the project is flagged as older-format for the
            // path correction and import offer below.
            if (jsonString.Contains("\"RealtivePath\""))
            {
                lastVersionProject = true;
                jsonString = jsonString.Replace("\"RealtivePath\"", "\"RelativePath\"");
            }

            ProjectObject json = null;
            if (json == null)
            {
                try
                {
                    json = Newtonsoft.Json.JsonConvert.DeserializeObject<ProjectObject>(jsonString);
                }
                catch { }
            }
            // If the text does not parse as a ProjectObject, it is tried as a bare JSON array of
            // file entries and wrapped in a ProjectObject with version "1.00" and the dark theme
            // off. If both attempts fail, an empty project is loaded.
            if (json == null)
            {
                try
                {
                    var jsonOld = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ProjectFileObject>>(jsonString);
                    json = new ProjectObject();
                    json.Version = "1.00";
                    json.IsDarkTheme = false;
                    json.Files.AddRange(jsonOld);
                }
                catch { }
            }
            if (json == null) json = new ProjectObject();
            // Assigning ProjectFile runs the backup-folder setup before the tree is cleared and
            // refilled from the parsed object.
            ProjectFile = new FileInfo(fileName);

            Header = ProjectFile.Name;
            Instance.Clear(ProjectFile.DirectoryName);

            if (json.References == null) json.References = new ReferencesObject();
            if (References == null) References = new ReferencesFolder();
            References.Items.Clear();
            foreach (var item in json.References.Items)
            {
                References.Items.Add(new ReferencesItem(item));
            }
            // Saved references are restored first and the default references are added afterwards.
            References.AddDefaultReferences();
            if (json.Properties == null) json.Properties = new PropertiesObject();
            this.Properties = json.Properties.Copy();

            // The project's stored version is pushed into the shared settings and the main model's
            // version index before the tree is built.
            Settings.Instance.ProjectVersion = json.Version;
            App.MainModel.SetIndexProjectVersion();

            MessageBoxResult res;
            if (lastVersionProject)
            {
                // Older-format projects get their relative paths corrected. The user may then
                // import the project's whole directory into the root, which adds files found on
                // disk that the list did not contain.
                json.CorrectRelativePath();
                res = MessageBox.Show(Languages.Properties.Resources.ProjectLastVersionQuestion, Languages.Properties.Resources.ProjectLastVersionCaption, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res != MessageBoxResult.Yes) { }
                else Instance.ImportDirectory(ProjectFile.DirectoryName, false);
            }

            // The progress bar is sized by the number of diagram-extension files listed in the
            // parsed object; FromProjectObject then builds the tree while it is shown.
            int countDiagramItems = json.GetCountFiles("." + Variables.DiagramExtension);
            App.MainModel.cShowProgress ??= new ClassShowProgress();
            App.MainModel.cShowProgress.StartProgress(Languages.Properties.Resources.LoadProjectProgressText, countDiagramItems, false);

            Instance.FromProjectObject(json, lastVersionProject);

            App.MainModel.cShowProgress.StopProgress();

            // At most one hint is logged, as soon as any loaded diagram reports new blocks
            // available.
            foreach (var item in Diagrams)
            {
                if (item.Diagram.IsExistsNewBlocks)
                {
                    LogItem log = new LogItem()
                    {
                        Text = Languages.Properties.Resources.PressCtrlRForUpdate
                    };
                    log.ForegroundColor = System.Windows.Media.Colors.DarkGreen;
                    App.MainModel.LogViewModel.AddLog(log);
                    break;
                }
            }

            previousHash = CalculateHash();
            App.MainModel.ClearNavigation();
            // Loading ends with Save, which backs up the opened file and writes it back in the
            // current format right after the baseline hash is taken.
            Save();
        }

        /// <summary>
        /// Returns a link to the element
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        internal ProjectFileItem GetFileItem(DiagramViewModel content)
        {
            // Matches by reference identity of the diagram view model, not by file name.
            foreach (var item in Diagrams)
            {
                if (item.Diagram == content) return item;
            }
            return null;
        }
        /// <summary>
        /// Возвращает ссылку на элемент (по полному пути)
        /// </summary>
        /// <param name="fullName">Полный путь файла</param>
        /// <returns></returns>
        internal ProjectFileItem GetFileItem(string fullName)
        {
            var items = Instance.GetAllFiles();
            for (int i = 0; i < items.Length; i++)
            {
                // Paths are compared with exact, case-sensitive string equality, so the caller
                // must pass the same full path form the tree holds.
                if (items[i].ThisPath.FullName == fullName) return items[i];
            }
            return null;
        }
        internal ProjectLinkItem GetLinkItem(string fullName)
        {
            var items = Instance.GetAllLinks();
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].ThisPath.FullName == fullName) return items[i];
            }
            return null;
        }
        /// <summary>
        /// Возвращает ссылку на элемент (по полному пути)
        /// </summary>
        /// <param name="fullName">Полный путь директории</param>
        /// <returns></returns>
        internal ProjectFolderItem GetFolderItem(string fullName)
        {
            var items = Instance.GetAllFolders();
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].ThisPath.FullName == fullName) return items[i];
            }
            return null;
        }
        /// <summary>
        /// Проверяет, существует ли элемент в проекте или нет
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        internal bool ContainsDiagram(DiagramViewModel content)
        {
            foreach (var item in Diagrams)
            {
                if (item.Diagram == content) return true;
            }
            return false;
        }
        /// <summary>
        /// Удаляет элемент
        /// </summary>
        /// <param name="content"></param>
        internal void RemoveDiagram(DiagramViewModel content)
        {
            Instance.RemoveDiagram(content);
        }
        /// <summary>
        /// Переносит элемент из одного места в другое
        /// </summary>
        /// <param name="fileItem"></param>
        /// <param name="fileName"></param>
        internal void MoveFileItem(ProjectFileItem fileItem, string fileName)
        {
            // RemoveFileItem deletes the file at the item's current path from disk and takes the
            // item out of the tree. If fileName is already a file item, the method stops after
            // that removal.
            RemoveFileItem(fileItem);
            var oldFileItem = GetFileItem(fileName);
            if (oldFileItem != null)
            {
                return;
            }
            else
            {
                // The destination folder is worked out from the new path relative to the root; a
                // path outside any known folder falls back to the root.
                ProjectFolderItem folderItem = Instance.GetFolderFromRelativePath(Instance.ThisPath.FullName, fileName);
                if (folderItem == null) folderItem = Instance;
                fileItem.SetData(folderItem, fileName);
                folderItem.Files.Add(fileItem);
                OnChangeInstance();
            }
        }
        /// <summary>
        /// Удаляет элемент
        /// </summary>
        /// <param name="fileItem"></param>
        internal void RemoveFileItem(ProjectFileItem fileItem)
        {
            if (fileItem.Folder != null && fileItem.ThisPath != null)
            {
                // The file on disk is deleted only when the item both has a parent folder and a
                // path. A parentless item is just removed from the root's Files.
                File.Delete(fileItem.ThisPath.FullName);
            }
            if (fileItem.Folder != null)
            {
                fileItem.Folder.Files.Remove(fileItem);
            }
            else
            {
                Instance.Files.Remove(fileItem);
            }
            OnChangeInstance();
        }
        /// <summary>
        /// Добавляет элемент
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="fullName"></param>
        internal ProjectFileItem AddFileItem(ProjectFolderItem folder, string fullName)
        {
            // With no folder given, the parent is worked out from the path. If that fails too, a
            // new parentless item is built with true passed as its third constructor argument and
            // added straight to the root's Files.
            if (folder == null) folder = Instance.GetFolderFromRelativePath(fullName);
            if (folder == null)
            {
                ProjectFileItem fileItem1 = new ProjectFileItem(null, fullName, true);
                Instance.Files.Add(fileItem1);
                return fileItem1;
            }
            ProjectFileItem fileItem = folder.ImportFile(fullName, true);
            return fileItem;
        }
        /// <summary>
        /// Проверяет уникальное ли имя диаграмы. Если да, то возвращается, если нет - добавляет цифры в конец
        /// </summary>
        /// <param name="name">Проверяемое имя (может быть с расширением и без него)</param>
        /// <returns></returns>
        internal string CheckUniqueDiagramName(string name)
        {
            string ext = Path.GetExtension(name).ToLower();
            // Only names with the diagram extension (case-insensitive) are made unique; any other
            // name is returned unchanged.
            if (ext != "." + Variables.DiagramExtension) return name;
            int i = 1;
            string newName = name;
            var allProjectFiles = Instance.GetAllFiles();

            while (true)
            {
                // Despite its name, found means no existing file has this display name. On a clash
                // the base name gets a number appended with no space: "Flow.ext" becomes
                // "Flow1.ext", then "Flow2.ext", until a free name is found.
                bool found = true;
                foreach (var item in allProjectFiles)
                {
                    if (item.DisplayName == newName)
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
                else
                {
                    newName = Path.GetFileNameWithoutExtension(name) + i.ToString() + ext;
                    i++;
                }
            }

            return newName;
        }
        /// <summary>
        /// Selected fileName in self project
        /// </summary>
        /// <param name="fullName">FullName object</param>
        internal void SelectProjectItem(string fullName)
        {
            try
            {
                // The path is tried as a folder, then a file, then a link; the first match raises
                // its select event through the dispatcher and the rest are not checked.
                ProjectFolderItem folderItem = GetFolderItem(fullName);
                if (folderItem != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectFolderItem?.Invoke(this, folderItem);
                    }), DispatcherPriority.Render);
                    return;
                }
                ProjectFileItem fileItem = GetFileItem(fullName);
                if (fileItem != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectFileItem?.Invoke(this, fileItem);
                    }), DispatcherPriority.Render);
                    return;
                }
                ProjectLinkItem linkItem = GetLinkItem(fullName);
                if (linkItem != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectLinkItem?.Invoke(this, linkItem);
                    }), DispatcherPriority.Render);
                    return;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// If any block in any project diagram already uses the id, a new random Guid is returned;
        /// otherwise the id is kept. Any error during the scan also yields a new Guid.
        /// </summary>
        internal Guid CheckUniqueBlockID(Guid id)
        {
            try
            {
                foreach (ProjectFileItem diagram in Instance.GetAllDiagram())
                {
                    foreach (DesignerItem item in diagram.Diagram.Blocks)
                    {
                        if (item.ID == id)
                        {
                            return Guid.NewGuid();
                        }
                    }
                }
                return id;
            }
            catch { return Guid.NewGuid(); }
        }
        /// <summary>
        /// Добавляет новую ссылку в папку External
        /// </summary>
        /// <param name="nestedDiagramFile">Файл диаграммы</param>
        internal void AddLinkForDiagram(System.IO.FileInfo nestedDiagramFile)
        {
            try
            {
                // The link goes under a root folder "External", in a subfolder named after the
                // linked file's parent directory. A file in "C:\libs\Util" lands in External\Util;
                // when there is no parent directory name the subfolder is skipped.
                ProjectFolderItem externalDir = Instance.AddFolder("External");
                string folder = System.IO.Path.GetFileName(nestedDiagramFile.DirectoryName);
                if (folder.IsNotEmpty())
                {
                    externalDir = externalDir.AddFolder(folder);
                }
                externalDir.ImportLink(nestedDiagramFile.FullName);
                OnChangeInstance();
            }
            catch { }
        }
        /// <summary>
        /// Обрабатывает ссылки.
        /// Если есть внешняя ссылка - она копируется в папку проекта
        /// </summary>
        internal void ProcessedReferences()
        {
            try
            {
                // Only external references are handled: each is copied into the project directory
                // under its own file name through CheckAndCopyFile. A failure on one reference
                // does not stop the others.
                foreach (ReferencesItem item in References.Items)
                {
                    try
                    {
                        if (!item.IsExternal)
                        {
                            continue;
                        }
                        string path = System.IO.Path.Combine(ProjectFile.DirectoryName, System.IO.Path.GetFileName(item.ItemValue));
                        ClassSystem.CheckAndCopyFile(item.ItemValue, path);
                    }
                    catch { }
                }
            }
            catch { }
        }

        internal void AddReferencesCSharp(ref string jsonConf)
        {
            try
            {
                var json = ClassInvokeCode.JsonCSharp.Deserialize(jsonConf);
                json.Initialize();
                foreach (ReferencesItem item in References.Items)
                {
                    string ext = System.IO.Path.GetExtension(item.ItemValue).ToLower();
                    string fileName = "";
                    // A ".dll" reference adds only its file name, so "C:\libs\X.dll" becomes
                    // "X.dll"; any other value gets ".dll" appended, so "System.Data" becomes
                    // "System.Data.dll". A name already listed is not added twice.
                    if (ext == ".dll")
                    {
                        fileName = System.IO.Path.GetFileName(item.ItemValue);
                    }
                    else
                    {
                        fileName = item.ItemValue + ".dll";
                    }
                    if (json.Dlls.Contains(fileName))
                    {

                    }
                    else json.Dlls.Add(fileName);
                }
                // The updated configuration is written back through the ref parameter. On any
                // failure the caller's string is left unchanged.
                jsonConf = json.Serialize();
            }
            catch { }
        }
        /// <summary>
        /// Same steps as AddReferencesCSharp, but through the VB configuration type.
        /// </summary>
        internal void AddReferencesVB(ref string jsonConf)
        {
            try
            {

                var json = ClassInvokeCode.JsonVB.Deserialize(jsonConf);
                json.Initialize();
                foreach (ReferencesItem item in References.Items)
                {
                    string ext = System.IO.Path.GetExtension(item.ItemValue).ToLower();
                    string fileName = "";
                    if (ext == ".dll")
                    {
                        fileName = System.IO.Path.GetFileName(item.ItemValue);
                    }
                    else
                    {
                        fileName = item.ItemValue + ".dll";
                    }
                    if (json.Dlls.Contains(fileName))
                    {

                    }
                    else json.Dlls.Add(fileName);
                }
                jsonConf = json.Serialize();
            }
            catch { }
        }
        private void RemoveUnusedDiagramProcessed(ProjectFolderItem item)
        {
            try
            {
                try
                {
                    if (item == null) return;
                    List<ProjectFileItem> needDel = new List<ProjectFileItem>();
                    var allDiagrams = Instance.GetAllDiagram();
                    var projectDiagrams = item.GetAllDiagram();
                    foreach (var p in projectDiagrams)
                    {
                        // Main diagrams are never candidates. A diagram counts as used when any
                        // other project diagram, compared by short name, reports that it calls it.
                        if (p.Main) continue;
                        string nameP = p.ShortDisplayName;
                        bool inUse = false;
                        foreach (var pp in allDiagrams)
                        {
                            string ppp = pp.ShortDisplayName;
                            if (ppp == nameP) continue;
                            bool us = pp.Diagram.ChechCallDiagram(nameP);
                            if (us)
                            {
                                inUse = true;
                                break;
                            }
                        }
                        if (!inUse)
                        {
                            needDel.Add(p);
                        }
                    }
                    if (needDel.Count == 0)
                    {
                        App.MainModel.AddLogMessageInfo(Languages.Properties.Resources.RemoveUnusedDiagramText1, true);
                    }
                    else
                    {
                        List<string> needDelName = new List<string>();
                        App.MainModel.AddLogMessageInfo(Languages.Properties.Resources.RemoveUnusedDiagramText2, true);
                        foreach (var p in needDel)
                        {
                            App.MainModel.AddLogMessageFileItem(p.ShortDisplayName, p);
                            needDelName.Add(p.ThisPath.FullName);
                        }
                        // The log entry carries a command string of the form
                        // "RemoveFileItems|||<project path>|||<file1>|||<file2>"; the project path
                        // part is left out when the project has no file.
                        string exec_pars = "RemoveFileItems";
                        if (this.ProjectFile != null) exec_pars += "|||" + this.ProjectFile.FullName;
                        if (needDelName.Count > 0) exec_pars += "|||" + string.Join("|||", needDelName);

                        LogItem log = new LogItem();
                        log.ForegroundColor = System.Windows.Media.Colors.DarkBlue;
                        log.Text = Languages.Properties.Resources.RemoveUnusedDiagramText4;
                        log.MessageBlock = Languages.Properties.Resources.RemoveUnusedDiagramText3;
                        log.MessageBlockToolTip = "";
                        log.MessageBlockCommand = exec_pars;
                        App.MainModel.LogViewModel.AddLog(log);
                    }
                }
                catch { }
            }
            finally
            {
                // The tree refresh in finally runs whether the scan returns early, succeeds, or
                // fails.
                OnChangeInstance();
            }
        }
        internal void RemoveFileItems(string[] strarr)
        {
            try
            {
                try
                {
                    // The user is asked once for the whole batch. Each path is then removed as a
                    // file item or, failing that, as a link, with false passed for the removal
                    // option, and its editor tab is closed.
                    MessageBoxResult result = MessageBox.Show(Languages.Properties.Resources.RemoveUnusedDiagramText5, "Sherpa Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes) return;
                    foreach (string item in strarr)
                    {
                        ProjectFileItem fileItem = GetFileItem(item);
                        if (fileItem != null)
                        {
                            Instance.RemoveFileItem(fileItem, false);
                            App.MainModel.RemoveTabItem(fileItem);
                        }
                        else
                        {
                            ProjectLinkItem linkItem = GetLinkItem(item);
                            if (linkItem != null)
                            {
                                Instance.RemoveLinkItem(linkItem, false);
                                App.MainModel.RemoveTabItem(linkItem);
                            }
                        }
                    }
                }
                catch { }

            }
            finally
            {
                OnChangeInstance();
            }
        }
        internal void Clear()
        {
            try
            {
                // Nothing is reset for a project that was never saved. Otherwise the file, header
                // and root are replaced through their fields, so no change notifications are
                // raised, and the baseline hash is retaken for the new empty tree.
                if (_projectfile != null)
                {
                    _projectfile = null;
                    _header = Languages.Properties.Resources.NewProject;
                    _instance = new ProjectFolderItem(null);
                    _instance.IsExpanded = true;
                    this.ProjectFolders.Clear();
                    ProjectFolders.Add(_instance);
                    previousHash = CalculateHash();
                }
            }
            catch { }
        }
        internal void OnAutoIncVersion()
        {
            try
            {
                // Only when the setting is on, the last dot-separated part of the robot version is
                // increased by one: "1.2.9" becomes "1.2.10". Any failure leaves the version as it
                // was.
                if (!Settings.Instance.AutoIncrementVersionOnPublic) return;
                string[] temparr = this.Properties.RobotVersion.Split(new char[] { '.' });
                string versionString = temparr[temparr.Length - 1];
                int versionInt = versionString.ToInt();
                versionInt++;
                temparr[temparr.Length - 1] = versionInt.ToString();
                this.Properties.RobotVersion = string.Join(".", temparr);
            }
            catch { }
        }
        /// <summary>
        /// Takes a backup copy of the file before removing it from the tree with true passed to
        /// RemoveFileItem, the same option the delete dialog's Abort result uses, and closes its
        /// editor tab.
        /// </summary>
        internal void RemoveFileItemPermamently(ProjectFileItem fileItem)
        {
            SaveBackup(fileItem.ThisPath.FullName);
            Instance.RemoveFileItem(fileItem, true);
            App.MainModel.RemoveTabItem(fileItem);
            OnChangeInstance();

        }
    }
}
