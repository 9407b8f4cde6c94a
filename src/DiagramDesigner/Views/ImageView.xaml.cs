/*
 * Runs the view model's LoadedCommand once, on the first Loaded event of the control; later Loaded
 * events do nothing.
 */
using System.Windows;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Interaction logic for ImageView.xaml
    /// </summary>
    public partial class ImageView
    {

        private bool IsInternalLoaded = false;

        public ImageView()
        {
            this.InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is set before the command runs, so a command that throws is not
                // retried. A DataContext that isn't an ImageViewModel is skipped.
                if (IsInternalLoaded)
                    return;
                IsInternalLoaded = true;
                (DataContext as ViewModels.ImageViewModel)?.LoadedCommand.Execute(null);
            }
            catch
            {
            }
        }

    }
}
