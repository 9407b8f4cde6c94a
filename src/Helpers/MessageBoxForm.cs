using System.Windows.Forms;

namespace Helpers
{
    /// <summary>
    /// The program's message box for Windows Forms: shown over its owner form.
    /// </summary>
    public static class MessageBoxForm
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
