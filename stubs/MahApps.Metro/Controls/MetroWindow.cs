// Stand-in for the MahApps.Metro library: only the members this program uses.
using System.Windows;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// The styled window of the library; here a plain WPF window.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty WindowTitleBrushProperty =
            DependencyProperty.Register(nameof(WindowTitleBrush), typeof(Brush), typeof(MetroWindow),
                new PropertyMetadata(null, (d, e) =>
                {
                    // A plain window's title bar is the system's, so the colour shows as its frame.
                    var window = (MetroWindow)d;
                    window.BorderBrush = (Brush)e.NewValue;
                    window.BorderThickness = new Thickness(e.NewValue == null ? 0 : 2);
                }));

        /// <summary>The colour of the title bar.</summary>
        public Brush WindowTitleBrush
        {
            get => (Brush)GetValue(WindowTitleBrushProperty);
            set => SetValue(WindowTitleBrushProperty, value);
        }
    }
}
