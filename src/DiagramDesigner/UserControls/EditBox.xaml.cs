/*
 * Provides an inline-editable value control whose IsEditing flag controls how its TextBox commits
 * edits. Enter or losing focus pushes the text to the bound source, Escape ends editing without
 * pushing, and gaining focus while editing reloads the text from the source. Each handler clears
 * IsEditing before acting, so only the first such event in an edit takes effect.
 */
namespace DiagramDesigner.UserControls {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;


    /// <summary>
    /// Логика взаимодействия для EditBox.xaml
    /// </summary>
    public partial class EditBox : UserControl
    {
        #region Value property

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(object), typeof(EditBox), new FrameworkPropertyMetadata());

        public object Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        #endregion


        #region IsEditing property

        /// <summary>
        /// Defaults to false; the handlers below act only while it is true, and every exit path
        /// sets it back to false.
        /// </summary>
        public static DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(EditBox), new FrameworkPropertyMetadata(false));

        public bool IsEditing
        {
            get => (bool)GetValue(IsEditingProperty);
            set => SetValue(IsEditingProperty, value);
        } 
        #endregion

        public EditBox()
        {
            InitializeComponent();
        }

        private void TextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (IsEditing)
            {
                // Clearing the flag first means a repeated focus loss or keypress in the same edit
                // is ignored, so the text is committed once.
                IsEditing = false;
                FrameworkElement frameworkElement = sender as FrameworkElement;
                BindingExpression binding = frameworkElement.GetBindingExpression(TextBox.TextProperty);
                // GetBindingExpression returns null when Text has no binding, and then there is
                // nothing to commit.
                if (binding is not null)
                    binding.UpdateSource();
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if(IsEditing && e.Key == Key.Return)
            {
                IsEditing = false;
                TextBox textBox = sender as TextBox;
                BindingExpression binding = textBox.GetBindingExpression(TextBox.TextProperty);
                if (binding is not null)
                    binding.UpdateSource();
            }
            else if (IsEditing && e.Key == Key.Escape)
            {
                // Escape only clears the flag; with IsEditing already false, the following focus
                // loss skips UpdateSource, so the typed text is not pushed to the source.
                IsEditing = false;
            }
        }

        private void TextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (IsEditing)
            {
                TextBox textBox = sender as TextBox;
                BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                // UpdateTarget copies the current source value into Text, replacing any text left
                // over from a cancelled edit.
                if (bindingExpression is not null)
                    bindingExpression.UpdateTarget();
            }
        }
    }
}
