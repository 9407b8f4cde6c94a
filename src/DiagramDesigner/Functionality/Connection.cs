/*
 * Draws and manages one link between two connectors on the diagram canvas. Setting Source or Sink
 * registers the connection in that connector's Connections list and listens for its Position
 * changes, and each such change rebuilds the route through PathFinder into PathGeometry. Assigning
 * PathGeometry in turn recomputes the end anchors, arrow angles and label point, which bindings
 * read through PropertyChanged. Selection and highlight flags swap StrokeBrush and show or hide a
 * lazily created ConnectionAdorner. Mouse handling routes selection to the parent DesignerCanvas's
 * SelectionService and double-clicks to SplitConnection, while Loaded and Unloaded keep the ends
 * and adorner in step with the visual tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.Functionality
{
    public class Connection : ContentControl, ISelectable, INotifyPropertyChanged, IDisposable
    {
        #region properties
        /// <summary>
        /// Parent canvas, cached from the direct visual parent on the first mouse-down or adorner
        /// display; null until then.
        /// </summary>
        private DesignerCanvas _designer = null;
        public Guid ID { get; set; }
        /// <summary>
        /// Copy of Source taken at construction and on Unloaded, and reassigned in OnLoaded.
        /// </summary>
        private Connector unloadedSource;
        private Connector source;
        /// <summary>
        /// Changing the end moves this connection from the old connector's Connections list and
        /// Position subscription to the new one, then rebuilds the route; assigning the current
        /// value does nothing.
        /// </summary>
        public Connector Source
        {
            get
            {
                return source;
            }
            set
            {
                if (source != value)
                {
                    if (source != null)
                    {
                        source.PropertyChanged -= OnConnectorPositionChanged;
                        source.Connections.Remove(this);
                    }
                    source = value;
                    if (source != null)
                    {
                        source.Connections.Add(this);
                        source.PropertyChanged += OnConnectorPositionChanged;
                    }

                    UpdatePathGeometry();
                }
            }
        }

        private Connector unloadedSink;
        private Connector sink;
        /// <summary>
        /// Mirrors Source: re-registers the connection with the new connector and rebuilds the
        /// route.
        /// </summary>
        public Connector Sink
        {
            get { return sink; }
            set
            {
                if (sink != value)
                {
                    if (sink != null)
                    {
                        sink.PropertyChanged -= OnConnectorPositionChanged;
                        sink.Connections.Remove(this);
                    }
                    sink = value;
                    if (sink != null)
                    {
                        sink.Connections.Add(this);
                        sink.PropertyChanged += OnConnectorPositionChanged;
                    }

                    UpdatePathGeometry();
                }
            }
        }

        private PathGeometry pathGeometry;
        /// <summary>
        /// Compared by reference, and UpdatePathGeometry always builds a new instance, so every
        /// successful rebuild recomputes the anchors before the PathGeometry change is raised.
        /// </summary>
        public PathGeometry PathGeometry
        {
            get { return pathGeometry; }
            set
            {
                if (pathGeometry != value)
                {
                    pathGeometry = value;
                    UpdateAnchorPosition();
                    OnPropertyChanged("PathGeometry");
                }
            }
        }

        private Point anchorPositionSource;
        public Point AnchorPositionSource
        {
            get { return anchorPositionSource; }
            set
            {
                if (anchorPositionSource != value)
                {
                    anchorPositionSource = value;
                    OnPropertyChanged("AnchorPositionSource");
                }
            }
        }

        /// <summary>
        /// Degrees, taken from Atan2 of the reversed start tangent; see UpdateAnchorPosition.
        /// </summary>
        private double anchorAngleSource = 0;
        public double AnchorAngleSource
        {
            get { return anchorAngleSource; }
            set
            {
                if (anchorAngleSource != value)
                {
                    anchorAngleSource = value;
                    OnPropertyChanged("AnchorAngleSource");
                }
            }
        }

        private Point anchorPositionSink;
        public Point AnchorPositionSink
        {
            get { return anchorPositionSink; }
            set
            {
                if (anchorPositionSink != value)
                {
                    anchorPositionSink = value;
                    OnPropertyChanged("AnchorPositionSink");
                }
            }
        }

        private double anchorAngleSink = 0;
        public double AnchorAngleSink
        {
            get { return anchorAngleSink; }
            set
            {
                if (anchorAngleSink != value)
                {
                    anchorAngleSink = value;
                    OnPropertyChanged("AnchorAngleSink");
                }
            }
        }

        /// <summary>
        /// The source end starts with no symbol; the sink end defaults to Arrow and is reset by
        /// UpdatePathGeometry on each rebuild.
        /// </summary>
        private ArrowSymbol sourceArrowSymbol = ArrowSymbol.None;
        public ArrowSymbol SourceArrowSymbol
        {
            get { return sourceArrowSymbol; }
            set
            {
                if (sourceArrowSymbol != value)
                {
                    sourceArrowSymbol = value;
                    OnPropertyChanged("SourceArrowSymbol");
                }
            }
        }

        public ArrowSymbol sinkArrowSymbol = ArrowSymbol.Arrow;
        public ArrowSymbol SinkArrowSymbol
        {
            get { return sinkArrowSymbol; }
            set
            {
                if (sinkArrowSymbol != value)
                {
                    sinkArrowSymbol = value;
                    OnPropertyChanged("SinkArrowSymbol");
                }
            }
        }

        private Point labelPosition;
        public Point LabelPosition
        {
            get { return labelPosition; }
            set
            {
                if (labelPosition != value)
                {
                    labelPosition = value;
                    OnPropertyChanged("LabelPosition");
                }
            }
        }
        private DoubleCollection strokeDashArray;
        public DoubleCollection StrokeDashArray
        {
            get
            {
                return strokeDashArray;
            }
            set
            {
                if (strokeDashArray != value)
                {
                    strokeDashArray = value;
                    OnPropertyChanged("StrokeDashArray");
                }
            }
        }

        #region Brush

        /// <summary>
        /// Selected strokes use this solid brush; unselected ones get the error or normal brush
        /// chosen by CheckBrush.
        /// </summary>
        private Brush selectedConnectorBrush = new SolidColorBrush(Color.FromArgb(255, 67, 67, 205));
        private Brush errorConnectorBrush = new SolidColorBrush(Color.FromArgb(255, 255, 166, 166));
        private Brush normalConnectorBrush = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136));

        /// <summary>
        /// Radial gradients used while IsHighlightAsOut is set, again split by whether the source
        /// connector is named Error.
        /// </summary>
        private Brush errorHighlightOutConnectorBrush = new RadialGradientBrush(Color.FromArgb(255, 255, 166, 166), Color.FromArgb(255, 8, 111, 158));
        private Brush normalHighlightOutConnectorBrush = new RadialGradientBrush(Color.FromArgb(255, 136, 136, 136), Color.FromArgb(255, 8, 111, 158));

        private Brush strokeBrush = null;
        public Brush StrokeBrush
        {
            get
            {
                return strokeBrush;
            }
            set
            {
                if (strokeBrush != value)
                {
                    strokeBrush = value;
                    OnPropertyChanged("StrokeBrush");
                }
            }
        }
        #endregion

        /// <summary>
        /// Z-index last given to this connection by UpdatePathGeometry; it stays 0 when no route
        /// has changed it.
        /// </summary>
        public int ToZIndex = 0;
        /// <summary>
        /// Cleared whenever the connection becomes selected.
        /// </summary>
        public bool SourceSinkView = false;

        private bool isSelected = false;
        /// <summary>
        /// Selecting shows the adorner and paints with the selected brush; deselecting hides the
        /// adorner and restores the brush CheckBrush picks.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                    if (isSelected)
                    {
                        ShowAdorner();
                        StrokeBrush = selectedConnectorBrush;
                        SourceSinkView = false;
                    }
                    else
                    {
                        HideAdorner();
                        StrokeBrush = CheckBrush();
                    }
                }
            }
        }
        private bool isHighlightAsOut = false;
        /// <summary>
        /// Switches between the highlight gradient and CheckBrush's plain brush; IsSelected is not
        /// consulted, so whichever flag changed last decides StrokeBrush.
        /// </summary>
        public bool IsHighlightAsOut
        {
            get
            {
                return isHighlightAsOut;
            }
            set
            {
                if (isHighlightAsOut != value)
                {
                    isHighlightAsOut = value;
                    OnPropertyChanged("IsHighlightAsOut");
                    if (isHighlightAsOut)
                    {
                        StrokeBrush = CheckBrushHighlightOut();
                    }
                    else
                    {
                        StrokeBrush = CheckBrush();
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Both the live ends and their unloaded copies are set, so OnLoaded has something to
        /// restore; strokeBrush is written through the field, so no change notification is raised
        /// at construction.
        /// </summary>
        public Connection(Connector source, Connector sink)
        {
            ID = Guid.NewGuid();
            this.Focusable = false;

            this.Source = this.unloadedSource = source;
            this.Sink = this.unloadedSink = sink;
            strokeBrush = CheckBrush();
            this.Unloaded += Connection_Unloaded;
            this.Loaded += OnLoaded;
        }

        /// <summary>
        /// A source connector named exactly "Error" gets the error colour; a missing source or any
        /// other name gets the normal brush.
        /// </summary>
        private Brush CheckBrush()
        {
            if (Source != null)
            {
                if (Source.Name == "Error")
                    return this.errorConnectorBrush;
            }
            return this.normalConnectorBrush;
        }

        private Brush CheckBrushHighlightOut()
        {
            if (Source != null)
            {
                if (Source.Name == "Error")
                    return this.errorHighlightOutConnectorBrush;
            }
            return this.normalHighlightOutConnectorBrush;
        }

        /// <summary>
        /// Because the setters ignore equal values, this only has an effect when an end changed
        /// after the copies were taken, for example when Dispose cleared it while unloaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.Source = unloadedSource;
            this.Sink = unloadedSink;
        }
        /// <summary>
        /// Double-clicking with the left button splits the connection at the click point, converted
        /// to canvas coordinates; failures are swallowed, leaving the event unhandled.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DesignerCanvas canvas = GetDesignerCanvas(this);
                    if (canvas != null)
                    {
                        Point clickPoint = e.GetPosition(canvas);

                        canvas.SplitConnection(clickPoint);
                        e.Handled = true;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Walks up the visual parents until a DesignerCanvas is found; returns null when the root
        /// is reached first.
        /// </summary>
        private DesignerCanvas GetDesignerCanvas(DependencyObject element)
        {
            while (element != null && !(element is DesignerCanvas))
            {
                element = VisualTreeHelper.GetParent(element);
            }
            return element as DesignerCanvas;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Ctrl or Shift toggles this connection's membership in the current selection. With
        /// neither key, an unselected connection is passed to SelectItem, with SelectedBlocking set
        /// first, and brought to front; an already selected one is left as is. Exceptions,
        /// including a missing parent canvas, are swallowed.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            try
            {
                base.OnPreviewMouseDown(e);
                // Only the direct visual parent is checked here, unlike GetDesignerCanvas, which
                // walks the whole ancestor chain.
                if (_designer == null)
                    _designer = VisualTreeHelper.GetParent(this) as DesignerCanvas;

                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
                    if (this.IsSelected)
                    {
                        _designer.SelectionService.RemoveFromSelection(this);
                    }
                    else
                    {
                        _designer.SelectionService.AddToSelection(this);
                    }
                else if (!this.IsSelected)
                {
                    _designer.SelectionService.SelectedBlocking = true;
                    _designer.SelectionService.SelectItem(this);
                    _designer.BringToFront(this);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Connectors raise other property changes too; only Position affects the route.
        /// </summary>
        void OnConnectorPositionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Position"))
            {
                UpdatePathGeometry();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the handler into a local means that a subscriber removed between the null
            // check and the call cannot turn it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Rebuilds the route only when both ends exist and both connector positions are non-empty;
        /// otherwise the previous geometry stays. Any exception also leaves the geometry unchanged.
        /// </summary>
        void UpdatePathGeometry()
        {
            try
            {
                if (Source != null && Sink != null)
                {
                    List<Point> pointList = new List<Point>();
                    PathGeometry geometry = new PathGeometry();

                    ConnectorInfo sourceInfo = Source.GetInfo();
                    ConnectorInfo sinkInfo = Sink.GetInfo();

                    if (sourceInfo.Position.IsEmpty())
                        return;
                    if (sinkInfo.Position.IsEmpty())
                        return;

                    // Set by PathFinder; when true, a four-point route may be straightened by
                    // nudging the sink's item below.
                    bool isCheckSinkPosition = false;

                    if (DiagramDesigner.Infrastructure.Settings.Instance.SettingAutoGlueBlocks)
                    {
                        // Auto-glue joins ends that lie within 20 units on both axes with a
                        // straight two-point line and no arrow, drawn one z-level below the sink's
                        // item. Example: a source at (100,100) and a sink at (110,115) differ by
                        // 10 and 15, so they glue; a gap of exactly 20 does not.
                        if ((Math.Abs(sinkInfo.Position.Y - sourceInfo.Position.Y) < 20) && (Math.Abs(sinkInfo.Position.X - sourceInfo.Position.X) < 20))
                        {
                            SinkArrowSymbol = ArrowSymbol.None;
                            pointList.Add(sourceInfo.Position);
                            pointList.Add(sinkInfo.Position);

                            int zSource = Panel.GetZIndex(Sink.ParentDesignerItem);
                            Panel.SetZIndex(this, zSource - 1);
                            ToZIndex = zSource - 1;
                        }
                        else
                        {
                            // Routed connections touching a point connector go one level below the
                            // lower of the two items' z-indexes, so the line sits behind both
                            // items; other routes keep their z-index.
                            if (Source.ParentDesignerItem.IsPointConnector || Sink.ParentDesignerItem.IsPointConnector)
                            {
                                SinkArrowSymbol = ArrowSymbol.Arrow;
                                pointList = PathFinder.GetConnectionLine(sourceInfo, sinkInfo, true, out isCheckSinkPosition);
                                int zSource = Panel.GetZIndex(Source.ParentDesignerItem);
                                int zSink = Panel.GetZIndex(Sink.ParentDesignerItem);
                                int zMin = Math.Min(zSource, zSink);
                                Panel.SetZIndex(this, zMin - 1);
                                ToZIndex = zMin - 1;
                            }
                            else
                            {
                                SinkArrowSymbol = ArrowSymbol.Arrow;
                                pointList = PathFinder.GetConnectionLine(sourceInfo, sinkInfo, true, out isCheckSinkPosition);
                            }
                        }
                    }
                    else
                    {
                        // With auto-glue off, the same routing as the non-glued case applies.
                        if (Source.ParentDesignerItem.IsPointConnector || Sink.ParentDesignerItem.IsPointConnector)
                        {
                            SinkArrowSymbol = ArrowSymbol.Arrow;
                            pointList = PathFinder.GetConnectionLine(sourceInfo, sinkInfo, true, out isCheckSinkPosition);
                            int zSource = Panel.GetZIndex(Source.ParentDesignerItem);
                            int zSink = Panel.GetZIndex(Sink.ParentDesignerItem);
                            int zMin = Math.Min(zSource, zSink);
                            Panel.SetZIndex(this, zMin - 1);
                            ToZIndex = zMin - 1;
                        }
                        else
                        {
                            SinkArrowSymbol = ArrowSymbol.Arrow;
                            pointList = PathFinder.GetConnectionLine(sourceInfo, sinkInfo, true, out isCheckSinkPosition);
                        }
                    }

                    if (pointList.Count > 0)
                    {
                        if (isCheckSinkPosition)
                        {
                            try
                            {
                                double deltaLeft = 0;
                                double deltaTop = 0;

                                // For a four-point route, when points 1 and 2 are within 4 units
                                // on an axis, points 2 and 3 are snapped to point 1 on that axis
                                // and the sink's item is shifted by the same difference. Example:
                                // X values of 200 and 203 give a deltaLeft of -3, both points get
                                // X 200, and the sink item moves 3 units left.
                                if (pointList.Count == 4)
                                {
                                    Point p1 = pointList[1];
                                    Point p2 = pointList[2];
                                    if (Math.Abs(p1.X - p2.X) <= 4)
                                    {
                                        deltaLeft = p1.X - p2.X;

                                        Point tmp = pointList[2];
                                        tmp.X = p1.X;
                                        pointList[2] = tmp;
                                        tmp = pointList[3];
                                        tmp.X = p1.X;
                                        pointList[3] = tmp;
                                    }
                                    if (Math.Abs(p1.Y - p2.Y) <= 4)
                                    {
                                        deltaTop = p1.Y - p2.Y;

                                        Point tmp = pointList[2];
                                        tmp.Y = p1.Y;
                                        pointList[2] = tmp;
                                        tmp = pointList[3];
                                        tmp.Y = p1.Y;
                                        pointList[3] = tmp;
                                    }
                                }

                                if(deltaLeft != 0)
                                {
                                    Sink.ParentDesignerItem.AddToLeft(deltaLeft);
                                }
                                if (deltaTop != 0)
                                {
                                    Sink.ParentDesignerItem.AddToTop(deltaTop);
                                }
                            }
                            catch
                            {

                            }
                        }

                        // The first point becomes the figure start and is removed, so the polyline
                        // holds only the remaining points; assigning PathGeometry then refreshes
                        // the anchors.
                        PathFigure figure = new PathFigure();
                        figure.StartPoint = pointList[0];
                        pointList.Remove(pointList[0]);
                        figure.Segments.Add(new PolyLineSegment(pointList, true));
                        geometry.Figures.Add(figure);
                        PathGeometry = geometry;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the start, end and midpoint of the path with their tangents. Arrow angles are in
        /// degrees, the source one using the reversed start tangent so it faces away from the path.
        /// Anchors sit five tangent lengths beyond each end. Example: a line from (0,0) to (0,100)
        /// with tangent (0,1) gives a source angle of -90, a sink angle of 90, anchors at (0,-5)
        /// and (0,105), and the label at (0,50).
        /// </summary>
        void UpdateAnchorPosition()
        {
            Point p1, p2;
            PathGeometry.GetPointAtFractionLength(0, out p1, out p2);
            Point p3, p4;
            PathGeometry.GetPointAtFractionLength(1, out p3, out p4);
            Point p5, p6;
            PathGeometry.GetPointAtFractionLength(0.5, out p5, out p6);
            AnchorAngleSource = Math.Atan2(-p2.Y, -p2.X) * 180 / Math.PI;
            AnchorAngleSink = Math.Atan2(p4.Y, p4.X) * 180 / Math.PI;
            p1.Offset(-p2.X * 5, -p2.Y * 5);
            p3.Offset(p4.X * 5, p4.Y * 5);
            AnchorPositionSource = p1;
            AnchorPositionSink = p3;
            LabelPosition = p5;
        }
        private Adorner connectionAdorner;

        /// <summary>
        /// Creates the adorner only once, and only when an adorner layer exists; before the
        /// connection is in the visual tree nothing is created, and a later call retries.
        /// </summary>
        void ShowAdorner()
        {
            if (connectionAdorner == null)
            {
                if (_designer == null)
                    _designer = VisualTreeHelper.GetParent(this) as DesignerCanvas;
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
                if (adornerLayer != null)
                {
                    connectionAdorner = new ConnectionAdorner(_designer, this);
                    adornerLayer.Add(connectionAdorner);
                }
            }
            if (connectionAdorner != null)
                connectionAdorner.Visibility = Visibility.Visible;
        }

        internal void HideAdorner()
        {
            if (connectionAdorner != null)
                connectionAdorner.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Snapshots the ends for OnLoaded and drops the adorner, so the next ShowAdorner builds a
        /// fresh one.
        /// </summary>
        void Connection_Unloaded(object sender, RoutedEventArgs e)
        {
            unloadedSink = Sink;
            unloadedSource = Source;
            if (connectionAdorner != null)
            {
                AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(this);
                if (aLayer != null)
                {
                    aLayer.Remove(connectionAdorner);
                    connectionAdorner = null;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Clearing both ends removes this connection from the connectors' Connections lists and
        /// stops position tracking; the unloaded copies are kept.
        /// </summary>
        public void Dispose()
        {
            Sink = null;
            Source = null;
        }

        #endregion

        /// <summary>
        /// Lets callers force a route rebuild outside connector position changes.
        /// </summary>
        internal void Update()
        {
            UpdatePathGeometry();
        }


        /// <summary>
        /// True when no dash pattern is set, meaning the connection is drawn as a solid line.
        /// </summary>
        internal bool IsNormal()
        {
            if(StrokeDashArray == null)
                return true;
            else
                return false;
        }
    }

}
