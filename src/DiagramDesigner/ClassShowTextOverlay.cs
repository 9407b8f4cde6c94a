using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiagramDesigner
{
    /// <summary>
    /// Shows a line of text over the designers' tab area while a long background job runs. The
    /// overlay has its own UI thread, as ClassShowProgress's window has, so it can be shown and
    /// closed from a worker thread while the main window is busy.
    /// </summary>
    public class ClassShowTextOverlay
    {
        private Window overlayWindow = null;
        private Dispatcher overlayDispatcher = null;

        /// <summary>
        /// Shows the text; with closeOnClick a click on the overlay closes it, otherwise it stays
        /// until Close.
        /// </summary>
        public void Show(string text, bool closeOnClick)
        {
            try
            {
                Close();
                System.Drawing.Rectangle rect = System.Drawing.Rectangle.Empty;
                Application.Current.Dispatcher.Invoke(() => rect = App.GetDesignersTabControlRect());

                var loaded = new ManualResetEvent(false);
                var th = new Thread(() => OverlayThreadProcessed(text, closeOnClick, rect, loaded));
                th.SetApartmentState(ApartmentState.STA);
                th.IsBackground = true;
                th.Start();
                loaded.WaitOne(5000);
            }
            catch { }
        }

        public void Close()
        {
            try
            {
                var dispatcher = overlayDispatcher;
                var window = overlayWindow;
                overlayDispatcher = null;
                overlayWindow = null;
                if (dispatcher == null || window == null) return;
                dispatcher.BeginInvoke(new Action(() => window.Close()));
            }
            catch { }
        }

        private void OverlayThreadProcessed(string text, bool closeOnClick, System.Drawing.Rectangle rect, ManualResetEvent loaded)
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));

                var window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Topmost = true,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = rect.Left,
                    Top = rect.Top,
                    Width = Math.Max(rect.Width, 300),
                    Height = Math.Max(rect.Height, 100),
                    Content = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                        Child = new TextBlock
                        {
                            Text = text,
                            Foreground = Brushes.White,
                            FontSize = 18,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(20)
                        }
                    }
                };
                if (closeOnClick) window.MouseLeftButtonUp += (s, e) => window.Close();
                window.Closed += (s, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);

                overlayWindow = window;
                overlayDispatcher = Dispatcher.CurrentDispatcher;
                window.Show();
                loaded.Set();

                Dispatcher.Run();
            }
            catch
            {
                loaded.Set();
            }
        }
    }
}
