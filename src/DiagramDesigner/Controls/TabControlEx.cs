/*
 * Extends the tab control so each tab's content stays alive in its own ContentPresenter inside the
 * PART_ItemsHolder panel; switching tabs only collapses or shows presenters. Item, items-source,
 * selection, load and container-generation events all lead to UpdateSelectedItem, which adds the
 * selected tab's presenter if it is missing and sets each presenter's visibility from its header's
 * IsSelected. A middle-button release over a tab's text closes that tab through the application
 * model. With CanReorderTabs on, a left-button drag on a diagram header hosted in a PinnedTabPanel
 * moves it within its pinned or unpinned group; the panel wraps headers into rows and turns the
 * pointer position into a target index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Models;
using System.Windows.Threading;
using TabItem = DiagramDesigner.Models.TabItem;

namespace DiagramDesigner.Controls
{
    /// <summary>
    /// The template must supply a Panel with this name; without it itemsHolder stays null and all
    /// presenter bookkeeping below returns early.
    /// </summary>
    [TemplatePart(Name = "PART_ItemsHolder", Type = typeof(Panel))]
    public class TabControlEx : TabControl
    {
        /// <summary>
        /// Defaults to false. Turning it off while a drag is running cancels the drag and puts the
        /// tabs back in their pre-drag order.
        /// </summary>
        public static readonly DependencyProperty CanReorderTabsProperty =
            DependencyProperty.Register(
                nameof(CanReorderTabs),
                typeof(bool),
                typeof(TabControlEx),
                new PropertyMetadata(
                    false,
                    static (d, e) =>
                    {
                        // Only a change to false acts here; a change to true just lets the next
                        // press start a drag.
                        if (!(bool)e.NewValue)
                            ((TabControlEx)d).EndTabDrag(cancel: true);
                    }));

        public bool CanReorderTabs
        {
            get => (bool)GetValue(CanReorderTabsProperty);
            set => SetValue(CanReorderTabsProperty, value);
        }

        /// <summary>
        /// True only after the pointer has passed the drag threshold and until EndTabDrag runs; a
        /// press that has not moved far enough yet does not count.
        /// </summary>
        internal bool IsReorderingTabs
        {
            get => isDraggingTab;
        }

        /// <summary>
        /// Set on a qualifying left press and cleared by EndTabDrag; non-null while a drag is
        /// pending or active.
        /// </summary>
        private TabItem draggedTab;
        private ObservableCollection<TabItem> dragItems;
        private PinnedTabPanel dragPanel;
        /// <summary>
        /// In TabControlEx coordinates, compared against move positions to detect the drag
        /// threshold.
        /// </summary>
        private Point dragStartPoint;
        /// <summary>
        /// Pin state captured at press time; if the tab's IsPinned changes mid-drag, MoveDraggedTab
        /// ends the drag.
        /// </summary>
        private bool dragPinned;
        private bool isDraggingTab;
        /// <summary>
        /// Snapshot of the collection taken when the drag activates, used only to restore the order
        /// on cancel.
        /// </summary>
        private List<TabItem> originalTabOrder;

        public TabControlEx()
        {
            // This handler removes itself after the first successful generation, so it serves only
            // the initial display.
            this.ItemContainerGenerator.StatusChanged += new EventHandler(this.ItemContainerGenerator_StatusChanged);
            this.Loaded += new RoutedEventHandler(this.TabControlEx_Loaded);
            this.PreviewMouseUp += this.TabControlEx_PreviewMouseUp;
            this.InitializeTabDragging();
        }

        private void TabControlEx_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the middle button closes tabs here; the left button is handled by the drag
                // handlers.
                if (e.ChangedButton == MouseButton.Middle)
                {
                    // check the datacontext of mouse
                    if (e.OriginalSource is TextBlock textBlock)
                    {
                        // Works only when the release lands on a TextBlock whose DataContext is a
                        // model TabItem; releases over other parts of the header do nothing.
                        var dataContext = textBlock.DataContext;
                        if (dataContext is TabItem tabItem)
                        {
                            // Closing changes Items, so it is queued at Background priority to run
                            // after the current mouse event has finished routing.
                            Application.Current.Dispatcher.BeginInvoke(() =>
                            {
                                App.MainModel.CloseTabItem(tabItem);
                            }, DispatcherPriority.Background);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Null until OnApplyTemplate finds PART_ItemsHolder.
        /// </summary>
        private Panel itemsHolder = null;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            itemsHolder = GetTemplateChild("PART_ItemsHolder") as Panel;
            UpdateSelectedItem();
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // Moves are exempt because MoveDraggedTab and the cancel restoration produce Moves
            // themselves; any other change ends a pending or active drag and keeps the current
            // order.
            if (e.Action != NotifyCollectionChangedAction.Move)
                this.EndTabDrag(cancel: false);
            if (itemsHolder == null)
            {
                return;
            }

            switch (e.Action)
            {
                // Drops every presenter; only the selected tab's presenter is recreated, and only
                // when UpdateSelectedItem next runs.
                case NotifyCollectionChangedAction.Reset:
                    itemsHolder.Children.Clear();
                    break;

                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    // For Add, OldItems is null, so only the selection update runs; for Remove,
                    // each removed item's presenter is dropped so its content is no longer held.
                    if (e.OldItems != null)
                    {
                        foreach (object item in e.OldItems)
                        {
                            var cp = FindChildContentPresenter(item);
                            if (cp != null)
                            {
                                itemsHolder.Children.Remove(cp);
                            }
                        }
                    }

                    UpdateSelectedItem();
                    break;

                // Presenters are found by content, not by position, so a Move only needs a
                // visibility refresh.
                case NotifyCollectionChangedAction.Move:
                    UpdateSelectedItem();
                    break;

                case NotifyCollectionChangedAction.Replace:
                    throw new NotImplementedException("Replace not implemented yet");
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            this.UpdateSelectedItem();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            this.UpdateSelectedItem();
        }

        /// <summary>
        /// When items are data objects, SelectedItem is not a header, so the header is looked up by
        /// SelectedIndex; this gives null until containers have been generated.
        /// </summary>
        protected System.Windows.Controls.TabItem GetSelectedTabItem()
        {
            var selectedItem = this.SelectedItem;
            if (selectedItem == null)
            {
                return null;
            }

            var item = selectedItem as System.Windows.Controls.TabItem;
            if (item == null)
            {
                item = this.ItemContainerGenerator.ContainerFromIndex(this.SelectedIndex) as System.Windows.Controls.TabItem;
            }

            return item;
        }

        private void TabControlEx_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdateSelectedItem();
        }

        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            // Before containers exist, GetSelectedTabItem returns null and no presenter can be
            // made, so this waits for the first generation.
            if (this.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                this.ItemContainerGenerator.StatusChanged -= new EventHandler(this.ItemContainerGenerator_StatusChanged);
                this.UpdateSelectedItem();
            }
        }

        private void UpdateSelectedItem()
        {
            try
            {
                if (itemsHolder == null)
                {
                    return;
                }

                // Generate a ContentPresenter if the item is a TabItem.
                var selectedTabItem = this.GetSelectedTabItem();
                if (selectedTabItem != null)
                {
                    // Passed the header, so the new presenter's Tag is that header and the
                    // visibility loop below can read IsSelected from it.
                    this.CreateChildContentPresenter(selectedTabItem);
                }

                // Show the right child ContentPresenter & hide all others.
                foreach (ContentPresenter contentPresenter in itemsHolder.Children)
                {
                    // Presenters without a header in Tag keep their current visibility.
                    if (contentPresenter.Tag is System.Windows.Controls.TabItem tabItem)
                    {
                        contentPresenter.Visibility = tabItem.IsSelected ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the existing presenter for the item if there is one, so repeated selection never
        /// duplicates content.
        /// </summary>
        private ContentPresenter CreateChildContentPresenter(object item)
        {
            if (item == null)
            {
                return null;
            }

            var cp = this.FindChildContentPresenter(item);
            if (cp != null)
            {
                return cp;
            }
            
            // the actual child to be added.  cp.Tag is a reference to the TabItem
            cp = new ContentPresenter();
            // A header contributes its Content, which keeps lookups consistent with
            // FindChildContentPresenter's unwrapping.
            cp.Content = (item is System.Windows.Controls.TabItem) ? (item as System.Windows.Controls.TabItem).Content : item;
            // Templates are copied once, at creation; later changes to the Selected* properties do
            // not reach presenters that already exist.
            cp.ContentTemplate = this.SelectedContentTemplate;
            cp.ContentTemplateSelector = this.SelectedContentTemplateSelector;
            cp.ContentStringFormat = this.SelectedContentStringFormat;
            // Starts hidden; UpdateSelectedItem shows it if its header is selected.
            cp.Visibility = Visibility.Collapsed;
            cp.Tag = (item is System.Windows.Controls.TabItem) ? item : (this.ItemContainerGenerator.ContainerFromItem(item));
            itemsHolder.Children.Add(cp);
            return cp;
        }

        private ContentPresenter FindChildContentPresenter(object data)
        {
            // Unwrapping a header to its Content lets a lookup by header and a lookup by data item
            // (as OnItemsChanged does with OldItems) find the same presenter.
            if (data is System.Windows.Controls.TabItem)
            {
                data = (data as System.Windows.Controls.TabItem).Content;
            }

            if (data == null)
            {
                return null;
            }

            if (itemsHolder == null)
            {
                return null;
            }

            foreach (ContentPresenter contentPresenter in itemsHolder.Children)
            {
                // Reference comparison of objects, so two equal but distinct content objects get
                // separate presenters.
                if (contentPresenter.Content == data)
                {
                    return contentPresenter;
                }
            }

            return null;
        }

        internal void UpdateAllTabs()
        {
            try
            {
                // update all tab items, maybe filename changed
                foreach (var item in this.Items)
                {
                    // Items that are not model TabItems are skipped.
                    if (item is TabItem tabItem)
                    {
                        tabItem.Update();
                    }
                }
            }
            catch { }
        }

        #region Pinned tab drag and reorder

        private void InitializeTabDragging()
        {
            // Preview events let the drag logic see presses and moves before the header elements
            // handle them.
            this.PreviewMouseLeftButtonDown += this.OnTabDragMouseDown;
            this.PreviewMouseMove += this.OnTabDragMouseMove;
            this.PreviewMouseLeftButtonUp += this.OnTabDragMouseUp;
            this.LostMouseCapture += (_, _) =>
            {
                // Capture taken away while dragging counts as a cancel, which restores the
                // original order.
                if (this.isDraggingTab && !this.IsMouseCaptured)
                    this.EndTabDrag(cancel: true);
            };
            // Unloading ends any drag but keeps the current order.
            this.Unloaded += (_, _) => this.EndTabDrag(cancel: false);
        }

        private void OnTabDragMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.PrepareTabDrag(e.OriginalSource as DependencyObject,
                e.GetPosition(this));
        }

        private bool PrepareTabDrag(DependencyObject source, Point position)
        {
            // Every new press first discards any leftover state from a previous press.
            this.EndTabDrag(cancel: false);

            ObservableCollection<TabItem> items = null;
            // Reordering needs an ObservableCollection of model TabItems as ItemsSource, because
            // it moves items in that collection.
            if (!this.CanReorderTabs ||
                (items = this.ItemsSource as ObservableCollection<TabItem>) == null)
                return false;

            // Walks up from the hit element to the first tab header; a button or scrollbar met on
            // the way owns the press, so no drag starts.
            while (source != null && source is not System.Windows.Controls.TabItem)
            {
                if (source is ButtonBase or ScrollBar)
                    return false;

                // Content elements such as Run are not Visuals and VisualTreeHelper.GetParent
                // throws on them, so their logical Parent is followed instead.
                source = source is FrameworkContentElement content
                    ? content.Parent
                    : VisualTreeHelper.GetParent(source);
            }

            // The header must belong to this control, not to a tab control nested inside the
            // content.
            if (source is not System.Windows.Controls.TabItem tabItemElement ||
                ItemsControl.ItemsControlFromItemContainer(tabItemElement) != this)
                return false;

            // Only diagram tabs that are still in the collection can be dragged.
            if (tabItemElement.DataContext is not TabItem tabItem ||
                !tabItem.IsDiagram ||
                !items.Contains(tabItem))
                return false;

            // GetInsertionIndex comes from the PinnedTabPanel, so the header must be its direct
            // visual child.
            if (VisualTreeHelper.GetParent(tabItemElement) is not PinnedTabPanel panel)
                return false;

            // Records a pending drag only; nothing is captured yet, so a plain click still selects
            // the tab normally.
            this.draggedTab = tabItem;
            this.dragItems = items;
            this.dragPanel = panel;
            this.dragPinned = tabItem.IsPinned;
            this.dragStartPoint = position;
            return true;
        }

        private void OnTabDragMouseMove(object sender, MouseEventArgs e)
        {
            if (this.draggedTab == null)
                return;

            // The button was released without this control seeing the up event, so the pending or
            // active drag ends without restoring order.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                this.EndTabDrag(cancel: false);
                return;
            }

            if (!this.isDraggingTab)
            {
                var position = e.GetPosition(this);
                if (!this.IsTabDragThresholdReached(position))
                    return;

                // Capture keeps move events arriving when the pointer leaves the header strip; if
                // it cannot be taken, the drag is abandoned.
                if (!this.CaptureMouse())
                {
                    this.EndTabDrag(cancel: false);
                    return;
                }

                this.ActivateTabDrag();
            }

            // GetInsertionIndex works in panel coordinates, so the position is taken relative to
            // dragPanel.
            this.MoveDraggedTab(e.GetPosition(this.dragPanel));
            e.Handled = true;
        }

        /// <summary>
        /// Either axis alone is enough: with a minimum of 4 on each axis, a move of (1, 4) from the
        /// start point activates the drag.
        /// </summary>
        private bool IsTabDragThresholdReached(Point position) =>
            Math.Abs(position.X - this.dragStartPoint.X) >= SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(position.Y - this.dragStartPoint.Y) >= SystemParameters.MinimumVerticalDragDistance;

        private void ActivateTabDrag()
        {
            // Taken before the first Move so that a cancel can put every tab back.
            this.originalTabOrder = this.dragItems.ToList();
            this.isDraggingTab = true;
            // The dragged tab becomes selected as soon as the drag starts.
            this.SetCurrentValue(SelectedItemProperty, this.draggedTab);
        }

        private void MoveDraggedTab(Point position)
        {
            if (!this.isDraggingTab)
                return;

            // If the tab was removed or its pin state flipped mid-drag, the group no longer
            // matches, so the drag ends and keeps the current order.
            if (!this.dragItems.Contains(this.draggedTab) ||
                this.draggedTab.IsPinned != this.dragPinned)
            {
                this.EndTabDrag(cancel: false);
                return;
            }

            // Forces layout so the panel's rows and group heights reflect the previous Move before
            // hit testing.
            this.dragPanel.UpdateLayout();

            var draggedHeader = this.ItemContainerGenerator.ContainerFromItem(this.draggedTab) as System.Windows.Controls.TabItem;
            // The index counts visible headers of the same group, leaving out the dragged one; -1
            // means the pointer is outside that group's band.
            var insertionIndex = this.dragPanel.GetInsertionIndex(this.dragPinned, position, draggedHeader);
            if (insertionIndex < 0)
                return;

            // Same group and non-collapsed headers, in collection order, so positions line up with
            // the panel's rows; unlike the panel's index, this list includes the dragged tab.
            var visibleItems = this.dragItems
                .Where(tab => tab.IsPinned == this.dragPinned)
                .Where(tab =>
                {
                    var header = this.ItemContainerGenerator.ContainerFromItem(tab) as System.Windows.Controls.TabItem;
                    return header != null && header.Visibility != Visibility.Collapsed;
                })
                .ToList();

            var visibleIndex = visibleItems.IndexOf(this.draggedTab);
            // Equal indexes mean the tab is already in place. Example: visible [A,B,C,D], B
            // dragged, pointer on D's left half gives 2, which differs from B's 1, so the move
            // goes ahead.
            if (visibleIndex < 0 || insertionIndex == visibleIndex || insertionIndex >= visibleItems.Count)
                return;

            var fromIndex = this.dragItems.IndexOf(this.draggedTab);
            // Continuing the example, the target is C, and Move(1, 2) turns [A,B,C,D] into
            // [A,C,B,D], so B lands just before D.
            var toIndex = this.dragItems.IndexOf(visibleItems[insertionIndex]);
            // The selection is read before the Move and applied again afterwards, in case the Move
            // changed it.
            var selectedItem = this.SelectedItem;
            this.dragItems.Move(fromIndex, toIndex);

            if (selectedItem != null)
                this.SetCurrentValue(SelectedItemProperty, selectedItem);
        }

        private void OnTabDragMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The up event is marked handled only after a real drag, so a simple click still
            // reaches the header.
            var completedDrag = this.isDraggingTab;
            this.EndTabDrag(cancel: false);

            if (completedDrag)
                e.Handled = true;
        }

        private void EndTabDrag(bool cancel)
        {
            // State is read into locals and cleared before the capture is released:
            // ReleaseMouseCapture raises LostMouseCapture, whose handler sees isDraggingTab
            // already false and does not re-enter.
            var items = this.dragItems;
            var originalOrder = this.originalTabOrder;
            var wasDragging = this.isDraggingTab;

            this.isDraggingTab = false;
            this.draggedTab = null;
            this.dragItems = null;
            this.dragPanel = null;
            this.originalTabOrder = null;
            if (wasDragging)
            {
                if (this.IsMouseCaptured)
                    this.ReleaseMouseCapture();
            }

            // Order is restored only on cancel after a drag had activated, and only if the
            // collection still holds the same items in the same number; otherwise the current
            // order stays.
            if (!cancel || originalOrder == null || items == null || items.Count != originalOrder.Count ||
                !originalOrder.All(items.Contains))
            {
                return;
            }

            var selectedItem = this.SelectedItem;
            // Puts each original item into its slot in turn. Example: original [A,B,C], current
            // [B,C,A]: A moves from 2 to 0, giving [A,B,C], and B and C are already in place.
            for (var index = 0; index < originalOrder.Count; index++)
            {
                var currentIndex = items.IndexOf(originalOrder[index]);
                // These Moves reach OnItemsChanged as Move actions, which do not call EndTabDrag
                // again.
                if (currentIndex != index)
                    items.Move(currentIndex, index);
            }

            if (selectedItem != null)
                this.SetCurrentValue(SelectedItemProperty, selectedItem);
        }
        #endregion
    }


    /// <summary>
    /// Lays out headers left to right in wrapped rows, with all pinned headers in rows above the
    /// unpinned ones, and keeps those rows so drag hit testing can use them.
    /// </summary>
    public sealed class PinnedTabPanel : Panel
    {
        private sealed class HeaderRow
        {
            public double Width;
            public double Height;
            /// <summary>
            /// Set during arrange and read by GetInsertionIndex to find which row the pointer is
            /// over.
            /// </summary>
            public double Top;
            public readonly List<UIElement> Children = new();
        }

        /// <summary>
        /// Attached to each header; a change triggers measure and arrange on the panel, so the
        /// header moves to the other group.
        /// </summary>
        public static readonly DependencyProperty IsPinnedProperty =
            DependencyProperty.RegisterAttached(
                "IsPinned",
                typeof(bool),
                typeof(PinnedTabPanel),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsParentMeasure |
                    FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static bool GetIsPinned(DependencyObject element) =>
            (bool)element.GetValue(IsPinnedProperty);

        public static void SetIsPinned(DependencyObject element, bool value) =>
            element.SetValue(IsPinnedProperty, value);

        /// <summary>
        /// Read-only heights of the two groups; PinnedGroupHeight is also where the unpinned group
        /// begins, and GetInsertionIndex uses both to find each group's vertical band.
        /// </summary>
        private static readonly DependencyPropertyKey PinnedGroupHeightKey =
            DependencyProperty.RegisterReadOnly(
                nameof(PinnedGroupHeight),
                typeof(double),
                typeof(PinnedTabPanel),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty PinnedGroupHeightProperty =
            PinnedGroupHeightKey.DependencyProperty;

        private static readonly DependencyPropertyKey UnpinnedGroupHeightKey =
            DependencyProperty.RegisterReadOnly(
                nameof(UnpinnedGroupHeight),
                typeof(double),
                typeof(PinnedTabPanel),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty UnpinnedGroupHeightProperty =
            UnpinnedGroupHeightKey.DependencyProperty;

        public double PinnedGroupHeight
        {
            get => (double)GetValue(PinnedGroupHeightProperty);
        }

        public double UnpinnedGroupHeight
        {
            get => (double)GetValue(UnpinnedGroupHeightProperty);
        }

        /// <summary>
        /// Hold the rows from the last arrange; GetInsertionIndex reads these.
        /// </summary>
        private List<HeaderRow> pinnedRows = new();
        private List<HeaderRow> unpinnedRows = new();

        public PinnedTabPanel()
        {
            // Headers that do not fit in the final size are clipped.
            ClipToBounds = true;
        }

        /// <summary>
        /// A header wider than the panel is treated as exactly panel-wide, so it fills a row by
        /// itself.
        /// </summary>
        private static double HeaderWidth(UIElement child, double availableWidth) =>
            Math.Min(child.DesiredSize.Width, availableWidth);

        /// <summary>
        /// Greedy wrapping in child order over visible children of one group. Example: width 100
        /// and headers 40, 40, 30 give rows [40,40] and [30], because 80 + 30 exceeds 100.
        /// </summary>
        private List<HeaderRow> CreateRows(bool pinned, double width)
        {
            var rows = new List<HeaderRow>();
            HeaderRow current = null;

            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed ||
                    GetIsPinned(child) != pinned)
                {
                    continue;
                }

                var childWidth = HeaderWidth(child, width);
                // A row always takes its first child, even if too wide; the 0.001 allowance keeps
                // rounding error from wrapping a header that fits exactly.
                if (current == null || current.Children.Count > 0 && current.Width + childWidth > width + 0.001)
                {
                    current = new HeaderRow();
                    rows.Add(current);
                }

                current.Children.Add(child);
                current.Width += childWidth;
                current.Height = Math.Max(current.Height, child.DesiredSize.Height);
            }

            return rows;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                // Infinite height lets each header report its natural height; the width limit is
                // what row wrapping uses.
                if (child.Visibility != Visibility.Collapsed)
                    child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            }

            var pinnedRows = this.CreateRows(pinned: true, availableSize.Width);
            var unpinnedRows = this.CreateRows(pinned: false, availableSize.Width);
            var pinnedHeight = pinnedRows.Sum(row => row.Height);
            var unpinnedHeight = unpinnedRows.Sum(row => row.Height);
            // Set during measure as well, so the heights are available before arrange completes.
            SetValue(PinnedGroupHeightKey, pinnedHeight);
            SetValue(UnpinnedGroupHeightKey, unpinnedHeight);

            var width = pinnedRows
                .Concat(unpinnedRows)
                .Select(row => row.Width)
                .DefaultIfEmpty()
                .Max();
            return new Size(width, pinnedHeight + unpinnedHeight);
        }

        /// <summary>
        /// Lays rows one below another starting at top, records each row's Top, and returns the
        /// bottom of the last row.
        /// </summary>
        private static double ArrangeRows(List<HeaderRow> rows, double width, double top)
        {
            foreach (var row in rows)
            {
                row.Top = top;
                var left = 0.0;

                foreach (UIElement child in row.Children)
                {
                    var childWidth = HeaderWidth(child, width);
                    child.Arrange(new Rect(left, top, childWidth, row.Height));
                    left += childWidth;
                }

                top += row.Height;
            }

            return top;
        }

        /// <summary>
        /// Rows are rebuilt with the final width, which can differ from the measure width, and the
        /// group heights are updated to match.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            this.pinnedRows = this.CreateRows(pinned: true, finalSize.Width);
            this.unpinnedRows = this.CreateRows(pinned: false, finalSize.Width);
            var pinnedEnd = ArrangeRows(this.pinnedRows, finalSize.Width, 0);
            var end = ArrangeRows(this.unpinnedRows, finalSize.Width, pinnedEnd);
            SetValue(PinnedGroupHeightKey, pinnedEnd);
            SetValue(UnpinnedGroupHeightKey, end - pinnedEnd);
            return finalSize;
        }

        internal int GetInsertionIndex(bool pinned, Point position, UIElement draggedHeader)
        {
            var groupTop = pinned ? 0.0 : PinnedGroupHeight;
            var groupHeight = pinned ? PinnedGroupHeight : UnpinnedGroupHeight;
            // Returns -1 when the pointer is left or right of the panel or outside the vertical
            // band of the requested group.
            if (ActualWidth <= 0 || position.X < 0 || position.X > ActualWidth ||
                position.Y < groupTop || position.Y >= groupTop + groupHeight)
            {
                return -1;
            }

            var index = 0;
            foreach (var row in pinned ? this.pinnedRows : this.unpinnedRows)
            {
                // Rows entirely above the pointer contribute all their headers except the dragged
                // one.
                if (position.Y >= row.Top + row.Height)
                {
                    index += row.Children.Count(child => child != draggedHeader);
                    continue;
                }

                var left = 0.0;
                foreach (UIElement child in row.Children)
                {
                    var childWidth = HeaderWidth(child, ActualWidth);
                    if (child != draggedHeader)
                    {
                        // The left half of a header means insert before it; the right half moves
                        // past it.
                        if (position.X < left + childWidth / 2)
                            return index;

                        ++index;
                    }

                    left += childWidth;
                }

                // Past the last header of the pointer's row, the insertion point is just after
                // that row's headers.
                return index;
            }

            // Reached only when the pointer is below every row; the result is the total count of
            // non-dragged headers.
            return index;
        }
    }
}
