/*
 * Resizes the selected designer items from a thumb whose horizontal and vertical alignment
 * identify the edge or corner being dragged. Each DragDelta computes shared limits from the whole
 * selection, then for each qualifying item turns the pointer change into a scale factor. It
 * applies that factor through DragLeft, DragTop, DragRight or DragBottom, which also scale the
 * item's group members about a fixed anchor edge. Proportional items reuse one factor for both
 * axes. DragCompleted notifies the canvas only when the thumb actually moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DiagramDesigner.Functionality;

namespace DiagramDesigner.Controls
{
    public class ResizeThumb : Thumb
    {
        public ResizeThumb()
        {
            DragDelta += new DragDeltaEventHandler(ResizeThumb_DragDelta);
            DragCompleted += new DragCompletedEventHandler(OnDragCompleted);
        }

        /// <summary>
        /// The canvas is told its children changed only when the thumb reports a nonzero total
        /// change.
        /// </summary>
        void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            DesignerItem item = this.DataContext as DesignerItem;
            DesignerCanvas designer = VisualTreeHelper.GetParent(item) as DesignerCanvas;

            if (e.VerticalChange != 0 || e.HorizontalChange != 0)
                designer.OnChildrenChanged(this, EventArgs.Empty);
        }

        void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Layout is updated first so that Width, Height and canvas positions read below
            // reflect the previous delta.
            this.UpdateLayout();
            DesignerItem designerItem = this.DataContext as DesignerItem;

            // Point connectors are never resized.
            if (designerItem.IsPointConnector)
                return;

            DesignerCanvas designer = VisualTreeHelper.GetParent(designerItem) as DesignerCanvas;

            // The limits are computed across every selected item, even those that are skipped
            // below, so all items are held to the tightest bounds.
            if (null != designerItem && null != designer && designerItem.IsSelected)
            {
                IEnumerable<DesignerItem> selectedItems = designer.SelectionService.CurrentSelection.OfType<DesignerItem>();

                double fMinLeft, fMinTop, fMinDeltaHorizontal, fMinDeltaVertical;

                // calculate the minimum Left, Top, minDeltaHorizontal, minDeltaVertical of all selected DesignerItems
                CalculateDragLimits(selectedItems, out fMinLeft, out fMinTop, out fMinDeltaHorizontal, out fMinDeltaVertical);

                // Only top-level items, those whose ParentID is Guid.Empty, with
                // ToolboxItemSettings content and NoResize off are resized.
                foreach (DesignerItem item in selectedItems)
                {
                    // make sure that the minimum size is not undercut
                    if (null != item && item.ParentID == Guid.Empty && item.Content is ToolboxDesigner.Core.ToolboxItemSettings itemSettings && !itemSettings.NoResize)
                    {
                        double fCurrentLeft;
                        double fCurrentTop;
                        double fDeltaVertical;
                        double fDeltaHorizontal;
                        double fScale;

                        // Top and Bottom alignments handle height here; any other vertical
                        // alignment leaves height to the horizontal switch.
                        switch (this.VerticalAlignment)
                        {
                            case VerticalAlignment.Bottom:
                                // The bottom edge anchors the top: dragging down 20 on a height of
                                // 100 gives a delta of -20 and a scale of 1.2. Capping at the
                                // smallest Height minus MinHeight keeps each item's own H - delta
                                // at or above its MinHeight, for example 100 with a MinHeight of
                                // 80 cannot go below a scale of 0.8.
                                fDeltaVertical = Math.Min(-e.VerticalChange, fMinDeltaVertical);

                                fScale = (item.Height - fDeltaVertical) / item.Height;

                                DragBottom(fScale, item, designer.SelectionService);
                                // For proportional items on a corner thumb, the width follows the
                                // same scale here, and the horizontal switch below then does
                                // nothing further.
                                if (item.Proportional)
                                {
                                    switch (this.HorizontalAlignment)
                                    {
                                        case HorizontalAlignment.Left:
                                            DragLeft(fScale, item, designer.SelectionService);
                                            break;
                                        default:
                                            DragRight(fScale, item, designer.SelectionService);
                                            break;
                                    }
                                }
                                break;
                            case VerticalAlignment.Top:
                                fCurrentTop = Canvas.GetTop(item);
                                // The top edge moves with the pointer, so a positive change
                                // shrinks the item; the lower bound -minTop stops the top from
                                // passing zero. With minTop = 5 and a change of -10, the delta is
                                // -5 and a height of 100 scales by 1.05.
                                fDeltaVertical = Math.Min(Math.Max(-fMinTop, e.VerticalChange), fMinDeltaVertical);

                                fScale = (item.Height - fDeltaVertical) / item.Height;

                                DragTop(fScale, item, designer.SelectionService);
                                if (item.Proportional)
                                {
                                    switch (this.HorizontalAlignment)
                                    {
                                        case HorizontalAlignment.Left:
                                            DragLeft(fScale, item, designer.SelectionService);
                                            break;
                                        default:
                                            DragRight(fScale, item, designer.SelectionService);
                                            break;
                                    }
                                }
                                break;
                        }

                        // Width changes are taken from HorizontalChange in the same way, bounded
                        // by minLeft and the smallest Width minus MinWidth.
                        switch (this.HorizontalAlignment)
                        {
                            case HorizontalAlignment.Left:
                                fCurrentLeft = Canvas.GetLeft(item);
                                fDeltaHorizontal = Math.Min(Math.Max(-fMinLeft, e.HorizontalChange), fMinDeltaHorizontal);

                                fScale = (item.Width - fDeltaHorizontal) / item.Width;
                                // Proportional items on a corner were already scaled in the
                                // vertical switch; on a side thumb the horizontal scale also
                                // drives the height through DragBottom.
                                if (item.Proportional)
                                {
                                    switch (this.VerticalAlignment)
                                    {
                                        case VerticalAlignment.Top:
                                        case VerticalAlignment.Bottom:
                                            break;

                                        default:
                                            DragLeft(fScale, item, designer.SelectionService);
                                            DragBottom(fScale, item, designer.SelectionService);
                                            break;
                                    }
                                }
                                else
                                {
                                    DragLeft(fScale, item, designer.SelectionService);
                                }
                                break;
                            case HorizontalAlignment.Right:
                                // The right edge anchors the left, so the change is negated:
                                // dragging right 10 on a width of 50 gives a scale of 1.2.
                                fDeltaHorizontal = Math.Min(-e.HorizontalChange, fMinDeltaHorizontal);

                                fScale = (item.Width - fDeltaHorizontal) / item.Width;
                                if (item.Proportional)
                                {
                                    switch (this.VerticalAlignment)
                                    {
                                        case VerticalAlignment.Top:
                                        case VerticalAlignment.Bottom:
                                            break;

                                        default:
                                            DragRight(fScale, item, designer.SelectionService);
                                            DragBottom(fScale, item, designer.SelectionService);
                                            break;
                                    }
                                }
                                else
                                {
                                    DragRight(fScale, item, designer.SelectionService);
                                }
                                break;
                        }
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Scales each member returned by GetGroupMembers about the item's right edge: a member at
        /// left 100 with width 50 and a scale of 1.2 shifts left by 10 to 90 and widens to 60, so
        /// its right edge stays at 150.
        /// </summary>
        private void DragLeft(double scale, DesignerItem item, SelectionService selectionService)
        {
            IEnumerable<DesignerItem> selectedItems = selectionService.GetGroupMembers(item).Cast<DesignerItem>();
            double fCurrentRight = Canvas.GetLeft(item) + item.Width;
            foreach (DesignerItem selectedItem in selectedItems)
            {
                double fCurrentLeft = Canvas.GetLeft(selectedItem);
                double fDeltaLeft = (fCurrentRight - fCurrentLeft) * (scale - 1);
                Canvas.SetLeft(selectedItem, fCurrentLeft - fDeltaLeft);
                selectedItem.Width = selectedItem.Width * scale;
            }
        }

        /// <summary>
        /// Same as DragLeft but vertical, with the item's bottom edge as the fixed anchor.
        /// </summary>
        private void DragTop(double scale, DesignerItem item, SelectionService selectionService)
        {
            IEnumerable<DesignerItem> selectedItems = selectionService.GetGroupMembers(item).Cast<DesignerItem>();
            double fCurrentBottom = Canvas.GetTop(item) + item.Height;
            foreach (DesignerItem selectedItem in selectedItems)
            {
                double fCurrentTop = Canvas.GetTop(selectedItem);
                double fDeltaTop = (fCurrentBottom - fCurrentTop) * (scale - 1);
                Canvas.SetTop(selectedItem, fCurrentTop - fDeltaTop);
                selectedItem.Height = selectedItem.Height * scale;

            }
        }

        /// <summary>
        /// Scales about the item's left edge: each member's distance from that edge grows by the
        /// scale, so a member 40 to the right of it at a scale of 1.5 moves 20 further right, while
        /// a member at the anchor stays put.
        /// </summary>
        private void DragRight(double scale, DesignerItem item, SelectionService selectionService)
        {
            IEnumerable<DesignerItem> selectedItems = selectionService.GetGroupMembers(item).Cast<DesignerItem>();
            double fCurrentLeft = Canvas.GetLeft(item);
            foreach (DesignerItem selectedItem in selectedItems)
            {
                double fCurrentRight = Canvas.GetLeft(selectedItem);
                double fDeltaRight = (fCurrentRight - fCurrentLeft) * (scale - 1);
                Canvas.SetLeft(selectedItem, fCurrentRight + fDeltaRight);
                selectedItem.Width = selectedItem.Width * scale;

            }
        }

        /// <summary>
        /// Vertical counterpart of DragRight, anchored at the item's top edge.
        /// </summary>
        private void DragBottom(double scale, DesignerItem item, SelectionService selectionService)
        {
            IEnumerable<DesignerItem> selectedItems = selectionService.GetGroupMembers(item).Cast<DesignerItem>();
            double fCurrentTop = Canvas.GetTop(item);
            foreach (DesignerItem selectedItem in selectedItems)
            {
                double fCurrentBottom = Canvas.GetTop(selectedItem);
                double fDeltaBottom = (fCurrentBottom - fCurrentTop) * (scale - 1);
                Canvas.SetTop(selectedItem, fCurrentBottom + fDeltaBottom);
                selectedItem.Height = selectedItem.Height * scale;
            }
        }

        /// <summary>
        /// calculate the minimum Left, Top, minDeltaHorizontal, minDeltaVertical of all selected DesignerItems
        /// </summary>
        private void CalculateDragLimits(IEnumerable<DesignerItem> selectedItems, out double minLeft, out double minTop, out double minDeltaHorizontal, out double minDeltaVertical)
        {
            minLeft = double.MaxValue;
            minTop = double.MaxValue;
            minDeltaHorizontal = double.MaxValue;
            minDeltaVertical = double.MaxValue;

            // drag limits are set by these parameters: canvas(Top, Left), minWidth, minHeight
            // calculate the minimum Top, Left and minimum Width, Height of the selected DesignerItems
            foreach (DesignerItem item in selectedItems)
            {
                double left = Canvas.GetLeft(item);
                double top = Canvas.GetTop(item);

                // Canvas.GetLeft and GetTop return NaN when no position is set; such an item is
                // treated as sitting at zero, which forces the minimum to 0 at that point in the
                // loop.
                minLeft = double.IsNaN(left) ? 0 : Math.Min(left, minLeft);
                minTop = double.IsNaN(top) ? 0 : Math.Min(top, minTop);

                // The remaining slack above each item's minimum size; the smallest slack across
                // the selection bounds how far any item may shrink in one delta.
                minDeltaVertical = Math.Min(minDeltaVertical, item.Height - item.MinHeight);
                minDeltaHorizontal = Math.Min(minDeltaHorizontal, item.Width - item.MinWidth);
            }
        }
    }
}
