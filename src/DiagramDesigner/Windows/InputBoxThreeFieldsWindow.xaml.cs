/*
 * Modal three-field input dialog: the caller assigns the caption, label and default fields and
 * then shows the window, and Window_Loaded copies them into the controls and focuses the first
 * box. OK copies the three boxes into InputValue1–3 and sets DialogResult to true, while Cancel
 * sets it to false. Setting DialogResult closes a window shown with ShowDialog, so the InputValue
 * fields mean something only after a true result.
 */
using System.Windows;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.ViewModels;
using MVVM_Framework;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Interaction logic for InputBoxThreeFieldsWindow.xaml
    /// </summary>
    public partial class InputBoxThreeFieldsWindow : Window
    {
        public string FormCaption = "";
        public string LabelCaption1 = "";
        public string LabelCaption2 = "";
        public string LabelCaption3 = "";
        public string DefaultValue1 = "";
        public string DefaultValue2 = "";
        public string DefaultValue3 = "";

        /// <summary>
        /// These stay empty strings unless OK is clicked.
        /// </summary>
        public string InputValue1 = "";
        public string InputValue2 = "";
        public string InputValue3 = "";

        public InputBoxThreeFieldsWindow()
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

            label_caption3.Text = LabelCaption3;
            text_value3.Text = DefaultValue3;
            
            text_value1.Focusable = true;
            Keyboard.Focus(text_value1);
            // Selecting the default text lets the first keystroke replace it.
            text_value1.SelectAll();
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            InputValue1 = text_value1.Text;
            InputValue2 = text_value2.Text;
            InputValue3 = text_value3.Text;
            DialogResult = true;
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
