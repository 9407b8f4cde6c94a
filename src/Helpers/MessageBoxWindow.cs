using System.Windows;

namespace Helpers
{
    /// <summary>
    /// The program's message box for WPF windows: shown over its owner window.
    /// </summary>
    public static class MessageBoxWindow
    {
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            if (owner == null || !owner.IsLoaded)
                return MessageBox.Show(text, caption, button, image);
            return MessageBox.Show(owner, text, caption, button, image);
        }
    }
}
