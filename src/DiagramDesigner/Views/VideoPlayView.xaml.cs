/*
 * Plays the view model's video in a MediaElement, with play, pause and stop images, a volume
 * slider and a seek slider. On load it sets the source and starts playback. Once the media opens,
 * the seek range is taken from the duration and the host window is resized to the video's aspect
 * ratio around its old center. A 100 ms timer runs only while playing and moves the seek slider to
 * the playback position. It does this under a lock flag so the slider's change handler does not
 * seek back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiagramDesigner.ViewModels;

namespace DiagramDesigner.Views
{
    public partial class VideoPlayView
    {
        /// <summary>
        /// Window hosting this control, looked up on load; null when there is none.
        /// </summary>
        private Window ParentWindow = null;

        /// <summary>
        /// Recreated on every load; the Unloaded handler stops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timerVideoTime;

        //###################################################################

        public VideoPlayView()
        {
            InitializeComponent();
            Unloaded += VideoPlayView_Unloaded;
        }

        private void VideoPlayView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops position updates once the control leaves the visual tree.
            if (timerVideoTime != null)
            {
                timerVideoTime.Stop();
            }
        }

        //###################################################################

        private void videoMovie_MediaOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                //###########################################################
                //Show loaded video.
                myMediaElement.Visibility = Visibility.Visible;
                textLoading.Visibility = Visibility.Collapsed;
                //Initial slider extents.
                timelineSlider.Minimum = 0;
                // The slider works in seconds, so the playback position and the slider value
                // convert directly.
                timelineSlider.Maximum = myMediaElement.NaturalDuration.TimeSpan.TotalSeconds;
                //Initialize the MediaElement property values.
                myMediaElement.Volume = (double)volumeSlider.Value;
                if (ParentWindow != null)
                {
                    // Fits the video's aspect ratio inside the current window size.
                    Size winSize = CalculateSize(ParentWindow.Width, ParentWindow.Height, myMediaElement.NaturalVideoWidth, myMediaElement.NaturalVideoHeight);
                    double oldWidth = ParentWindow.Width;
                    double oldHeigh = ParentWindow.Height;
                    ParentWindow.Width = winSize.Width;
                    ParentWindow.Height = winSize.Height;
                    // Shifting by half the size change keeps the window centered. For example, a
                    // width going from 800 to 600 moves Left right by 100.
                    ParentWindow.Left += oldWidth / 2 - winSize.Width / 2;
                    ParentWindow.Top += oldHeigh / 2 - winSize.Height / 2;
                }
                //###########################################################
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fits a width2 by height2 box inside width1 by height1 while keeping its aspect ratio;
        /// the larger of the two ratios decides which side is kept. For a window of 800x600 and
        /// video of 1920x1080, r1 = 2.4 and r2 = 1.8, so the width stays 800 and the height becomes
        /// 800/1920*1080 = 450. The results are truncated to whole numbers.
        /// </summary>
        private Size CalculateSize(double width1, double height1, double width2, double height2)
        {
            double newWidth = width1;
            double newHeigh = height1;

            double r1 = width2 / width1;
            double r2 = height2 / height1;

            if (r2 > r1)
            {
                newWidth = height1 / height2 * width2;
            }
            else
            {
                newHeigh = width1 / width2 * height2;
            }

            return new Size((int)newWidth, (int)newHeigh);
        }

        private void videoMovie_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                //Stop the media.
                myMediaElement.Stop();
                // MediaElement.Stop rewinds to the start, and ShowPosition moves the slider back
                // to match.
                EnableButtons(false);
                ShowPosition();
            }
            catch
            {
            }
        }

        private void ImagePlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                myMediaElement.Play();
                EnableButtons(true);
            }
            catch
            {
            }
        }

        private void ImagePause_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                myMediaElement.Pause();
                EnableButtons(false);
            }
            catch
            {
            }
        }

        private void ImageStop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                myMediaElement.Stop();
                EnableButtons(false);
                ShowPosition();
            }
            catch
            {
            }
        }

        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                myMediaElement.Volume = (double)volumeSlider.Value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only while ShowPosition writes the slider, so that write is not treated as a user
        /// seek.
        /// </summary>
        private bool timelineSlider_ValueChangedLock = false;
        private void timelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (timelineSlider_ValueChangedLock) return;
                // Truncates to whole seconds, so dragging to 12.7 seeks to 12 s.
                int value = (int)timelineSlider.Value;
                TimeSpan ts = TimeSpan.FromSeconds(value);
                myMediaElement.Position = ts;
            }
            catch
            {
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetWindow returns null when the control is not hosted in a window.
                ParentWindow = Window.GetWindow(this);
                myMediaElement.Visibility = Visibility.Collapsed;
                textLoading.Visibility = Visibility.Visible;

                VideoPlayViewModel model = this.DataContext as ViewModels.VideoPlayViewModel;
                if (model != null)
                {
                    myMediaElement.Source = model.VideoUrl;
                }

                // A repeated Loaded event replaces the timer, so the old one is stopped first to
                // keep it from ticking on.
                if (timerVideoTime != null)
                {
                    timerVideoTime.Stop();
                }
                timerVideoTime = new System.Windows.Threading.DispatcherTimer();
                timerVideoTime.Interval = TimeSpan.FromSeconds(0.1);
                timerVideoTime.Tick += new EventHandler(timer_Tick);
                // Starts playback at once, without waiting for MediaOpened. EnableButtons(true)
                // also starts the position timer.
                ImagePlay_MouseDown(null, null);
            }
            catch
            {
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            ShowPosition();
        }

        // Show the current position.
        private void ShowPosition()
        {
            try
            {
                timelineSlider_ValueChangedLock = true;
                timelineSlider.Value = myMediaElement.Position.TotalSeconds;
                timelineSlider_ValueChangedLock = false;
            }
            catch
            {
            }
        }

        // Enable or disable appropriate buttons.
        private void EnableButtons(bool is_playing)
        {
            try
            {
                if (is_playing)
                {
                    btnPlay.IsEnabled = false;
                    btnPause.IsEnabled = true;
                    btnPlay.Opacity = 0.5;
                    btnPause.Opacity = 1.0;
                }
                else
                {
                    btnPlay.IsEnabled = true;
                    btnPause.IsEnabled = false;
                    btnPlay.Opacity = 1.0;
                    btnPause.Opacity = 0.5;
                }

                // The timer ticks only while playing, so position updates stop on pause, stop or
                // end.
                timerVideoTime.IsEnabled = is_playing;
            }
            catch
            {
            }
        }
    }
}
