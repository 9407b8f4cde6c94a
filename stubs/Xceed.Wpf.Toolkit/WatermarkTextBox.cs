// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box that shows Watermark in grey while it is empty.
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkTextBox), new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).ShowWatermark()));

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            ShowWatermark();
        }

        /// <summary>
        /// The watermark is painted as the background, so it never becomes part of Text.
        /// </summary>
        void ShowWatermark()
        {
            if (Watermark == null || !string.IsNullOrEmpty(Text))
            {
                ClearValue(BackgroundProperty);
                return;
            }
            var label = new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(3, 0, 0, 0) };
            Background = new VisualBrush(label) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
        }
    }
}
