using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;

namespace DiagramDesigner
{
    /// <summary>
    /// Starts a drag from a tree: the press picks the dragged object through GetDraggedObject
    /// (given the element pressed), and a move past the system drag distance with the left
    /// button held drags it, if it allows dragging.
    /// </summary>
    public class DragDropSourceHelper
    {
        private Point? dragStartPoint;
        private IDragDrop draggedObject;

        public UIElement DragSource { get; set; }
        public Func<object, IDragDrop> GetDraggedObject { get; set; }

        public void DragSource_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            draggedObject = GetDraggedObject?.Invoke(e.OriginalSource);
            dragStartPoint = draggedObject == null ? (Point?)null : e.GetPosition(DragSource);
        }

        public void DragSource_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || !dragStartPoint.HasValue || draggedObject == null) return;
            Vector moved = e.GetPosition(DragSource) - dragStartPoint.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            IDragDrop dragged = draggedObject;
            dragStartPoint = null;
            draggedObject = null;
            if (!dragged.CanDrag) return;
            DragDrop.DoDragDrop(DragSource, new DataObject(typeof(IDragDrop), dragged), DragDropEffects.Move);
        }

        public void DragSource_MouseUp(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = null;
            draggedObject = null;
        }
    }

    /// <summary>
    /// Takes drops on a tree: objects dragged by a DragDropSourceHelper go to CanDrop and Drop,
    /// files dragged from the shell to CanDropFiles and DropFiles, each given the element under
    /// the pointer.
    /// </summary>
    public class DragDropTargetHelper
    {
        public Func<object, IDragDrop, bool> CanDrop { get; set; }
        public Func<object, IDragDrop, bool> Drop { get; set; }
        public Func<object, StringCollection, bool> CanDropFiles { get; set; }
        public Func<object, StringCollection, bool> DropFiles { get; set; }

        public void DragTarget_DragOver(object sender, DragEventArgs e)
        {
            bool allowed = false;
            if (e.Data.GetData(typeof(IDragDrop)) is IDragDrop dragged)
                allowed = CanDrop?.Invoke(e.OriginalSource, dragged) == true;
            else if (GetFiles(e) is StringCollection files)
                allowed = CanDropFiles?.Invoke(e.OriginalSource, files) == true;
            e.Effects = allowed ? (e.AllowedEffects & (DragDropEffects.Move | DragDropEffects.Copy)) : DragDropEffects.None;
            e.Handled = true;
        }

        public void DragTarget_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(IDragDrop)) is IDragDrop dragged)
            {
                if (CanDrop?.Invoke(e.OriginalSource, dragged) == true) Drop?.Invoke(e.OriginalSource, dragged);
            }
            else if (GetFiles(e) is StringCollection files)
            {
                if (CanDropFiles?.Invoke(e.OriginalSource, files) == true) DropFiles?.Invoke(e.OriginalSource, files);
            }
            e.Handled = true;
        }

        private static StringCollection GetFiles(DragEventArgs e)
        {
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths)) return null;
            StringCollection files = new StringCollection();
            files.AddRange(paths);
            return files;
        }
    }
}
