/*
 * Provides the diagram's scroll viewer with mouse scrolling and zoom, the toolbox's drag source, a
 * cloner that copies through XAML, and the drag payload. ScrollViewerExtended handles two gestures
 * separately. A left-button press sets _isMouseCapture; while it is set, the preview move handler
 * scrolls at the edges and bring-into-view requests are blocked, until any button comes up. A held
 * middle button pans with real mouse capture. Ctrl+wheel and the zoom methods step the shared
 * Settings zoom, and wheel scrolling near the end of the extent asks the DesignerCanvas it finds
 * to grow. ToolboxItem starts a copy drag whose DragObject carries a DeepClone of its
 * ToolboxItemSettings content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DiagramDesigner.Functionality
{
    public class ScrollViewerExtended : ScrollViewer
    {
        /// <summary>
        /// Last middle-button position; each pan step scrolls by the distance moved since this
        /// point.
        /// </summary>
        private Point _lastMousePosition;

        /// <summary>
        /// Last pointer position seen during a left-button gesture; edge auto-scroll measures each
        /// move from it.
        /// </summary>
        private Point _scrollMousePoint;
        private double _hOff;
        private double _vOff;

        /// <summary>
        /// Set on every left-button press and cleared on any button release; it is only a flag, and
        /// the mouse is not captured for it.
        /// </summary>
        private bool _isMouseCapture;

        /// <summary>
        /// Becomes true once ShowStartBlock has run, so the start block is shown a single time per
        /// instance.
        /// </summary>
        private bool loaded = false;

        /// <summary>
        /// The DesignerCanvas inside this viewer, looked up on first need; while none is found it
        /// stays null and is looked up again next time.
        /// </summary>
        private DesignerCanvas ThisCanvas = null;

        public ScrollViewerExtended()
        {
            this.RequestBringIntoView += this.OnRequestBringIntoView;
            this.ScrollChanged += OnScrollChanged;
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Waits for a non-zero extent and size, so the start block is shown only after content
            // has been measured. If DataContext is not a DiagramViewModel, the null dereference is
            // swallowed and loaded stays false, so the call is tried again on the next scroll
            // change.
            if (ExtentWidth > 0 && ExtentHeight > 0)
            {
                try
                {
                    if (!loaded && (this.ActualHeight > 0 || this.ActualWidth > 0))
                    {
                        (this.DataContext as ViewModels.DiagramViewModel).ShowStartBlock();
                        loaded = true;
                    }
                }
                catch
                {
                }
            }
        }
        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // While a left-button gesture is active, bring-into-view requests from children are
            // marked handled so they do not move the view; only the edge auto-scroll scrolls then.
            if (this._isMouseCapture) { e.Handled = true; return; }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            // The press is not marked handled, so child elements still receive it.
            this._scrollMousePoint = e.GetPosition(this);
            this._hOff = this.HorizontalOffset;
            this._vOff = this.VerticalOffset;
            this._isMouseCapture = true;
            return;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (this._isMouseCapture)
            {
                var elementUnderMouse = Mouse.DirectlyOver;

                Point curContentMousePoint = e.GetPosition(this);

                // Scrolls only for moves with the left button still down and not over a Thumb, so
                // dragging a Thumb, such as a scroll bar's, is left to that Thumb.
                if ((e.LeftButton == MouseButtonState.Pressed) && (!(elementUnderMouse is Thumb)))
                {
                    var hDelta = (curContentMousePoint.X - this._scrollMousePoint.X);
                    var vDelta = (curContentMousePoint.Y - this._scrollMousePoint.Y);

                    // A pointer resting in an edge band gets a one-unit nudge so that each move
                    // event still scrolls: within 20 of the right or bottom viewport edge the
                    // delta becomes 1, and within 10 of the left or top edge it becomes -1.
                    if (hDelta == 0 && curContentMousePoint.X > this.ViewportWidth - 20) hDelta = 1;
                    if (vDelta == 0 && curContentMousePoint.Y > this.ViewportHeight - 20) vDelta = 1;

                    if (hDelta == 0 && curContentMousePoint.X < 10) hDelta = -1;
                    if (vDelta == 0 && curContentMousePoint.Y < 10) vDelta = -1;

                    // Scrolls only inside an edge band and only toward that edge. Example: with
                    // viewport width 800, a move from X 785 to 795 gives hDelta 10 and scrolls
                    // right by 10; the same move at X 400 scrolls nothing, and a leftward move at
                    // X 790 scrolls nothing.
                    if ((curContentMousePoint.X > this.ViewportWidth - 20 && hDelta > 0) || curContentMousePoint.X < 10 && hDelta < 0) this.ScrollToHorizontalOffset(this.HorizontalOffset + hDelta);
                    if ((curContentMousePoint.Y > this.ViewportHeight - 20 && vDelta > 0) || curContentMousePoint.Y < 10 && vDelta < 0) this.ScrollToVerticalOffset(this.VerticalOffset + vDelta);

                    // Updated after every qualifying move, so the next delta is measured per step,
                    // not from the press point.
                    this._scrollMousePoint = curContentMousePoint;
                }
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // The middle button starts panning. The mouse is really captured, so moves outside the
            // viewer still reach OnMouseMove until release.
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                this._lastMousePosition = e.GetPosition(this);
                this.Cursor = Cursors.ScrollAll;
                this.CaptureMouse();
                e.Handled = true;
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // MiddleButton reads Released whenever the middle button is not held, so releasing any
            // other button also restores the arrow cursor and releases capture.
            if (e.MiddleButton == MouseButtonState.Released)
            {
                this.Cursor = Cursors.Arrow;
                this.ReleaseMouseCapture();
            }
            this._isMouseCapture = false;
            return;
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            // Also cleared in the preview phase, so the gesture ends even when a child handles the
            // button-up and OnMouseUp never runs.
            this._isMouseCapture = false;
            return;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var curMousePoint = e.GetPosition(this);

            // Pans by 1.5 times the pointer movement: moving 10 right and 4 down raises the
            // horizontal offset by 15 and the vertical offset by 6.
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                var delta = curMousePoint - this._lastMousePosition;

                this.Cursor = Cursors.ScrollAll;
                this.ScrollToHorizontalOffset(this.HorizontalOffset + delta.X * 1.5);
                this.ScrollToVerticalOffset(this.VerticalOffset + delta.Y * 1.5);
                this._lastMousePosition = curMousePoint;
                e.Handled = true;
            }

        }

        protected override void OnScrollChanged(ScrollChangedEventArgs e)
        {
            base.OnScrollChanged(e);
            if (this._isMouseCapture)
            {
                if (e.ExtentWidthChange > 0)
                    this._hOff += e.ExtentHeightChange;
                if (e.ExtentHeightChange > 0)
                {
                    this._vOff += e.ExtentHeightChange;
                }
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            try
            {
                // Ctrl+wheel zooms and Shift+wheel scrolls sideways. Both branches return before
                // base.OnMouseWheel, so the viewer's own vertical wheel scroll does not run for
                // them.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (ThisCanvas == null) ThisCanvas = ClassSystem.FindChild<DesignerCanvas>(this);

                    Point pointCenterCanvas = e.GetPosition(ThisCanvas);
                    Point pointMouseCenter = e.GetPosition(this);
                    // The old scale is read before DiagramZoom changes, so SetScroll can compare
                    // the canvas point at the old and the new scale.
                    var oldZoom = Infrastructure.Settings.Instance.dDiagramZoom;
                    if (e.Delta < 0)
                    {
                        // Zooming out steps by 5 with a floor of 5 and skips 90 to 99: 100 goes to
                        // 95 and is set to 89, and 115 goes to 110 and is set to 100.
                        int Diagram = Infrastructure.Settings.Instance.DiagramZoom;
                        Diagram -= 5;
                        if (Diagram < 5) Diagram = 5;
                        if (Diagram >= 90 && Diagram < 100) Diagram = 89;
                        if (Diagram > 100 && Diagram <= 110) Diagram = 100;
                        Infrastructure.Settings.Instance.DiagramZoom = Diagram;
                    }
                    else
                    {
                        // Zooming in steps by 5 with a ceiling of 200 and skips 90 to 99 and 101
                        // to 110: 89 goes to 94 and is set to 100, and 100 goes to 105 and is set
                        // to 111. With the zoom-out rule, the steps pass through 89, 100 and 111.
                        int Diagram = Infrastructure.Settings.Instance.DiagramZoom;
                        Diagram += 5;
                        if (Diagram > 200) Diagram = 200;
                        if (Diagram > 100 && Diagram <= 110) Diagram = 111;
                        if (Diagram >= 90 && Diagram < 100) Diagram = 100;
                        Infrastructure.Settings.Instance.DiagramZoom = Diagram;
                    }
                    this.SetScroll(pointCenterCanvas, pointMouseCenter, oldZoom);
                    e.Handled = true;
                    return;
                }else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (e.Delta < 0)
                    {
                        // Wheel down moves right; once the viewport's right edge comes within 20
                        // of the end of the extent, the canvas is asked to become wider.
                        this.LineRight();
                        if (ViewportWidth + this.HorizontalOffset > this.ExtentWidth - 20)
                        {
                            if (ThisCanvas == null) ThisCanvas = ClassSystem.FindChild<DesignerCanvas>(this);
                            if (ThisCanvas != null)
                            {
                                // The requested width is the extent plus 20, divided by the scale
                                // from dDiagramZoom: an extent of 1000 at scale 2 gives 510.
                                // InvalidateMeasure makes the canvas measure again with this
                                // value.
                                ThisCanvas.NeedSizeAfterScroll = new Size((this.ExtentWidth + 20) / Infrastructure.Settings.Instance.dDiagramZoom, 0);
                                ThisCanvas.InvalidateMeasure();
                            }
                        }
                    }
                    else this.LineLeft();
                    e.Handled = true;
                    return;
                }
                else
                {
                    
                    // Plain wheel only prepares growth when scrolling down near the bottom; the
                    // scroll itself is left to base.OnMouseWheel below.
                    if (e.Delta < 0)
                    {
                        if(ViewportHeight + this.VerticalOffset > this.ExtentHeight - 20)
                        {
                            if (ThisCanvas == null) ThisCanvas = ClassSystem.FindChild<DesignerCanvas>(this);
                            if (ThisCanvas != null)
                            {
                                ThisCanvas.NeedSizeAfterScroll = new Size(0, (this.ExtentHeight + 20) / Infrastructure.Settings.Instance.dDiagramZoom);
                                ThisCanvas.InvalidateMeasure();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Also reached when an exception is swallowed in the Ctrl or Shift branch, so the base
            // wheel scroll runs in that case.
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Same step rule as Ctrl+wheel up, but without the SetScroll offset correction.
        /// </summary>
        internal void OnZoomAdd()
        {
            try
            {
                int Diagram = Infrastructure.Settings.Instance.DiagramZoom;
                Diagram += 5;
                if (Diagram > 200) Diagram = 200;
                if (Diagram > 100 && Diagram <= 110) Diagram = 111;
                if (Diagram >= 90 && Diagram < 100) Diagram = 100;
                Infrastructure.Settings.Instance.DiagramZoom = Diagram;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same step rule as Ctrl+wheel down, but without the SetScroll offset correction.
        /// </summary>
        internal void OnZoomSubtract()
        {
            try
            {
                int Diagram = Infrastructure.Settings.Instance.DiagramZoom;
                Diagram -= 5;
                if (Diagram < 5) Diagram = 5;
                if (Diagram >= 90 && Diagram < 100) Diagram = 89;
                if (Diagram > 100 && Diagram <= 110) Diagram = 100;
                Infrastructure.Settings.Instance.DiagramZoom = Diagram;
            }
            catch
            {
            }
        }

    /// <summary>
    /// Shifts the view by how far the canvas point under the pointer moved when rescaled, plus a
    /// tenth of the pointer's distance from the viewport centre. Example: canvas X 200 at scale 1.0
    /// before and 1.05 after gives 210 - 200 = 10; with the pointer at X 500 in an 800-wide
    /// viewport, (500 - 400) / 10 adds 10, so the horizontal offset grows by 20.
    /// </summary>
    private void SetScroll(Point pointCanvas, Point pointScroll, double zoom)
        {
            try
            {
                var newZoom = Infrastructure.Settings.Instance.dDiagramZoom;
                var x1 = pointCanvas.X * zoom;
                var y1 = pointCanvas.Y * zoom;
                var x2 = pointCanvas.X * newZoom;
                var y2 = pointCanvas.Y * newZoom;
                var difX = x2 - x1;
                var difY = y2 - y1;

                var centX = this.ViewportWidth / 2;
                var centY = this.ViewportHeight / 2;
                difX = difX + (pointScroll.X - centX) / 10;
                difY = difY + (pointScroll.Y - centY) / 10;

                this.ScrollToHorizontalOffset(this.HorizontalOffset + difX);
                this.ScrollToVerticalOffset(this.VerticalOffset + difY);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Элемент в палитре с возможностью перетаскивания
    /// </summary>
    public class ToolboxItem : ContentControl
    {
        static ToolboxItem()
        {
            // Points the default style lookup at ToolboxItem, so its own theme style applies
            // instead of ContentControl's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolboxItem), new FrameworkPropertyMetadata(typeof(ToolboxItem)));
        }

        /// <summary>
        /// Set on any button press and cleared by a move made without the left button held.
        /// </summary>
        private Point? dragStartPoint = null;

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            dragStartPoint = new Point?(e.GetPosition(this));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {

            try
            {
                base.OnMouseMove(e);

                if (e.LeftButton != MouseButtonState.Pressed)
                    dragStartPoint = null;

                // Any move with the left button held after a press starts the drag; the stored
                // point is only checked for being set.
                if (dragStartPoint.HasValue)
                {
                    DragObject dragObject = new DragObject();
                    var codeVM = this.Content as ToolboxDesigner.Core.ToolboxItemSettings;
                    // The dragged data is a fresh copy, not the palette's own settings object.
                    // Content that is not ToolboxItemSettings throws here; the exception is
                    // discarded and no drag starts.
                    dragObject.Data = codeVM.DeepClone();
                    dragObject.DesiredSize = new Size(codeVM.Width, codeVM.Height);
                    // DoDragDrop returns only when the drag operation ends.
                    DragDrop.DoDragDrop(this, dragObject, DragDropEffects.Copy);

                    e.Handled = true;
                }
            }
            catch
            {
            }
        }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Copies through a XAML round trip: XamlWriter.Save followed by XamlReader.Load yields a
        /// new object holding what XAML serialization writes out. The copy is then passed by ref to
        /// CorrectToolbox, which may replace it. If the loaded object is not ToolboxItemSettings,
        /// the original instance is returned, not a copy.
        /// </summary>
        public static ToolboxDesigner.Core.ToolboxItemSettings DeepClone(this ToolboxDesigner.Core.ToolboxItemSettings main)
        {
            string xamlString = System.Windows.Markup.XamlWriter.Save(main);
            System.IO.StringReader stringReader = new System.IO.StringReader(xamlString);
            System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stringReader);
            object obj = System.Windows.Markup.XamlReader.Load(xmlReader);
            ToolboxDesigner.Core.ToolboxItemSettings result = obj as ToolboxDesigner.Core.ToolboxItemSettings;
            if (result != null)
            {
                App.MainModel.Toolbox.paletteService.CorrectToolbox(ref result);
                return result;
            }
            return main;
        }
        /// <summary>
        /// Same round trip as DeepClone, without the CorrectToolbox step.
        /// </summary>
        public static ToolboxDesigner.Core.ToolboxItemSettings DeepCloneRaw(this ToolboxDesigner.Core.ToolboxItemSettings main)
        {
            string xamlString = System.Windows.Markup.XamlWriter.Save(main);
            System.IO.StringReader stringReader = new System.IO.StringReader(xamlString);
            System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stringReader);
            object obj = System.Windows.Markup.XamlReader.Load(xmlReader);
            ToolboxDesigner.Core.ToolboxItemSettings result = obj as ToolboxDesigner.Core.ToolboxItemSettings;
            if (result != null)
            {
                return result;
            }
            return main;
        }
    }

    /// <summary>
    /// Payload handed to DoDragDrop: the copied item and, when known, the size it asks for.
    /// </summary>
    public class DragObject
    {
        public object Data { get; set; }
        public Size? DesiredSize { get; set; }
    }
}
