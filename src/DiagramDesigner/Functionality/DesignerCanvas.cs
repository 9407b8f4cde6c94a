using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// Commands that blocks raise on their canvas.
    /// </summary>
    public static class DesignerCanvasStatic
    {
        public static readonly RoutedCommand BringToFront = new RoutedCommand();
    }

    /// <summary>
    /// The drawing surface of one diagram. It holds the blocks (DesignerItem) and the links
    /// (Connection) as children, sizes itself to them, keeps the selection, takes drops from the
    /// toolbox and the library, and does the editing that works on several blocks at once.
    /// </summary>
    public partial class DesignerCanvas : Canvas
    {
        /// <summary>
        /// Connectors closer than this on both axes are pulled together by gluing.
        /// </summary>
        private const double GlueDistance = 30;
        /// <summary>
        /// A dragged block offers a provisional link to a free connector this close.
        /// </summary>
        private const double AutoConnectDistance = 60;
        /// <summary>
        /// Ends closer than this on both axes count as glued, as in Connection's routing.
        /// </summary>
        private const double GluedDistance = 20;

        private Point? rubberbandSelectionStartPoint = null;
        private SelectionService selectionService;

        public DesignerCanvas()
        {
            AllowDrop = true;
            Focusable = true;
            // A background makes the empty area take clicks and drops.
            Background = Brushes.Transparent;
            CommandBindings.Add(new CommandBinding(DesignerCanvasStatic.BringToFront, BringToFront_Executed));
        }

        public SelectionService SelectionService
        {
            get
            {
                if (selectionService == null) selectionService = new SelectionService(this);
                return selectionService;
            }
        }

        internal DiagramViewModel ParentModel => DataContext as DiagramViewModel;

        /// <summary>
        /// Handed to every block that RestoreDiagramFromXElement creates: a fast load skips the
        /// palette correction of the blocks.
        /// </summary>
        public bool IsFastLoad { get; set; }

        /// <summary>
        /// The least size the canvas measures to, grown by the scroll viewer when the user scrolls
        /// past the end. A zero dimension leaves that axis to the children.
        /// </summary>
        public Size NeedSizeAfterScroll { get; set; }

        public IEnumerable<DesignerItem> Blocks => Children.OfType<DesignerItem>();

        private IEnumerable<Connection> Connections => Children.OfType<Connection>();

        /// <summary>
        /// The only selected element, or null when none or several are selected.
        /// </summary>
        public ISelectable SelectedItem => SelectionService.CurrentSelection.Count == 1 ? SelectionService.CurrentSelection[0] : null;

        /// <summary>
        /// Raised when a library template is dropped, with the drop point in canvas coordinates.
        /// </summary>
        public event Action<Template, Point> OnDropTemplate;

        /// <summary>
        /// Raised after every edit that changes the diagram.
        /// </summary>
        public event EventHandler ChildrenChanged;

        public void OnChildrenChanged(object sender = null, EventArgs e = null)
        {
            InvalidateMeasure();
            ChildrenChanged?.Invoke(sender ?? this, e ?? EventArgs.Empty);
        }

        /// <summary>
        /// Called when a press on a block or the canvas ends: the block's own selection is done, so
        /// the next press on the empty canvas may clear it again, selection-bound commands refresh,
        /// and the property grid shows the properties of the single selected block (or nothing).
        /// </summary>
        internal void OnSelectedItemChanged()
        {
            SelectionService.SelectedBlocking = false;
            CommandManager.InvalidateRequerySuggested();
            ShowSelectionInPropertyGrid();
        }

        private static bool propertyGridPending;

        /// <summary>
        /// The property grid shows the properties of the single selected block of the current
        /// tab's canvas (or nothing). Called on every change of a selection and of the current tab;
        /// the calls of one pass (a rubber band's clear and adds) hand over once, when it is done.
        /// </summary>
        internal static void ShowSelectionInPropertyGrid()
        {
            if (propertyGridPending) return;
            propertyGridPending = true;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                propertyGridPending = false;
                DesignerCanvas canvas = App.MainModel?.CurrentTabItem?.Content?.DesignerCanvas;
                if (App.ItemPropertyGrid != null) App.ItemPropertyGrid.SelectedObject = canvas?.SelectionService.GetSelectedDesignItem()?.ToolboxItemSettings?.DynamicProperties;
            }));
        }

        #region layout and mouse

        protected override Size MeasureOverride(Size constraint)
        {
            Size size = new Size();
            foreach (UIElement element in InternalChildren)
            {
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                if (element.Visibility != Visibility.Visible) continue;
                double left = Canvas.GetLeft(element);
                double top = Canvas.GetTop(element);
                left = double.IsNaN(left) ? 0 : left;
                top = double.IsNaN(top) ? 0 : top;
                size.Width = Math.Max(size.Width, left + element.DesiredSize.Width);
                size.Height = Math.Max(size.Height, top + element.DesiredSize.Height);
            }
            foreach (Connection connection in Connections)
            {
                if (connection.Visibility != Visibility.Visible || connection.PathGeometry == null) continue;
                Rect bounds = connection.PathGeometry.Bounds;
                if (bounds.IsEmpty) continue;
                size.Width = Math.Max(size.Width, bounds.Right);
                size.Height = Math.Max(size.Height, bounds.Bottom);
            }
            size.Width = Math.Max(size.Width + 10, NeedSizeAfterScroll.Width);
            size.Height = Math.Max(size.Height + 10, NeedSizeAfterScroll.Height);
            return size;
        }

        /// <summary>
        /// A press on the empty canvas clears the selection (unless Ctrl or Shift is held) and
        /// may start a rubber band.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Source != this || e.ChangedButton != MouseButton.Left) return;
            if (SelectionService.SelectedBlocking)
            {
                SelectionService.SelectedBlocking = false;
                return;
            }
            rubberbandSelectionStartPoint = e.GetPosition(this);
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                SelectionService.ClearSelection();
            Focus();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton != MouseButtonState.Pressed) rubberbandSelectionStartPoint = null;
            if (rubberbandSelectionStartPoint.HasValue)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
                if (adornerLayer != null)
                {
                    adornerLayer.Add(new RubberbandAdorner(this, rubberbandSelectionStartPoint.Value));
                }
                rubberbandSelectionStartPoint = null;
                e.Handled = true;
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            rubberbandSelectionStartPoint = null;
            OnSelectedItemChanged();
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            bool accepted = e.Data.GetDataPresent(typeof(DragObject)) || e.Data.GetDataPresent(typeof(Template));
            e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// A toolbox item becomes a block centred on the drop point; a library template goes to
        /// the OnDropTemplate listeners.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            Point position = e.GetPosition(this);
            if (e.Data.GetData(typeof(DragObject)) is DragObject dragObject && dragObject.Data is ToolboxItemSettings itemSettings)
            {
                AddDropBlock(itemSettings, position, true);
                e.Handled = true;
            }
            else if (e.Data.GetData(typeof(Template)) is Template template && template.Diagram != null)
            {
                OnDropTemplate?.Invoke(template, position);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Children that come without a look of their own get the plain one: blocks the default
        /// block template, links a drawn path.
        /// </summary>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            if (visualAdded is DesignerItem item)
            {
                EnsureDesignerItemTemplate(item);
            }
            else if (visualAdded is Connection connection)
            {
                if (connection.Content == null) connection.Content = new ConnectionPath(connection);
                connection.Source?.ParentDesignerItem?.UpdatePointConnector();
                connection.Sink?.ParentDesignerItem?.UpdatePointConnector();
            }
        }

        #endregion

        #region blocks

        /// <summary>
        /// Adds a new block for the toolbox item, centred on the point, and raises ChildrenChanged.
        /// With select set, the new block becomes the selection.
        /// </summary>
        internal DesignerItem AddDropBlock(ToolboxItemSettings itemSettings, Point position, bool select)
        {
            DesignerItem item = CreateBlock(itemSettings, position);
            if (item == null) return null;
            if (select) SelectionService.SelectItem(item);
            OnChildrenChanged();
            return item;
        }

        private DesignerItem CreateBlock(ToolboxItemSettings itemSettings, Point center)
        {
            if (itemSettings == null) return null;
            DesignerItem item = new DesignerItem(Guid.NewGuid(), itemSettings, false)
            {
                NoDelete = itemSettings.NoDelete,
                Proportional = itemSettings.Proportional,
                Width = itemSettings.Width,
                Height = itemSettings.Height
            };
            item.SetTextColor(itemSettings.TextColor);
            item.SetLeft(center.X - item.Width / 2).SetTop(center.Y - item.Height / 2);
            Panel.SetZIndex(item, NextZIndex());
            AddBlock(item);
            UpdateLayout();
            return item;
        }

        /// <summary>
        /// Gives the block its connectors and adds it.
        /// </summary>
        private void AddBlock(DesignerItem item)
        {
            if (item.Content is ToolboxItemSettings itemSettings && itemSettings.ConnectorsSettings != null)
                CreateTemplateForConnectors(item, itemSettings);
            SetConnectorDecoratorTemplate(item);
            Children.Add(item);
        }

        /// <summary>
        /// Removes the block with its links. A point connector passes its links on: each link that
        /// came in is joined to each link that went out, so the route survives without the
        /// point.
        /// </summary>
        internal void RemoveItem(DesignerItem item, bool raiseChanged = true)
        {
            List<Tuple<Connector, Connector>> bridges = new List<Tuple<Connector, Connector>>();
            if (item.IsPointConnector)
            {
                foreach (Connection incoming in GetInConnections(item, ""))
                    foreach (Connection outgoing in GetOutConnections(item, ""))
                        if (incoming.Source.ParentDesignerItem != outgoing.Sink.ParentDesignerItem)
                            bridges.Add(Tuple.Create(incoming.Source, outgoing.Sink));
            }
            foreach (Connection connection in GetAllConnections(item)) RemoveConnection(connection);
            item.IsSelected = false;
            SelectionService.CurrentSelection.Remove(item);
            Children.Remove(item);
            foreach (var bridge in bridges)
            {
                if (bridge.Item1.ValidateAddOutConnection() && bridge.Item2.ValidateAddInConnection())
                    Children.Add(new Connection(bridge.Item1, bridge.Item2));
            }
            if (raiseChanged) OnChildrenChanged();
        }

        private void RemoveConnection(Connection connection)
        {
            DesignerItem source = connection.Source?.ParentDesignerItem;
            DesignerItem sink = connection.Sink?.ParentDesignerItem;
            connection.IsSelected = false;
            SelectionService.CurrentSelection.Remove(connection);
            Children.Remove(connection);
            connection.Dispose();
            source?.UpdatePointConnector();
            sink?.UpdatePointConnector();
        }

        /// <summary>
        /// Deletes the selected links and blocks (with their links). Blocks marked NoDelete stay.
        /// </summary>
        internal void DeleteCurrentSelection()
        {
            foreach (Connection connection in SelectionService.CurrentSelection.OfType<Connection>().ToList())
                RemoveConnection(connection);
            foreach (DesignerItem item in SelectionService.CurrentSelection.OfType<DesignerItem>().ToList())
            {
                if (item.NoDelete) continue;
                RemoveItem(item, false);
            }
            SelectionService.ClearSelection();
            OnChildrenChanged();
        }

        /// <summary>
        /// Joins sourceName of the source block to sinkName of the sink block. Returns null when a
        /// connector is missing or full.
        /// </summary>
        internal Connection AddConnection(DesignerItem source, string sourceName, DesignerItem sink, string sinkName)
        {
            Connector sourceConnector = source?.GetConnector(sourceName);
            Connector sinkConnector = sink?.GetConnector(sinkName);
            if (sourceConnector == null || sinkConnector == null) return null;
            if (!sourceConnector.ValidateAddOutConnection() || !sinkConnector.ValidateAddInConnection()) return null;
            Connection connection = new Connection(sourceConnector, sinkConnector);
            Children.Add(connection);
            return connection;
        }

        /// <summary>
        /// Double-clicking a link puts a point connector at the point and routes the link through
        /// it.
        /// </summary>
        internal void SplitConnection(Point point)
        {
            Connection connection = GetNearConnection(point, out double distance);
            if (connection == null) return;
            ToolboxItemSettings itemSettings = App.MainModel.Toolbox.paletteService.CloneItemByInternalName("PointConnector");
            DesignerItem pointItem = CreateBlock(itemSettings, point);
            Connector connector = pointItem?.GetConnectors().FirstOrDefault();
            if (connector == null) return;
            Connector source = connection.Source;
            Connector sink = connection.Sink;
            int zIndex = Panel.GetZIndex(connection);
            RemoveConnection(connection);
            Connection first = new Connection(source, connector);
            Connection second = new Connection(connector, sink);
            Panel.SetZIndex(first, zIndex);
            Panel.SetZIndex(second, zIndex);
            Children.Add(first);
            Children.Add(second);
            SelectionService.SelectItem(pointItem);
            OnChildrenChanged();
        }

        private int NextZIndex()
        {
            int max = 0;
            foreach (UIElement element in Children) max = Math.Max(max, Panel.GetZIndex(element));
            return max + 1;
        }

        internal void BringToFront(UIElement element)
        {
            Panel.SetZIndex(element, NextZIndex());
        }

        /// <summary>
        /// Raises the selection above every other child, keeping the selected elements' order
        /// among themselves.
        /// </summary>
        private void BringToFront_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int next = NextZIndex();
            List<UIElement> selected = SelectionService.CurrentSelection.OfType<UIElement>().OrderBy(Panel.GetZIndex).ToList();
            if (selected.Count == 0 && e.OriginalSource is UIElement source && Children.Contains(source)) selected.Add(source);
            foreach (UIElement element in selected) Panel.SetZIndex(element, next++);
        }

        /// <summary>
        /// Scrolls the block to the middle of the view. Without always, a block already wholly in
        /// view stays where it is. Returns false when the view is not laid out yet, so the caller
        /// can try again later.
        /// </summary>
        internal bool BlockCenter(DesignerItem block, bool always = false)
        {
            if (block == null) return false;
            ScrollViewer scrollViewer = this.FindParent<ScrollViewer>();
            if (scrollViewer == null || !IsLoaded || !block.IsLoaded || scrollViewer.ViewportWidth <= 0) return false;
            Point center = block.TranslatePoint(new Point(block.ActualWidth / 2, block.ActualHeight / 2), scrollViewer);
            Rect bounds = new Rect(block.TranslatePoint(new Point(), scrollViewer), block.TranslatePoint(new Point(block.ActualWidth, block.ActualHeight), scrollViewer));
            if (!always && new Rect(0, 0, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight).Contains(bounds)) return true;
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + center.X - scrollViewer.ViewportWidth / 2);
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + center.Y - scrollViewer.ViewportHeight / 2);
            return true;
        }

        #endregion

        #region connections

        internal Connection[] GetAllConnections(DesignerItem item)
        {
            return Connections.Where(c => c.Source?.ParentDesignerItem == item || c.Sink?.ParentDesignerItem == item).ToArray();
        }

        /// <summary>
        /// The links that leave the block, from the named connector only unless the name is empty.
        /// </summary>
        internal Connection[] GetOutConnections(DesignerItem item, string name)
        {
            return Connections.Where(c => c.Source?.ParentDesignerItem == item && (string.IsNullOrEmpty(name) || c.Source.Name == name)).ToArray();
        }

        internal Connection[] GetInConnections(DesignerItem item, string name)
        {
            return Connections.Where(c => c.Sink?.ParentDesignerItem == item && (string.IsNullOrEmpty(name) || c.Sink.Name == name)).ToArray();
        }

        /// <summary>
        /// The links that go from the source block to the sink block.
        /// </summary>
        internal Connection[] GetConnections(DesignerItem source, DesignerItem sink)
        {
            return Connections.Where(c => c.Source?.ParentDesignerItem == source && c.Sink?.ParentDesignerItem == sink).ToArray();
        }

        internal Connector GetConnector(Guid blockId, string name)
        {
            DesignerItem block = Blocks.FirstOrDefault(b => b.ID == blockId);
            return block?.GetConnector(name);
        }

        /// <summary>
        /// The blocks that the block's links of that orientation lead to, in link order.
        /// </summary>
        internal DesignerItem[] GetConnectedBlocks(DesignerItem block, ConnectorOrientation orientation)
        {
            return GetOutConnections(block, "").Where(c => c.Source.Orientation == orientation)
                .Select(c => c.Sink.ParentDesignerItem).Where(b => b != null).Distinct().ToArray();
        }

        /// <summary>
        /// Every block reachable along links from the block, which itself is not included. The
        /// block's own Bottom links (the way on after it) are followed only with includeBottom, so
        /// without it the result is the body of a container.
        /// </summary>
        internal List<DesignerItem> GetConnectedBlocks(DesignerItem block, bool includeBottom)
        {
            List<DesignerItem> result = new List<DesignerItem>();
            Queue<DesignerItem> queue = new Queue<DesignerItem>();
            foreach (Connection connection in GetOutConnections(block, ""))
            {
                if (!includeBottom && connection.Source.Orientation == ConnectorOrientation.Bottom) continue;
                DesignerItem next = connection.Sink.ParentDesignerItem;
                if (next != null && next != block && !result.Contains(next))
                {
                    result.Add(next);
                    queue.Enqueue(next);
                }
            }
            while (queue.Count > 0)
            {
                foreach (Connection connection in GetOutConnections(queue.Dequeue(), ""))
                {
                    DesignerItem next = connection.Sink.ParentDesignerItem;
                    if (next != null && next != block && !result.Contains(next))
                    {
                        result.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The blocks glued below or beside the block (their links' ends touch), followed down the
        /// chain.
        /// </summary>
        internal List<DesignerItem> GetGlueBlocks(DesignerItem block)
        {
            List<DesignerItem> result = new List<DesignerItem>();
            Queue<DesignerItem> queue = new Queue<DesignerItem>();
            queue.Enqueue(block);
            while (queue.Count > 0)
            {
                foreach (Connection connection in GetOutConnections(queue.Dequeue(), ""))
                {
                    if (!IsGlued(connection)) continue;
                    DesignerItem next = connection.Sink.ParentDesignerItem;
                    if (next != null && next != block && !result.Contains(next))
                    {
                        result.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }
            return result;
        }

        private static bool IsGlued(Connection connection)
        {
            Vector delta = connection.Sink.Position - connection.Source.Position;
            return Math.Abs(delta.X) < GluedDistance && Math.Abs(delta.Y) < GluedDistance;
        }

        /// <summary>
        /// The visible link nearest the point, with its distance; null and double.MaxValue when
        /// there is none.
        /// </summary>
        internal Connection GetNearConnection(Point point, out double distance)
        {
            Connection nearest = null;
            distance = double.MaxValue;
            foreach (Connection connection in Connections)
            {
                if (connection.Visibility != Visibility.Visible || connection.PathGeometry == null) continue;
                foreach (PathFigure figure in connection.PathGeometry.Figures)
                {
                    Point previous = figure.StartPoint;
                    foreach (PathSegment segment in figure.Segments)
                    {
                        if (!(segment is PolyLineSegment polyLine)) continue;
                        foreach (Point next in polyLine.Points)
                        {
                            double d = ClassSystem.GetDist(previous.X, previous.Y, next.X, next.Y, point.X, point.Y);
                            if (d < distance)
                            {
                                distance = d;
                                nearest = connection;
                            }
                            previous = next;
                        }
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// A disabled block or a point connector is not run itself: the run goes on at the first
        /// enabled block its links lead to. Returns the block itself when it runs, that block
        /// otherwise, or null when the links lead to none; connections holds the links passed.
        /// </summary>
        internal DesignerItem GetEnabledConnectedItemIfNeed(DesignerItem block, out Connection[] connections)
        {
            List<Connection> passed = new List<Connection>();
            connections = passed.ToArray();
            if (block == null) return null;
            HashSet<DesignerItem> visited = new HashSet<DesignerItem>();
            DesignerItem current = block;
            while (current != null && visited.Add(current))
            {
                if (current.IsEnabled && !current.IsPointConnector)
                {
                    connections = passed.ToArray();
                    return current;
                }
                Connection next = GetOutConnections(current, "").FirstOrDefault(c => c.Sink.ParentDesignerItem != null);
                if (next == null) break;
                passed.Add(next);
                current = next.Sink.ParentDesignerItem;
            }
            connections = passed.ToArray();
            return null;
        }

        /// <summary>
        /// While a block without an incoming link is dragged, offers a dashed link from the
        /// nearest free out-connector of another block to the nearest free in-connector of the
        /// dragged one. The offer is kept in lastAutoCreatedConnection and replaced when a nearer
        /// pair appears; the drag end makes it solid.
        /// </summary>
        internal void CheckAutoCreateConnection(DesignerItem item, ref Connection lastAutoCreatedConnection)
        {
            if (!Settings.Instance.SettingAutoConnectBlock) return;
            Connection last = lastAutoCreatedConnection;
            if (GetInConnections(item, "").Any(c => c != last)) return;

            Connector bestSource = null;
            Connector bestSink = null;
            double best = AutoConnectDistance;
            foreach (Connector sink in item.GetConnectors())
            {
                if (!sink.IsInConnection || !HasRoom(sink, last, true)) continue;
                foreach (DesignerItem block in Blocks)
                {
                    if (block == item || block.IsSelected || block.Visibility != Visibility.Visible) continue;
                    foreach (Connector source in block.GetConnectors())
                    {
                        if (!source.IsOutConnection || !HasRoom(source, last, false)) continue;
                        double d = (source.Position - sink.Position).Length;
                        if (d < best)
                        {
                            best = d;
                            bestSource = source;
                            bestSink = sink;
                        }
                    }
                }
            }

            if (last != null && last.Source == bestSource && last.Sink == bestSink) return;
            if (last != null)
            {
                RemoveConnection(last);
                lastAutoCreatedConnection = null;
            }
            if (bestSource != null)
            {
                Connection connection = new Connection(bestSource, bestSink) { StrokeDashArray = new DoubleCollection { 2, 2 } };
                Children.Add(connection);
                lastAutoCreatedConnection = connection;
            }
        }

        private static bool HasRoom(Connector connector, Connection ignore, bool asSink)
        {
            int count = connector.Connections.Count(c => c != ignore && (asSink ? c.Sink == connector : c.Source == connector));
            return count < (asSink ? connector.MaxInConnections : connector.MaxOutConnections);
        }

        #endregion

        #region gluing and positioning

        /// <summary>
        /// Pulls the block, with the blocks glued below it, onto the connector it is linked from
        /// when the two ends are within the glue distance. Only links into its Top connector count
        /// unless allSides is set. With autoConnect, an unlinked block is first linked to a free
        /// out-connector that close. Returns true when the block was glued.
        /// </summary>
        internal bool GlueBlocks(DesignerItem item, bool autoConnect, bool allSides)
        {
            foreach (Connection connection in GetInConnections(item, ""))
            {
                if (connection.Source.ParentDesignerItem == item) continue;
                if (!allSides && connection.Sink.Orientation != ConnectorOrientation.Top) continue;
                if (Glue(connection)) return true;
            }
            if (!autoConnect || GetInConnections(item, "").Length > 0) return false;

            foreach (Connector sink in item.GetConnectors())
            {
                if (!sink.IsInConnection || !sink.ValidateAddInConnection()) continue;
                if (!allSides && sink.Orientation != ConnectorOrientation.Top) continue;
                foreach (DesignerItem block in Blocks)
                {
                    if (block == item || block.Visibility != Visibility.Visible) continue;
                    foreach (Connector source in block.GetConnectors())
                    {
                        if (!source.IsOutConnection || !source.ValidateAddOutConnection()) continue;
                        Vector delta = source.Position - sink.Position;
                        if (Math.Abs(delta.X) < GlueDistance && Math.Abs(delta.Y) < GlueDistance)
                        {
                            Connection connection = new Connection(source, sink);
                            Children.Add(connection);
                            return Glue(connection);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pulls the blocks that the block's links lead to onto it, each within the glue
        /// distance. Returns true when any block moved.
        /// </summary>
        internal bool GlueBlocksDown(DesignerItem item)
        {
            bool result = false;
            foreach (Connection connection in GetOutConnections(item, ""))
            {
                if (connection.Sink.ParentDesignerItem == item) continue;
                if (Glue(connection)) result = true;
            }
            return result;
        }

        /// <summary>
        /// Moves the sink's block (and the blocks glued below it) so the link's ends meet, when
        /// they are near but not yet together.
        /// </summary>
        private bool Glue(Connection connection)
        {
            DesignerItem sinkItem = connection.Sink.ParentDesignerItem;
            if (sinkItem == null || connection.Source.Position.IsEmpty() || connection.Sink.Position.IsEmpty()) return false;
            Vector delta = connection.Source.Position - connection.Sink.Position;
            if (Math.Abs(delta.X) >= GlueDistance || Math.Abs(delta.Y) >= GlueDistance) return false;
            MoveWithGlued(sinkItem, delta.X, delta.Y);
            return true;
        }

        private void MoveWithGlued(DesignerItem item, double deltaX, double deltaY)
        {
            if (deltaX == 0 && deltaY == 0) return;
            List<DesignerItem> glued = GetGlueBlocks(item);
            item.AddToLeft(deltaX).AddToTop(deltaY);
            foreach (DesignerItem block in glued) block.AddToLeft(deltaX).AddToTop(deltaY);
            UpdateLayout();
        }

        /// <summary>
        /// After a drag: a block linked from above or from the left that lies nearly in line with
        /// its source is put exactly in line.
        /// </summary>
        internal void OrganizePosition(DesignerItem item)
        {
            AlignToSource(item, GlueDistance);
        }

        /// <summary>
        /// With moving across links disabled, a linked block always stays in line with its source.
        /// </summary>
        internal void OrganizePositionDisabledMove(DesignerItem item)
        {
            AlignToSource(item, double.MaxValue);
        }

        private void AlignToSource(DesignerItem item, double maxDistance)
        {
            foreach (Connection connection in GetInConnections(item, ""))
            {
                if (connection.Source.ParentDesignerItem == item) continue;
                Vector delta = connection.Source.Position - connection.Sink.Position;
                if (connection.Source.Orientation == ConnectorOrientation.Bottom && connection.Sink.Orientation == ConnectorOrientation.Top)
                {
                    if (Math.Abs(delta.X) < maxDistance) MoveWithGlued(item, delta.X, 0);
                    return;
                }
                if (connection.Source.Orientation == ConnectorOrientation.Right && connection.Sink.Orientation == ConnectorOrientation.Left)
                {
                    if (Math.Abs(delta.Y) < maxDistance) MoveWithGlued(item, 0, delta.Y);
                    return;
                }
            }
        }

        #endregion

        #region collapsing

        /// <summary>
        /// Hides (or shows again) the body of a container block: the blocks its side links lead
        /// to and the links among them. Containers inside the body that are collapsed themselves
        /// stay collapsed when the outer one opens. Returns the number of blocks in the body.
        /// </summary>
        internal int StartCollapsedBlock(DesignerItem block, bool isCollapsed)
        {
            List<DesignerItem> body = GetConnectedBlocks(block, false);
            Visibility visibility = isCollapsed ? Visibility.Collapsed : Visibility.Visible;
            foreach (DesignerItem item in body)
            {
                item.Visibility = visibility;
                if (isCollapsed && item.IsSelected) SelectionService.RemoveFromSelection(item);
            }
            foreach (Connection connection in Connections)
            {
                DesignerItem source = connection.Source?.ParentDesignerItem;
                DesignerItem sink = connection.Sink?.ParentDesignerItem;
                bool inBody = body.Contains(source) || body.Contains(sink);
                bool fromContainer = source == block && connection.Source.Orientation != ConnectorOrientation.Bottom;
                if (inBody || fromContainer) connection.Visibility = visibility;
            }
            if (!isCollapsed)
            {
                foreach (DesignerItem item in body)
                {
                    if (item.IsCollapsedEnabled && item.IsCollapsedBlock) StartCollapsedBlock(item, true);
                }
            }
            InvalidateMeasure();
            return body.Count;
        }

        #endregion
    }
}
