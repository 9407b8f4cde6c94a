/*
 * Code-behind for the solution tree that adds multi-selection on top of the TreeView's single
 * selection and sets up drag and drop. The multi-selection set is kept in two places: the view
 * model's SelectedTreeItems and each item's IsMultiSelected flag. The mouse handlers keep the two
 * in step. Ctrl or a checkbox click toggles an item, Shift selects a range of visible items in
 * tree order, and a plain click resets the set to one item. _isUpdatingSelection stops
 * SelectedItemChanged from clearing a set while a click handler is building it. Drag and drop
 * passes each operation to the IDragDrop data context of the tree item under the mouse.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Models;
using System.Windows.Controls;
using DiagramDesigner.Services;
using DiagramDesigner.ViewModels;
using System;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace DiagramDesigner.Views
{
    public partial class SolutionView : UserControl
    {
        /// <summary>
        /// True while a mouse handler sets IsSelected itself, so the SelectedItemChanged that
        /// follows does not clear the set just built.
        /// </summary>
        private bool _isUpdatingSelection;
        /// <summary>
        /// Anchor for Shift ranges, updated after each click on a multi-selectable item.
        /// </summary>
        private object _lastSelectedItem;
        /// <summary>
        /// While this is null (DataContext is not a SolutionViewModel), the multi-selection methods
        /// do nothing.
        /// </summary>
        private SolutionViewModel _thisModel;

        public SolutionView()
        {
            InitializeComponent();
            DataContextChanged += SolutionView_DataContextChanged;
        }

        private void SolutionView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Clearing runs before _thisModel is replaced, so the flags on the old model's items
            // are reset rather than left set.
            ClearMultiSelection();
            _thisModel = DataContext as SolutionViewModel;
        }

        private bool _isFirstLoaded = true;
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Drag and drop is wired only on the first Loaded, so repeated Loaded events do not
            // attach duplicate handlers. The flag is set even if wiring fails.
            if (!_isFirstLoaded) return;
            try
            {
                _thisModel = DataContext as SolutionViewModel;
                ConfigureDragDrop(TreeProjectStructure);
            }
            catch
            {
            }
            _isFirstLoaded = false;
        }

        private void TreeProjectStructure_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // The model hears about every selection change. The set is reset only for changes
                // made without modifiers and outside this view's own click handling, such as
                // moving the selection with the keyboard.
                _thisModel?.UpdateSelection(e.NewValue);
                if (!_isUpdatingSelection && Keyboard.Modifiers == ModifierKeys.None)
                {
                    ClearMultiSelection();
                }
            }
            catch
            {
            }
        }

        private void TreeProjectStructureItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var item = sender as TreeViewItem;
                if (item == null)
                {
                    return;
                }

                var selectedItem = item.DataContext;
                // A click inside the item's CheckBox toggles the item, just as a Ctrl-click does.
                var isCheckRootNode = VisualUpwardSearch<CheckBox>(e.OriginalSource as DependencyObject) != null;
                // For items that cannot be multi-selected, the event is left unhandled so the tree
                // selects them normally. Only a plain click, not on a checkbox, clears the set.
                if (!CanMultiSelect(selectedItem))
                {
                    if (!isCheckRootNode && Keyboard.Modifiers == ModifierKeys.None)
                    {
                        ClearMultiSelection();
                    }

                    return;
                }

                _isUpdatingSelection = true;
                try
                {
                    var modifiers = Keyboard.Modifiers;
                    if (isCheckRootNode)
                    {
                        ToggleMultiSelection(selectedItem);
                        // Marking the event handled stops the default mouse handling. The
                        // selection is set explicitly further below.
                        e.Handled = true;
                    }
                    else if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ToggleMultiSelection(selectedItem);
                        e.Handled = true;
                    }
                    else if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && _lastSelectedItem != null)
                    {
                        // Shift needs an anchor. Without one, the click falls through to single
                        // selection.
                        SelectRange(_lastSelectedItem, selectedItem);
                        e.Handled = true;
                    }
                    else
                    {
                        SelectSingleItem(selectedItem);
                    }

                    item.Focus();
                    item.IsSelected = true;
                    // Ctrl toggles move the anchor too. For example, clicking A, Ctrl-clicking C,
                    // then Shift-clicking E selects C through E.
                    _lastSelectedItem = selectedItem;
                    _thisModel?.UpdateSelection(selectedItem);
                }
                finally
                {
                    _isUpdatingSelection = false;
                }
            }
            catch
            {
            }
        }

        private void TreeProjectStructureItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var item = sender as TreeViewItem;
                if (item == null)
                {
                    return;
                }

                var selectedItem = item.DataContext;
                // Right-clicking an item already in the set keeps the whole set and only moves the
                // focus and selection to that item. Otherwise the set is reset before the item is
                // selected.
                if (CanMultiSelect(selectedItem) && _thisModel?.SelectedTreeItems.Contains(selectedItem) == true)
                {
                    item.Focus();
                    item.IsSelected = true;
                    _thisModel.UpdateSelection(selectedItem);
                    return;
                }

                if (CanMultiSelect(selectedItem))
                {
                    SelectSingleItem(selectedItem);
                }
                else
                {
                    ClearMultiSelection();
                }

                item.Focus();
                item.IsSelected = true;
                _lastSelectedItem = selectedItem;
                _thisModel?.UpdateSelection(selectedItem);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Updates the flag and the collection together, so the two never disagree about
        /// membership.
        /// </summary>
        private void ToggleMultiSelection(object item)
        {
            if (_thisModel == null)
            {
                return;
            }

            if (_thisModel.SelectedTreeItems.Contains(item))
            {
                SetMultiSelected(item, false);
                _thisModel.SelectedTreeItems.Remove(item);
            }
            else
            {
                SetMultiSelected(item, true);
                _thisModel.SelectedTreeItems.Add(item);
            }
        }

        /// <summary>
        /// Clears first. An item that cannot be multi-selected leaves the set empty.
        /// </summary>
        private void SelectSingleItem(object item)
        {
            ClearMultiSelection();
            if (_thisModel == null || !CanMultiSelect(item))
            {
                return;
            }

            SetMultiSelected(item, true);
            _thisModel.SelectedTreeItems.Add(item);
            _lastSelectedItem = item;
        }

        /// <summary>
        /// The range is taken over visible items in display order. If either end is not currently
        /// visible, only the end item is selected. For example, with visible [A,B,C,D], anchor D
        /// and click B, the indices 3 and 1 are swapped and B, C and D are selected.
        /// </summary>
        private void SelectRange(object startItem, object endItem)
        {
            if (_thisModel == null)
            {
                return;
            }

            var visibleItems = GetVisibleMultiSelectableItems();
            var startIndex = visibleItems.IndexOf(startItem);
            var endIndex = visibleItems.IndexOf(endItem);
            if (startIndex < 0 || endIndex < 0)
            {
                SelectSingleItem(endItem);
                return;
            }

            ClearMultiSelection();
            if (startIndex > endIndex)
            {
                var temp = startIndex;
                startIndex = endIndex;
                endIndex = temp;
            }

            for (var index = startIndex; index <= endIndex; index++)
            {
                SetMultiSelected(visibleItems[index], true);
                _thisModel.SelectedTreeItems.Add(visibleItems[index]);
            }
        }

        /// <summary>
        /// Walks the projects depth-first, parent before children, so list order matches
        /// top-to-bottom display order.
        /// </summary>
        private List<object> GetVisibleMultiSelectableItems()
        {
            var result = new List<object>();
            if (_thisModel == null)
            {
                return result;
            }

            foreach (var project in _thisModel.Projects)
            {
                AddVisibleMultiSelectableItems(project, result);
            }

            return result;
        }

        /// <summary>
        /// A project's children are always walked, but a folder's children only when it is
        /// expanded. Nothing else is descended into. Each node is added only if CanMultiSelect
        /// accepts it.
        /// </summary>
        private void AddVisibleMultiSelectableItems(object item, List<object> result)
        {
            if (CanMultiSelect(item))
            {
                result.Add(item);
            }

            IEnumerable children = null;
            var project = item as SolutionProjectItem;
            if (project != null)
            {
                children = project.Children;
            }
            else if (item is ProjectFolderItem folder && folder.IsExpanded)
            {
                children = folder.Children;
            }

            if (children == null)
            {
                return;
            }

            foreach (var child in children)
            {
                AddVisibleMultiSelectableItems(child, result);
            }
        }

        private void ClearMultiSelection()
        {
            if (_thisModel == null)
            {
                return;
            }

            // ToArray takes a snapshot before flags change. Entries that are not
            // Models.TreeViewItem carry no flag but are still removed by Clear.
            foreach (var model in _thisModel.SelectedTreeItems.OfType<Models.TreeViewItem>().ToArray())
            {
                model.IsMultiSelected = false;
            }

            _thisModel.SelectedTreeItems.Clear();
        }

        /// <summary>
        /// Folders, files that are in the project, and links can be multi-selected. Files marked
        /// IsNotInProject, and any other type, cannot.
        /// </summary>
        private static bool CanMultiSelect(object item)
        {
            if (item is ProjectFolderItem)
            {
                return true;
            }

            var file = item as ProjectFileItem;
            if (file != null)
            {
                return !file.IsNotInProject;
            }

            return item is ProjectLinkItem;
        }

        /// <summary>
        /// Models.TreeViewItem here is the data model type, not the WPF control aliased as
        /// TreeViewItem above. Objects of other types are ignored.
        /// </summary>
        private static void SetMultiSelected(object item, bool isSelected)
        {
            if (item is Models.TreeViewItem model)
            {
                model.IsMultiSelected = isSelected;
            }
        }

        //Drag and drop
        private void ConfigureDragDrop(TreeView treeView)
        {
            // The dragged object is the IDragDrop data context of the tree item under the pointer.
            // It is null when there is no item, or when the item's context is not IDragDrop.
            var dragSourceHelper = new DragDropSourceHelper
            {
                DragSource = treeView,
                GetDraggedObject = source =>
                {
                    var depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    return treeViewItem == null ? null : treeViewItem.DataContext as IDragDrop;
                }
            };

            treeView.PreviewMouseDown += dragSourceHelper.DragSource_MouseDown;
            treeView.MouseMove += dragSourceHelper.DragSource_MouseMove;
            treeView.MouseUp += dragSourceHelper.DragSource_MouseUp;

            // Each callback finds the drop target the same way as the drag source, and returns
            // false when no item is found or the target is not IDragDrop. File drops go through
            // their own pair of callbacks.
            var dragTargetHelper = new DragDropTargetHelper
            {
                CanDrop = (source, draggedObject) =>
                {
                    var depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    var target = treeViewItem?.DataContext as IDragDrop;
                    return target?.CanDrop(draggedObject) == true;
                },
                Drop = (source, draggedObject) =>
                {
                    var depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    var target = treeViewItem?.DataContext as IDragDrop;
                    return target?.Drop(draggedObject) == true;
                },
                CanDropFiles = (source, draggedObject) =>
                {
                    var depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    var target = treeViewItem?.DataContext as IDragDrop;
                    return target?.CanDropFiles(draggedObject) == true;
                },
                DropFiles = (source, draggedObject) =>
                {
                    var depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    var target = treeViewItem?.DataContext as IDragDrop;
                    return target?.DropFiles(draggedObject) == true;
                }
            };
            treeView.DragOver += dragTargetHelper.DragTarget_DragOver;
            treeView.Drop += dragTargetHelper.DragTarget_Drop;
            // Without AllowDrop, the tree would not raise the DragOver and Drop events wired
            // above.
            treeView.AllowDrop = true;
        }

        /// <summary>
        /// Walks visual parents from source until it finds an instance of TFind, returning null if
        /// it reaches the root first.
        /// </summary>
        private static TFind VisualUpwardSearch<TFind>(DependencyObject source) where TFind : class
        {
            for (; source != null && !(source is TFind); source = VisualTreeHelper.GetParent(source))
            {
            }

            return source as TFind;
        }
    }
}
