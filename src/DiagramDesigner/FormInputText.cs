using System.Drawing;
using System.Windows.Forms;

namespace DiagramDesigner
{
    /// <summary>
    /// Dialog that takes a pasted text: a caption over a multiline text box, OK and Cancel. OK
    /// closes with DialogResult.OK only when text was entered.
    /// </summary>
    public class FormInputText : Form
    {
        private readonly TextBox textBox;

        protected FormInputText(string title, string caption)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 320);
            MinimumSize = new Size(320, 200);
            MinimizeBox = false;
            ShowInTaskbar = false;

            var label = new Label() { Text = caption, Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
            textBox = new TextBox() { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsTab = true, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10F) };
            var buttonOk = new Button() { Text = "OK", Size = new Size(75, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ClientSize.Width - 164, 6) };
            var buttonCancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(75, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ClientSize.Width - 83, 6) };
            var panel = new Panel() { Dock = DockStyle.Bottom, Height = 35 };
            panel.Controls.Add(buttonOk);
            panel.Controls.Add(buttonCancel);
            buttonOk.Click += (sender, e) =>
            {
                if (textBox.Text.Trim().Length == 0) return;
                DialogResult = DialogResult.OK;
            };

            // The filled control is added first so that the docked label and panel keep their room.
            Controls.Add(textBox);
            Controls.Add(label);
            Controls.Add(panel);
            CancelButton = buttonCancel;
        }

        protected string InputText => textBox.Text;
    }
}
