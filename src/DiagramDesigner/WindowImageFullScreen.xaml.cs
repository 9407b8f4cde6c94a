using System.Windows;
using System.Windows.Media.Imaging;

namespace DiagramDesigner
{
    /// <summary>
    /// Логика взаимодействия для WindowImageFullScreen.xaml
    /// </summary>
    public partial class WindowImageFullScreen : Window
    {
        public WindowImageFullScreen()
        {
            InitializeComponent();
        }
        public BitmapImage MessageImage { get; set; } = null;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Binds the XAML to this window's own properties, such as MessageImage. Set on Loaded,
            // as the caller sets MessageImage after construction and it raises no change.
            this.DataContext = this;
        }

        /// <summary>
        /// Any key closes the window.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Close();
        }
    }
}
