// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box that selects all its text when it gets the focus.
    /// </summary>
    public class AutoSelectTextBox : TextBox
    {
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            SelectAll();
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The click that focuses the box does not place the caret, so the selection stays.
            if (!IsKeyboardFocusWithin)
            {
                Focus();
                e.Handled = true;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }
    }
}
