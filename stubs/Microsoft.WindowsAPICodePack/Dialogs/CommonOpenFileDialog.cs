// Stand-in for the Microsoft.WindowsAPICodePack library: only the members this program uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    /// <summary>
    /// Picks a folder (FolderBrowserDialog) or one or more files (OpenFileDialog). The check boxes
    /// in Controls are asked as yes/no questions after the user has picked.
    /// </summary>
    public class CommonOpenFileDialog
    {
        List<string> fileNames = new List<string>();

        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public string InitialDirectory { get; set; }

        public Collection<CommonFileDialogControl> Controls { get; } = new Collection<CommonFileDialogControl>();

        public string FileName => fileNames.FirstOrDefault();

        public IEnumerable<string> FileNames => fileNames;

        public CommonFileDialogResult ShowDialog(Window window)
        {
            return ShowDialog(window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle);
        }

        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            var owner = ownerWindowHandle == IntPtr.Zero ? null : new OwnerWindow(ownerWindowHandle);
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = InitialDirectory ?? "" })
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return CommonFileDialogResult.Cancel;
                    fileNames = new List<string> { dialog.SelectedPath };
                }
            }
            else
            {
                using (var dialog = new OpenFileDialog { InitialDirectory = InitialDirectory ?? "", Multiselect = Multiselect })
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return CommonFileDialogResult.Cancel;
                    fileNames = dialog.FileNames.ToList();
                }
            }
            foreach (var checkBox in Controls.OfType<CommonFileDialogCheckBox>())
            {
                checkBox.IsChecked = System.Windows.Forms.MessageBox.Show(owner, checkBox.Text, "", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    checkBox.IsChecked ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            return CommonFileDialogResult.Ok;
        }

        class OwnerWindow : System.Windows.Forms.IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
