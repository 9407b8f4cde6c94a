/*
 * Modal two-field input dialog that collects either plain text or two masked passwords. The caller
 * sets the caption, label and default fields plus IsPassword before showing it. Window_Loaded
 * copies these into the controls, shows either the text boxes or the password boxes depending on
 * IsPassword, and focuses the first visible one. OK reads InputValue1 and InputValue2 from the
 * same pair chosen by IsPassword and sets DialogResult to true, while Cancel sets it to false.
 */
using System.Windows;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.ViewModels;
using MVVM_Framework;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiagramDesigner.Windows
{
    public partial class InputBoxTwoFieldsWindow : Window
    {
        public string FormCaption = "";
        public string LabelCaption1 = "";
        public string LabelCaption2 = "";
        public string DefaultValue1 = "";
        public string DefaultValue2 = "";

        public string InputValue1 = "";
        public string InputValue2 = "";
        /// <summary>
        /// Must be set before the window loads, because both Window_Loaded and the OK handler
        /// branch on it to choose the text pair or the password pair.
        /// </summary>
        public bool IsPassword = false;

        public InputBoxTwoFieldsWindow()
        {
            InitializeComponent();
        }
  

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = FormCaption;
            label_caption1.Text = LabelCaption1;
            text_value1.Text = DefaultValue1;

            label_caption2.Text = LabelCaption2;
            text_value2.Text = DefaultValue2;

            // Default values are written only to the text boxes, so in password mode the password
            // boxes start empty and get focus without any selection.
            if (IsPassword)
            {
                text_password1.Visibility = Visibility.Visible;
                text_password2.Visibility = Visibility.Visible;

                text_value1.Visibility = Visibility.Hidden;
                text_value2.Visibility = Visibility.Hidden;

                text_password1.Focusable = true;
                Keyboard.Focus(text_password1);
            }
            else
            {
                text_password1.Visibility = Visibility.Hidden;
                text_password2.Visibility = Visibility.Hidden;

                text_value1.Visibility = Visibility.Visible;
                text_value2.Visibility = Visibility.Visible;

                text_value1.Focusable = true;
                Keyboard.Focus(text_value1);
                text_value1.SelectAll();
            }
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            if (IsPassword)
            {
                InputValue1 = text_password1.Password;
                InputValue2 = text_password2.Password;
            }
            else
            {
                InputValue1 = text_value1.Text;
                InputValue2 = text_value2.Text;
            }
            
            DialogResult = true;
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
