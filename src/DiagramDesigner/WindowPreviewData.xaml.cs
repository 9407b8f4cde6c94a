/*
 * Exposes PreviewData1 and PreviewData2 to its markup by making itself the DataContext, and closes
 * when the button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner
{
    /// <summary>
    /// Логика взаимодействия для WindowPreviewData.xaml
    /// </summary>
    public partial class WindowPreviewData : Window
    {
        public WindowPreviewData()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public string PreviewData1 { get; set; } = null;
        public string PreviewData2 { get; set; } = null;

        private void MessageButton1_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
