// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>
    /// A control whose template is one text box (PART_TextBox, Themes/Generic.xaml) bound to Text;
    /// focus given to the control passes to that box.
    /// </summary>
    public abstract class InputBase : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(InputBase), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((InputBase)d).OnTextChanged((string)e.NewValue)));

        static InputBase()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(InputBase), new FrameworkPropertyMetadata(typeof(InputBase)));
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        protected abstract void OnTextChanged(string text);

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this && GetTemplateChild("PART_TextBox") is TextBox box)
            {
                box.Focus();
                box.SelectAll();
            }
        }
    }

    public delegate void ItemSelectionChangedEventHandler(object sender, ItemSelectionChangedEventArgs e);

    /// <summary>
    /// Raised by CheckComboBox when an item is checked or unchecked.
    /// </summary>
    public class ItemSelectionChangedEventArgs : RoutedEventArgs
    {
        public ItemSelectionChangedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }
}
