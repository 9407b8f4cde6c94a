/*
 * Connects the project tree to its ProjectViewModel. On the first load it subscribes to the
 * model's select and start-edit events and wires drag and drop on TreeProjectStructure. The select
 * handlers mark the item selected and expand every ancestor folder. The start-edit handlers switch
 * the item into edit mode, then, after pending rendering work, find the selected container and
 * focus its EditBoxLibrary. Drag and drop goes through DragDropSourceHelper and
 * DragDropTargetHelper, whose callbacks find the TreeViewItem under the mouse and defer to its
 * IDragDrop data context.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using DiagramDesigner.UserControls;
using DiagramDesigner.ViewModels;

namespace DiagramDesigner.Views
{
    public partial class ProjectView
    {
        /// <summary>
        /// Prevents a second subscription when Loaded fires again. It is cleared after the try even
        /// if setup failed, so a failed setup is not retried.
        /// </summary>
        private bool IsFirstLoaded = true;
        private ProjectViewModel ThisModel = null;

        public ProjectView()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsFirstLoaded == false)
                return;
            try
            {
                // If the DataContext isn't a ProjectViewModel, the next line throws on null and
                // the exception is swallowed, leaving both the events and drag and drop
                // unconfigured.
                ThisModel = this.DataContext as ProjectViewModel;
                ThisModel.StartEditFolderItem += ThisModel_StartEditFolderItem;
                ThisModel.StartEditFileItem += ThisModel_StartEditFileItem;
                ThisModel.SelectFolderItem += ThisModel_SelectFolderItem;
                ThisModel.SelectFileItem += ThisModel_SelectFileItem;
                ThisModel.SelectLinkItem += ThisModel_SelectLinkItem;

                // Configure the Drag & Drop
                ConfigureDragDrop(TreeProjectStructure);
            }
            catch
            {
            }
            IsFirstLoaded = false;
        }

        private void ThisModel_StartEditFileItem(object sender, ProjectFileItem e)
        {
            try
            {
                TreeProjectStructure.Focus();
                // Layout is updated both before and after selecting, so the item's container
                // exists and is selected by the time IsEditMode is set.
                TreeProjectStructure.UpdateLayout();
                e.IsSelected = true;
                TreeProjectStructure.UpdateLayout();
                e.IsEditMode = true;

                // Render priority queues the focus behind pending data-binding work, so the change
                // to IsEditMode is processed first. The queued action reads TreeView's non-public
                // SelectedContainer by reflection to get the selected TreeViewItem, then searches
                // it for the EditBoxLibrary.
                App.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If the property yields null or something that isn't a DependencyObject, the
                    // action returns without focusing anything.
                    if (!(typeof(TreeView).GetProperty("SelectedContainer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TreeProjectStructure, null) is DependencyObject treeViewItem))
                        return;
                    EditBoxLibrary tbox = TreeHelper.FindChild<EditBoxLibrary>(treeViewItem, null);
                    tbox?.Focus();
                }), DispatcherPriority.Render, new object[] { });
            }
            catch
            {
            }

        }

        private void ThisModel_SelectLinkItem(object sender, ProjectLinkItem e)
        {
            try
            {
                TreeProjectStructure.Focus();
                TreeProjectStructure.UpdateLayout();
                e.IsSelected = true;
                // Walks up the Folder links from the item's own folder to the root, expanding each
                // one so the item becomes visible; for a link inside A/B, this expands B and then
                // A.
                for (ProjectFolderItem xFolder = e.Folder; xFolder != null; xFolder = xFolder.Folder)
                {
                    xFolder.IsExpanded = true;
                }
                TreeProjectStructure.UpdateLayout();
            }
            catch
            {
            }

        }

        private void ThisModel_SelectFileItem(object sender, ProjectFileItem e)
        {
            try
            {
                TreeProjectStructure.Focus();
                TreeProjectStructure.UpdateLayout();
                e.IsSelected = true;
                // The ancestor expansion is the same as for links; the loop ends at a folder whose
                // Folder is null.
                for (ProjectFolderItem xFolder = e.Folder; xFolder != null; xFolder = xFolder.Folder)
                {
                    xFolder.IsExpanded = true;
                }
                TreeProjectStructure.UpdateLayout();
            }
            catch
            {
            }
        }
        private void ThisModel_SelectFolderItem(object sender, ProjectFolderItem e)
        {
            try
            {
                TreeProjectStructure.Focus();
                TreeProjectStructure.UpdateLayout();
                e.IsSelected = true;
                // For a folder the walk starts at its parent, so the folder itself is selected but
                // not expanded.
                for (ProjectFolderItem xFolder = e.Folder; xFolder != null; xFolder = xFolder.Folder)
                {
                    xFolder.IsExpanded = true;
                }
                TreeProjectStructure.UpdateLayout();
            }
            catch
            {
            }
        }

        private void ThisModel_StartEditFolderItem(object sender, ProjectFolderItem e)
        {
            try
            {
                TreeProjectStructure.Focus();
                TreeProjectStructure.UpdateLayout();
                e.IsSelected = true;
                TreeProjectStructure.UpdateLayout();
                // This follows the same sequence as the file start-edit handler: select with a
                // layout pass on each side, then enable edit mode and defer the focus.
                e.IsEditMode = true;

                App.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The container is looked up only when the queued action runs, so it reflects
                    // the selection made above.
                    if (!(typeof(TreeView).GetProperty("SelectedContainer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TreeProjectStructure, null) is DependencyObject treeViewItem))
                        return;
                    EditBoxLibrary tbox = TreeHelper.FindChild<EditBoxLibrary>(treeViewItem, null);
                    tbox?.Focus();
                }), DispatcherPriority.Render, new object[] { });
            }
            catch
            {
            }
        }


        private void ConfigureDragDrop(TreeView treeView)
        {
            // The DragDrop source is the TreeView
            var dragDropSourceHelper = new DragDropSourceHelper()
            {
                DragSource = treeView,
                GetDraggedObject = (source) =>
                {
                    // Track the item that was clicked on
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>((DependencyObject)source);
                    // A press outside any TreeViewItem, such as on empty tree space, gives no
                    // dragged object.
                    if (treeViewItem == null)
                        return null;
                    // A TreeViewItem whose data context doesn't implement IDragDrop also yields
                    // null.
                    return treeViewItem.DataContext as IDragDrop;
                }
            };
            // PreviewMouseDown tunnels, so the source helper sees the press before child elements
            // inside the items can handle it.
            treeView.PreviewMouseDown += dragDropSourceHelper.DragSource_MouseDown;
            treeView.MouseMove += dragDropSourceHelper.DragSource_MouseMove;
            treeView.MouseUp += dragDropSourceHelper.DragSource_MouseUp;

            // Implement the Drag & Drop Helper class
            var dragDropTargetHelper = new DragDropTargetHelper()
            {
                CanDrop = (source, draggedObject) =>
                {
                    DependencyObject depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    // Each target callback resolves the TreeViewItem under the pointer and lets
                    // its IDragDrop context decide. With no item, or a context that doesn't
                    // implement IDragDrop, the result is false.
                    return treeViewItem?.DataContext is IDragDrop folderDropContext && folderDropContext.CanDrop(draggedObject);
                },
                Drop = (source, draggedObject) =>
                {
                    DependencyObject depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    return treeViewItem?.DataContext is IDragDrop folderDropContext && folderDropContext.Drop(draggedObject);
                },
                CanDropFiles = (source, draggedObject) =>
                {
                    DependencyObject depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    return treeViewItem?.DataContext is IDragDrop folderDropContext && folderDropContext.CanDropFiles(draggedObject);
                },
                DropFiles = (source, draggedObject) =>
                {
                    DependencyObject depObj = (DependencyObject)source;
                    var treeViewItem = VisualUpwardSearch<TreeViewItem>(depObj);
                    return treeViewItem?.DataContext is IDragDrop folderDropContext && folderDropContext.DropFiles(draggedObject);
                }
            };
            // The target helper receives DragOver and Drop from the whole tree and calls the four
            // callbacks above.
            treeView.DragOver += dragDropTargetHelper.DragTarget_DragOver;
            treeView.Drop += dragDropTargetHelper.DragTarget_Drop;

            // Make sure drag and drop is enabled (in case it was set to False)
            treeView.AllowDrop = true;
        }

        /// <summary>
        /// Starting from source itself, climbs visual parents until it reaches one of type TFind,
        /// returning null at the root; for example, a TextBlock inside an item header resolves to
        /// that TreeViewItem.
        /// </summary>
        private static TFind VisualUpwardSearch<TFind>(DependencyObject source)
            where TFind : class
        {
            while (source != null && source as TFind == null)
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            return source as TFind;
        }

    }
}
