using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Infrastructure;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// A connection point of a block. It knows its owner block, its centre in canvas coordinates
    /// and the connections that end on it; dragging from it draws a new connection.
    /// </summary>
    public class Connector : Control, INotifyPropertyChanged
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(Connector), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(ConnectorOrientation), typeof(Connector), new FrameworkPropertyMetadata(ConnectorOrientation.None));
        public static readonly DependencyProperty MaxInConnectionsProperty = DependencyProperty.Register("MaxInConnections", typeof(uint), typeof(Connector), new FrameworkPropertyMetadata(uint.MaxValue));
        public static readonly DependencyProperty MaxOutConnectionsProperty = DependencyProperty.Register("MaxOutConnections", typeof(uint), typeof(Connector), new FrameworkPropertyMetadata(uint.MaxValue));

        private Point? dragStartPoint = null;
        private DesignerItem parentDesignerItem;
        private DesignerCanvas designerCanvas;

        public Connector()
        {
            Width = 10;
            Height = 10;
            BorderBrush = Brushes.Gray;
            Cursor = Cursors.Cross;
            // The centre is recomputed after every layout pass, so moving or resizing the block
            // reroutes its connections.
            LayoutUpdated += Connector_LayoutUpdated;
        }

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public ConnectorOrientation Orientation
        {
            get { return (ConnectorOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public uint MaxInConnections
        {
            get { return (uint)GetValue(MaxInConnectionsProperty); }
            set { SetValue(MaxInConnectionsProperty, value); }
        }

        public uint MaxOutConnections
        {
            get { return (uint)GetValue(MaxOutConnectionsProperty); }
            set { SetValue(MaxOutConnectionsProperty, value); }
        }

        private Point position;
        /// <summary>
        /// The centre of the connector in the coordinates of its DesignerCanvas. It stays empty
        /// (0,0) until the connector has been laid out inside a canvas.
        /// </summary>
        public Point Position
        {
            get { return position; }
            set
            {
                if (position != value)
                {
                    position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        public DesignerItem ParentDesignerItem
        {
            get
            {
                if (parentDesignerItem == null) parentDesignerItem = FindOwner<DesignerItem>();
                return parentDesignerItem;
            }
        }

        public ObservableCollection<Connection> Connections { get; } = new ObservableCollection<Connection>();

        /// <summary>
        /// A connector takes incoming links unless its settings allow none.
        /// </summary>
        public bool IsInConnection => MaxInConnections > 0;
        public bool IsOutConnection => MaxOutConnections > 0;

        /// <summary>
        /// True while fewer links end here than MaxInConnections allows.
        /// </summary>
        public bool ValidateAddInConnection()
        {
            return Connections.Count(c => c.Sink == this) < MaxInConnections;
        }

        public bool ValidateAddOutConnection()
        {
            return Connections.Count(c => c.Source == this) < MaxOutConnections;
        }

        internal ConnectorInfo GetInfo()
        {
            ConnectorInfo info = new ConnectorInfo();
            DesignerItem item = ParentDesignerItem;
            if (item != null)
            {
                info.DesignerItemLeft = item.GetLeft();
                info.DesignerItemTop = item.GetTop();
                info.DesignerItemSize = new Size(item.ActualWidth, item.ActualHeight);
            }
            info.Orientation = Orientation;
            info.Position = Position;
            return info;
        }

        internal DesignerCanvas GetDesignerCanvas()
        {
            if (designerCanvas == null) designerCanvas = FindOwner<DesignerCanvas>();
            return designerCanvas;
        }

        /// <summary>
        /// Walks visual parents first and falls back to templated parents, so the owner is found
        /// even while the template is not yet in a visual tree.
        /// </summary>
        private T FindOwner<T>() where T : DependencyObject
        {
            DependencyObject element = this;
            while (element != null && !(element is T))
            {
                DependencyObject parent = VisualTreeHelper.GetParent(element);
                if (parent == null && element is FrameworkElement fe) parent = fe.TemplatedParent ?? fe.Parent;
                element = parent;
            }
            return element as T;
        }

        private void Connector_LayoutUpdated(object sender, EventArgs e)
        {
            DesignerCanvas canvas = GetDesignerCanvas();
            if (canvas == null || !canvas.IsAncestorOf(this)) return;
            try
            {
                Position = TransformToAncestor(canvas).Transform(new Point(ActualWidth / 2, ActualHeight / 2));
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DesignerCanvas canvas = GetDesignerCanvas();
            if (canvas != null)
            {
                // The press is kept from the drag thumb below, so the block does not move.
                dragStartPoint = e.GetPosition(canvas);
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton != MouseButtonState.Pressed) dragStartPoint = null;

            if (dragStartPoint.HasValue && ValidateAddOutConnection())
            {
                DesignerCanvas canvas = GetDesignerCanvas();
                AdornerLayer adornerLayer = canvas == null ? null : AdornerLayer.GetAdornerLayer(canvas);
                if (adornerLayer != null)
                {
                    ConnectorAdorner adorner = new ConnectorAdorner(canvas, this);
                    adornerLayer.Add(adorner);
                    e.Handled = true;
                }
                dragStartPoint = null;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Point center = new Point(ActualWidth / 2, ActualHeight / 2);
            drawingContext.DrawEllipse(Background ?? Brushes.Lavender, new Pen(BorderBrush, 1), center, ActualWidth / 2, ActualHeight / 2);
            if (!string.IsNullOrEmpty(Caption))
            {
                FormattedText text = new FormattedText(Caption, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10, Brushes.DimGray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The caption sits beside the connector, away from the block's edge.
                Point origin = Orientation == ConnectorOrientation.Left
                    ? new Point(-text.Width - 2, center.Y - text.Height)
                    : new Point(ActualWidth + 2, center.Y - text.Height);
                drawingContext.DrawText(text, origin);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// What routing needs to know about one end of a link.
    /// </summary>
    internal struct ConnectorInfo
    {
        public double DesignerItemLeft { get; set; }
        public double DesignerItemTop { get; set; }
        public Size DesignerItemSize { get; set; }
        public Point Position { get; set; }
        public ConnectorOrientation Orientation { get; set; }
    }

    public static class PointExtensions
    {
        /// <summary>
        /// A connector that has not been laid out yet reports (0,0); such a point is empty, as is
        /// one with a NaN coordinate.
        /// </summary>
        public static bool IsEmpty(this Point point)
        {
            return double.IsNaN(point.X) || double.IsNaN(point.Y) || (point.X == 0 && point.Y == 0);
        }
    }
}
