// Stand-in for the Fluent.Ribbon library: only the members this program uses.
using System.Windows;

namespace Fluent
{
    /// <summary>
    /// A ribbon button; here a plain WPF button that shows its header as its content.
    /// </summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(Button), new PropertyMetadata(null, OnHeaderChanged));

        /// <summary>
        /// The text of the button.
        /// </summary>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Button)d).Content = e.NewValue;
        }
    }

    /// <summary>
    /// A ribbon split button; here a <see cref="Button"/>.
    /// </summary>
    public class SplitButton : Button
    {
    }

    /// <summary>
    /// A ribbon menu item; here a plain WPF menu item.
    /// </summary>
    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }
}
