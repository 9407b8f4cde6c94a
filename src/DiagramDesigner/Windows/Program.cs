/*
 * Dialog for choosing the Word template path used for PDD generation, kept in the shared settings
 * singleton. On load, an empty stored path is replaced by the default and shown in the text box.
 * Browsing only changes the text box. Generate writes the text back to settings, saves them and
 * closes with a true result, while Cancel closes with false.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.ViewModels;
using Forms = System.Windows.Forms;
using SherpaGit;
using DiagramDesigner.Services;
using System.Windows.Threading;
using EditMyBlocks;
using Window = System.Windows.Window;

namespace DiagramDesigner.Windows
{
    public partial class PddGeneratorWindow : Window
    {
        public PddGeneratorWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;

            // Writing the default into settings here means Generate saves it even if the user
            // never browses.
            if (Infrastructure.Settings.Instance.FilePDDTemplate.IsEmpty())
                Infrastructure.Settings.Instance.FilePDDTemplate = MainHelpers.Paths.FilePddGeneratorTemplateDefault;

            text_filetemplate.Text = Infrastructure.Settings.Instance.FilePDDTemplate;
        }

        private void butSelectTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.Multiselect = true;

                var ext = Variables.DiagramExtension;
                dialog.Filter = "Word files (*.docx)|*.docx";
                // ShowDialog returns a nullable bool, so only an explicit true updates the text.
                if (dialog.ShowDialog() == true)
                    text_filetemplate.Text = (dialog.FileName);
            }
            catch (Exception) { }
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = false;
        }

        private void but_generate_Click(object sender, RoutedEventArgs e)
        {
            // Whatever the text box holds, picked or typed, is stored unchecked.
            Infrastructure.Settings.Instance.FilePDDTemplate = text_filetemplate.Text;
            Infrastructure.Settings.Instance.Save();
            DialogResult = true;
        }
    }
}
