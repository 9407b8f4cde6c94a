/*
 * A window for playing a block's video. SetPosition places it at its minimum size centred over a
 * given main-window rectangle, and closing it reactivates the main window.
 */
using System;
using System.Windows;
using DiagramDesigner;
using DiagramDesigner.Models;

namespace ToolboxDesigner.Windows
{
    public partial class VideoPlayWindow : MahApps.Metro.Controls.MetroWindow
    {
        public VideoPlayWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            Application.Current.MainWindow.Activate();
            base.OnClosed(e);
        }

        private void BlockVideoPlayWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Centres a window of MinWidth by MinHeight over the given rectangle, truncating to whole
        /// pixels, then lets ClassSystem.AdjustScreenPosition adjust the point before it is
        /// applied. Example: MinWidth 600 with MainLeft 0 and MainWidth 1000 gives X = 0 + 500 −
        /// 300 = 200.
        /// </summary>
        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            try
            {
                System.Drawing.Point p = new();
                double w = MinWidth, h = MinHeight;

                try
                {
                    p.X = (int)(MainLeft + (MainWidth / 2 - w / 2));
                    p.Y = (int)(MainTop + (MainHeight / 2 - h / 2));
                }
                catch { }

                if (w < MinWidth) w = MinWidth;
                if (h < MinHeight) h = MinHeight;

                p = ClassSystem.AdjustScreenPosition(p, (int)w, (int)h, 0, 0);

                Width = w;
                Height = h;

                Left = p.X;
                Top = p.Y;
            }
            catch { }
        }
    }
}
