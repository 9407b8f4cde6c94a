using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// A note beside a block that shows the block's description while tooltips are always on. It
    /// takes no clicks, so the blocks under it stay usable.
    /// </summary>
    public class DescriptionItem : ContentControl
    {
        private readonly TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public DescriptionItem()
        {
            IsHitTestVisible = false;
            Content = new Border
            {
                Background = Brushes.LightYellow,
                BorderBrush = Brushes.DarkGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Child = text
            };
        }

        public string Description
        {
            get { return text.Text; }
            set { text.Text = value; }
        }
    }
}
