using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// The rectangle drawn while dragging on the empty canvas. Every shown block and link that
    /// lies wholly inside it becomes the selection.
    /// </summary>
    internal class RubberbandAdorner : Adorner
    {
        private readonly DesignerCanvas designerCanvas;
        private readonly Point startPoint;
        private Point? endPoint;
        private readonly Pen rubberbandPen;

        public RubberbandAdorner(DesignerCanvas designerCanvas, Point dragStartPoint)
            : base(designerCanvas)
        {
            this.designerCanvas = designerCanvas;
            startPoint = dragStartPoint;
            rubberbandPen = new Pen(Brushes.LightSlateGray, 1) { DashStyle = new DashStyle(new double[] { 2 }, 1) };
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!IsMouseCaptured) CaptureMouse();
                endPoint = e.GetPosition(this);
                UpdateSelection();
                InvalidateVisual();
            }
            else
            {
                if (IsMouseCaptured) ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (IsMouseCaptured) ReleaseMouseCapture();
            AdornerLayer.GetAdornerLayer(designerCanvas)?.Remove(this);
            designerCanvas.OnSelectedItemChanged();
            e.Handled = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Without a background the adorner would not receive the mouse between the lines.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (endPoint.HasValue) dc.DrawRectangle(Brushes.Transparent, rubberbandPen, new Rect(startPoint, endPoint.Value));
        }

        private void UpdateSelection()
        {
            SelectionService selectionService = designerCanvas.SelectionService;
            selectionService.ClearSelection();
            Rect rubberBand = new Rect(startPoint, endPoint.Value);
            foreach (UIElement element in designerCanvas.Children)
            {
                if (!(element is ISelectable selectable) || element.Visibility != Visibility.Visible) continue;
                Rect bounds = VisualTreeHelper.GetDescendantBounds(element);
                if (bounds.IsEmpty) continue;
                Rect canvasBounds = element.TransformToAncestor(designerCanvas).TransformBounds(bounds);
                if (!rubberBand.Contains(canvasBounds)) continue;
                if (element is DesignerItem) selectionService.AddToSelection(selectable);
                else
                {
                    selectable.IsSelected = true;
                    if (!selectionService.Contains(selectable)) selectionService.CurrentSelection.Add(selectable);
                }
            }
        }
    }
}
