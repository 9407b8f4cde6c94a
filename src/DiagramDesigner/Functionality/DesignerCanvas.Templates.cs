using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DiagramDesigner.Controls;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// The look of blocks and their connectors. The program ships no theme style for
    /// DesignerItem, so a block without a template gets the plain one built here: a frame, the
    /// shape, the content, a drag thumb, resize handles while selected and the connector decorator.
    /// </summary>
    public partial class DesignerCanvas
    {
        private static ControlTemplate designerItemTemplate;

        /// <summary>
        /// Builds the block's connector decorator: one Connector a connector setting, placed at
        /// its relative position on the block, with its name, caption, side, limits and colour.
        /// </summary>
        internal void CreateTemplateForConnectors(DesignerItem item, ToolboxItemSettings itemSettings)
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(RelativePositionPanel));
            foreach (ConnectorSettings settings in itemSettings.ConnectorsSettings)
            {
                if (settings == null) continue;
                FrameworkElementFactory connector = new FrameworkElementFactory(typeof(Connector));
                // Links, their saved form and the code find a connector by its own Name.
                if (!string.IsNullOrEmpty(settings.Name)) connector.SetValue(FrameworkElement.NameProperty, settings.Name);
                connector.SetValue(Connector.CaptionProperty, settings.Caption ?? "");
                connector.SetValue(Connector.OrientationProperty, settings.Orientation);
                connector.SetValue(Connector.MaxInConnectionsProperty, settings.MaxInConnections);
                connector.SetValue(Connector.MaxOutConnectionsProperty, settings.MaxOutConnections);
                connector.SetValue(Control.BackgroundProperty, new SolidColorBrush(settings.Color));
                connector.SetValue(RelativePositionPanel.RelativePositionProperty, GetRelativePosition(settings));
                panel.AppendChild(connector);
            }
            DesignerItem.SetConnectorDecoratorTemplate(item, new ControlTemplate(typeof(Control)) { VisualTree = panel });
        }

        /// <summary>
        /// A setting without a position sits in the middle of its side.
        /// </summary>
        private static Point GetRelativePosition(ConnectorSettings settings)
        {
            if (settings.RelativePosition != new Point()) return settings.RelativePosition;
            switch (settings.Orientation)
            {
                case ConnectorOrientation.Left: return new Point(0, 0.5);
                case ConnectorOrientation.Top: return new Point(0.5, 0);
                case ConnectorOrientation.Right: return new Point(1, 0.5);
                case ConnectorOrientation.Bottom: return new Point(0.5, 1);
                default: return settings.RelativePosition;
            }
        }

        /// <summary>
        /// Puts the block's connector decorator template in place and builds it at once, so the
        /// block's connectors can be found before the block is first shown.
        /// </summary>
        internal void SetConnectorDecoratorTemplate(DesignerItem item)
        {
            EnsureDesignerItemTemplate(item);
            item.ApplyTemplate();
            if (item.Template?.FindName("PART_ConnectorDecorator", item) is Control decorator)
            {
                ControlTemplate template = DesignerItem.GetConnectorDecoratorTemplate(item);
                if (template != null) decorator.Template = template;
                decorator.ApplyTemplate();
            }
        }

        private static void EnsureDesignerItemTemplate(DesignerItem item)
        {
            if (item.Template != null) return;
            if (designerItemTemplate == null) designerItemTemplate = CreateDesignerItemTemplate();
            item.Template = designerItemTemplate;
        }

        private static Binding TemplatedParent(string path = null)
        {
            Binding binding = path == null ? new Binding() : new Binding(path);
            binding.RelativeSource = RelativeSource.TemplatedParent;
            return binding;
        }

        private static ControlTemplate CreateDesignerItemTemplate()
        {
            BooleanToVisibilityConverter visibility = new BooleanToVisibilityConverter();

            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));

            FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Rectangle));
            frame.SetValue(Shape.StrokeProperty, Brushes.SteelBlue);
            frame.SetValue(FrameworkElement.MarginProperty, new Thickness(-3));
            frame.SetValue(UIElement.IsHitTestVisibleProperty, false);
            frame.SetBinding(UIElement.VisibilityProperty, new Binding("IsSelected") { RelativeSource = RelativeSource.TemplatedParent, Converter = visibility });
            grid.AppendChild(frame);

            // The block's shape is the Path style its settings name (PathStyle).
            FrameworkElementFactory shape = new FrameworkElementFactory(typeof(Path));
            shape.SetBinding(FrameworkElement.StyleProperty, TemplatedParent("Content.PathStyle"));
            grid.AppendChild(shape);

            // The thumb lies under the content, which takes the mouse only in edit mode. It is the
            // shape of PathStyle_DragThumb, so the block is dragged where that shape is filled; its
            // DataContext is the block.
            FrameworkElementFactory thumbShape = new FrameworkElementFactory(typeof(Path));
            thumbShape.SetBinding(FrameworkElement.StyleProperty, new Binding("Content.PathStyle_DragThumb"));
            FrameworkElementFactory dragThumb = new FrameworkElementFactory(typeof(DragThumb), "PART_DragThumb");
            dragThumb.SetValue(Control.TemplateProperty, new ControlTemplate(typeof(DragThumb)) { VisualTree = thumbShape });
            dragThumb.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.SizeAll);
            dragThumb.SetBinding(FrameworkElement.DataContextProperty, TemplatedParent());
            grid.AppendChild(dragThumb);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter), "PART_ContentPresenter");
            content.SetBinding(ContentPresenter.ContentProperty, TemplatedParent("Content"));
            // The settings are drawn by the application's block templates: the name, with the
            // image where ImageType puts it, in the block's text colour.
            content.SetResourceReference(ContentPresenter.ContentTemplateSelectorProperty, "BlockTemplateSelector");
            content.SetBinding(TextElement.ForegroundProperty, TemplatedParent("ForegroundColor"));
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
            content.SetBinding(UIElement.IsHitTestVisibleProperty, TemplatedParent("IsEditMode"));
            grid.AppendChild(content);

            FrameworkElementFactory resizeDecorator = new FrameworkElementFactory(typeof(Control), "PART_ResizeDecorator");
            resizeDecorator.SetValue(Control.TemplateProperty, CreateResizeDecoratorTemplate());
            resizeDecorator.SetBinding(FrameworkElement.DataContextProperty, TemplatedParent());
            resizeDecorator.SetBinding(UIElement.VisibilityProperty, new Binding("IsSelected") { RelativeSource = RelativeSource.TemplatedParent, Converter = visibility });
            grid.AppendChild(resizeDecorator);

            // The connectors' DataContext is their block, as the thumbs' is.
            FrameworkElementFactory connectorDecorator = new FrameworkElementFactory(typeof(Control), "PART_ConnectorDecorator");
            connectorDecorator.SetBinding(FrameworkElement.DataContextProperty, TemplatedParent());
            grid.AppendChild(connectorDecorator);

            return new ControlTemplate(typeof(DesignerItem)) { VisualTree = grid };
        }

        /// <summary>
        /// A handle at each corner; ResizeThumb reads the side it resizes from its alignment.
        /// </summary>
        private static ControlTemplate CreateResizeDecoratorTemplate()
        {
            FrameworkElementFactory handle = new FrameworkElementFactory(typeof(Rectangle));
            handle.SetValue(Shape.FillProperty, Brushes.White);
            handle.SetValue(Shape.StrokeProperty, Brushes.SteelBlue);
            ControlTemplate handleTemplate = new ControlTemplate(typeof(ResizeThumb)) { VisualTree = handle };

            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            foreach (VerticalAlignment vertical in new[] { VerticalAlignment.Top, VerticalAlignment.Bottom })
            {
                foreach (HorizontalAlignment horizontal in new[] { HorizontalAlignment.Left, HorizontalAlignment.Right })
                {
                    FrameworkElementFactory thumb = new FrameworkElementFactory(typeof(ResizeThumb));
                    thumb.SetValue(Control.TemplateProperty, handleTemplate);
                    thumb.SetValue(FrameworkElement.WidthProperty, 7.0);
                    thumb.SetValue(FrameworkElement.HeightProperty, 7.0);
                    thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(-4));
                    thumb.SetValue(FrameworkElement.VerticalAlignmentProperty, vertical);
                    thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty, horizontal);
                    bool falling = (vertical == VerticalAlignment.Top) == (horizontal == HorizontalAlignment.Left);
                    thumb.SetValue(FrameworkElement.CursorProperty, falling ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW);
                    grid.AppendChild(thumb);
                }
            }
            return new ControlTemplate(typeof(Control)) { VisualTree = grid };
        }
    }

    /// <summary>
    /// Places each child with its centre at a fraction of the panel's size: (0.5, 1) is the
    /// middle of the bottom edge.
    /// </summary>
    public class RelativePositionPanel : Panel
    {
        public static readonly DependencyProperty RelativePositionProperty = DependencyProperty.RegisterAttached("RelativePosition", typeof(Point), typeof(RelativePositionPanel),
            new FrameworkPropertyMetadata(new Point(0, 0), FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static Point GetRelativePosition(UIElement element)
        {
            return (Point)element.GetValue(RelativePositionProperty);
        }

        public static void SetRelativePosition(UIElement element, Point value)
        {
            element.SetValue(RelativePositionProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement element in InternalChildren)
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            foreach (UIElement element in InternalChildren)
            {
                Point position = GetRelativePosition(element);
                double x = position.X * arrangeSize.Width - element.DesiredSize.Width / 2;
                double y = position.Y * arrangeSize.Height - element.DesiredSize.Height / 2;
                element.Arrange(new Rect(new Point(x, y), element.DesiredSize));
            }
            return arrangeSize;
        }
    }

    /// <summary>
    /// The drawn line of a link: its route in its brush and dash pattern, with the arrow
    /// symbols at the ends. A wide transparent stroke makes the line easy to click.
    /// </summary>
    internal class ConnectionPath : FrameworkElement
    {
        private readonly Connection connection;

        public ConnectionPath(Connection connection)
        {
            this.connection = connection;
            connection.PropertyChanged += (sender, e) => InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            PathGeometry geometry = connection.PathGeometry;
            if (geometry == null) return;
            Brush brush = connection.StrokeBrush ?? Brushes.Gray;
            Pen pen = new Pen(brush, 2);
            if (connection.StrokeDashArray != null) pen.DashStyle = new DashStyle(connection.StrokeDashArray, 0);
            dc.DrawGeometry(null, new Pen(Brushes.Transparent, 8), geometry);
            dc.DrawGeometry(null, pen, geometry);
            DrawSymbol(dc, brush, connection.SourceArrowSymbol, connection.AnchorPositionSource, connection.AnchorAngleSource);
            DrawSymbol(dc, brush, connection.SinkArrowSymbol, connection.AnchorPositionSink, connection.AnchorAngleSink);
        }

        /// <summary>
        /// The anchor lies 5 units past the line's end and the angle points away from the line,
        /// so the symbol is drawn pointing along the angle with its tip back on the line's end.
        /// </summary>
        private static void DrawSymbol(DrawingContext dc, Brush brush, ArrowSymbol symbol, Point anchor, double angle)
        {
            if (symbol == ArrowSymbol.None) return;
            StreamGeometry shape = new StreamGeometry();
            using (StreamGeometryContext context = shape.Open())
            {
                if (symbol == ArrowSymbol.Arrow)
                {
                    context.BeginFigure(new Point(-5, 0), true, true);
                    context.LineTo(new Point(-15, -5), true, false);
                    context.LineTo(new Point(-15, 5), true, false);
                }
                else
                {
                    context.BeginFigure(new Point(-5, 0), true, true);
                    context.LineTo(new Point(-11, -4), true, false);
                    context.LineTo(new Point(-17, 0), true, false);
                    context.LineTo(new Point(-11, 4), true, false);
                }
            }
            TransformGroup transform = new TransformGroup();
            transform.Children.Add(new RotateTransform(angle));
            transform.Children.Add(new TranslateTransform(anchor.X, anchor.Y));
            shape.Transform = transform;
            dc.DrawGeometry(brush, null, shape);
        }
    }
}
