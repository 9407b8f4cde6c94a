/*
 * Provides a string-valued inline editor with extra properties for a separate tooltip string and
 * bold, italic and highlight flags, which this code-behind only stores. Editing follows an
 * IsEditing-gated flow: Enter or focus loss commits the TextBox text to its binding source, Escape
 * clears the flag without committing, and gaining focus while editing refreshes the text from the
 * source.
 */
namespace DiagramDesigner.UserControls {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;


    /// <summary>
    /// Логика взаимодействия для EditBoxLibrary.xaml
    /// </summary>
    public partial class EditBoxLibrary : UserControl
    {
        #region Value property

        /// <summary>
        /// Registered as string, so the getter's cast succeeds for any stored value, including
        /// null.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(EditBoxLibrary), new FrameworkPropertyMetadata());

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        #endregion

        #region ValueToolTip property

        /// <summary>
        /// A string kept separate from Value; the handlers below commit only the TextBox Text
        /// binding, so editing never changes it.
        /// </summary>
        public static readonly DependencyProperty ValueToolTipProperty =
            DependencyProperty.Register(nameof(ValueToolTip), typeof(string), typeof(EditBoxLibrary), new FrameworkPropertyMetadata());

        public string ValueToolTip
        {
            get => (string)GetValue(ValueToolTipProperty);
            set => SetValue(ValueToolTipProperty, value);
        }
        #endregion

        #region IsEditing property

        public static DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(EditBoxLibrary), new FrameworkPropertyMetadata(false));

        public bool IsEditing
        {
            get => (bool)GetValue(IsEditingProperty);
            set => SetValue(IsEditingProperty, value);
        } 
        #endregion

        #region IsBold property

        /// <summary>
        /// The style flags default to false and have no change callbacks, so any visual effect
        /// comes from bindings or triggers on them.
        /// </summary>
        public static DependencyProperty IsBoldProperty = DependencyProperty.Register(nameof(IsBold), typeof(bool), typeof(EditBoxLibrary), new FrameworkPropertyMetadata(false));

        public bool IsBold
        {
            get => (bool)GetValue(IsBoldProperty);
            set => SetValue(IsBoldProperty, value);
        }
        #endregion

        #region IsItalic property

        public static DependencyProperty IsItalicProperty = DependencyProperty.Register(nameof(IsItalic), typeof(bool), typeof(EditBoxLibrary), new FrameworkPropertyMetadata(false));

        public bool IsItalic
        {
            get => (bool)GetValue(IsItalicProperty);
            set => SetValue(IsItalicProperty, value);
        }
        #endregion

        #region IsHighlight property

        /// <summary>
        /// Registered by a literal name and with no CLR wrapper, so it is read and set through
        /// GetValue, SetValue or bindings; its default is false.
        /// </summary>
        public static DependencyProperty IsHighlightProperty = DependencyProperty.Register("IsHighlight", typeof(bool), typeof(EditBoxLibrary), new FrameworkPropertyMetadata(false));

        #endregion

        public EditBoxLibrary()
        {
            InitializeComponent();
        }

        private void TextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (IsEditing)
            {
                // Clearing the flag before committing makes a later focus loss or keypress in the
                // same edit a no-op.
                IsEditing = false;
                FrameworkElement frameworkElement = sender as FrameworkElement;
                BindingExpression binding = frameworkElement.GetBindingExpression(TextBox.TextProperty);
                if (binding is not null)
                    binding.UpdateSource();
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits and ends editing; Escape only ends it, so when the box then loses
            // focus the guard is false and the typed text is never pushed.
            if(IsEditing && e.Key == Key.Return)
            {
                IsEditing = false;
                TextBox textBox = sender as TextBox;
                BindingExpression binding = textBox.GetBindingExpression(TextBox.TextProperty);
                // UpdateSource writes the current Text back through the binding; it is skipped
                // when Text is unbound.
                if (binding is not null)
                    binding.UpdateSource();
            }
            else if (IsEditing && e.Key == Key.Escape)
            {
                IsEditing = false;
            }
        }

        private void TextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (IsEditing)
            {
                TextBox textBox = sender as TextBox;
                BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                // UpdateTarget pulls the source value into Text, so an edit starts from the stored
                // value rather than from text left by an earlier cancel.
                if (bindingExpression is not null)
                    bindingExpression.UpdateTarget();
            }
        }

    }
}
