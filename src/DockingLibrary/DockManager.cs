using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DockingLibrary
{
    /// <summary>
    /// Lays out DockableContent panes: docked panes in a column at the left or right of the centre,
    /// resized by a splitter; centre documents between them; auto-hidden panes as buttons on a strip
    /// at their side, which slide the pane over the centre until a click elsewhere.
    /// </summary>
    public class DockManager : UserControl
    {
        private readonly Grid layout = new Grid();
        private readonly ColumnDefinition leftColumn = new ColumnDefinition();
        private readonly ColumnDefinition rightColumn = new ColumnDefinition();
        private readonly UniformGrid leftHost = new UniformGrid { Columns = 1 };
        private readonly UniformGrid rightHost = new UniformGrid { Columns = 1 };
        private readonly GridSplitter leftSplitter = new GridSplitter();
        private readonly GridSplitter rightSplitter = new GridSplitter();
        private readonly Grid documentHost = new Grid();
        private readonly StackPanel leftStrip = new StackPanel();
        private readonly StackPanel rightStrip = new StackPanel();
        private readonly Border flyout = new Border();
        private readonly List<DockableContent> panes = new List<DockableContent>();
        private DockableContent flyoutPane;
        private Window parentWindow;
        private Window watchedWindow;
        private bool isDarkTheme;
        private bool canOpenDockWindow = true;
        private Brush headerBrush;
        private Brush lineBrush;

        public DockManager()
        {
            layout.ColumnDefinitions.Add(leftColumn);
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(rightColumn);
            AddToLayout(leftHost, 0);
            AddToLayout(leftSplitter, 1);
            AddToLayout(documentHost, 2);
            AddToLayout(rightSplitter, 3);
            AddToLayout(rightHost, 4);
            foreach (GridSplitter splitter in new[] { leftSplitter, rightSplitter })
            {
                splitter.Width = 4;
                splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
                splitter.DragCompleted += Splitter_DragCompleted;
            }

            // The slid-open pane lies over the whole layout, at its side, above the columns.
            AddToLayout(flyout, 0);
            Grid.SetColumnSpan(flyout, 5);
            Panel.SetZIndex(flyout, 1);
            flyout.BorderThickness = new Thickness(1);
            flyout.Visibility = Visibility.Collapsed;
            layout.PreviewMouseDown += Layout_PreviewMouseDown;

            DockPanel root = new DockPanel();
            DockPanel.SetDock(leftStrip, Dock.Left);
            DockPanel.SetDock(rightStrip, Dock.Right);
            root.Children.Add(leftStrip);
            root.Children.Add(rightStrip);
            root.Children.Add(layout);
            Content = root;

            ApplyTheme();
            UpdateColumns();
            Loaded += (sender, e) => WatchParentWindow();
        }

        /// <summary>
        /// The window whose loss of focus to another program slides an open pane back; null stands
        /// for the window that holds the manager.
        /// </summary>
        public Window ParentWindow
        {
            get => parentWindow ?? Window.GetWindow(this);
            set
            {
                parentWindow = value;
                WatchParentWindow();
            }
        }

        public bool IsDarkTheme
        {
            get => isDarkTheme;
            set
            {
                isDarkTheme = value;
                ApplyTheme();
            }
        }

        /// <summary>
        /// Whether auto-hidden panes may slide open; turning it off slides an open one back.
        /// </summary>
        public bool CanOpenDockWindow
        {
            get => canOpenDockWindow;
            set
            {
                canOpenDockWindow = value;
                if (!value)
                    CloseFlyout();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        internal void Show(DockableContent pane)
        {
            if (!panes.Contains(pane))
            {
                panes.Add(pane);
                pane.CurrentWidth = pane.InitialWidth;
                pane.Frame = BuildFrame(pane);
            }

            if (pane.CurrentState == PaneState.AutoHide)
            {
                if (flyoutPane != pane)
                    ToggleFlyout(pane);
            }
            else
                DockPane(pane);
        }

        /// <summary>
        /// Docks a side pane in its column, taking it off the strip; a document goes to the centre,
        /// in front of the others.
        /// </summary>
        internal void DockPane(DockableContent pane)
        {
            if (pane == flyoutPane)
                CloseFlyout();
            if (pane.StripButton != null)
            {
                Strip(pane).Children.Remove(pane.StripButton);
                pane.StripButton = null;
            }
            Detach(pane.Frame);

            if (pane.DockStyle == null)
            {
                foreach (UIElement document in documentHost.Children)
                    document.Visibility = Visibility.Collapsed;
                documentHost.Children.Add(pane.Frame);
                pane.Frame.Visibility = Visibility.Visible;
            }
            else
                Host(pane).Children.Add(pane.Frame);

            pane.CurrentState = PaneState.DockableSecond;
            pane.ViewModel.IsAutoHidden = false;
            UpdateColumns();
        }

        /// <summary>
        /// Takes a side pane out of its column and leaves a button for it on its side's strip;
        /// documents stay in the centre.
        /// </summary>
        internal void AutoHide(DockableContent pane)
        {
            if (pane.DockStyle == null || pane.CurrentState == PaneState.AutoHide)
                return;
            if (!panes.Contains(pane))
                Show(pane);

            Detach(pane.Frame);
            Button button = new Button
            {
                Command = pane.ViewModel.FlyoutCommand,
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(6, 2, 6, 2),
                LayoutTransform = new RotateTransform(90)
            };
            button.SetBinding(ContentProperty, new Binding(nameof(pane.ViewModel.Title)) { Source = pane.ViewModel });
            button.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
            button.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
            pane.StripButton = button;
            Strip(pane).Children.Add(button);

            pane.CurrentState = PaneState.AutoHide;
            pane.ViewModel.IsAutoHidden = true;
            UpdateColumns();
        }

        /// <summary>
        /// Slides an auto-hidden pane over the centre at its own width, or back when it is the
        /// one open.
        /// </summary>
        internal void ToggleFlyout(DockableContent pane)
        {
            if (pane == flyoutPane)
            {
                CloseFlyout();
                return;
            }
            if (!CanOpenDockWindow || pane.CurrentState != PaneState.AutoHide)
                return;

            CloseFlyout();
            Detach(pane.Frame);
            flyout.Child = pane.Frame;
            flyout.Width = layout.ActualWidth > 0 ? System.Math.Min(pane.CurrentWidth, layout.ActualWidth) : pane.CurrentWidth;
            flyout.HorizontalAlignment = pane.DockStyle == Dock.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            flyout.Visibility = Visibility.Visible;
            flyoutPane = pane;
        }

        private void CloseFlyout()
        {
            if (flyoutPane == null)
                return;
            flyout.Child = null;
            flyout.Visibility = Visibility.Collapsed;
            flyoutPane = null;
        }

        private DockPanel BuildFrame(DockableContent pane)
        {
            DockPanel frame = new DockPanel();
            if (pane.DockStyle != null)
            {
                TextBlock title = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                title.SetBinding(TextBlock.TextProperty, new Binding(nameof(pane.ViewModel.Title)) { Source = pane.ViewModel });

                Button pin = new Button
                {
                    Width = 22,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Command = pane.ViewModel.ToggleAutoHideCommand
                };
                pin.SetBinding(ContentProperty, new Binding(nameof(pane.ViewModel.PinGlyph)) { Source = pane.ViewModel });
                pin.SetBinding(ToolTipProperty, new Binding(nameof(pane.ViewModel.PinToolTip)) { Source = pane.ViewModel });
                pin.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });

                DockPanel bar = new DockPanel();
                DockPanel.SetDock(pin, Dock.Right);
                bar.Children.Add(pin);
                bar.Children.Add(title);
                Border header = new Border { Height = 24, Child = bar, Background = headerBrush };
                DockPanel.SetDock(header, Dock.Top);
                frame.Children.Add(header);
            }
            frame.Children.Add(pane);
            return frame;
        }

        private void UpdateColumns()
        {
            UpdateSide(Dock.Left, leftColumn, leftSplitter, leftHost);
            UpdateSide(Dock.Right, rightColumn, rightSplitter, rightHost);
        }

        /// <summary>
        /// A side with docked panes gets a column as wide as they are and its splitter; an empty
        /// side takes no room.
        /// </summary>
        private void UpdateSide(Dock side, ColumnDefinition column, GridSplitter splitter, Panel host)
        {
            DockableContent docked = DockedPanes(side).FirstOrDefault();
            column.Width = new GridLength(docked == null ? 0 : docked.CurrentWidth);
            splitter.Visibility = docked == null ? Visibility.Collapsed : Visibility.Visible;
            host.Visibility = splitter.Visibility;
        }

        private IEnumerable<DockableContent> DockedPanes(Dock side)
        {
            return panes.Where(p => p.DockStyle != null && Side(p) == side && p.CurrentState == PaneState.DockableSecond);
        }

        /// <summary>
        /// A dragged splitter sets the width of every pane docked at its side, so it is kept when a
        /// pane is auto-hidden and saved.
        /// </summary>
        private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            Dock side = sender == rightSplitter ? Dock.Right : Dock.Left;
            double width = (side == Dock.Right ? rightColumn : leftColumn).ActualWidth;
            foreach (DockableContent pane in DockedPanes(side))
                pane.CurrentWidth = width;
        }

        private void Layout_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (flyoutPane != null && !flyout.IsMouseOver)
                CloseFlyout();
        }

        private void WatchParentWindow()
        {
            if (watchedWindow != null)
                watchedWindow.Deactivated -= ParentWindow_Deactivated;
            watchedWindow = ParentWindow;
            if (watchedWindow != null)
                watchedWindow.Deactivated += ParentWindow_Deactivated;
        }

        /// <summary>
        /// Once the activation has settled, an open pane slides back if no window of the program is
        /// active, so a dialog opened from the pane keeps it open.
        /// </summary>
        private void ParentWindow_Deactivated(object sender, System.EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
            {
                if (Application.Current == null || !Application.Current.Windows.Cast<Window>().Any(w => w.IsActive))
                    CloseFlyout();
            }));
        }

        private void ApplyTheme()
        {
            Background = new SolidColorBrush(IsDarkTheme ? Color.FromRgb(0x2D, 0x2D, 0x30) : Color.FromRgb(0xEE, 0xEE, 0xF2));
            Foreground = new SolidColorBrush(IsDarkTheme ? Color.FromRgb(0xF1, 0xF1, 0xF1) : Color.FromRgb(0x1E, 0x1E, 0x1E));
            headerBrush = new SolidColorBrush(IsDarkTheme ? Color.FromRgb(0x3F, 0x3F, 0x46) : Color.FromRgb(0xCC, 0xCE, 0xDB));
            lineBrush = new SolidColorBrush(IsDarkTheme ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Color.FromRgb(0xB4, 0xB6, 0xC3));
            leftSplitter.Background = lineBrush;
            rightSplitter.Background = lineBrush;
            flyout.BorderBrush = lineBrush;
            flyout.Background = Background;
            foreach (DockableContent pane in panes)
            {
                if (pane.Frame.Children.Count == 2 && pane.Frame.Children[0] is Border header)
                    header.Background = headerBrush;
            }
        }

        private void AddToLayout(UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            layout.Children.Add(element);
        }

        private static void Detach(FrameworkElement element)
        {
            if (element.Parent is Panel panel)
                panel.Children.Remove(element);
            else if (element.Parent is Decorator decorator)
                decorator.Child = null;
        }

        private static Dock Side(DockableContent pane)
        {
            return pane.DockStyle == Dock.Right ? Dock.Right : Dock.Left;
        }

        private Panel Host(DockableContent pane)
        {
            return Side(pane) == Dock.Right ? (Panel)rightHost : leftHost;
        }

        private Panel Strip(DockableContent pane)
        {
            return Side(pane) == Dock.Right ? rightStrip : leftStrip;
        }
    }
}
