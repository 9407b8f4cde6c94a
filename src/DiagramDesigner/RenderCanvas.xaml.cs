/*
 * Draws a bitmap on a black background, either letterboxed to keep its aspect ratio or stretched
 * over the control, and maps mouse positions back to image pixels. When IsSendMouse is set, clicks
 * go to DebugRemoteService as text commands. Mouse moves and key releases become highlight or
 * capture commands for the selector server. These share one Command object and a 200 ms timer, so
 * a burst sends only the last one. OnRender runs when RefreshTrigger is toggled, and it stores the
 * scale and offset that GetPoint later uses.
 */
using DiagramDesigner.Framework;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using Server;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace DiagramDesigner
{
    /// <summary>
    /// Interaction logic for RenderCanvas.xaml
    /// </summary>
    public partial class RenderCanvas : System.Windows.Controls.UserControl
    {
        public bool RefreshTrigger
        {
            get
            {
                return (bool)GetValue(RefreshTriggerProperty);
            }
            set
            {
                SetValue(RefreshTriggerProperty, value);
            }
        }

        /// <summary>
        /// AffectsRender makes any change of the value invalidate the visual, so Refresh only has
        /// to flip it to force OnRender.
        /// </summary>
        public static readonly DependencyProperty RefreshTriggerProperty =
            DependencyProperty.Register("RefreshTrigger", typeof(bool), typeof(RenderCanvas),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public void Refresh()
        {
            RefreshTrigger = !RefreshTrigger;
        }

        public event EventHandler<System.Drawing.Point> MousePositioning;

        bool IsFitWindow = true;

        Bitmap OutImage = null;
        private int PositionX = 0;
        private int PositionY = 0;
        /// <summary>
        /// These are the image-to-control scale factors per axis, written only by the fit branch of
        /// OnRender. Both stay 0 until the first fitted render, and while they are 0 GetPoint uses
        /// raw control positions.
        /// </summary>
        double CoefW = 0;
        double CoefH = 0;

        /// <summary>
        /// Acts as a one-shot debounce: each move or key restarts it, it fires 200 ms after the
        /// last one, sends the pending command once and stops.
        /// </summary>
        System.Windows.Threading.DispatcherTimer TimerTcpServerRemoteSelector = null;
        Command CommandTcpServerRemoteSelector = null;

        internal bool IsSendMouse = false;
        public RenderCanvas()
        {
            InitializeComponent();
            this.MouseMove += RenderCanvas_MouseMove;
            this.MouseUp += RenderCanvas_MouseUp;
            this.MouseDoubleClick += RenderCanvas_MouseDoubleClick;
            TimerTcpServerRemoteSelector = new DispatcherTimer();
            TimerTcpServerRemoteSelector.Interval = TimeSpan.FromMilliseconds(200);
            TimerTcpServerRemoteSelector.Tick += TimerTcpServerRemoteSelector_Tick;
        }

        private void TimerTcpServerRemoteSelector_Tick(object sender, EventArgs e)
        {
            TimerTcpServerRemoteSelector.Stop();
            if (CommandTcpServerRemoteSelector != null)
            {
                TcpServerRemoteSelector.Instance.SendMessage(CommandTcpServerRemoteSelector);
                CommandTcpServerRemoteSelector = null;
            }
        }

        private void RenderCanvas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!DebugRemoteService.Instance.IsCanStart) return;
                if (!IsSendMouse) return;
                // Stopping the timer keeps a pending highlight from going out just after the
                // click; the command object stays and is overwritten by the next move.
                TimerTcpServerRemoteSelector.Stop();
                Point position = e.GetPosition(this);
                System.Drawing.Point p = GetPoint(position);
                DebugRemoteService.Instance.SendClientCommand($"|MouseClick~{p.X}~{p.Y}~Double|");
            }
            catch
            {

            }
        }

        private void RenderCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!DebugRemoteService.Instance.IsCanStart) return;
                if (!IsSendMouse) return;
                // The second click of a double click is skipped here and left to the double-click
                // handler, which reports "Double" instead of a button name.
                if (e.ClickCount > 1) return;
                TimerTcpServerRemoteSelector.Stop();
                Point position = e.GetPosition(this);
                System.Drawing.Point p = GetPoint(position);
                // The text is "|MouseClick~x~y~Button|", using image pixels and the MouseButton
                // name, for example "|MouseClick~800~450~Left|".
                DebugRemoteService.Instance.SendClientCommand($"|MouseClick~{p.X}~{p.Y}~{e.ChangedButton}|");
            }
            catch
            {

            }
        }

        private void RenderCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!TcpServerRemoteSelector.Instance.ActiveClient) return;
                TimerTcpServerRemoteSelector.Stop();
                Point position = e.GetPosition(this);
                System.Drawing.Point p = GetPoint(position);
                if (CommandTcpServerRemoteSelector == null) CommandTcpServerRemoteSelector = new Command();
                // Each move overwrites the pending command, so only the last position within 200
                // ms is sent; a move also replaces a pending key capture.
                CommandTcpServerRemoteSelector.CurrentRunMode = (int)CurrentRunMode.CR_HIGHLIGHTPOINT;
                CommandTcpServerRemoteSelector.CommandString = $"{p.X},{p.Y}";
                TimerTcpServerRemoteSelector.Start();
            }
            catch
            {

            }
        }
        internal void ProcessedKeyUp(KeyEventArgs e)
        {
            try
            {
                if (TcpServerRemoteSelector.Instance.ActiveClient)
                {
                    TimerTcpServerRemoteSelector.Stop();
                    if (CommandTcpServerRemoteSelector == null) CommandTcpServerRemoteSelector = new Command();
                    // The Key enum name replaces any pending highlight, and the capture is sent
                    // 200 ms after the last key or move.
                    CommandTcpServerRemoteSelector.CurrentRunMode = (int)CurrentRunMode.CR_CAPTUREPOINT;
                    CommandTcpServerRemoteSelector.CommandString = $"{e.Key}";
                    TimerTcpServerRemoteSelector.Start();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Inverts the fitted drawing: it subtracts the letterbox offset, then divides by the
        /// smaller scale factor, the same one OnRender applied. With an 800x600 control and a
        /// 1600x900 image, CoefW is 0.5 and CoefH is about 0.67. The image is then drawn at 800x450
        /// with offset (0, 75), so a click at (400, 300) gives (400, 225) / 0.5 = (800, 450). Every
        /// computed point is also raised through MousePositioning.
        /// </summary>
        private System.Drawing.Point GetPoint(Point position)
        {
            double tx = position.X - PositionX;
            double ty = position.Y - PositionY;
            double xx = 1d;

            if (CoefW >= CoefH)
            {
                xx = CoefH;
            }
            else
            {
                xx = CoefW;
            }

            double x = xx != 0 ? tx / xx : tx;
            double y = xx != 0 ? ty / xx : ty;
            if (!IsFitWindow && OutImage != null && this.ActualWidth > 0 && this.ActualHeight > 0)
            {
                // Without fit the image is stretched per axis over the whole control.
                x = position.X * OutImage.Width / this.ActualWidth;
                y = position.Y * OutImage.Height / this.ActualHeight;
            }

            // Fractions are truncated toward zero and nothing is clamped, so a point in the band
            // above the image gives a negative Y.
            System.Drawing.Point point = new System.Drawing.Point((int)x, (int)y);
            MousePositioning?.Invoke(this, point);
            return point;
        }

        internal void DrawImage(Bitmap inbmp, bool? isFitWindow)
        {
            try
            {
                // A null argument counts as false, which means stretched.
                IsFitWindow = isFitWindow.GetValueOrDefault();
                if (OutImage != null)
                {
                    OutImage.Dispose();
                    OutImage = null;
                }
                // The image is cloned, so the caller keeps ownership of inbmp; the previous copy
                // was disposed just above.
                OutImage = (Bitmap)inbmp.Clone();
                Refresh();
            }
            catch
            {

            }
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // The black clear runs outside the try, so the background is drawn even with no image
            // or when drawing fails.
            drawingContext.Clear(Brushes.Black, new System.Windows.Size(this.ActualWidth, this.ActualHeight));
            try
            {
                if (OutImage == null) return;
                Bitmap bitmap = null;
                if (IsFitWindow)
                {
                    // The Bitmap constructor throws for a zero width or height, for example before
                    // layout, and the catch then leaves only the black background.
                    bitmap = new Bitmap((int)this.ActualWidth, (int)this.ActualHeight);
                    using (Graphics graph = Graphics.FromImage(bitmap))
                    {
                        graph.Clear(System.Drawing.Color.Black);
                        int wgt, hgt, newWidth = bitmap.Width, newHeight = bitmap.Height;

                        CoefW = (double)newWidth / (double)OutImage.Width;
                        CoefH = (double)newHeight / (double)OutImage.Height;

                        // The smaller factor scales both axes so the whole image fits with its
                        // aspect ratio; the offsets below split the leftover space evenly.
                        if (CoefW >= CoefH)
                        {
                            hgt = (int)(OutImage.Height * CoefH);
                            wgt = (int)(OutImage.Width * CoefH);
                        }
                        else
                        {
                            hgt = (int)(OutImage.Height * CoefW);
                            wgt = (int)(OutImage.Width * CoefW);
                        }
                        PositionX = (bitmap.Width / 2) - (wgt / 2);
                        PositionY = (bitmap.Height / 2) - (hgt / 2);
                        graph.DrawImage(OutImage, new Rectangle(PositionX, PositionY, wgt, hgt), new Rectangle(0, 0, OutImage.Width, OutImage.Height), GraphicsUnit.Pixel);
                    }
                }
                else
                {
                    // Without fit, the full image is stretched to the control size, and GetPoint
                    // maps by the per-axis control-to-image ratio.
                    bitmap = (Bitmap)OutImage.Clone();
                }
                // The temporary bitmap, either the fitted canvas or a clone, is disposed after
                // drawing, while OutImage stays with the control.
                drawingContext.DrawImage(bitmap.ToImageSource(), new Rect(new Point(0, 0), new System.Windows.Size(this.ActualWidth, this.ActualHeight)));
                bitmap.Dispose();
            }
            catch
            {

            }
        }
    }
}
