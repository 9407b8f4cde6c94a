/*
 * Moves the selected designer items when this thumb is dragged, and keeps them moving while the
 * pointer is held near or past the scroll viewer's edges. DragStarted resolves and caches the
 * item, its canvas and its scroll viewer. DragDelta applies the pointer delta to every selected
 * item, and to their attached blocks, while the pointer is inside an inset viewport. It also
 * restarts a short timer whose ticks take over once the pointer leaves that viewport.
 * DragCompleted commits any pending auto-insert or auto-replace, or else runs the glue and
 * positioning rules, then resets the shared drag state.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiagramDesigner.Controls
{
    /// <summary>
    /// The drag logic is split between the Thumb events and the timer, and both share the fields
    /// below.
    /// </summary>
    public class DragThumb : Thumb
    {
        /// <summary>
        /// Set by DragStarted and cleared on completion, so timer ticks that arrive after the drag
        /// has ended do nothing.
        /// </summary>
        bool _dragStarted;
        /// <summary>
        /// Pointer position relative to the canvas at drag start; DragCompleted compares against it
        /// to decide whether automatic positioning runs.
        /// </summary>
        Point _startDragPosition;
        /// <summary>
        /// Pointer position relative to the scroll viewer at the previous timer tick, used to turn
        /// the next tick's position into a delta.
        /// </summary>
        Point _lastMousePosition;
        /// <summary>
        /// Repeats until stopped, so once DragDelta has started it, ticks keep arriving after the
        /// pointer leaves the viewport and DragDelta stops moving items.
        /// </summary>
        DispatcherTimer _timer;
        /// <summary>
        /// These three are resolved lazily on the first DragStarted and then kept for the thumb's
        /// lifetime.
        /// </summary>
        DesignerItem _designerItem;
        DesignerCanvas _designer;
        ScrollViewerExtended _scrollViewer;
        double _lastHorizontalChange;
        double _lastVerticalChange;

        /// <summary>
        /// Connection that the canvas may create provisionally while dragging; it is passed by ref
        /// so CheckAutoCreateConnection can replace or clear it between calls.
        /// </summary>
        private Connection lastAutoCreatedConnection = null;

        public DragThumb()
        {
            DragDelta += new DragDeltaEventHandler(DragThumb_DragDelta);
            DragCompleted += new DragCompletedEventHandler(OnDragCompleted);
            DragStarted += new DragStartedEventHandler(DragThumb_DragStarted);

            // A 2 ms interval makes edge scrolling advance roughly continuously while the pointer
            // is held outside the viewport.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(2)
            };
            _timer.Tick += OnStopMouseMove;
        }

        /// <summary>
        /// Timer tick: when the pointer is outside the inset viewport, it nudges the selection
        /// toward the edge and calls BringIntoView so the scroll viewer follows; inside the
        /// viewport it only records the pointer position.
        /// </summary>
        private void OnStopMouseMove(object sender, EventArgs e)
        {
            if (_dragStarted && this._designerItem != null &&
                this._designer != null && this._designerItem.IsSelected)
            {
                Point currentLocation = Mouse.GetPosition(this._scrollViewer);
                var viewport = GetViewport();
                // Starts as the pointer movement since the last tick; any axis on which the
                // pointer is past an edge is replaced by a fixed step of 5.
                Vector change = currentLocation - _lastMousePosition;
                // For example, a pointer at X = 900 in a viewport ending at 850 gives change.X = 5
                // regardless of how far the pointer actually moved.
                if (currentLocation.X > viewport.Right)
                    change.X = 5;
                if (currentLocation.Y > viewport.Bottom)
                    change.Y = 5;
                if (currentLocation.X < viewport.X)
                    change.X = -5;
                if (currentLocation.Y < viewport.Y)
                    change.Y = -5;

                // Only this branch moves anything; inside the viewport the movement is left to
                // DragDelta.
                if (!viewport.Contains(currentLocation))
                {
                    IEnumerable<DesignerItem> designerItems = _designer.SelectionService.CurrentSelection.OfType<DesignerItem>();

                    double minLeft, minTop;
                    FindMinValues(designerItems, out minLeft, out minTop);

                    // If any selected item's left or top is already below 0.1, that axis is frozen
                    // for the whole tick, so the selection cannot be pushed past the canvas
                    // origin.
                    if (minLeft < 0.1)
                        change.X = 0;
                    if (minTop < 0.1)
                        change.Y = 0;

                    foreach (DesignerItem item in designerItems)
                    {
                        double changeX = change.X;
                        double changeY = change.Y;

                        // With DisabledMoveBlocks set, the dragged item's own connection state
                        // blocks one axis: IsConnectUp removes horizontal movement, otherwise
                        // IsConnectLeft removes vertical movement.
                        if (Settings.Instance.DisabledMoveBlocks)
                        {
                            if (this._designerItem.IsConnectUp()) { changeX = 0; }
                            else if (this._designerItem.IsConnectLeft()) { changeY = 0; }
                        }
                        item.AddToLeft(changeX).AddToTop(changeY);

                        // Alt flips the default: normally attached blocks follow unless Alt is the
                        // only modifier held; with InvertAltKeyOnDrag they follow only when Alt is
                        // held.
                        bool includeAttached = Settings.Instance.InvertAltKeyOnDrag
                            ? Keyboard.Modifiers == ModifierKeys.Alt
                            : Keyboard.Modifiers != ModifierKeys.Alt;
                        if (includeAttached)
                        {
                            if (item.IsCollapsedEnabled)
                            {
                                foreach (var attached in _designer.GetConnectedBlocks(item, false))
                                {
                                    // Blocks that are themselves selected are skipped because the
                                    // outer loop already moves them, so they are not shifted
                                    // twice.
                                    if (!_designer.SelectionService.Contains(attached))
                                        attached.AddToLeft(changeX).AddToTop(changeY);
                                }
                            }
                            else
                            {
                                foreach (var attached in _designer.GetGlueBlocks(item))
                                {
                                    if (!_designer.SelectionService.Contains(attached))
                                        attached.AddToLeft(changeX).AddToTop(changeY);
                                }
                            }
                        }
                    }
                    // Scrolling the dragged item into view is what produces the edge auto-scroll;
                    // the measure is then invalidated so the canvas can resize to the moved items.
                    this._designerItem.BringIntoView();
                    this._designer.InvalidateMeasure();
                    _designer.CheckAutoCreateConnection(_designerItem, ref lastAutoCreatedConnection);
                }

                // Updated on every tick, including ticks inside the viewport, so the first tick
                // outside does not see a stale large delta.
                this._lastMousePosition = currentLocation;
            }
        }

        /// <summary>
        /// Returns double.MaxValue for both outputs when the sequence is empty.
        /// </summary>
        private static void FindMinValues(IEnumerable<DesignerItem> designerItems, out double minLeft, out double minTop)
        {
            minLeft = double.MaxValue;
            minTop = double.MaxValue;
            foreach (var item in designerItems)
            {
                double left = item.GetLeft();
                double top = item.GetTop();
                minLeft = Math.Min(left, minLeft);
                minTop = Math.Min(top, minTop);
            }
        }

        /// <summary>
        /// The cached references are only filled when still null, so later drags reuse the first
        /// resolution.
        /// </summary>
        void DragThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (null == this._designerItem)
                this._designerItem = this.DataContext as DesignerItem;
            if (null == this._designer)
                this._designer = this._designerItem.FindParent<DesignerCanvas>();
            if (null == this._scrollViewer)
                this._scrollViewer = this._designer.FindParent<ScrollViewerExtended>();

            this._dragStarted = true;
            // Measured against the canvas so that scrolling during the drag does not count as
            // pointer travel at completion.
            this._startDragPosition = Mouse.GetPosition(this._designer);
        }

        /// <summary>
        /// Moves the whole selection by the thumb's delta while the pointer is inside the inset
        /// viewport, then re-evaluates auto-created connections and, for a single item, auto insert
        /// and replace.
        /// </summary>
        void DragThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (null != this._designerItem && null != this._designer && this._designerItem.IsSelected)
            {
                IEnumerable<DesignerItem> designerItems = _designer.SelectionService.CurrentSelection.OfType<DesignerItem>();

                double minLeft, minTop;
                FindMinValues(designerItems, out minLeft, out minTop);

                // Clamping against the smallest left and top keeps every selected item at or right
                // of and below zero: with minLeft = 20 and HorizontalChange = -30, the move is
                // limited to -20.
                double deltaHorizontal = Math.Max(-minLeft, e.HorizontalChange);
                double deltaVertical = Math.Max(-minTop, e.VerticalChange);

                if (Settings.Instance.DisabledMoveBlocks)
                {
                    if (this._designerItem.IsConnectUp()) { deltaHorizontal = 0; }
                    else if (this._designerItem.IsConnectLeft()) { deltaVertical = 0; }
                }

                Point currentLocation = Mouse.GetPosition(this._scrollViewer);
                var viewport = GetViewport();
                Rect draggedItem = new Rect(_designerItem.GetLeft() - _scrollViewer.HorizontalOffset,
                                            _designerItem.GetTop() - _scrollViewer.VerticalOffset,
                                            _designerItem.Width, _designerItem.Height);

                // Outside the viewport no movement is applied here; the timer handles it.
                if (viewport.Contains(currentLocation))
                {
                    // Stopping and restarting resets the timer's interval, so ticks begin again 2
                    // ms after the latest delta.
                    _timer.Stop();
                    _timer.Start();

                    foreach (DesignerItem designerItem in designerItems)
                    {
                        designerItem.AddToLeft(deltaHorizontal).AddToTop(deltaVertical);

                        bool includeAttached = false;
                        if (Settings.Instance.InvertAltKeyOnDrag)
                        {
                            if (Keyboard.Modifiers == ModifierKeys.Alt)
                            {
                                includeAttached = true;
                            }
                        }
                        else
                        {
                            if (Keyboard.Modifiers != ModifierKeys.Alt)
                            {
                                includeAttached = true;
                            }
                        }

                        if (includeAttached)
                        {
                            if (designerItem.IsCollapsedEnabled)
                            {
                                foreach (var item in _designer.GetConnectedBlocks(designerItem, false))
                                {
                                    if (!_designer.SelectionService.Contains(item))
                                        item.AddToLeft(deltaHorizontal).AddToTop(deltaVertical);
                                }
                            }
                            else
                            {
                                foreach (var item in _designer.GetGlueBlocks(designerItem))
                                {
                                    if (!_designer.SelectionService.Contains(item))
                                        item.AddToLeft(deltaHorizontal).AddToTop(deltaVertical);
                                }
                            }
                        }
                    }
                    this._designer.InvalidateMeasure();
                    this._designerItem.BringIntoView();
                }
                _lastHorizontalChange = e.HorizontalChange;
                _lastVerticalChange = e.VerticalChange;

                // Runs even when the pointer is outside the viewport, so provisional connections
                // follow the timer-driven movement as well.
                _designer.CheckAutoCreateConnection(_designerItem, ref lastAutoCreatedConnection);

                // Auto insert and replace are only considered when exactly one item is being
                // dragged; if either applies, any provisional connection is removed from the
                // canvas and disposed so the two mechanisms do not coexist.
                if (designerItems.Count() == 1)
                {
                    _designer.ParentModel.CheckAutoInsertBlock(_designerItem);
                    _designer.ParentModel.CheckAutoReplaceBlock(_designerItem);
                    if (_designerItem.IsAutoInsertBlock || _designerItem.IsAutoReplaceBlock)
                    {
                        if (this.lastAutoCreatedConnection != null)
                        {
                            _designer.Children.Remove(this.lastAutoCreatedConnection);
                            this.lastAutoCreatedConnection.Dispose();
                            this.lastAutoCreatedConnection = null;
                        }
                    }
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// The scroll viewer's viewport inset by 50 on every side, in scroll viewer coordinates;
        /// the 50 band around it is the auto-scroll zone.
        /// </summary>
        private Rect GetViewport()
        {
            return new Rect(50, 50,
                this._scrollViewer.ViewportWidth - 100,
                this._scrollViewer.ViewportHeight - 100);
        }

        /// <summary>
        /// Finalizes a drag using the item from DataContext and its visual parent rather than the
        /// cached fields.
        /// </summary>
        void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            try
            {
                DesignerItem item = this.DataContext as DesignerItem;
                if (null == item)
                    return;

                // Comment items skip the insert, replace, glue and positioning rules entirely; the
                // canvas is only notified if the item actually moved.
                DesignerCanvas designer = VisualTreeHelper.GetParent(item) as DesignerCanvas;

                if (item.InternalName == "Comment")
                {
                    if (e.VerticalChange != 0 || e.HorizontalChange != 0)
                        designer.OnChildrenChanged(this, EventArgs.Empty);

                    this._dragStarted = false;
                    this._timer.Stop();
                    this._lastHorizontalChange = 0;
                    this._lastVerticalChange = 0;
                    return;
                }

                // A pending auto insert or replace takes precedence: the provisional connection is
                // discarded and the operation is committed through ParentModel, then the item's
                // flags are cleared.
                if (item.IsAutoInsertBlock)
                {
                    if (this.lastAutoCreatedConnection != null)
                    {
                        designer.Children.Remove(this.lastAutoCreatedConnection);
                        this.lastAutoCreatedConnection.Dispose();
                        this.lastAutoCreatedConnection = null;
                    }
                    designer.ParentModel.SetAutoInsertBlock(item);
                    item.IsAutoInsertBlock = false;
                    item.AutoInsertBlockConnection = null;
                }
                else if (item.IsAutoReplaceBlock)
                {
                    if (this.lastAutoCreatedConnection != null)
                    {
                        designer.Children.Remove(this.lastAutoCreatedConnection);
                        this.lastAutoCreatedConnection.Dispose();
                        this.lastAutoCreatedConnection = null;
                    }
                    designer.ParentModel.SetAutoReplaceBlock(item);
                    item.IsAutoReplaceBlock = false;
                    item.AutoReplaceBlockBlock = null;
                }
                else
                {
                    bool isGlue = false;
                    bool isPositioning = false;
                    if (Settings.Instance.SettingAutoGlueBlocks)
                    {
                        // Both glue calls are evaluated into separate variables so each always
                        // runs, rather than the second being skipped when the first succeeds.
                        bool result1 = designer.GlueBlocks(item, false, false);
                        bool result2 = designer.GlueBlocksDown(item);
                        isGlue = result1 || result2;
                    }

                    if (Settings.Instance.SettingAutoPositioningBlock && !isGlue)
                    {
                        // Automatic positioning only runs after real travel of more than 10 on
                        // either axis: from a start of (100, 100), an end of (105, 112) qualifies
                        // because of the Y difference of 12.
                        Point endDragPosition = Mouse.GetPosition(this._designer);
                        if ((Math.Abs(endDragPosition.X - this._startDragPosition.X) > 10) || Math.Abs(endDragPosition.Y - this._startDragPosition.Y) > 10)
                        {
                            designer.OrganizePosition(item);
                            isPositioning = true;
                        }
                    }

                    // Runs only when neither gluing nor positioning already placed the item.
                    if (Settings.Instance.DisabledMoveBlocks && !isGlue && !isPositioning)
                    {
                        designer.OrganizePositionDisabledMove(item);
                    }

                    // A kept provisional connection loses its dash pattern and the reference is
                    // dropped, so the next drag starts without one.
                    if (this.lastAutoCreatedConnection != null)
                        this.lastAutoCreatedConnection.StrokeDashArray = null;
                    this.lastAutoCreatedConnection = null;
                }
                // The canvas is notified only when the thumb reports a nonzero total change.
                if (e.VerticalChange != 0 || e.HorizontalChange != 0)
                    designer.OnChildrenChanged(this, EventArgs.Empty);

                this._dragStarted = false;
                this._timer.Stop();
                this._lastHorizontalChange = 0;
                this._lastVerticalChange = 0;
            }
            catch (Exception)
            {
            }
            finally
            {
                // The reset repeats here so drag state is cleared even when an exception is
                // swallowed above or an early return is taken.
                this._dragStarted = false;
                this._timer.Stop();
                this._lastHorizontalChange = 0;
                this._lastVerticalChange = 0;
            }
        }
    }
}
