using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// The bubble that shows a block's description on the canvas, beside the block.
    /// </summary>
    public class DescriptionItem : ContentControl
    {
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(DescriptionItem), new FrameworkPropertyMetadata(""));

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public DescriptionItem()
        {
            IsHitTestVisible = false;
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Description)) { Source = this });
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 225)),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = text
            };
        }
    }
}
