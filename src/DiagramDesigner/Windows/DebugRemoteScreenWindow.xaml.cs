using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Interaction logic for DebugRemoteScreenWindow.xaml
    /// </summary>
    public partial class DebugRemoteScreenWindow : Window
    {
        /// <summary>
        /// Lets the owner find out that this window has been closed.
        /// </summary>
        public bool IsClosed { get; private set; } = false;
        public string ThisIP { get; set; } = "";
        public DebugRemoteService.DebugRemoteSession Session { get; set; } = null;
        public System.Windows.Threading.DispatcherTimer Timer = null;

        private int ThisResolutionWidth = 0;
        private int ThisResolutionHeight = 0;

        /// <summary>
        /// Gathers incoming chunks until the END marker arrives; then OnUpdateRenderCanvas reads
        /// the image and empties it.
        /// </summary>
        System.IO.MemoryStream Buffer = new System.IO.MemoryStream();

        public DebugRemoteScreenWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (Session != null)
                {
                    // Unsubscribing stops frames from a live session reaching a closed window.
                    Session.OnReceivedClient -= Session_OnReceivedClient;
                    Session = null;
                }
            }
            catch
            {

            }
            Timer?.Stop();
            base.OnClosed(e);
            IsClosed = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                DataContext = this;

                var mainRect = App.GetMainWindowRect();
                Width = 1024;
                Height = 800;

                // Centers the 1024x800 window over the main window, then keeps it from starting
                // off the top or left edge of the screen.
                Left = mainRect.Left + (mainRect.Width / 2 - (Width / 2));
                Top = mainRect.Top + (mainRect.Height / 2 - (Height / 2));

                if (Left < 0) Left = 0;
                if (Top < 0) Top = 0;

                thisCanvas.MousePositioning += ThisCanvas_MousePositioning;

            }
            catch
            {

            }
            try
            {
                Session = DebugRemoteService.Instance.GetSession2IP(ThisIP);
                if (Session != null)
                {
                    Session.OnReceivedClient += Session_OnReceivedClient;
                }

                // The timer is created stopped; it runs only while Auto update is checked.
                Timer = new System.Windows.Threading.DispatcherTimer();
                Timer.Interval = TimeSpan.FromMilliseconds(500);
                Timer.Tick += Timer_Tick;
                // Requests a first screen image right away instead of waiting for a click.
                butUpdate_Click(sender, e);
            }
            catch
            {

            }
        }

        private void ThisCanvas_MousePositioning(object sender, System.Drawing.Point e)
        {
            textMousePosition.Text = $"({e.X},{e.Y})";
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            butUpdate_Click(sender, null);
        }

        /// <summary>
        /// Called from the session, not the UI thread, so drawing is sent to the dispatcher with
        /// Invoke.
        /// </summary>
        private void Session_OnReceivedClient(object sender, byte[] buffer, long offset, long size)
        {
            try
            {
                // Chunks are appended in arrival order; an image can span several calls.
                Buffer.Write(buffer, (int)offset, (int)size);
                // Looks for the three-byte ASCII marker END, which ends one image.
                for (long i = 0; i < size; i++)
                {
                    if (buffer[i] == (byte)'E')
                    {
                        if (buffer[i + 1] == (byte)'N')
                        {
                            if (buffer[i + 2] == (byte)'D')
                            {
                                Application.Current.Dispatcher.Invoke(OnUpdateRenderCanvas);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void OnUpdateRenderCanvas()
        {
            try
            {
                // The last three bytes are the END marker and are left out before decoding.
                // Example: 1003 buffered bytes give a 1000-byte image.
                var bufferJson = new byte[Buffer.Length - 3];
                Buffer.Position = 0;
                Buffer.Read(bufferJson, 0, bufferJson.Length);
                Buffer.SetLength(0);

                System.Drawing.Bitmap bitmap;
                using (var imageStream = new System.IO.MemoryStream(bufferJson))
                {
                    bitmap = new System.Drawing.Bitmap(imageStream);
                }
                // The resolution label grows only; a smaller frame keeps the largest size seen.
                if (bitmap.Width > ThisResolutionWidth || bitmap.Height > ThisResolutionHeight)
                {
                    textResolution.Text = $"{bitmap.Width} x {bitmap.Height}";
                    ThisResolutionWidth = bitmap.Width;
                    ThisResolutionHeight = bitmap.Height;
                }

                thisCanvas.DrawImage(bitmap, checkFitWindow.IsChecked);
                // DrawImage is given the bitmap and it is disposed right after, so the canvas must
                // not keep the reference.
                bitmap.Dispose();
            }
            catch
            {
            }
        }

        private void butUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A dropped session is looked up again by IP; if none is found, auto update is
                // turned off so the timer does not keep retrying.
                if (!Session.IsConnected)
                {
                    Session = DebugRemoteService.Instance.GetSession2IP(ThisIP);
                    if (Session != null)
                    {
                        Session.OnReceivedClient += Session_OnReceivedClient;
                    }
                    if (Session == null)
                    {
                        checkAutoUpdate.IsChecked = false;
                        Timer?.Stop();
                        return;
                    }
                }
                // The request text is sent as is; the reply comes back through
                // Session_OnReceivedClient.
                Session.SendAsync($"|ClientGetScreen|###");
            }
            catch
            {
            }
        }

        public void EnableAutoUpdate()
        {
            checkAutoUpdate.IsChecked = true;
        }

        private void checkAutoUpdate_Checked(object sender, RoutedEventArgs e)
        {
            Timer?.Start();
        }

        private void checkAutoUpdate_Unchecked(object sender, RoutedEventArgs e)
        {
            Timer?.Stop();
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            thisCanvas.ProcessedKeyUp(e);
        }

        private void checkSendMouse_Checked(object sender, RoutedEventArgs e)
        {
            // Handles both Checked and Unchecked, so the canvas follows the box.
            thisCanvas.IsSendMouse = checkSendMouse.IsChecked ?? false;
        }
    }
}
