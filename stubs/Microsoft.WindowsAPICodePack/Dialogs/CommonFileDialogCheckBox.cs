// Stand-in for the Microsoft.WindowsAPICodePack library: only the members this program uses.
namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    public abstract class CommonFileDialogControl
    {
        protected CommonFileDialogControl(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }

        public string Text { get; }
    }

    public class CommonFileDialogCheckBox : CommonFileDialogControl
    {
        public CommonFileDialogCheckBox(string name, string text, bool isChecked) : base(name, text)
        {
            IsChecked = isChecked;
        }

        public bool IsChecked { get; set; }
    }
}
