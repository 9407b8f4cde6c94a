/*
 * Modal single-value input dialog with an optional check box, for plain text or a password. The
 * caller sets FormCaption, LabelCaption, DefaultValue, IsPassword and optionally CheckOptionTitle,
 * then calls ShowDialog. Window_Loaded copies these into the controls, switches between the text
 * box and the password box, and focuses the visible one. OK stores the entered value in InputValue
 * and the check box state in CheckOptionChecked, then sets DialogResult to true.
 */
using System.Windows;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.ViewModels;
using MVVM_Framework;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DiagramDesigner.Windows
{
    public partial class InputBoxWindow : Window
    {
        public string FormCaption = "";
        public string LabelCaption = "";
        public string DefaultValue = "";
        public string CheckOptionTitle = "";
        public bool IsPassword = false;

        public string InputValue = "";
        public bool CheckOptionChecked = false;
    

        public InputBoxWindow()
        {
            InitializeComponent();
            DataContext = this;
        }
      
        /// <summary>
        /// Centers the window on screen, then shows it modally and returns its DialogResult.
        /// </summary>
        internal bool? ShowDialog(MVVM_Framework.ViewModelBase viewModel)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return ShowDialog();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = FormCaption;
            label_caption.Text = LabelCaption;
            text_name.Text = DefaultValue;
            // In password mode DefaultValue still goes only to the hidden text box, so the
            // password box starts empty.
            if (IsPassword)
            {
                text_password.Visibility = Visibility.Visible;
                text_name.Visibility = Visibility.Hidden;

                text_password.Focusable = true;
                Keyboard.Focus(text_password);
            }
            else
            {
                text_password.Visibility = Visibility.Hidden;
                text_name.Visibility = Visibility.Visible;

                text_name.Focusable = true;
                Keyboard.Focus(text_name);
                text_name.SelectAll();
            }

            // The check box is made visible only when a title is given; otherwise its visibility
            // stays as the markup sets it.
            if (CheckOptionTitle.IsNotEmpty())
            {
                check_option.Content = CheckOptionTitle;
                check_option.Visibility = Visibility.Visible;
            }
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            if(IsPassword)
                InputValue = text_password.Password;
            else
                InputValue = text_name.Text;

            // Read even when the check box is not shown, and an unset (null) state counts as
            // false.
            CheckOptionChecked = check_option.IsChecked.GetValueOrDefault();
            DialogResult = true;
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
 
    }
}
