using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// Shown over a selected link: a handle at each end. Dragging a handle onto another connector
    /// moves that end of the link there.
    /// </summary>
    public class ConnectionAdorner : Adorner
    {
        private readonly DesignerCanvas designerCanvas;
        private readonly Connection connection;
        private readonly Canvas adornerCanvas;
        private readonly Thumb sourceDragThumb;
        private readonly Thumb sinkDragThumb;
        private readonly VisualCollection visualChildren;
        private readonly Pen drawingPen;
        private PathGeometry dragGeometry;
        private Connector fixConnector;
        private Connector dragConnector;
        private Connector hitConnector;

        public ConnectionAdorner(DesignerCanvas designer, Connection connection)
            : base(connection)
        {
            designerCanvas = designer;
            this.connection = connection;
            adornerCanvas = new Canvas();
            visualChildren = new VisualCollection(this);
            visualChildren.Add(adornerCanvas);

            sourceDragThumb = CreateThumb();
            sinkDragThumb = CreateThumb();
            adornerCanvas.Children.Add(sourceDragThumb);
            adornerCanvas.Children.Add(sinkDragThumb);

            drawingPen = new Pen(Brushes.LightSlateGray, 1) { DashStyle = new DashStyle(new double[] { 2 }, 1) };
            connection.PropertyChanged += Connection_PropertyChanged;
        }

        private Thumb CreateThumb()
        {
            FrameworkElementFactory ellipse = new FrameworkElementFactory(typeof(Ellipse));
            ellipse.SetValue(Shape.FillProperty, Brushes.White);
            ellipse.SetValue(Shape.StrokeProperty, Brushes.SteelBlue);
            Thumb thumb = new Thumb
            {
                Width = 9,
                Height = 9,
                Cursor = Cursors.Cross,
                Template = new ControlTemplate(typeof(Thumb)) { VisualTree = ellipse }
            };
            thumb.DragStarted += Thumb_DragStarted;
            thumb.DragDelta += Thumb_DragDelta;
            thumb.DragCompleted += Thumb_DragCompleted;
            return thumb;
        }

        private void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PathGeometry") InvalidateArrange();
        }

        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            hitConnector = null;
            if (sender == sourceDragThumb)
            {
                fixConnector = connection.Sink;
                dragConnector = connection.Source;
            }
            else
            {
                fixConnector = connection.Source;
                dragConnector = connection.Sink;
            }
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Point position = Mouse.GetPosition(designerCanvas);
            bool asSink = dragConnector == connection.Sink;
            hitConnector = ConnectorAdorner.HitConnector(designerCanvas, position, fixConnector, asSink);
            dragGeometry = ConnectorAdorner.GetPathGeometry(fixConnector, position, asSink);
            InvalidateVisual();
        }

        /// <summary>
        /// The end moves only onto a connector that still takes a link of that direction.
        /// </summary>
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (hitConnector != null && hitConnector != dragConnector)
            {
                if (dragConnector == connection.Source && hitConnector.ValidateAddOutConnection())
                {
                    connection.Source = hitConnector;
                    designerCanvas.OnChildrenChanged();
                }
                else if (dragConnector == connection.Sink && hitConnector.ValidateAddInConnection())
                {
                    connection.Sink = hitConnector;
                    designerCanvas.OnChildrenChanged();
                }
            }
            // A point connector shows its out marker only while no link leaves it.
            dragConnector?.ParentDesignerItem?.UpdatePointConnector();
            hitConnector?.ParentDesignerItem?.UpdatePointConnector();
            hitConnector = null;
            dragGeometry = null;
            InvalidateVisual();
            InvalidateArrange();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            adornerCanvas.Arrange(new Rect(0, 0, designerCanvas.ActualWidth, designerCanvas.ActualHeight));
            if (connection.Source != null) PlaceThumb(sourceDragThumb, connection.Source.Position);
            if (connection.Sink != null) PlaceThumb(sinkDragThumb, connection.Sink.Position);
            return finalSize;
        }

        private void PlaceThumb(Thumb thumb, Point canvasPoint)
        {
            Point point = designerCanvas.TranslatePoint(canvasPoint, connection);
            Canvas.SetLeft(thumb, point.X - thumb.Width / 2);
            Canvas.SetTop(thumb, point.Y - thumb.Height / 2);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (dragGeometry != null)
            {
                // The route is in canvas coordinates; the adorner draws in the link's.
                Point origin = designerCanvas.TranslatePoint(new Point(), connection);
                dc.PushTransform(new TranslateTransform(origin.X, origin.Y));
                dc.DrawGeometry(null, drawingPen, dragGeometry);
                dc.Pop();
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visualChildren[index];
        }

        protected override int VisualChildrenCount
        {
            get { return visualChildren.Count; }
        }
    }

    /// <summary>
    /// Lives while a link is being drawn from a connector: it follows the mouse with a dashed
    /// route and, on release over another block's connector, adds the link to the canvas.
    /// </summary>
    internal class ConnectorAdorner : Adorner
    {
        private readonly DesignerCanvas designerCanvas;
        private readonly Connector sourceConnector;
        private readonly Pen drawingPen;
        private PathGeometry pathGeometry;
        private Connector hitConnector;
        private DesignerItem hitDesignerItem;

        public ConnectorAdorner(DesignerCanvas designer, Connector sourceConnector)
            : base(designer)
        {
            designerCanvas = designer;
            this.sourceConnector = sourceConnector;
            drawingPen = new Pen(Brushes.LightSlateGray, 1) { LineJoin = PenLineJoin.Round };
            Cursor = Cursors.Cross;
        }

        private Connector HitTarget
        {
            get { return hitConnector; }
            set
            {
                if (hitConnector == value) return;
                hitConnector = value;
                DesignerItem item = value?.ParentDesignerItem;
                if (hitDesignerItem != null) hitDesignerItem.IsDragConnectionOver = false;
                hitDesignerItem = item;
                if (hitDesignerItem != null) hitDesignerItem.IsDragConnectionOver = true;
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (HitTarget != null && HitTarget.ValidateAddInConnection() && sourceConnector.ValidateAddOutConnection())
            {
                Connection connection = new Connection(sourceConnector, HitTarget);
                designerCanvas.Children.Add(connection);
                designerCanvas.OnChildrenChanged();
            }
            HitTarget = null;
            if (IsMouseCaptured) ReleaseMouseCapture();
            AdornerLayer.GetAdornerLayer(designerCanvas)?.Remove(this);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!IsMouseCaptured) CaptureMouse();
                Point position = e.GetPosition(designerCanvas);
                HitTarget = HitConnector(designerCanvas, position, sourceConnector, true);
                pathGeometry = GetPathGeometry(sourceConnector, position, true);
                InvalidateVisual();
            }
            else
            {
                if (IsMouseCaptured) ReleaseMouseCapture();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (pathGeometry != null) dc.DrawGeometry(null, drawingPen, pathGeometry);
            // Without a background the adorner would only catch the mouse on the line itself.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }

        /// <summary>
        /// The connector under the point, or else the nearest free connector of the block under
        /// it. Connectors of the fixed end's own block never count, and neither does one that
        /// takes no link of the needed direction.
        /// </summary>
        internal static Connector HitConnector(DesignerCanvas canvas, Point point, Connector fixedConnector, bool asSink)
        {
            DesignerItem ownItem = fixedConnector?.ParentDesignerItem;
            Connector found = null;
            DesignerItem foundItem = null;
            VisualTreeHelper.HitTest(canvas, null, result =>
            {
                DependencyObject element = result.VisualHit;
                while (element != null && element != canvas)
                {
                    if (found == null && element is Connector connector) found = connector;
                    if (element is DesignerItem item)
                    {
                        foundItem = item;
                        return HitTestResultBehavior.Stop;
                    }
                    element = VisualTreeHelper.GetParent(element);
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(point));

            if (foundItem == null || foundItem == ownItem) return null;
            if (found != null && IsFree(found, asSink)) return found;

            Connector nearest = null;
            double distance = double.MaxValue;
            foreach (Connector connector in foundItem.GetConnectors())
            {
                if (!IsFree(connector, asSink)) continue;
                double d = (connector.Position - point).Length;
                if (d < distance)
                {
                    distance = d;
                    nearest = connector;
                }
            }
            return nearest;
        }

        private static bool IsFree(Connector connector, bool asSink)
        {
            return asSink ? connector.IsInConnection && connector.ValidateAddInConnection() : connector.IsOutConnection && connector.ValidateAddOutConnection();
        }

        /// <summary>
        /// The route from the fixed connector to the mouse point, drawn in the direction of the
        /// link.
        /// </summary>
        internal static PathGeometry GetPathGeometry(Connector fixedConnector, Point position, bool fixedIsSource)
        {
            PathGeometry geometry = new PathGeometry();
            if (fixedConnector == null) return geometry;
            ConnectorInfo fixedInfo = fixedConnector.GetInfo();
            ConnectorInfo mouseInfo = new ConnectorInfo { Position = position, Orientation = ConnectorOrientation.None };
            List<Point> points = fixedIsSource
                ? PathFinder.GetConnectionLine(fixedInfo, mouseInfo, true, out bool _)
                : PathFinder.GetConnectionLine(mouseInfo, fixedInfo, true, out bool _);
            if (points.Count == 0) return geometry;
            PathFigure figure = new PathFigure { StartPoint = points[0] };
            points.RemoveAt(0);
            figure.Segments.Add(new PolyLineSegment(points, true));
            geometry.Figures.Add(figure);
            return geometry;
        }
    }
}
