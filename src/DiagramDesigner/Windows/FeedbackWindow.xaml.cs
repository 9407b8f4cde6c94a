/*
 * Modal feedback dialog: the user picks one of three fixed assessments and may add a comment, and
 * after DialogResult is true the caller reads Additional and Comment.
 */
using MahApps.Metro.Controls;
using System.Windows;

namespace DiagramDesigner.Windows
{
    public partial class FeedbackWindow : MetroWindow
    {
        public string Additional { get; set; } = "";
        public string Comment { get; set; } = "";

        public FeedbackWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus goes to the comment box with its text selected, so typing replaces any
            // existing text.
            text_comment.Focusable = true;
            System.Windows.Input.Keyboard.Focus(text_comment);
            text_comment.SelectAll();
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            if (radio_Value1.IsChecked == true)
            {
                Additional = "Неправильно понята задача";
            }
            else if (radio_Value2.IsChecked == true)
            {
                Additional = "Задача понята верно, но в реализации незначительные ошибки";
            }
            else if (radio_Value3.IsChecked == true)
            {
                Additional = "Задача понята верно, но в реализации значительные ошибки";
            }
            else
            {
                // With no option chosen, a hint is shown and the dialog stays open.
                text_needchoose.Visibility = Visibility.Visible;

                return;
            }

            Comment = text_comment.Text;

            // Setting DialogResult closes a window that was shown with ShowDialog.
            this.DialogResult = true;
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
