/*
 * Holds a multi-project solution for the designer's tree: it reads and writes a JSON solution file
 * that lists project files by path relative to that file, and keeps one SolutionProjectItem per
 * loaded ProjectViewModel under a single SolutionRootItem. Tree selection enters through
 * UpdateSelection. Solution-level commands resolve their parameter, or the stored selection, to an
 * owning project and a folder, file, link or reference target, then run that project's own command
 * and refresh the tree. Changing the active project repoints App.MainModel.Project and re-raises
 * the forwarding command properties. Most mutators either call Save or set IsDirty, chosen by a
 * flag.
 */
using MVVM_Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DiagramDesigner.ViewModels
{
    /// <summary>
    /// The derived properties (ProjectsSummary, RootItems, Children, RootItem, HeaderForTitle) are
    /// computed or set without SetProperty, so every step that affects them raises PropertyChanged
    /// for them by name; a new mutator that skips these calls leaves the bound tree or title stale.
    /// </summary>
    public class SolutionViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays null until CreateEmpty, FromFile or RenameSolution assigns it. While it is null,
        /// Save returns without writing and the solution root cannot be renamed. Every project path
        /// in the file is relative to its directory.
        /// </summary>
        private FileInfo _solutionFile;
        /// <summary>
        /// Kept in step with the IsActive flags of the items by SetActiveProject, which clears the
        /// flag on every other item before this is assigned.
        /// </summary>
        private SolutionProjectItem _activeProjectItem;
        /// <summary>
        /// Normalized selection made by NormalizeCommandTarget. A project node is replaced by its
        /// project's root folder (Instance), and no selection is replaced by the active project's
        /// root folder. Other nodes, including the solution root, pass through unchanged.
        /// </summary>
        private object _selectedCommandTarget;
        /// <summary>
        /// The raw tree node, which can be a SolutionRootItem or SolutionProjectItem. Rename, show
        /// and the delete fallback read it through ResolveSelection, so they can tell a project
        /// node apart from the root folder it normalizes to.
        /// </summary>
        private object _selectedTreeItem;
        private object _contextMenuTarget;
        /// <summary>
        /// Set to true by steps run with their save flag false. It is cleared by a successful Save
        /// and by Clear, CreateEmpty and FromFile.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Read by CreateRoot in the constructor, so the first root node shows the default solution
        /// title.
        /// </summary>
        private string _header = Languages.Properties.Resources.SolutionTitle;
        /// <summary>
        /// Holds exactly one element, the current RootItem. CreateRoot empties it and adds the new
        /// root, so RootItems and Children always show a single top node.
        /// </summary>
        private readonly ObservableCollection<SolutionRootItem> _rootItems = new ObservableCollection<SolutionRootItem>();

        /// <summary>
        /// Raised only when ActiveProjectItem actually changes. The argument is the new item's
        /// project, which is null after Clear or when the item carries no loaded project.
        /// </summary>
        internal event EventHandler<ProjectViewModel> ActiveProjectChanged;

        /// <summary>
        /// Order matters: Save writes the projects in this order, and FromFile and RemoveProject
        /// fall back to the first entry as the active project. AddProject and AttachProject keep
        /// entries unique by a case-insensitive full-path match.
        /// </summary>
        public ObservableCollection<SolutionProjectItem> Projects { get; } = new ObservableCollection<SolutionProjectItem>();

        /// <summary>
        /// Cleared by Clear and after a multi-item delete, together with each deleted item's
        /// IsMultiSelected flag.
        /// </summary>
        public ObservableCollection<object> SelectedTreeItems { get; } = new ObservableCollection<object>();

        public ICommand AddProjectCommand { get; }

        public ICommand RemoveProjectCommand { get; }

        public ICommand OpenItemCommand { get; }

        public ICommand SetMainCommand { get; }

        public ICommand AddToProjectCommand { get; }

        public ICommand AddNewDiagramCommand { get; }

        public ICommand AddExistingFileCommand { get; }

        public ICommand AddExistingLinkCommand { get; }

        public ICommand AddExistingUrlLinkCommand { get; }

        public ICommand AddNewFolderCommand { get; }

        public ICommand AddExistingFolderCommand { get; }

        public ICommand ImportAllFromFolderCommand { get; }

        public ICommand CorrectPathLinksForFolderCommand { get; }

        public ICommand CutItemCommand { get; }

        public ICommand CopyItemCommand { get; }

        public ICommand PasteItemCommand { get; }

        public ICommand RenameItemCommand { get; }

        public ICommand DeleteItemCommand { get; }

        public ICommand ShowItemCommand { get; }

        public ICommand RemoveUnusedDiagramForFolderCommand { get; }

        public ICommand OpenProjectPropertiesCommand { get; }

        public ICommand RemoveProjectFromSelectionCommand { get; }

        public ICommand SetActiveProjectCommand { get; }

        public ICommand AddReferenceForSelectionCommand { get; }

        public ICommand DeleteReferenceForSelectionCommand { get; }

        public ICommand ShowReferenceForSelectionCommand { get; }

        public SolutionRootItem RootItem { get; private set; }

        /// <summary>
        /// Items whose Project is null are left out, so the count can be lower than Projects.Count.
        /// </summary>
        internal IEnumerable<ProjectViewModel> LoadedProjects => Projects.Select(p => p.Project).Where(p => p != null);

        public ObservableCollection<SolutionRootItem> RootItems => _rootItems;

        /// <summary>
        /// The same collection object as RootItems, typed as a non-generic IList for consumers that
        /// need that shape.
        /// </summary>
        public IList Children => _rootItems;

        /// <summary>
        /// Names of the forwarding properties further down, raised as a batch by
        /// RaiseProjectCommandPropertiesChanged whenever the active project or the selection
        /// changes. A forwarding property added below must also be listed here, or its binding
        /// keeps returning the previous project's command.
        /// </summary>
        private static readonly string[] ProjectCommandPropertyNames = new[]
        {
            "SaveAsCommand",
            "FolderAddNewCommand",
            "FolderAddExistsCommand",
            "FolderAddLinkExistsCommand",
            "FolderAddUrlLinkExistsCommand",
            "FolderNewFolderCommand",
            "FolderAddFolderExistsCommand",
            "ImportAllFromCommand",
            "CorrectPathLinksCommand",
            "FolderCutCommand",
            "FolderCopyCommand",
            "FolderPasteCommand",
            "FolderDeleteCommand",
            "FolderRenameCommand",
            "FolderShowCommand",
            "RemoveUnusedDiagramCommand",
            "ProjectPropertiesCommand",
            "FileSetMainCommand",
            "FileAddProjectCommand",
            "FileCutCommand",
            "FileCopyCommand",
            "FileDeleteCommand",
            "FileRenameCommand",
            "FileShowCommand",
            "UrlLinkShowPropertyCommand",
            "ItemRenameCommand",
            "ItemDeleteCommand",
            "ItemCutCommand",
            "ItemCopyCommand",
            "ItemPasteCommand",
            "AddReferenceCommand",
            "ReferenceDeleteCommand",
            "ReferenceShowCommand"
        };

        /// <summary>
        /// CreateRoot runs first, so RootItem exists before any command handler, the Header setter
        /// or AttachProject touches it.
        /// </summary>
        public SolutionViewModel()
        {
            CreateRoot();

            AddProjectCommand = new DelegateCommand(OnAddProjectCommand);
            // This is the only typed command and it is disabled for a null item. The other
            // commands take a raw object parameter and resolve it through the Resolve helpers.
            RemoveProjectCommand = new DelegateCommand<SolutionProjectItem>(OnRemoveProjectCommand, item => item != null);
            OpenItemCommand = new DelegateCommand(OnOpenItemCommand, CanOpenItemCommand);
            SetMainCommand = new DelegateCommand(OnSetMainCommand, CanSetMainCommand);
            AddToProjectCommand = new DelegateCommand(OnAddToProjectCommand, CanAddToProjectCommand);
            AddNewDiagramCommand = new DelegateCommand(OnAddNewDiagramCommand, CanAddNewDiagramCommand);
            // All folder-level commands share CanAddToFolderCommand. Through the fallback in
            // ResolveFolderTarget, they are enabled whenever any project can be resolved, not only
            // when a folder is selected.
            AddExistingFileCommand = new DelegateCommand(OnAddExistingFileCommand, CanAddToFolderCommand);
            AddExistingLinkCommand = new DelegateCommand(OnAddExistingLinkCommand, CanAddToFolderCommand);
            AddExistingUrlLinkCommand = new DelegateCommand(OnAddExistingUrlLinkCommand, CanAddToFolderCommand);
            AddNewFolderCommand = new DelegateCommand(OnAddNewFolderCommand, CanAddToFolderCommand);
            AddExistingFolderCommand = new DelegateCommand(OnAddExistingFolderCommand, CanAddToFolderCommand);
            ImportAllFromFolderCommand = new DelegateCommand(OnImportAllFromFolderCommand, CanAddToFolderCommand);
            CorrectPathLinksForFolderCommand = new DelegateCommand(OnCorrectPathLinksForFolderCommand, CanAddToFolderCommand);
            CutItemCommand = new DelegateCommand(OnCutItemCommand, CanCutOrCopyItemCommand);
            CopyItemCommand = new DelegateCommand(OnCopyItemCommand, CanCutOrCopyItemCommand);
            PasteItemCommand = new DelegateCommand(OnPasteItemCommand, CanPasteItemCommand);
            RenameItemCommand = new DelegateCommand(OnRenameItemCommand, CanRenameItemCommand);
            DeleteItemCommand = new DelegateCommand(OnDeleteItemCommand, CanDeleteItemCommand);
            ShowItemCommand = new DelegateCommand(OnShowItemCommand, CanShowItemCommand);
            RemoveUnusedDiagramForFolderCommand = new DelegateCommand(OnRemoveUnusedDiagramForFolderCommand, CanAddToFolderCommand);
            OpenProjectPropertiesCommand = new DelegateCommand(OnOpenProjectPropertiesCommand, CanOpenProjectPropertiesCommand);
            RemoveProjectFromSelectionCommand = new DelegateCommand(OnRemoveProjectFromSelectionCommand, CanRemoveProjectFromSelectionCommand);
            SetActiveProjectCommand = new DelegateCommand(OnSetActiveProjectCommand, CanSetActiveProjectCommand);
            AddReferenceForSelectionCommand = new DelegateCommand(OnAddReferenceForSelectionCommand, CanAddReferenceForSelectionCommand);
            DeleteReferenceForSelectionCommand = new DelegateCommand(OnDeleteReferenceForSelectionCommand, CanDeleteReferenceForSelectionCommand);
            ShowReferenceForSelectionCommand = new DelegateCommand(OnShowReferenceForSelectionCommand, CanShowReferenceForSelectionCommand);
        }

        public FileInfo SolutionFile
        {
            get => _solutionFile;
            set => SetProperty(ref _solutionFile, value, "SolutionFile");
        }

        public string Header
        {
            get => _header;
            set
            {
                // The root node's name follows Header only when SetProperty returns true. For that
                // reason CreateEmpty, FromFile and RenameSolution also assign RootItem.DisplayName
                // directly.
                if (SetProperty(ref _header, value, "Header") && RootItem != null)
                {
                    RootItem.DisplayName = value;
                }
            }
        }

        /// <summary>
        /// Only the last extension is stripped, so a header of "Plan.v2.txt" shows as "Plan.v2". An
        /// empty header falls back to the resource title.
        /// </summary>
        public string HeaderForTitle => Header.IsEmpty() ? Languages.Properties.Resources.SolutionTitle : Path.GetFileNameWithoutExtension(Header);

        /// <summary>
        /// With three projects this reads as the localized label followed by ": 3". It is re-raised
        /// by hand after every add, remove and refresh.
        /// </summary>
        public string ProjectsSummary => $"{Languages.Properties.Resources.SolutionProjectsLabel}: {Projects.Count}";

        public object SelectedCommandTarget
        {
            get => _selectedCommandTarget;
            set => SetProperty(ref _selectedCommandTarget, value, "SelectedCommandTarget");
        }

        public object SelectedTreeItem
        {
            get => _selectedTreeItem;
            set => SetProperty(ref _selectedTreeItem, value, "SelectedTreeItem");
        }

        public SolutionProjectItem ActiveProjectItem
        {
            get => _activeProjectItem;
            set
            {
                // The extra notifications and the event fire only when the item reference changes.
                // Setting the same item again does nothing beyond SetProperty.
                if (SetProperty(ref _activeProjectItem, value, "ActiveProjectItem"))
                {
                    // The forwarding properties read ActiveProject, so bindings must re-read them
                    // to pick up the new project's command instances.
                    RaiseProjectCommandPropertiesChanged();
                    ActiveProjectChanged?.Invoke(this, ActiveProject);
                }
            }
        }

        /// <summary>
        /// Null when no item is active or the active item has no loaded project. Every forwarding
        /// property below then yields a null command.
        /// </summary>
        internal ProjectViewModel ActiveProject => ActiveProjectItem?.Project;

        public object ContextMenuTarget
        {
            get => _contextMenuTarget;
            set => SetProperty(ref _contextMenuTarget, value, "ContextMenuTarget");
        }

        public bool IsDirty
        {
            get => _isDirty;
            set => SetProperty(ref _isDirty, value, "IsDirty");
        }

        /// <summary>
        /// Each of these forwards to the active project's command of the same name and is null with
        /// no active project. They are re-read through the names in ProjectCommandPropertyNames.
        /// </summary>
        public ICommand SaveAsCommand => ActiveProject?.SaveAsCommand;

        public ICommand FolderAddNewCommand => ActiveProject?.FolderAddNewCommand;

        public ICommand FolderAddExistsCommand => ActiveProject?.FolderAddExistsCommand;

        public ICommand FolderAddLinkExistsCommand => ActiveProject?.FolderAddLinkExistsCommand;

        public ICommand FolderAddUrlLinkExistsCommand => ActiveProject?.FolderAddUrlLinkExistsCommand;

        public ICommand FolderNewFolderCommand => ActiveProject?.FolderNewFolderCommand;

        public ICommand FolderAddFolderExistsCommand => ActiveProject?.FolderAddFolderExistsCommand;

        public ICommand ImportAllFromCommand => ActiveProject?.ImportAllFromCommand;

        public ICommand CorrectPathLinksCommand => ActiveProject?.CorrectPathLinksCommand;

        public ICommand FolderCutCommand => ActiveProject?.FolderCutCommand;

        public ICommand FolderCopyCommand => ActiveProject?.FolderCopyCommand;

        public ICommand FolderPasteCommand => ActiveProject?.FolderPasteCommand;

        public ICommand FolderDeleteCommand => ActiveProject?.FolderDeleteCommand;

        public ICommand FolderRenameCommand => ActiveProject?.FolderRenameCommand;

        public ICommand FolderShowCommand => ActiveProject?.FolderShowCommand;

        public ICommand RemoveUnusedDiagramCommand => ActiveProject?.RemoveUnusedDiagramCommand;

        public ICommand ProjectPropertiesCommand => ActiveProject?.ProjectPropertiesCommand;

        public ICommand FileSetMainCommand => ActiveProject?.FileSetMainCommand;

        public ICommand FileAddProjectCommand => ActiveProject?.FileAddProjectCommand;

        public ICommand FileCutCommand => ActiveProject?.FileCutCommand;

        public ICommand FileCopyCommand => ActiveProject?.FileCopyCommand;

        public ICommand FileDeleteCommand => ActiveProject?.FileDeleteCommand;

        public ICommand FileRenameCommand => ActiveProject?.FileRenameCommand;

        public ICommand FileShowCommand => ActiveProject?.FileShowCommand;

        public ICommand UrlLinkShowPropertyCommand => ActiveProject?.UrlLinkShowPropertyCommand;

        public ICommand ItemRenameCommand => ActiveProject?.ItemRenameCommand;

        public ICommand ItemDeleteCommand => ActiveProject?.ItemDeleteCommand;

        public ICommand ItemCutCommand => ActiveProject?.ItemCutCommand;

        public ICommand ItemCopyCommand => ActiveProject?.ItemCopyCommand;

        public ICommand ItemPasteCommand => ActiveProject?.ItemPasteCommand;

        public ICommand AddReferenceCommand => ActiveProject?.AddReferenceCommand;

        public ICommand ReferenceDeleteCommand => ActiveProject?.ReferenceDeleteCommand;

        public ICommand ReferenceShowCommand => ActiveProject?.ReferenceShowCommand;

        /// <summary>
        /// Returns the model to the no-solution state. FromFile and CreateEmpty both call it first,
        /// so they never mix an old solution's projects with the new one.
        /// </summary>
        public void Clear()
        {
            SolutionFile = null;
            Header = Languages.Properties.Resources.SolutionTitle;
            Projects.Clear();
            // Runs after Projects.Clear and the header reset, so the new root is built around the
            // emptied collection and shows the default title.
            CreateRoot();

            // Setting this to null raises ActiveProjectChanged with a null project when a project
            // was active before.
            ActiveProjectItem = null;
            SelectedTreeItem = null;
            SelectedCommandTarget = null;
            SelectedTreeItems.Clear();
            ContextMenuTarget = null;
            IsDirty = false;

            OnPropertyChanged(nameof(RootItems));
            OnPropertyChanged(nameof(Children));
            OnPropertyChanged(nameof(RootItem));
            OnPropertyChanged(nameof(ProjectsSummary));
            // Asks WPF to re-query CanExecute on all commands, because the selection and project
            // state that the Can handlers read has just been reset.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Nothing is written to disk here. The file at solutionFilePath is created only when Save
        /// runs later, and IsDirty stays false until something changes.
        /// </summary>
        public void CreateEmpty(string solutionFilePath)
        {
            Clear();
            SolutionFile = new FileInfo(solutionFilePath);
            Header = SolutionFile.Name;
            // Assigned directly because the Header setter forwards to the root only when the value
            // changes.
            RootItem.DisplayName = Header;
            IsDirty = false;
            OnPropertyChanged(nameof(RootItems));
            OnPropertyChanged(nameof(Children));
            OnPropertyChanged(nameof(ProjectsSummary));
        }

        /// <summary>
        /// Returns false and logs on any exception. Because Clear has already run, a failed load
        /// leaves the model partly or fully empty rather than with the previous solution.
        /// </summary>
        public bool FromFile(string solutionFilePath)
        {
            try
            {
                Clear();
                string json = File.ReadAllText(solutionFilePath);
                // An empty or "null" JSON document deserializes to null and is treated as a
                // solution with no projects.
                SolutionObject solutionObject = JsonConvert.DeserializeObject<SolutionObject>(json) ?? new SolutionObject();

                SolutionFile = new FileInfo(solutionFilePath);
                Header = SolutionFile.Name;
                RootItem.DisplayName = Header;

                foreach (SolutionProjectObject item in solutionObject.Projects ?? new List<SolutionProjectObject>())
                {
                    string projectPath = item.RelativePath;
                    if (SolutionFile.DirectoryName.IsNotEmpty() && projectPath.IsNotEmpty())
                    {
                        // Relative paths are resolved against the solution's folder and
                        // normalized. For a solution in C:\Work, an entry "..\Shared\A" becomes
                        // C:\Shared\A.
                        projectPath = Path.GetFullPath(Path.Combine(SolutionFile.DirectoryName, projectPath));
                    }

                    // A listed project whose file no longer exists makes AddProject return false
                    // and is skipped silently. A project that fails to load is logged inside
                    // AddProject and does not abort the loop.
                    AddProject(projectPath, false, false);
                }

                SolutionProjectItem activeProjectItem = ResolveActiveProjectFromFile(solutionObject);
                // When the stored active path is missing or matches no loaded project, the first
                // project becomes active. With no projects at all, SetActiveProject returns at
                // once.
                SetActiveProject(activeProjectItem ?? Projects.FirstOrDefault(), false);
                // Seeds the command target with the active project's root folder, so folder
                // commands work before the user clicks anything.
                SelectedCommandTarget = ActiveProject?.Instance;

                if (RootItem != null)
                {
                    RootItem.IsExpanded = true;
                    RootItem.IsSelected = true;
                }

                OnPropertyChanged(nameof(RootItems));
                OnPropertyChanged(nameof(Children));
                OnPropertyChanged(nameof(RootItem));
                // AttachProject and SetActiveProject, run with their save flags false, set IsDirty
                // during loading. A freshly loaded solution is reset to clean here.
                IsDirty = false;
                CommandManager.InvalidateRequerySuggested();
                return true;
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, and IsDirty is left unchanged when writing fails.
        /// </summary>
        public void Save()
        {
            try
            {
                // Without a solution file or directory there is no base for the relative paths, so
                // nothing is written.
                if (SolutionFile == null || SolutionFile.DirectoryName.IsEmpty())
                {
                    return;
                }

                // Creates the solution folder if it is missing, so saving a solution set up by
                // CreateEmpty in a new folder succeeds.
                Directory.CreateDirectory(SolutionFile.DirectoryName);

                SolutionObject solutionObject = new SolutionObject();
                foreach (SolutionProjectItem item in Projects)
                {
                    // Items without a project file have no path to record and are left out of the
                    // written file.
                    if (item.ProjectFile == null)
                    {
                        continue;
                    }

                    // Separators are normalized to backslashes. A solution in C:\Work with a
                    // project at C:\Work\Sub\A stores "Sub\A", and one at C:\Other\B stores
                    // "..\Other\B".
                    string relativePath = PathNetCore.GetRelativePath(SolutionFile.DirectoryName, item.ProjectFile.FullName).Replace("/", "\\");
                    solutionObject.Projects.Add(new SolutionProjectObject
                    {
                        RelativePath = relativePath
                    });
                }

                if (ActiveProjectItem?.ProjectFile != null)
                {
                    // Stored with the same relative form as the project entries, so
                    // ResolveActiveProjectFromFile can rebuild the full path the same way on load.
                    solutionObject.ActiveProjectRelativePath = PathNetCore.GetRelativePath(SolutionFile.DirectoryName, ActiveProjectItem.ProjectFile.FullName).Replace("/", "\\");
                }

                string json = JsonConvert.SerializeObject(solutionObject, Formatting.Indented);
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(SolutionFile.FullName, json, new UTF8Encoding(true));
                IsDirty = false;
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
        }

        /// <summary>
        /// Returns true only when a new project was loaded and attached. A missing file, a
        /// duplicate or an exception gives false, even when a duplicate is made active. Callers
        /// pass full paths, because duplicates are found by comparing this string with each item's
        /// ProjectFile.FullName.
        /// </summary>
        public bool AddProject(string projectPath, bool setActive = true, bool saveAfterAdd = true)
        {
            try
            {
                if (projectPath.IsEmpty() || !File.Exists(projectPath))
                {
                    return false;
                }

                // For a duplicate, setActive still activates and selects the existing entry.
                // OnAddProjectCommand therefore does not reopen its main diagram, because the call
                // returns false.
                if (ContainsProject(projectPath))
                {
                    SolutionProjectItem existingItem = Projects.FirstOrDefault(p => p.ProjectFile?.FullName.Equals(projectPath, StringComparison.OrdinalIgnoreCase) == true);
                    if (setActive && existingItem != null)
                    {
                        SetActiveProject(existingItem, true);
                        existingItem.IsSelected = true;
                    }

                    return false;
                }

                ProjectViewModel project = new ProjectViewModel();
                // While project.FromFile runs, App.MainModel.Project points at the project being
                // loaded.
                ProjectViewModel currentProject = App.MainModel?.Project;
                if (App.MainModel != null)
                {
                    App.MainModel.Project = project;
                }

                project.FromFile(projectPath);

                if (App.MainModel != null)
                {
                    // Afterwards the previous project is put back, or the new one is kept when
                    // there was none before, so the main model is never left pointing at nothing
                    // after a first add.
                    App.MainModel.Project = currentProject ?? project;
                }

                return AttachProject(project, setActive, saveAfterAdd);
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Also receives projects that were created and loaded outside this class. A project
        /// without a ProjectFile cannot be saved into the solution, so it is refused.
        /// </summary>
        internal bool AttachProject(ProjectViewModel project, bool setActive = true, bool saveAfterAdd = true)
        {
            try
            {
                if (project == null || project.ProjectFile == null)
                {
                    return false;
                }

                string projectPath = project.ProjectFile.FullName;
                if (ContainsProject(projectPath))
                {
                    SolutionProjectItem existingItem = Projects.FirstOrDefault(p => p.ProjectFile?.FullName.Equals(projectPath, StringComparison.OrdinalIgnoreCase) == true);
                    if (setActive && existingItem != null)
                    {
                        SetActiveProject(existingItem, true);
                        existingItem.IsSelected = true;
                    }

                    return false;
                }

                SolutionProjectItem item = new SolutionProjectItem(project);
                Projects.Add(item);

                // The root is given the same collection again and told its children changed, so
                // the tree re-reads the project nodes.
                RootItem.Projects = Projects;
                RootItem.OnChildrenChanged();

                OnPropertyChanged(nameof(Projects));
                OnPropertyChanged(nameof(ProjectsSummary));
                OnPropertyChanged(nameof(RootItems));
                OnPropertyChanged(nameof(Children));
                OnPropertyChanged(nameof(RootItem));
                OnPropertyChanged(nameof(Header));
                CommandManager.InvalidateRequerySuggested();

                // With setActive true, SetActiveProject saves the solution, new project included,
                // before the save flag below is checked. AddProject(path, true, false) therefore
                // writes the file and then marks it dirty again.
                if (setActive)
                {
                    SetActiveProject(item, true);
                    item.IsSelected = true;
                }
                else if (SelectedCommandTarget == null)
                {
                    SelectedCommandTarget = item.Project?.Instance;
                }

                if (saveAfterAdd)
                {
                    Save();
                }
                else
                {
                    IsDirty = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// A case-insensitive match against each item's full project path. Items without a project
        /// file never match.
        /// </summary>
        public bool ContainsProject(string projectPath)
        {
            return Projects.Any(p => p.ProjectFile?.FullName.Equals(projectPath, StringComparison.OrdinalIgnoreCase) == true);
        }

        /// <summary>
        /// Tabs belonging to the project are not closed here. OnRemoveProjectCommand does that, and
        /// cancels the removal if closing the tabs fails.
        /// </summary>
        public void RemoveProject(SolutionProjectItem item, bool saveAfterRemove = true)
        {
            if (item == null) return;

            Projects.Remove(item);
            RootItem.Projects = Projects;
            RootItem.OnChildrenChanged();
            OnPropertyChanged(nameof(ProjectsSummary));
            OnPropertyChanged(nameof(RootItems));
            OnPropertyChanged(nameof(Children));
            OnPropertyChanged(nameof(RootItem));

            // Removing the active project moves activation to the first remaining project without
            // saving. The save flag below then decides whether the removal is written.
            if (ReferenceEquals(ActiveProjectItem, item))
            {
                SetActiveProject(Projects.FirstOrDefault(), false);
            }

            if (saveAfterRemove)
            {
                Save();
            }
            else
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// A null item is ignored. Otherwise the item becomes the only one with IsActive set, is
        /// expanded and becomes App.MainModel.Project, and then the solution is saved or marked
        /// dirty.
        /// </summary>
        public void SetActiveProject(SolutionProjectItem item, bool saveAfterChange = true)
        {
            if (item == null) return;

            foreach (SolutionProjectItem project in Projects)
            {
                // Compares by reference, so exactly one item carries the active flag even if two
                // items have equal contents.
                project.IsActive = ReferenceEquals(project, item);
            }

            item.IsExpanded = true;
            if (App.MainModel != null && item.Project != null)
            {
                App.MainModel.Project = item.Project;
            }

            // Set after App.MainModel.Project is updated, so handlers of ActiveProjectChanged
            // already see the main model on the new project.
            ActiveProjectItem = item;
            RaiseSolutionCommandPropertiesChanged();

            if (saveAfterChange)
            {
                Save();
            }
            else
            {
                IsDirty = true;
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The entry point for tree selection. The raw node and its normalized form are stored
        /// separately, and every command binding and CanExecute state is refreshed, because most
        /// Can handlers read these two fields.
        /// </summary>
        public void UpdateSelection(object selectedItem)
        {
            SelectedTreeItem = selectedItem;
            SelectedCommandTarget = NormalizeCommandTarget(selectedItem);
            RaiseProjectCommandPropertiesChanged();
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A project node is turned into its project's root folder (Instance), so project-level
        /// commands get a folder object. Null becomes the active project's root folder, and every
        /// other object, including the solution root, is returned unchanged.
        /// </summary>
        private object NormalizeCommandTarget(object selectedItem)
        {
            if (selectedItem == null)
            {
                return ActiveProject?.Instance;
            }

            if (selectedItem is SolutionProjectItem solutionProjectItem)
            {
                return solutionProjectItem.Project?.Instance;
            }

            return selectedItem;
        }

        /// <summary>
        /// Prefers the raw tree node over the normalized target, so a selected project node is
        /// still seen as a SolutionProjectItem. Rename and show depend on that.
        /// </summary>
        private object ResolveSelection(object parameter)
        {
            return parameter ?? SelectedTreeItem ?? SelectedCommandTarget;
        }

        /// <summary>
        /// Finds which project owns a tree object by reference identity. Returns null for the
        /// solution root, for plain strings and for objects that belong to no loaded project.
        /// </summary>
        public SolutionProjectItem FindProjectItem(object selectedItem)
        {
            if (selectedItem == null) return null;

            if (selectedItem is SolutionProjectItem projectItem)
            {
                return projectItem;
            }

            if (selectedItem is ProjectFolderItem folderItem)
            {
                // Climbs to the top folder, whose Folder is null, and matches it against each
                // project's root folder. Any folder depth therefore resolves to its project.
                ProjectFolderItem rootFolder = folderItem;
                while (rootFolder.Folder != null)
                {
                    rootFolder = rootFolder.Folder;
                }

                return Projects.FirstOrDefault(p => ReferenceEquals(p.Project?.Instance, rootFolder));
            }

            if (selectedItem is ProjectFileItem fileItem)
            {
                // Each project is asked for the file item at this path, and the owner is the
                // project that returns this very object. A project that merely holds a file with
                // the same path does not match.
                return Projects.FirstOrDefault(p => ReferenceEquals(p.Project?.GetFileItem(fileItem.ThisPath.FullName), fileItem));
            }

            if (selectedItem is ProjectLinkItem linkItem)
            {
                return Projects.FirstOrDefault(p => ReferenceEquals(p.Project?.GetLinkItem(linkItem.ThisPath.FullName), linkItem));
            }

            if (selectedItem is ReferencesFolder referencesFolder)
            {
                return Projects.FirstOrDefault(p => ReferenceEquals(p.Project?.References, referencesFolder));
            }

            if (selectedItem is ReferencesItem referencesItem)
            {
                // A reference entry belongs to the project whose References list contains it.
                // Items with no References folder are skipped by the null-conditional chain.
                return Projects.FirstOrDefault(p => p.Project?.References?.Items?.Contains(referencesItem) == true);
            }

            return null;
        }

        private void OnAddProjectCommand()
        {
            try
            {
                // The filter offers project files with the configured extension plus all files.
                // The chosen folder is remembered as PreviousDirectory for the next dialog.
                string extension = DiagramDesigner.Models.Globals.Variables.ProjectExtension;
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Filter = Languages.Properties.Resources.ProjectFiles + " (*." + extension + ")|*." + extension + "|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*",
                    InitialDirectory = DiagramDesigner.Infrastructure.Settings.Instance.PreviousDirectory
                };

                if (dlg.ShowDialog() == true)
                {
                    DiagramDesigner.Infrastructure.Settings.Instance.PreviousDirectory = Path.GetDirectoryName(dlg.FileName);
                    // The project is added active but not saved with the save flag. Its main
                    // diagram is opened only when the add returned true, meaning the project is
                    // new to the solution.
                    if (AddProject(dlg.FileName, true, false))
                    {
                        App.MainModel?.OpenMainDiagramForProject(ActiveProject);
                    }
                }
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
        }

        /// <summary>
        /// Asks for confirmation, then closes the project's tabs. If App.MainModel reports that the
        /// tabs could not all be closed, the project stays in the solution. A removal leaves the
        /// solution marked dirty rather than saved.
        /// </summary>
        private void OnRemoveProjectCommand(SolutionProjectItem item)
        {
            try
            {
                if (item == null) return;
                MessageBoxResult result = System.Windows.MessageBox.Show(
                    string.Format(Languages.Properties.Resources.SolutionRemoveProjectQuestion, item.DisplayName),
                    "Sherpa Designer",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;

                if (App.MainModel != null && !App.MainModel.CloseTabsForProject(item.Project))
                {
                    return;
                }

                RemoveProject(item, false);
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
        }

        /// <summary>
        /// Replaces the root node with a new one built from the current Header and Projects and
        /// makes it the only element of _rootItems. The tree binding then shows a fresh expanded
        /// root.
        /// </summary>
        private void CreateRoot()
        {
            RootItem = new SolutionRootItem(Header, Projects);
            RootItem.IsExpanded = true;
            _rootItems.Clear();
            _rootItems.Add(RootItem);
            OnPropertyChanged(nameof(RootItems));
        }

        private SolutionProjectItem ResolveActiveProjectFromFile(SolutionObject solutionObject)
        {
            try
            {
                // The null-conditional chain compared with != false treats a missing
                // solutionObject the same as an empty active path.
                if (SolutionFile == null || SolutionFile.DirectoryName.IsEmpty() || solutionObject?.ActiveProjectRelativePath.IsEmpty() != false)
                {
                    return null;
                }

                // The stored relative path is resolved exactly as the project entries are in
                // FromFile, so it can be matched case-insensitively against their full paths.
                string activePath = Path.GetFullPath(Path.Combine(SolutionFile.DirectoryName, solutionObject.ActiveProjectRelativePath));
                return Projects.FirstOrDefault(p => p.ProjectFile?.FullName.Equals(activePath, StringComparison.OrdinalIgnoreCase) == true);
            }
            catch
            {
                // A malformed path makes GetFullPath throw. This yields null, and FromFile then
                // falls back to the first project.
                return null;
            }
        }

        /// <summary>
        /// Raises every forwarding command property by name, so bindings fetch the command
        /// instances of the now-active project.
        /// </summary>
        private void RaiseProjectCommandPropertiesChanged()
        {
            foreach (string propertyName in ProjectCommandPropertyNames)
            {
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Raises the solution-level command properties. This lets bindings re-evaluate after
        /// selection and project changes even though the command objects themselves are created
        /// once in the constructor.
        /// </summary>
        private void RaiseSolutionCommandPropertiesChanged()
        {
            OnPropertyChanged(nameof(OpenItemCommand));
            OnPropertyChanged(nameof(SetMainCommand));
            OnPropertyChanged(nameof(AddToProjectCommand));
            OnPropertyChanged(nameof(AddNewDiagramCommand));
            OnPropertyChanged(nameof(AddExistingFileCommand));
            OnPropertyChanged(nameof(AddExistingLinkCommand));
            OnPropertyChanged(nameof(AddExistingUrlLinkCommand));
            OnPropertyChanged(nameof(AddNewFolderCommand));
            OnPropertyChanged(nameof(AddExistingFolderCommand));
            OnPropertyChanged(nameof(ImportAllFromFolderCommand));
            OnPropertyChanged(nameof(CorrectPathLinksForFolderCommand));
            OnPropertyChanged(nameof(CutItemCommand));
            OnPropertyChanged(nameof(CopyItemCommand));
            OnPropertyChanged(nameof(PasteItemCommand));
            OnPropertyChanged(nameof(RenameItemCommand));
            OnPropertyChanged(nameof(DeleteItemCommand));
            OnPropertyChanged(nameof(ShowItemCommand));
            OnPropertyChanged(nameof(RemoveUnusedDiagramForFolderCommand));
            OnPropertyChanged(nameof(OpenProjectPropertiesCommand));
            OnPropertyChanged(nameof(RemoveProjectFromSelectionCommand));
            OnPropertyChanged(nameof(SetActiveProjectCommand));
        }

        /// <summary>
        /// An explicit parameter wins over the stored command target, and the result is normalized,
        /// so a SolutionProjectItem passed as a parameter also becomes its root folder.
        /// </summary>
        private object ResolveTarget(object parameter)
        {
            return NormalizeCommandTarget(parameter ?? SelectedCommandTarget);
        }

        /// <summary>
        /// Falls back to the active project when the object belongs to no project. A path string
        /// parameter, for example, is applied to the active project.
        /// </summary>
        private ProjectViewModel ResolveProject(object parameter)
        {
            object selectedItem = parameter ?? SelectedCommandTarget;
            return FindProjectItem(selectedItem)?.Project ?? ActiveProject;
        }

        /// <summary>
        /// Any non-folder target resolves to its owning project's root folder. With a file
        /// selected, folder commands act on the project root, not on the file's own folder.
        /// </summary>
        private ProjectFolderItem ResolveFolderTarget(object parameter)
        {
            object target = ResolveTarget(parameter);
            if (target is ProjectFolderItem folderItem)
            {
                return folderItem;
            }

            ProjectViewModel project = ResolveProject(parameter);
            return project?.Instance;
        }

        /// <summary>
        /// A non-file target is looked up in the resolved project by its string form, so a full
        /// path string passed as the parameter resolves to that project's file item. A null target
        /// is looked up as an empty string.
        /// </summary>
        private ProjectFileItem ResolveFileTarget(object parameter)
        {
            object target = ResolveTarget(parameter);
            if (target is ProjectFileItem fileItem)
            {
                return fileItem;
            }

            ProjectViewModel project = ResolveProject(parameter);
            return project?.GetFileItem(string.Format("{0}", target));
        }

        /// <summary>
        /// Resolves in the same way as ResolveFileTarget, but for link items.
        /// </summary>
        private ProjectLinkItem ResolveLinkTarget(object parameter)
        {
            object target = ResolveTarget(parameter);
            if (target is ProjectLinkItem linkItem)
            {
                return linkItem;
            }

            ProjectViewModel project = ResolveProject(parameter);
            return project?.GetLinkItem(string.Format("{0}", target));
        }

        /// <summary>
        /// Unlike the folder resolver, this has no fallback. Only an actual References folder node
        /// enables adding a reference.
        /// </summary>
        private ReferencesFolder ResolveReferencesFolderTarget(object parameter)
        {
            object target = ResolveTarget(parameter);
            if (target is ReferencesFolder referencesFolder)
            {
                return referencesFolder;
            }

            return null;
        }

        private ReferencesItem ResolveReferenceItemTarget(object parameter)
        {
            object target = ResolveTarget(parameter);
            if (target is ReferencesItem referencesItem)
            {
                return referencesItem;
            }

            return null;
        }

        /// <summary>
        /// Used by the remove-project command, so any node inside a project, such as a file deep in
        /// a folder, resolves to that project's item.
        /// </summary>
        private SolutionProjectItem ResolveProjectItem(object parameter)
        {
            return FindProjectItem(parameter ?? SelectedCommandTarget);
        }

        /// <summary>
        /// Lets other view models ask for a tree refresh after they change a project's structure.
        /// </summary>
        internal void NotifyProjectStructureChanged(ProjectViewModel project)
        {
            RefreshProjectTree(project);
        }

        /// <summary>
        /// Refreshes only the node of the given project, matched by reference, and then notifies
        /// the root and the summary. A project that is not in the solution only triggers the
        /// notifications.
        /// </summary>
        private void RefreshProjectTree(ProjectViewModel project)
        {
            if (project == null)
            {
                return;
            }

            SolutionProjectItem item = Projects.FirstOrDefault(p => ReferenceEquals(p.Project, project));
            item?.Refresh();
            RootItem?.OnChildrenChanged();

            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(ProjectsSummary));
            OnPropertyChanged(nameof(RootItems));
            OnPropertyChanged(nameof(Children));
            OnPropertyChanged(nameof(RootItem));
        }

        /// <summary>
        /// The clipboard can throw when another process holds it. Any exception while reading is
        /// swallowed and counts as no data.
        /// </summary>
        private static bool ClipboardHasSupportedData()
        {
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    return true;
                }

                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    // Text counts only when it starts with one of the cut or copy markers checked
                    // here. Other text on the clipboard keeps paste disabled.
                    return text.StartsWith("FolderCut") || text.StartsWith("FolderCopy") || text.StartsWith("FileCut") || text.StartsWith("FileCopy");
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A null command is ignored. With ignoreCanExecute true the command's own CanExecute is
        /// skipped. Every caller in this class passes true and relies on its own Can handler
        /// instead.
        /// </summary>
        private static void ExecuteCommand(ICommand command, object parameter, bool ignoreCanExecute = false)
        {
            if (command == null)
            {
                return;
            }

            if (ignoreCanExecute || command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }

        /// <summary>
        /// Only files and links can be opened. A project node normalizes to a folder, so it is
        /// excluded.
        /// </summary>
        private bool CanOpenItemCommand(object parameter)
        {
            object target = ResolveTarget(parameter);
            return target is ProjectFileItem || target is ProjectLinkItem;
        }

        private void OnOpenItemCommand(object parameter)
        {
            object target = ResolveTarget(parameter);
            // The target has already been resolved, so passing it back through CanOpenItemCommand
            // leaves it unchanged.
            if (CanOpenItemCommand(target))
            {
                App.MainModel?.OpenFileItemProjectCommand?.Execute(target);
            }
        }

        /// <summary>
        /// Enabled only for a diagram file that is part of the project and is not already its main
        /// diagram.
        /// </summary>
        private bool CanSetMainCommand(object parameter)
        {
            ProjectFileItem fileItem = ResolveFileTarget(parameter);
            return fileItem != null && fileItem.IsDiagram && !fileItem.IsNotInProject && !fileItem.Main;
        }

        private void OnSetMainCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFileItem fileItem = ResolveFileTarget(parameter);
            if (project == null || fileItem == null)
            {
                return;
            }

            // The project command receives the file's full path string rather than the item
            // object.
            ExecuteCommand(project.FileSetMainCommand, fileItem.ThisPath.FullName, true);
            RefreshProjectTree(project);
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A resolved file enables this only when it is not yet in the project. Any resolvable link
        /// enables it.
        /// </summary>
        private bool CanAddToProjectCommand(object parameter)
        {
            ProjectFileItem fileItem = ResolveFileTarget(parameter);
            if (fileItem != null)
            {
                return fileItem.IsNotInProject;
            }

            return ResolveLinkTarget(parameter) != null;
        }

        private void OnAddToProjectCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            object target = ResolveTarget(parameter);
            if (project == null || target == null)
            {
                return;
            }

            // The raw target object is passed as it is, so the project command handles both file
            // and link items.
            ExecuteCommand(project.FileAddProjectCommand, target, true);
            RefreshProjectTree(project);
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Shares its test with the folder commands, so it is true whenever a project can be
        /// resolved.
        /// </summary>
        private bool CanAddToFolderCommand(object parameter)
        {
            return ResolveFolderTarget(parameter) != null;
        }

        private void OnAddNewDiagramCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            // Folder commands pass the folder's full path. Each one is followed by a tree refresh,
            // because they can add or remove nodes.
            ExecuteCommand(project.FolderAddNewCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private bool CanAddNewDiagramCommand(object parameter)
        {
            return ResolveFolderTarget(parameter) != null;
        }

        private void OnAddExistingFileCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            ExecuteCommand(project.FolderAddExistsCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private void OnAddExistingLinkCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            ExecuteCommand(project.FolderAddLinkExistsCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private void OnAddExistingUrlLinkCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            ExecuteCommand(project.FolderAddUrlLinkExistsCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private void OnAddNewFolderCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            ExecuteCommand(project.FolderNewFolderCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private void OnAddExistingFolderCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            ExecuteCommand(project.FolderAddFolderExistsCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private void OnImportAllFromFolderCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            ExecuteCommand(project.ImportAllFromCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private void OnCorrectPathLinksForFolderCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            // Unlike the other folder commands, this one is not followed by a tree refresh.
            ExecuteCommand(project.CorrectPathLinksCommand, folder.ThisPath.FullName, true);
        }

        /// <summary>
        /// Any folder, the project root included, can be cut or copied. A file only qualifies when
        /// it is part of the project.
        /// </summary>
        private bool CanCutOrCopyItemCommand(object parameter)
        {
            object target = ResolveTarget(parameter);
            if (target is ProjectFolderItem)
            {
                return true;
            }

            ProjectFileItem fileItem = ResolveFileTarget(parameter);
            return fileItem != null && !fileItem.IsNotInProject;
        }

        private void OnCutItemCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            object target = ResolveTarget(parameter);
            if (project == null || target == null)
            {
                return;
            }

            // Cut and copy pass the target object itself and do not refresh the tree, since the
            // structure does not change until a paste.
            ExecuteCommand(project.ItemCutCommand, target, true);
        }

        private void OnCopyItemCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            object target = ResolveTarget(parameter);
            if (project == null || target == null)
            {
                return;
            }

            ExecuteCommand(project.ItemCopyCommand, target, true);
        }

        /// <summary>
        /// Needs both a destination folder and clipboard content that ClipboardHasSupportedData
        /// accepts. The clipboard test makes this check depend on outside state, which is why paste
        /// is re-queried often.
        /// </summary>
        private bool CanPasteItemCommand(object parameter)
        {
            return ResolveFolderTarget(parameter) != null && ClipboardHasSupportedData();
        }

        private void OnPasteItemCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            // Paste receives the folder object, not its path as the other folder commands do.
            ExecuteCommand(project.ItemPasteCommand, folder, true);
            RefreshProjectTree(project);
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The raw selection is checked first, because project and root nodes would otherwise
        /// normalize into folders. A project can always be renamed, and the solution only once it
        /// has a file on disk.
        /// </summary>
        private bool CanRenameItemCommand(object parameter)
        {
            object selection = ResolveSelection(parameter);
            if (selection is SolutionProjectItem)
            {
                return true;
            }

            if (selection is SolutionRootItem)
            {
                return SolutionFile != null;
            }

            object target = ResolveTarget(parameter);
            if (target is ProjectFolderItem)
            {
                return true;
            }

            ProjectFileItem fileItem = ResolveFileTarget(parameter);
            return fileItem != null && !fileItem.IsNotInProject;
        }

        private void OnRenameItemCommand(object parameter)
        {
            object selection = ResolveSelection(parameter);
            // Project, root, file and folder nodes are renamed here. Any other selection, such as
            // a link, is passed to the project's ItemRenameCommand.
            if (selection is SolutionProjectItem projectSelection)
            {
                RenameProject(projectSelection);
                return;
            }

            if (selection is SolutionRootItem)
            {
                RenameSolution();
                return;
            }

            if (selection is ProjectFileItem fileItem)
            {
                RenameProjectFile(fileItem);
                return;
            }

            if (selection is ProjectFolderItem folderItem)
            {
                RenameProjectFolder(folderItem);
                return;
            }

            ProjectViewModel project = ResolveProject(parameter);
            object target = ResolveTarget(parameter);
            if (project == null || target == null)
            {
                return;
            }

            ExecuteCommand(project.ItemRenameCommand, target, true);
            RefreshProjectTree(project);
        }

        /// <summary>
        /// Files outside the project are not renamed. The dialog shows the name without its
        /// extension, and an empty or cancelled answer leaves the file untouched.
        /// </summary>
        private void RenameProjectFile(ProjectFileItem fileItem)
        {
            try
            {
                if (fileItem == null || fileItem.IsNotInProject)
                {
                    return;
                }

                ProjectViewModel project = ResolveProject(fileItem);
                if (project == null)
                {
                    return;
                }

                string currentName = fileItem.DisplayName ?? fileItem.ThisPath?.Name ?? "";
                string extension = fileItem.ThisPath?.Extension ?? "";
                string nameWithoutExtension = Path.GetFileNameWithoutExtension(currentName);
                string newName = ShowRenameDialog(Languages.Properties.Resources.ProjectContextFolderRename, nameWithoutExtension);
                if (newName.IsEmpty())
                {
                    return;
                }

                // The extension comes from the file on disk. With "Flow.txt", typing "Plan" gives
                // "Plan.txt" and typing "Plan.md" keeps "Plan.md".
                if (Path.GetExtension(newName).IsEmpty() && extension.IsNotEmpty())
                {
                    newName += extension;
                }

                // The comparison ignores case, so typing "flow" for "Flow.txt" becomes "flow.txt"
                // and returns with no rename.
                if (string.Equals(newName, currentName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                string newPath = Path.Combine(fileItem.ThisPath?.DirectoryName ?? "", newName);
                // Another file at the new path blocks the rename with a message. A path that
                // differs only in case from the current one is not treated as a clash.
                if (!string.Equals(newPath, fileItem.ThisPath?.FullName, StringComparison.OrdinalIgnoreCase) && File.Exists(newPath))
                {
                    System.Windows.MessageBox.Show(Languages.Properties.Resources.FileExists, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // Rename checks names and renames calls in App.MainModel.Project, so it points at
                // the owning project for the rename, as in AddProject, and is restored after.
                ProjectViewModel currentProject = App.MainModel?.Project;
                if (App.MainModel != null) App.MainModel.Project = project;
                try
                {
                    fileItem.DisplayName = newName;
                }
                finally
                {
                    if (App.MainModel != null) App.MainModel.Project = currentProject;
                }
                // The project is told its instance changed only after the name has been set and
                // the main model restored. The tree is then rebuilt from it.
                project.OnChangeInstance();
                RefreshProjectTree(project);
                RaiseSolutionCommandPropertiesChanged();
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An empty answer or a name equal to the current one, ignoring case, leaves the folder
        /// unchanged. The rename itself is done by assigning DisplayName.
        /// </summary>
        private void RenameProjectFolder(ProjectFolderItem folderItem)
        {
            try
            {
                if (folderItem == null)
                {
                    return;
                }

                ProjectViewModel project = ResolveProject(folderItem);
                if (project == null)
                {
                    return;
                }

                string currentName = folderItem.DisplayName ?? folderItem.ThisPath?.Name ?? "";
                string newName = ShowRenameDialog(Languages.Properties.Resources.ProjectContextFolderRename, currentName);
                if (newName.IsEmpty() || string.Equals(newName, currentName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                folderItem.DisplayName = newName;
                project.OnChangeInstance();
                RefreshProjectTree(project);
                RaiseSolutionCommandPropertiesChanged();
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only items with both a loaded project and a project file can be renamed. The new name
        /// keeps the folder and extension of the current project file.
        /// </summary>
        private void RenameProject(SolutionProjectItem item)
        {
            try
            {
                if (item?.Project == null || item.ProjectFile == null)
                {
                    return;
                }

                string oldPath = item.ProjectFile.FullName;
                string currentName = Path.GetFileNameWithoutExtension(oldPath);
                string newName = ShowRenameDialog(Languages.Properties.Resources.SolutionRenameProjectLabel, currentName);
                if (newName.IsEmpty() || string.Equals(newName, currentName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // With C:\Work\Old.ext and the answer "New", the target is C:\Work\New.ext. A file
                // already at that path stops the rename with a message.
                string newPath = Path.Combine(item.ProjectFile.DirectoryName ?? "", newName + item.ProjectFile.Extension);
                if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase) && File.Exists(newPath))
                {
                    System.Windows.MessageBox.Show(Languages.Properties.Resources.FileExists, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // The project is written to the new path through ToFile, rather than moving the
                // file, and the tree is refreshed from the project afterwards.
                item.Project.ToFile(newPath);
                // Both the old and the new path are removed from the recent list, so neither
                // remains as a separate entry after the rename.
                RemoveRecentPath(oldPath);
                RemoveRecentPath(newPath);
                RefreshProjectTree(item.Project);
                // Saving last writes the solution with the item's project file as it stands after
                // ToFile.
                Save();
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renames the solution file on disk, then saves the solution under the new name and
        /// updates the recent list. A solution that was never saved has no file and cannot be
        /// renamed.
        /// </summary>
        private void RenameSolution()
        {
            try
            {
                if (SolutionFile == null)
                {
                    return;
                }

                string oldPath = SolutionFile.FullName;
                string currentName = Path.GetFileNameWithoutExtension(oldPath);
                string newName = ShowRenameDialog(Languages.Properties.Resources.SolutionRenameLabel, currentName);
                if (newName.IsEmpty() || string.Equals(newName, currentName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                string newPath = Path.Combine(SolutionFile.DirectoryName ?? "", newName + SolutionFile.Extension);
                if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase) && File.Exists(newPath))
                {
                    System.Windows.MessageBox.Show(Languages.Properties.Resources.FileExists, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // The earlier early return for names equal ignoring case means the paths always
                // differ at this point when the folder is unchanged. The check keeps File.Move
                // from running on an identical path.
                if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(oldPath, newPath);
                }

                // SolutionFile must point at the moved file before Save, or the JSON would be
                // written back to the old name.
                SolutionFile = new FileInfo(newPath);
                Header = SolutionFile.Name;
                RootItem.DisplayName = Header;
                Save();
                // The old path is dropped from the recent list and the new one is passed to
                // AddRemove on the same list.
                RemoveRecentPath(oldPath);
                App.MainModel?.LastTenProjects?.AddRemove(newPath);
                OnPropertyChanged(nameof(Header));
                OnPropertyChanged(nameof(HeaderForTitle));
                OnPropertyChanged(nameof(RootItem));
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the trimmed input, or an empty string when the dialog is cancelled. Every caller
        /// treats an empty result as "do nothing".
        /// </summary>
        private string ShowRenameDialog(string label, string defaultValue)
        {
            InputBoxWindow dlg = new InputBoxWindow
            {
                FormCaption = Languages.Properties.Resources.Rename,
                LabelCaption = label,
                DefaultValue = defaultValue,
                Owner = System.Windows.Application.Current.MainWindow
            };

            return dlg.ShowDialog() == true ? (dlg.InputValue ?? "").Trim() : "";
        }

        /// <summary>
        /// Removes every entry matching the path, ignoring case. Errors are swallowed, because this
        /// only tidies the recent list.
        /// </summary>
        private void RemoveRecentPath(string path)
        {
            try
            {
                ObservableCollection<string> paths = App.MainModel?.LastTenProjects;
                if (paths == null || path.IsEmpty())
                {
                    return;
                }

                // Walking backwards keeps RemoveAt from shifting unvisited entries. For [a, B, b]
                // and "b", indices 2 and 1 are removed and "a" stays.
                for (int i = paths.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(paths[i], path, StringComparison.OrdinalIgnoreCase))
                    {
                        paths.RemoveAt(i);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A collection parameter with at least one non-null element switches to multi-item mode,
        /// where every element must be deletable. Otherwise a single target is resolved and
        /// checked.
        /// </summary>
        private bool CanDeleteItemCommand(object parameter)
        {
            List<object> selectedItems = ResolveSelectedItems(parameter).ToList();
            if (selectedItems.Count > 0)
            {
                return selectedItems.All(CanDeleteSelectedItem);
            }

            parameter = ResolveDeleteFallbackParameter(parameter);
            object target = ResolveTarget(parameter);
            // The project root folder has no parent and cannot be deleted. A selected project node
            // normalizes to that folder, so it fails here too.
            if ((target is ProjectFolderItem folderTarget && folderTarget.Folder != null) || target is ProjectLinkItem || target is ReferencesItem)
            {
                return true;
            }

            ProjectFileItem fileItem = ResolveFileTarget(parameter);
            return fileItem != null && !fileItem.IsNotInProject;
        }

        /// <summary>
        /// Multiple items go to DeleteSelectedItems, which asks once for all of them. A single item
        /// is passed to the owning project's ItemDeleteCommand.
        /// </summary>
        private void OnDeleteItemCommand(object parameter)
        {
            List<object> selectedItems = ResolveSelectedItems(parameter).ToList();
            if (selectedItems.Count > 0)
            {
                DeleteSelectedItems(selectedItems);
                return;
            }

            parameter = ResolveDeleteFallbackParameter(parameter);
            ProjectViewModel project = ResolveProject(parameter);
            object target = ResolveTarget(parameter);
            if (project == null || target == null)
            {
                return;
            }

            ExecuteCommand(project.ItemDeleteCommand, target, true);
            RefreshProjectTree(project);
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A string is kept as it is, because it is enumerable. An empty collection falls back to
        /// the stored selection, preferring the raw tree node over the normalized target.
        /// </summary>
        private object ResolveDeleteFallbackParameter(object parameter)
        {
            if (parameter is string)
            {
                return parameter;
            }

            if (parameter is System.Collections.IEnumerable)
            {
                return SelectedTreeItem ?? SelectedCommandTarget;
            }

            return parameter ?? SelectedTreeItem ?? SelectedCommandTarget;
        }

        /// <summary>
        /// Strings are excluded first, because a string is an IEnumerable of characters and would
        /// otherwise be treated as a list of items. Null elements are dropped.
        /// </summary>
        private IEnumerable<object> ResolveSelectedItems(object parameter)
        {
            if (parameter is string)
            {
                yield break;
            }

            if (parameter is IEnumerable items)
            {
                foreach (object item in items)
                {
                    if (item != null)
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Only non-root folders, project files and links that resolve to a loaded project count.
        /// Any other type, such as a reference entry, makes the whole multi-selection
        /// non-deletable.
        /// </summary>
        private bool CanDeleteSelectedItem(object item)
        {
            if (item is ProjectFolderItem folderItem)
            {
                return folderItem.Folder != null && ResolveProject(folderItem) != null;
            }

            if (item is ProjectFileItem fileItem)
            {
                return !fileItem.IsNotInProject && ResolveProject(fileItem) != null;
            }

            if (item is ProjectLinkItem linkItem)
            {
                return ResolveProject(linkItem) != null;
            }

            return false;
        }

        private void DeleteSelectedItems(IList<object> selectedItems)
        {
            try
            {
                // Items inside a selected folder are dropped, because deleting the folder covers
                // them. With folder F and file F\a both selected, only F is deleted, and the count
                // shown in the dialog is 1.
                List<object> items = selectedItems
                    .Where(CanDeleteSelectedItem)
                    .Distinct()
                    .Where(item => !HasSelectedParentFolder(item, selectedItems))
                    .ToList();

                if (items.Count == 0)
                {
                    return;
                }

                ProjectItemDeleteWindow dlg = new ProjectItemDeleteWindow();
                dlg.LabelText = string.Format(Languages.Properties.Resources.FormProjectItemDeleteText, $"{items.Count} files");
                dlg.Owner = System.Windows.Application.Current.MainWindow;
                dlg.ShowDialog();

                // Abort means "back up first" and OK means "delete without backup". Cancel or any
                // other result stops before anything is removed.
                bool? saveFirst = null;
                if (dlg.ThisDialogResult == System.Windows.Forms.DialogResult.Cancel)
                    return;

                if (dlg.ThisDialogResult == System.Windows.Forms.DialogResult.Abort)
                {
                    saveFirst = true;
                }
                else if (dlg.ThisDialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    saveFirst = false;
                }

                if (!saveFirst.HasValue)
                {
                    return;
                }

                // Projects are collected so that each one is told of its change and refreshed once
                // after all deletions, however many of its items were removed.
                List<ProjectViewModel> changedProjects = new List<ProjectViewModel>();
                foreach (object target in items)
                {
                    ProjectViewModel project = ResolveProject(target);
                    if (project == null)
                    {
                        continue;
                    }

                    if (!changedProjects.Contains(project))
                    {
                        changedProjects.Add(project);
                    }

                    // For a folder, every file below it is backed up if requested and its tabs are
                    // closed before the folder is removed from the project.
                    if (target is ProjectFolderItem folderItem)
                    {
                        if (saveFirst.Value)
                        {
                            foreach (ProjectFileItem fileItem in folderItem.GetAllFiles())
                            {
                                project.SaveBackup(fileItem.ThisPath.FullName);
                            }
                        }

                        foreach (ProjectFileItem fileItem in folderItem.GetAllFiles())
                        {
                            App.MainModel.RemoveTabItem(fileItem);
                        }

                        project.Instance.RemoveFolderItem(folderItem, saveFirst.Value);
                    }
                    else if (target is ProjectFileItem fileItem)
                    {
                        if (saveFirst.Value)
                        {
                            project.SaveBackup(fileItem.ThisPath.FullName);
                        }

                        project.Instance.RemoveFileItem(fileItem, saveFirst.Value);
                        App.MainModel.RemoveTabItem(fileItem);
                    }
                    else if (target is ProjectLinkItem linkItem)
                    {
                        if (saveFirst.Value)
                        {
                            project.SaveBackup(linkItem.ThisPath.FullName);
                        }

                        project.Instance.RemoveLinkItem(linkItem, saveFirst.Value);
                        App.MainModel.RemoveTabItem(linkItem);
                    }
                }

                // The deleted nodes lose their multi-select flag and the selection list is
                // emptied, so no later command acts on removed items.
                foreach (DiagramDesigner.Models.TreeViewItem item in items.OfType<DiagramDesigner.Models.TreeViewItem>())
                {
                    item.IsMultiSelected = false;
                }

                SelectedTreeItems.Clear();
                foreach (ProjectViewModel changedProject in changedProjects)
                {
                    changedProject.OnChangeInstance();
                    RefreshProjectTree(changedProject);
                }

                RaiseSolutionCommandPropertiesChanged();
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the item's chain of parent folders up to the project root and reports whether any
        /// of them is in selectedItems.
        /// </summary>
        private bool HasSelectedParentFolder(object item, IList<object> selectedItems)
        {
            ProjectFolderItem parentFolder = null;
            if (item is ProjectFolderItem folderItem)
            {
                parentFolder = folderItem.Folder;
            }
            else if (item is ProjectFileItem fileItem)
            {
                parentFolder = fileItem.Folder;
            }
            else if (item is ProjectLinkItem linkItem)
            {
                parentFolder = linkItem.Folder;
            }

            while (parentFolder != null)
            {
                if (selectedItems.Contains(parentFolder))
                {
                    return true;
                }

                parentFolder = parentFolder.Folder;
            }

            return false;
        }

        /// <summary>
        /// The item must also exist on disk, so the command is disabled for paths that have been
        /// moved or deleted.
        /// </summary>
        private bool CanShowItemCommand(object parameter)
        {
            string path = ResolveExplorerPath(parameter);
            return path.IsNotEmpty() && (File.Exists(path) || Directory.Exists(path));
        }

        private void OnShowItemCommand(object parameter)
        {
            string path = ResolveExplorerPath(parameter);
            if (path.IsEmpty())
            {
                return;
            }

            try
            {
                // Explorer's /select switch opens the containing folder with the item highlighted.
                // The quotes keep paths with spaces intact.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, DiagramDesigner.Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The root and project nodes map to their own files. Folders, project files and links map
        /// to their paths. Files outside the project and other objects yield an empty string, which
        /// disables the command.
        /// </summary>
        private string ResolveExplorerPath(object parameter)
        {
            object selection = ResolveSelection(parameter);
            if (selection is SolutionRootItem)
            {
                return SolutionFile?.FullName ?? "";
            }

            if (selection is SolutionProjectItem projectItem)
            {
                return projectItem.ProjectFile?.FullName ?? "";
            }

            object target = ResolveTarget(parameter);
            if (target is ProjectFolderItem folderItem)
            {
                return folderItem.ThisPath?.FullName ?? "";
            }

            if (target is ProjectFileItem fileItem)
            {
                return fileItem.IsNotInProject ? "" : fileItem.ThisPath?.FullName ?? "";
            }

            if (target is ProjectLinkItem linkItem)
            {
                return linkItem.ThisPath?.FullName ?? "";
            }

            return "";
        }

        private void OnRemoveUnusedDiagramForFolderCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ProjectFolderItem folder = ResolveFolderTarget(parameter);
            if (project == null || folder == null)
            {
                return;
            }

            // Followed by a tree refresh, because removing unused diagrams can take file nodes out
            // of the folder.
            ExecuteCommand(project.RemoveUnusedDiagramCommand, folder.ThisPath.FullName, true);
            RefreshProjectTree(project);
        }

        private bool CanOpenProjectPropertiesCommand(object parameter)
        {
            return ResolveProject(parameter) != null;
        }

        private void OnOpenProjectPropertiesCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            // The project root folder is used when no folder can be resolved, and its path is what
            // the properties command receives.
            ProjectFolderItem folder = ResolveFolderTarget(parameter) ?? project?.Instance;
            if (project == null || folder == null)
            {
                return;
            }

            ExecuteCommand(project.ProjectPropertiesCommand, folder.ThisPath.FullName, true);
        }

        private bool CanRemoveProjectFromSelectionCommand(object parameter)
        {
            return ResolveProjectItem(parameter) != null;
        }

        /// <summary>
        /// Goes through OnRemoveProjectCommand, so the confirmation and tab closing apply. Choosing
        /// this on any node inside a project removes the whole project.
        /// </summary>
        private void OnRemoveProjectFromSelectionCommand(object parameter)
        {
            SolutionProjectItem item = ResolveProjectItem(parameter);
            if (item != null)
            {
                OnRemoveProjectCommand(item);
            }
        }

        /// <summary>
        /// The project that is already active stays disabled, so this never re-saves or re-raises
        /// for a no-op change.
        /// </summary>
        private bool CanSetActiveProjectCommand(object parameter)
        {
            SolutionProjectItem item = parameter as SolutionProjectItem ?? FindProjectItem(parameter);
            return item != null && !ReferenceEquals(item, ActiveProjectItem);
        }

        private void OnSetActiveProjectCommand(object parameter)
        {
            SolutionProjectItem item = parameter as SolutionProjectItem ?? FindProjectItem(parameter);
            if (item == null)
            {
                return;
            }

            // The activation is not saved at once; the solution is only marked dirty. The new
            // project's root becomes the command target, and both command batches are re-raised
            // for the new active project.
            SetActiveProject(item, false);
            item.IsSelected = true;
            SelectedCommandTarget = item.Project?.Instance;
            RaiseProjectCommandPropertiesChanged();
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Needs a References folder node and its project. The project command is run with a null
        /// parameter, so it works on its own state.
        /// </summary>
        private bool CanAddReferenceForSelectionCommand(object parameter)
        {
            return ResolveProject(parameter) != null && ResolveReferencesFolderTarget(parameter) != null;
        }

        private void OnAddReferenceForSelectionCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            if (project == null)
            {
                return;
            }

            ExecuteCommand(project.AddReferenceCommand, null, true);
            RefreshProjectTree(project);
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        private bool CanDeleteReferenceForSelectionCommand(object parameter)
        {
            return ResolveProject(parameter) != null && ResolveReferenceItemTarget(parameter) != null;
        }

        private void OnDeleteReferenceForSelectionCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ReferencesItem referenceItem = ResolveReferenceItemTarget(parameter);
            if (project == null || referenceItem == null)
            {
                return;
            }

            // The reference is identified to the project command by its ItemValue, not by the tree
            // item.
            ExecuteCommand(project.ReferenceDeleteCommand, referenceItem.ItemValue, true);
            RefreshProjectTree(project);
            RaiseSolutionCommandPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Unlike the other Can handlers, this defers to the project's own CanExecute. With no
        /// resolvable reference it is asked about a null value.
        /// </summary>
        private bool CanShowReferenceForSelectionCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ReferencesItem referenceItem = ResolveReferenceItemTarget(parameter);
            return project?.ReferenceShowCommand?.CanExecute(referenceItem?.ItemValue) == true;
        }

        private void OnShowReferenceForSelectionCommand(object parameter)
        {
            ProjectViewModel project = ResolveProject(parameter);
            ReferencesItem referenceItem = ResolveReferenceItemTarget(parameter);
            if (project == null || referenceItem == null)
            {
                return;
            }

            ExecuteCommand(project.ReferenceShowCommand, referenceItem.ItemValue, true);
        }
    }
}
