// Stand-in for the Microsoft.WindowsAPICodePack library: only the members this program uses.
namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    public abstract class CommonFileDialogControl
    {
        protected CommonFileDialogControl(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class CommonFileDialogCheckBox : CommonFileDialogControl
    {
        public CommonFileDialogCheckBox(string name, string text, bool isChecked) : base(text)
        {
            IsChecked = isChecked;
        }

        public bool IsChecked { get; set; }
    }
}
