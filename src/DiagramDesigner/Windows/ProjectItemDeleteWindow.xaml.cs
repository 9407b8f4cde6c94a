/*
 * Modal dialog that shows caller-supplied text and records which of three buttons closed it as a
 * Windows Forms DialogResult, alongside the WPF DialogResult that ends ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// ProjectItemDeleteWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ProjectItemDeleteWindow : Window
    {
        /// <summary>
        /// Stays None if the window is closed without pressing a button.
        /// </summary>
        public System.Windows.Forms.DialogResult ThisDialogResult = System.Windows.Forms.DialogResult.None;
        /// <summary>
        /// Set this before showing the window, because Window_Loaded copies it into label_text.
        /// </summary>
        public string LabelText = "";
        public ProjectItemDeleteWindow()
        {
            InitializeComponent();
        }

        private void but1_Click(object sender, RoutedEventArgs e)
        {
            ThisDialogResult = System.Windows.Forms.DialogResult.OK;
            this.DialogResult = true;
        }

        private void but2_Click(object sender, RoutedEventArgs e)
        {
            ThisDialogResult = System.Windows.Forms.DialogResult.Abort;
            // OK and Abort both make ShowDialog return true, so callers must read ThisDialogResult
            // to tell them apart.
            this.DialogResult = true;
        }

        private void but3_Click(object sender, RoutedEventArgs e)
        {
            ThisDialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            label_text.Text = LabelText;
        }
    }
}
