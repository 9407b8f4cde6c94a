/*
 * Starts a copy drag of a library file from its tree item. Any mouse press in the view records a
 * start point. A later move with the left button still held builds a Template from the item's
 * FileViewModel and passes it to WPF drag and drop.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using DiagramDesigner.ViewModels;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Interaction logic for LibraryView.xaml
    /// </summary>
    public partial class LibraryView
    {
        public LibraryView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Set on every preview mouse-down and cleared when a move arrives without the left button;
        /// a value means a press is in progress.
        /// </summary>
        private Point? dragStartPoint = null;
        private void ItemMouseMove(object sender, MouseEventArgs e)
        {
            FileViewModel fileViewModel = default(FileViewModel);
            try
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                    dragStartPoint = null;

                // Senders that aren't a TreeViewItem bound to a FileViewModel are skipped, as are
                // items in edit mode.
                if (dragStartPoint.HasValue && sender is TreeViewItem &&
                    (fileViewModel = (sender as TreeViewItem).DataContext as FileViewModel) != null &&
                    fileViewModel.IsEditMode == false)
                {
                    LibraryViewModel thisModel = this.DataContext as LibraryViewModel;
                    // If CreateTemplate returns null, no drag starts, but the event is still
                    // marked handled.
                    Models.Template objectDragged = thisModel.CreateTemplate(fileViewModel.File, true, true);
                    if (objectDragged != null)
                        DragDrop.DoDragDrop(this, objectDragged, DragDropEffects.Copy);
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            dragStartPoint = e.GetPosition(this);
        }

    }
}
