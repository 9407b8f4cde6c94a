using DiagramDesigner.ViewModels;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DiagramDesigner
{
    /// <summary>
    /// Adds a reference to the project: an assembly name (such as System.Drawing) or, picked with
    /// Browse, a path to an external .dll. OK adds it to References and closes with
    /// DialogResult.OK; an empty entry or one already in the list closes with Cancel.
    /// </summary>
    internal class FormAddReference : Form
    {
        private readonly TextBox textReference = new TextBox();

        public ReferencesFolder References { get; set; } = null;

        public FormAddReference()
        {
            Text = Languages.Properties.Resources.NameReferences;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 100);

            var label = new Label { Text = "Assembly name or file:", Location = new Point(12, 12), AutoSize = true };
            textReference.Location = new Point(12, 34);
            textReference.Width = 400;
            var buttonBrowse = new Button { Text = "Browse...", Location = new Point(420, 32), Width = 88 };
            buttonBrowse.Click += ButtonBrowse_Click;
            var buttonOk = new Button { Text = "OK", Location = new Point(332, 66), Width = 88 };
            buttonOk.Click += ButtonOk_Click;
            var buttonCancel = new Button { Text = "Cancel", Location = new Point(420, 66), Width = 88, DialogResult = DialogResult.Cancel };

            Controls.AddRange(new Control[] { label, textReference, buttonBrowse, buttonOk, buttonCancel });
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }

        private void ButtonBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "Assemblies (*.dll)|*.dll|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) textReference.Text = dialog.FileName;
            }
        }

        private void ButtonOk_Click(object sender, EventArgs e)
        {
            string value = textReference.Text.Trim();
            // A path must point at an existing file; a plain name is taken as it is.
            if (value.Contains("\\") && !File.Exists(value))
            {
                MessageBox.Show(this, value, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (value.Length == 0 || References == null || References.GetItem(value) != null)
            {
                DialogResult = DialogResult.Cancel;
                return;
            }
            References.Items.Add(new ReferencesItem(value));
            DialogResult = DialogResult.OK;
        }
    }
}
