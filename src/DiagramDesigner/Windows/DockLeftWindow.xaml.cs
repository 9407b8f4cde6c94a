/*
 * Runs the left docked panel: it hosts the solution tree bound to App.MainModel, switches its tab
 * when the model asks, and selects items that projects ask to reveal. Mouse clicks, modifier keys,
 * keyboard selection changes and per-item checkboxes all feed one multi-selection kept in
 * Solution.SelectedTreeItems, mirrored by each model item's IsMultiSelected flag.
 * _lastSelectedItem is the anchor for Shift ranges, and _isApplyingSelectionGesture stops
 * SelectedItemChanged from applying a gesture a second time while a mouse handler is already
 * applying one. For drag and drop, hovering asks the resolved target whether it accepts the drop
 * and highlights that target. A drop briefly makes the target's project active, moves items
 * between projects directly or else calls the target's own Drop, then restores the active project
 * and clears the highlight.
 */
using DockingLibrary;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Interaction logic for DockLeftWindow.xaml
    /// </summary>
    public partial class DockLeftWindow : DockableContent
    {
        /// <summary>
        /// Translucent fill (alpha 48 of 255) for the tree item under an accepted drag. It is
        /// paired with the opaque border brush below and shared by every instance.
        /// </summary>
        private static readonly System.Windows.Media.Brush DropTargetBackgroundBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, 0, 120, 215));

        private static readonly System.Windows.Media.Brush DropTargetBorderBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 120, 215));

        /// <summary>
        /// The one tree item now highlighted as a drop target, or null. Only UpdateDropTargetVisual
        /// sets it, and only ClearDropTargetVisual resets its look and nulls it.
        /// </summary>
        private System.Windows.Controls.TreeViewItem _currentDropTargetItem;
        /// <summary>
        /// Anchor for Shift range selection: the last item that a gesture or checkbox acted on.
        /// Null until the first such action.
        /// </summary>
        private object _lastSelectedItem;
        /// <summary>
        /// True while a mouse handler sets IsSelected itself. SelectedItemChanged fires from inside
        /// that assignment, and this flag makes it skip ApplyMultiSelectionGesture.
        /// </summary>
        private bool _isApplyingSelectionGesture;

        public DockLeftWindow()
        {
            InitializeComponent();
            this.DataContext = App.MainModel;
            App.MainModel.SelectLeftTabControlIndex +=
                new EventHandler<int>(MainModel_SelectLeftTabControlIndex);

            // Attaches the drag source and drop target handlers to the solution tree; see
            // ConfigureDragDrop.
            this.ConfigureDragDrop(SolutionTreeView);
            // Only projects added after construction pass through this handler.
            App.MainModel.Solution.Projects.CollectionChanged += SolutionProjects_CollectionChanged;
        }

        /// <summary>
        /// Log links to a project item raise these events on its project; this tree shows the
        /// same items, so it selects them. Removing first keeps a re-attached project hooked once.
        /// </summary>
        private void SolutionProjects_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null for changes that add nothing, such as a removal or reset. The empty
            // array makes the loop do nothing.
            foreach (SolutionProjectItem item in e.NewItems ?? new SolutionProjectItem[0])
            {
                // An entry without a project has no events to hook.
                if (item.Project == null)
                    continue;
                item.Project.SelectFolderItem -= Project_SelectItem;
                item.Project.SelectFolderItem += Project_SelectItem;
                item.Project.SelectFileItem -= Project_SelectItem;
                item.Project.SelectFileItem += Project_SelectItem;
                item.Project.SelectLinkItem -= Project_SelectItem;
                item.Project.SelectLinkItem += Project_SelectItem;
            }
        }

        /// <summary>
        /// Reveals and selects an item a project asked for. sender is the project that raised the
        /// event, and e is the model item. Any exception is ignored.
        /// </summary>
        private void Project_SelectItem(object sender, Models.TreeViewItem e)
        {
            try
            {
                // Focus and a layout pass come before selecting, so the tree is ready to show the
                // item.
                SolutionTreeView.Focus();
                SolutionTreeView.UpdateLayout();
                e.IsSelected = true;
                // Every ancestor folder and the project's own entry are expanded, so the item is
                // visible.
                for (ProjectFolderItem xFolder = (e as ProjectFolderItem)?.Folder ?? (e as ProjectFileItem)?.Folder ?? (e as ProjectLinkItem)?.Folder; xFolder != null; xFolder = xFolder.Folder)
                {
                    xFolder.IsExpanded = true;
                }
                // The project entry is found by reference equality with the project that raised
                // the event.
                SolutionProjectItem projectItem = App.MainModel.Solution.Projects.FirstOrDefault(p => p.Project == sender);
                if (projectItem != null)
                    projectItem.IsExpanded = true;
                // A second layout pass brings in the newly expanded branches.
                SolutionTreeView.UpdateLayout();
            }
            catch
            {
            }
        }

        private void MainModel_SelectLeftTabControlIndex(object sender, int e)
        {
            try
            {
                // The index comes from the model's event. Any exception from setting it is
                // ignored.
                this.LeftTabControl.SelectedIndex = e;
            }
            catch
            {
            }
        }

        private void ProjectTreeView_Expanded(object sender, RoutedEventArgs e)
        {

        }

        private void SolutionTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // This path covers selection changes no mouse handler claimed, such as keyboard
                // navigation. Here Control adds the item instead of toggling it. The anchor check
                // keeps an item already handled from being applied again.
                if (!_isApplyingSelectionGesture && e.NewValue != _lastSelectedItem)
                    ApplyMultiSelectionGesture(e.NewValue, Keyboard.Modifiers, toggleWithControl: false);

                // This runs for every selection change, including ones raised while a gesture is
                // being applied.
                App.MainModel?.Solution?.UpdateSelection(e.NewValue);
                
                // Ensure context menu target is set even if right-click doesn't trigger it
                if (App.MainModel?.Solution != null)
                {
                    App.MainModel.Solution.ContextMenuTarget = e.NewValue;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A right click on an item already in the multi-selection keeps the whole set and only
        /// moves focus and the context-menu target. Any other right click replaces the set with a
        /// single selection.
        /// </summary>
        private void SolutionTreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.TreeViewItem item)
                {
                    var rightClickedItem = item.DataContext;

                    if (CanMultiSelect(rightClickedItem) &&
                        App.MainModel?.Solution?.SelectedTreeItems.Contains(rightClickedItem) == true)
                    {
                        // Preserve multi-select for right click.
                        _isApplyingSelectionGesture = true;
                        // With the flag set, SelectedItemChanged skips the gesture. With no
                        // modifiers held, that gesture would have cleared the set. The finally
                        // block resets the flag even if focusing throws.
                        try
                        {
                            item.Focus();
                            item.IsSelected = true;
                        }
                        finally
                        {
                            _isApplyingSelectionGesture = false;
                        }
                        App.MainModel?.Solution?.UpdateSelection(rightClickedItem);
                        if (App.MainModel?.Solution != null)
                            App.MainModel.Solution.ContextMenuTarget = rightClickedItem;
                        return;
                    }
                    
                    // Clear previous multi-selection
                    if (CanMultiSelect(rightClickedItem))
                        ClearMultiSelection();

                    // The flag is not set here, so SelectedItemChanged may apply a gesture with
                    // the current modifiers if this item differs from the anchor.
                    item.Focus();
                    item.IsSelected = true;
                    
                    // Update selection in solution
                    App.MainModel?.Solution?.UpdateSelection(rightClickedItem);
                    
                    // Explicitly set the context menu target
                    if (App.MainModel?.Solution != null)
                    {
                        App.MainModel.Solution.ContextMenuTarget = rightClickedItem;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Preview events tunnel from the root, so every ancestor TreeViewItem also gets this
        /// click. Comparing against the nearest TreeViewItem above the original source means only
        /// the clicked item acts.
        /// </summary>
        private void SolutionTreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!(sender is System.Windows.Controls.TreeViewItem item))
                    return;

                System.Windows.Controls.TreeViewItem clickedItem =
                    VisualUpwardSearch<System.Windows.Controls.TreeViewItem>(e.OriginalSource as System.Windows.DependencyObject);

                if (clickedItem != item)
                    return;

                var clickedDataContext = item.DataContext;
                // Detects a click that landed inside the item's checkbox or on the checkbox
                // itself.
                bool clickedCheckbox =
                    VisualUpwardSearch<CheckBox>(e.OriginalSource as System.Windows.DependencyObject) != null;

                // Project entries, files not in the project and other entries cannot join the set.
                // A plain click on their body clears the set. Modifier clicks keep the set, and
                // the TreeView selects normally.
                if (!CanMultiSelect(clickedDataContext))
                {
                    // Keep single-click behavior for non-selectable containers.
                    if (!clickedCheckbox && Keyboard.Modifiers == ModifierKeys.None)
                        ClearMultiSelection();
                    
                    return;
                }

                // Set before IsSelected changes below, so SelectedItemChanged does not apply the
                // gesture a second time.
                _isApplyingSelectionGesture = true;

                try
                {
                    var modifiers = Keyboard.Modifiers;

                    if (clickedCheckbox)
                    {
                        // The checkbox click handler owns add/remove from the multi-selection.
                        e.Handled = false;
                    }
                    else
                    {
                        // On the mouse path, Control toggles the item; the keyboard path only
                        // adds.
                        ApplyMultiSelectionGesture(clickedDataContext, modifiers, toggleWithControl: true);

                        // Keep the TreeView from applying its own single-select behavior after modifier clicks.
                        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
                            e.Handled = true;
                    }

                    // Focus and selection follow the click in every case. The flag is still set,
                    // so only UpdateSelection runs from the change.
                    item.Focus();
                    item.IsSelected = true;
                    App.MainModel?.Solution?.UpdateSelection(clickedDataContext);
                }
                finally
                {
                    _isApplyingSelectionGesture = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// WPF has already toggled IsChecked when Click fires, so the new state decides between add
        /// and remove. A checkbox on an entry that cannot join the set is forced back to unchecked.
        /// </summary>
        private void SolutionTreeItemCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is System.Windows.Controls.CheckBox checkBox))
                    return;

                var item = checkBox.DataContext;
                if (!CanMultiSelect(item))
                {
                    checkBox.IsChecked = false;
                    return;
                }

                if (checkBox.IsChecked == true)
                    AddMultiSelection(item);
                else
                    RemoveMultiSelection(item);

                // The checked item becomes the anchor, so a following Shift click ranges from it.
                _lastSelectedItem = item;
                App.MainModel?.Solution?.UpdateSelection(item);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies one gesture to the set. Control wins over Shift, so Ctrl+Shift toggles or adds.
        /// Shift selects a range from the anchor, or just adds the item when there is no anchor. A
        /// plain click clears the set. Any other combination, such as Alt alone, leaves the set as
        /// it is. Every case except an entry that cannot join moves the anchor to the item.
        /// </summary>
        private void ApplyMultiSelectionGesture(object item, ModifierKeys modifiers, bool toggleWithControl)
        {
            if (!CanMultiSelect(item))
            {
                // Such entries never become the anchor, because this branch returns before the
                // anchor is set.
                if (modifiers == ModifierKeys.None)
                    ClearMultiSelection();

                return;
            }

            if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (toggleWithControl)
                    ToggleMultiSelection(item);
                else
                    AddMultiSelection(item);
            }
            else if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                if (_lastSelectedItem != null)
                    SelectRange(_lastSelectedItem, item);
                else
                    AddMultiSelection(item);
            }
            else if (modifiers == ModifierKeys.None)
            {
                // A plain click leaves the set empty and does not add the item; the ordinary tree
                // selection shows it.
                ClearMultiSelection();
            }

            _lastSelectedItem = item;
        }

        private void ToggleMultiSelection(object item)
        {
            if (App.MainModel?.Solution == null)
                return;

            if (App.MainModel.Solution.SelectedTreeItems.Contains(item))
                RemoveMultiSelection(item);
            else
                AddMultiSelection(item);
        }

        /// <summary>
        /// Sets the item's flag and adds it at most once, so repeated adds create no duplicates.
        /// Entries that cannot join the set are ignored.
        /// </summary>
        private void AddMultiSelection(object item)
        {
            if (App.MainModel?.Solution == null || !CanMultiSelect(item))
                return;

            SetMultiSelected(item, true);
            if (!App.MainModel.Solution.SelectedTreeItems.Contains(item))
                App.MainModel.Solution.SelectedTreeItems.Add(item);
        }

        /// <summary>
        /// Clears the flag and removes the item from the set, whether or not it was in the set.
        /// </summary>
        private void RemoveMultiSelection(object item)
        {
            if (App.MainModel?.Solution == null)
                return;

            SetMultiSelected(item, false);
            App.MainModel.Solution.SelectedTreeItems.Remove(item);
        }

        /// <summary>
        /// Replaces the set with every selectable item between the two ends, inclusive. Visible
        /// display order is tried first. If either end is not visible, for example inside a
        /// collapsed folder, full model order is used. If either end is still not found, only the
        /// end item is added and the set is not cleared.
        /// </summary>
        private void SelectRange(object startItem, object endItem)
        {
            if (App.MainModel?.Solution == null)
                return;

            List<object> items = GetVisibleMultiSelectableItems();
            int startIndex = items.IndexOf(startItem);
            int endIndex = items.IndexOf(endItem);

            if (startIndex < 0 || endIndex < 0)
            {
                items = GetModelMultiSelectableItems();
                startIndex = items.IndexOf(startItem);
                endIndex = items.IndexOf(endItem);
            }

            if (startIndex < 0 || endIndex < 0)
            {
                AddMultiSelection(endItem);
                return;
            }

            ClearMultiSelection();

            // The ends are put in order, so clicking upward works too. Example: anchor at index 5
            // and a click at index 2 selects indices 2 to 5, which is four items.
            if (startIndex > endIndex)
            {
                int temp = startIndex;
                startIndex = endIndex;
                endIndex = temp;
            }

            for (int i = startIndex; i <= endIndex; i++)
                AddMultiSelection(items[i]);
        }
        
        private List<object> GetVisibleMultiSelectableItems()
        {
            List<object> result = new List<object>();
            AddVisibleMultiSelectableItems(this.SolutionTreeView, result);
            return result;
        }

        /// <summary>
        /// Walks the tree depth-first in display order. Entries that cannot be selected, such as
        /// projects, are skipped but still walked into. Only expanded items with a generated
        /// container are entered.
        /// </summary>
        private void AddVisibleMultiSelectableItems(ItemsControl parent, List<object> result)
        {
            if (parent == null)
                return;

            foreach (object item in parent.Items)
            {
                System.Windows.Controls.TreeViewItem container =
                    parent.ItemContainerGenerator.ContainerFromItem(item) as System.Windows.Controls.TreeViewItem;
                // Falls back to the raw item when no container has been generated for it.
                object itemData = container?.DataContext ?? item;

                if (CanMultiSelect(itemData))
                    result.Add(itemData);

                if (container?.IsExpanded == true)
                    AddVisibleMultiSelectableItems(container, result);
            }
        }

        private List<object> GetModelMultiSelectableItems()
        {
            List<object> result = new List<object>();
            SolutionViewModel solution = App.MainModel?.Solution;
            if (solution == null)
            {
                return result;
            }

            foreach (SolutionProjectItem projectItem in solution.Projects)
            {
                AddModelMultiSelectableItems(projectItem, result);
            }

            return result;
        }

        /// <summary>
        /// Pre-order walk: a parent is listed before its children, matching top-to-bottom display
        /// order. Only project entries and folders have children here; any other entry is treated
        /// as a leaf.
        /// </summary>
        private void AddModelMultiSelectableItems(object item, List<object> result)
        {
            System.Collections.IEnumerable children = null;
            if (item is SolutionProjectItem projectItem)
            {
                children = projectItem.Children;
            }
            else if (item is ProjectFolderItem folderItem)
            {
                children = folderItem.Children;
            }

            if (CanMultiSelect(item))
            {
                result.Add(item);
            }

            if (children == null)
            {
                return;
            }

            foreach (object child in children)
            {
                AddModelMultiSelectableItems(child, result);
            }
        }

        /// <summary>
        /// Turns off IsMultiSelected on each model item in the set and then empties the set.
        /// Entries of other types are only removed.
        /// </summary>
        private void ClearMultiSelection()
        {
            SolutionViewModel solution = App.MainModel?.Solution;
            if (solution == null)
            {
                return;
            }

            // The loop runs over an array copy, so it never enumerates the live collection while
            // flags change.
            foreach (Models.TreeViewItem item in solution.SelectedTreeItems.OfType<Models.TreeViewItem>().ToArray())
            {
                item.IsMultiSelected = false;
            }

            solution.SelectedTreeItems.Clear();
        }

        /// <summary>
        /// Folders and links may always join the set. Files may join only while they are part of
        /// the project. Everything else, including project entries, may not.
        /// </summary>
        private static bool CanMultiSelect(object item)
        {
            if (item is ProjectFolderItem)
            {
                return true;
            }

            if (item is ProjectFileItem fileItem)
            {
                return !fileItem.IsNotInProject;
            }

            return item is ProjectLinkItem;
        }

        /// <summary>
        /// Objects that are not model tree items are skipped.
        /// </summary>
        private static void SetMultiSelected(object item, bool isSelected)
        {
            if (item is Models.TreeViewItem treeItem)
            {
                treeItem.IsMultiSelected = isSelected;
            }
        }
        
        #region Drag and Drop Support

        /// <summary>
        /// The source helper turns the element under the mouse into the dragged model item. The
        /// target helper asks CanDrop/CanDropFiles during DragOver, and Drop/DropFiles on drop. The
        /// Files pair receives a StringCollection of paths for file drops.
        /// </summary>
        private void ConfigureDragDrop(System.Windows.Controls.TreeView treeView)
        {
            var dragDropHelper = new DragDropSourceHelper
            {
                DragSource = treeView,
                GetDraggedObject = source => ResolveDraggedObject(source)
            };

            treeView.PreviewMouseDown += dragDropHelper.DragSource_MouseDown;
            treeView.MouseMove += dragDropHelper.DragSource_MouseMove;
            treeView.MouseUp += dragDropHelper.DragSource_MouseUp;

            var dropTargetHelper = new DragDropTargetHelper
            {
                CanDrop = (source, draggedObject) => CanDropInternal(source, draggedObject),
                Drop = (source, draggedObject) =>
                    ExecuteDrop(source, draggedObject, dropTarget => dropTarget.Drop(draggedObject)),
                CanDropFiles = (source, draggedObject) => CanDropFilesInternal(source, draggedObject),
                DropFiles = (source, draggedObject) =>
                    ExecuteDropFiles(source, dropTarget => dropTarget.DropFiles(draggedObject))
            };

            treeView.DragOver += dropTargetHelper.DragTarget_DragOver;
            treeView.Drop += dropTargetHelper.DragTarget_Drop;
            treeView.DragLeave += this.TreeView_DragLeave;
            // WPF raises DragOver and Drop on the tree only while AllowDrop is true.
            treeView.AllowDrop = true;
        }
        
        /// <summary>
        /// Drops a tree item. The target's project is made active for the drop. A move between
        /// projects is tried first; otherwise dropAction runs on the resolved target. After a
        /// successful drop, the target project is refreshed.
        /// </summary>
        private bool ExecuteDrop(object source, IDragDrop draggedObject, Func<IDragDrop, bool> dropAction)
        {
            var targetItem = source as DependencyObject;
            var treeViewItem = VisualUpwardSearch<System.Windows.Controls.TreeViewItem>(targetItem);
            IDragDrop dropTarget = this.ResolveDropTarget(source);

            if (dropTarget == null)
            {
                return false;
            }
            
            // Temporarily set target project as active for drop operations
            ProjectViewModel targetProject = this.PrepareProjectForDrop(treeViewItem?.DataContext);
            
            try
            {
                // Returns false for drops within one project, so these fall through to the
                // target's own Drop.
                if (this.HandleCrossProjectDrop(draggedObject, treeViewItem?.DataContext))
                    return true;

                bool result = dropAction(dropTarget);
                
                if (result)
                {
                    // Refresh the drop target's project
                    this.RefreshDroppedProject(treeViewItem?.DataContext);
                }
                
                return result;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so no highlight or
                // swapped project is left behind.
                this.ClearDropTargetVisual();
                // Restore previous project
                this.RestoreProjectAfterDrop(targetProject);
            }
        }
        
        /// <summary>
        /// Same sequence as ExecuteDrop for external file paths, without the cross-project move
        /// step.
        /// </summary>
        private bool ExecuteDropFiles(object source, Func<IDragDrop, bool> dropAction)
        {
            var targetItem = source as DependencyObject;
            var treeViewItem = VisualUpwardSearch<System.Windows.Controls.TreeViewItem>(targetItem);
            IDragDrop dropTarget = this.ResolveDropTarget(source);

            if (dropTarget == null)
            {
                return false;
            }
            
            ProjectViewModel targetProject = this.PrepareProjectForDrop(treeViewItem?.DataContext);
            
            try
            {
                bool result = dropAction(dropTarget);
                
                if (result)
                {
                    this.RefreshDroppedProject(treeViewItem?.DataContext);
                }
                
                return result;
            }
            finally
            {
                this.ClearDropTargetVisual();
                this.RestoreProjectAfterDrop(targetProject);
            }
        }

        /// <summary>
        /// Called repeatedly while dragging. Besides answering, it expands a hovered project or
        /// folder and moves the highlight.
        /// </summary>
        private bool CanDropInternal(object source, IDragDrop draggedObject)
        {
            this.ExpandDropTarget(source);
            bool canDrop = this.ResolveDropTarget(source)?.CanDrop(draggedObject) == true;
            this.UpdateDropTargetVisual(source, canDrop);
            return canDrop;
        }

        private bool CanDropFilesInternal(object source, System.Collections.Specialized.StringCollection draggedObject)
        {
            this.ExpandDropTarget(source);
            bool canDrop = this.ResolveDropTarget(source)?.CanDropFiles(draggedObject) == true;
            this.UpdateDropTargetVisual(source, canDrop);
            return canDrop;
        }

        /// <summary>
        /// The dragged object is the DataContext of the nearest TreeViewItem, or null if that
        /// DataContext does not implement IDragDrop.
        /// </summary>
        private IDragDrop ResolveDraggedObject(object source)
        {
            var draggedItem = source as DependencyObject;
            var treeViewItem = VisualUpwardSearch<System.Windows.Controls.TreeViewItem>(draggedItem);
            object draggedObject = treeViewItem?.DataContext;

            return draggedObject as IDragDrop;
        }

        /// <summary>
        /// Maps the hovered entry to the object that receives the drop. A project entry maps to its
        /// project's Instance, a file to its folder, and a link to the folder of its linked file.
        /// Anything else is used directly if it implements IDragDrop.
        /// </summary>
        private IDragDrop ResolveDropTarget(object source)
        {
            var targetItem = source as DependencyObject;
            var treeViewItem = VisualUpwardSearch<System.Windows.Controls.TreeViewItem>(targetItem);
            object targetObject = treeViewItem?.DataContext;

            if (targetObject is SolutionProjectItem projectItem)
                return projectItem.Project?.Instance;

            if (targetObject is ProjectFileItem fileItem)
                return fileItem.Folder;

            if (targetObject is ProjectLinkItem linkItem)
                return linkItem.FileItem?.Folder;

            return targetObject as IDragDrop;
        }
        
        /// <summary>
        /// Makes the target's project App.MainModel.Project and returns the one active before. If
        /// no project is found, the active project is left unchanged. On an exception the current
        /// project is returned, so the later restore reassigns it.
        /// </summary>
        private ProjectViewModel PrepareProjectForDrop(object target)
        {
            try
            {
                ProjectViewModel previousProject = App.MainModel?.Project;
                ProjectViewModel targetProject = App.MainModel?.Solution?.FindProjectItem(target)?.Project;

                if (targetProject != null && App.MainModel != null)
                {
                    App.MainModel.Project = targetProject;
                }

                return previousProject;
            }
            catch
            {
                return App.MainModel?.Project;
            }
        }

        private void RestoreProjectAfterDrop(ProjectViewModel previousProject)
        {
            try
            {
                // A null previous project is never assigned back.
                if (App.MainModel != null && previousProject != null)
                {
                    App.MainModel.Project = previousProject;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when the dragged item and the target belong to different projects and
        /// the move happened. Afterwards both projects are notified, the target folder is expanded
        /// and command states are requeried. An exception returns false, and ExecuteDrop then goes
        /// on to the ordinary drop.
        /// </summary>
        private bool HandleCrossProjectDrop(IDragDrop draggedObject, object targetDataContext)
        {
            try
            {
                SolutionViewModel solution = App.MainModel?.Solution;
                if (solution == null || draggedObject == null)
                {
                    return false;
                }

                ProjectViewModel sourceProject = solution.FindProjectItem(draggedObject)?.Project;
                ProjectViewModel targetProject = solution.FindProjectItem(targetDataContext)?.Project;
                ProjectFolderItem targetFolder = this.ResolveDropFolder(targetDataContext);

                if (sourceProject == null || targetProject == null || targetFolder == null)
                {
                    return false;
                }

                if (ReferenceEquals(sourceProject, targetProject))
                {
                    return false;
                }

                bool moved = false;
                if (draggedObject is ProjectFolderItem sourceFolder)
                {
                    sourceProject.Instance.MoveFolderItem(sourceFolder, targetFolder);
                    moved = true;
                }
                else if (draggedObject is ProjectFileItem sourceFile)
                {
                    sourceProject.Instance.MoveFileItem(sourceFile, targetFolder);
                    moved = true;
                }
                else if (draggedObject is ProjectLinkItem sourceLink)
                {
                    // A link counts as moved only when MoveLinkItem returns a non-null result.
                    moved = sourceProject.Instance.MoveLinkItem(sourceLink, targetFolder) != null;
                }

                if (!moved)
                {
                    return false;
                }

                sourceProject.OnChangeInstance();
                targetProject.OnChangeInstance();
                targetFolder.IsExpanded = true;
                solution.NotifyProjectStructureChanged(sourceProject);
                solution.NotifyProjectStructureChanged(targetProject);
                CommandManager.InvalidateRequerySuggested();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps the target to the folder that receives a cross-project move. A project entry maps
        /// to its root Instance, a folder to itself, and a file or link to its own Folder. Anything
        /// else gives null.
        /// </summary>
        private ProjectFolderItem ResolveDropFolder(object targetDataContext)
        {
            if (targetDataContext is SolutionProjectItem projectItem)
            {
                return projectItem.Project?.Instance;
            }

            if (targetDataContext is ProjectFolderItem folderItem)
            {
                return folderItem;
            }

            if (targetDataContext is ProjectFileItem fileItem)
            {
                return fileItem.Folder;
            }

            if (targetDataContext is ProjectLinkItem linkItem)
            {
                return linkItem.Folder;
            }

            return null;
        }

        /// <summary>
        /// Hovering over a project or folder opens it, so items nested inside can become targets
        /// during the same drag.
        /// </summary>
        private void ExpandDropTarget(object source)
        {
            try
            {
                var targetItem = source as DependencyObject;
                var treeViewItem = VisualUpwardSearch<System.Windows.Controls.TreeViewItem>(targetItem);
                if (treeViewItem == null)
                    return;

                if (treeViewItem.DataContext is SolutionProjectItem ||
                    treeViewItem.DataContext is ProjectFolderItem)
                {
                    treeViewItem.IsExpanded = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Announces the structure change for the project that owns the drop target and requeries
        /// command states. It does nothing if no project is found.
        /// </summary>
        private void RefreshDroppedProject(object target)
        {
            try
            {
                ProjectViewModel targetProject = App.MainModel?.Solution?.FindProjectItem(target)?.Project;
                if (targetProject != null)
                {
                    App.MainModel.Solution.NotifyProjectStructureChanged(targetProject);
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Highlights the item under the pointer only when the drop is accepted. Staying on the
        /// same item changes nothing. Moving to a new item first clears the old one, so at most one
        /// item is highlighted.
        /// </summary>
        private void UpdateDropTargetVisual(object source, bool canDrop)
        {
            try
            {
                var srcDependency = source as DependencyObject;
                var newTarget = VisualUpwardSearch<System.Windows.Controls.TreeViewItem>(srcDependency);

                if (!canDrop || newTarget == null)
                {
                    this.ClearDropTargetVisual();
                    return;
                }

                if (ReferenceEquals(_currentDropTargetItem, newTarget))
                    return;

                this.ClearDropTargetVisual();

                _currentDropTargetItem = newTarget;
                _currentDropTargetItem.Background = DropTargetBackgroundBrush;
                _currentDropTargetItem.BorderBrush = DropTargetBorderBrush;
                _currentDropTargetItem.BorderThickness = new Thickness(1);
            }
            catch
            {
            }
        }

        private void ClearDropTargetVisual()
        {
            try
            {
                if (_currentDropTargetItem == null)
                    return;

                // ClearValue drops the local values, so the item goes back to its style or
                // template look instead of fixed defaults.
                _currentDropTargetItem.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                _currentDropTargetItem.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
                _currentDropTargetItem.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
                _currentDropTargetItem = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Leaving the tree mid-drag removes any highlight left over from the last DragOver.
        /// </summary>
        private void TreeView_DragLeave(object sender, DragEventArgs e)
        {
            this.ClearDropTargetVisual();
        }
        
        #endregion
        
        /// <summary>
        /// Returns source itself when it already has the type. Otherwise it climbs visual parents,
        /// giving null when source is null or no ancestor matches.
        /// </summary>
        private static TFind VisualUpwardSearch<TFind>(DependencyObject source) where TFind : class
        {
            while (source != null && !(source is TFind))
                source = VisualTreeHelper.GetParent(source);

            return source as TFind;
        }
    }
}
