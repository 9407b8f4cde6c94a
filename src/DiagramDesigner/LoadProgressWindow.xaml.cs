/*
 * Shows a progress dialog driven by a ClassShowProgress object. On first load it copies the text
 * and mode from Main, subscribes to Main's close and progress events, centres itself over
 * MainWindowRect and finally sets Main.WindowLoaded. Both events are queued to the window's
 * dispatcher, so they may be raised from any thread. In determinate mode the bar, the percentage
 * text and the taskbar progress follow each reported value, and a value of 100 or more closes the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Shell;

namespace DiagramDesigner
{
    /// <summary>
    /// Interaction logic for LoadProgressWindow.xaml
    /// </summary>
    public partial class LoadProgressWindow : Window
    {
        private bool IsFirstLoaded = true;
        public System.Drawing.Rectangle MainWindowRect { get; set; } = System.Drawing.Rectangle.Empty;
        public ClassShowProgress Main { get; set; } = null;

        public LoadProgressWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once. The flag is cleared even when setup failed partway,
            // for example because Main was null.
            if (!IsFirstLoaded) return;
            try
            {
                textLabel.Text = Main.WindowText;
                this.Title = Main.WindowText;

                Main.WindowClose += Main_WindowClose;
                Main.WindowProgress += Main_WindowProgress;

                if (Main.IsIndeterminate)
                {
                    pbLoad.IsIndeterminate = true;
                    tbProgress.Text = "";
                    tbProgress.Visibility = Visibility.Collapsed;
                    this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
                }
                else
                {
                    pbLoad.IsIndeterminate = false;
                    tbProgress.Text = "0%";
                    tbProgress.Visibility = Visibility.Visible;
                    this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                }

                // The window is centred using the rectangle's integer half size. With the
                // rectangle at Left 100 and Width 800 and a 400-wide window, Left = 100 + 400 -
                // 200 = 300; negative results are clamped to 0 below.
                this.Left = MainWindowRect.Left + ((MainWindowRect.Width / 2) - (this.Width / 2));
                this.Top = MainWindowRect.Top + (MainWindowRect.Height / 2) - (this.Height / 2);

                if (this.Left < 0) this.Left = 0;
                if (this.Top < 0) this.Top = 0;

                Main.WindowLoaded = true;
            }
            catch
            {

            }
            IsFirstLoaded = false;
        }
        private void Main_WindowProgress(object sender, int e)
        {
            this.Dispatcher.BeginInvoke(
                new Action(() => UpdateProgress(e))
           );
        }
        private void Main_WindowClose(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(
                new Action(() => this.Close())
           );
        }

        public void UpdateProgress(int percentage)
        {
            try
            {
                if (Main.IsIndeterminate) return;

                pbLoad.Value = (double)percentage;
                tbProgress.Text = $"{percentage}%";
                // The taskbar value runs from 0 to 1, so 45 percent becomes 0.45.
                this.TaskbarItemInfo.ProgressValue = (double)percentage / 100;

                if (percentage >= 100)
                {
                    this.Close();
                }
            }
            catch
            {

            }
        }
    }
}
