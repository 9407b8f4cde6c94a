using System.IO;
using System.Windows;
using System.Windows.Controls;
using DiagramDesigner.Models;
using PSHelpers;
using MahApps.Metro.Controls;
using MainHelpers;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Interaction logic for AddWebLinkWindow.xaml
    /// </summary>
    public partial class AddWebLinkWindow : MetroWindow
    {
        /// <summary>
        /// Holds the name and URL the caller reads back after DialogResult is true; in edit mode
        /// the caller sets them before showing so Loaded can prefill the fields.
        /// </summary>
        public string FileName { get; set; } = "";
        public string UrlLink { get; set; } = "";
        public bool UrlLinkUpdateOpenProject { get; set; } = false;
        public bool UrlLinkUpdatePublish { get; set; } = false;
        public bool IsEdit { get; set; } = false;

        public AddWebLinkWindow()
        {
            InitializeComponent();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // In edit mode name and URL are shown read-only, so only the two update options can
            // change.
            if (IsEdit)
            {
                text_name.Text = FileName;
                text_name.IsEnabled = false;

                text_weblink.Text = UrlLink;
                text_weblink.IsEnabled = false;

                check_WebLinkUpdateOpenProject.IsChecked = UrlLinkUpdateOpenProject;
                check_WebLinkUpdatePublish.IsChecked = UrlLinkUpdatePublish;
                Title = Languages.Properties.Resources.AddWebLinkWindowTitleEdit;
            }
            else
            {
                Title = Languages.Properties.Resources.AddWebLinkWindowTitle;
            }
        }

        private void but_test_Click(object sender, RoutedEventArgs e)
        {
            // The test uses the current text boxes rather than the last confirmed values, so the
            // fields are copied into the properties first.
            SaveSetting();
            try
            {
                // The test download lands in the temp data folder under the entered name, not in
                // the project.
                var fileOut = Path.Combine(Paths.PathTempData, FileName);
                using (var downloader = ClassWebClient.Create())
                {
                    downloader.MyDownloadFile(UrlLink, fileOut);
                    // A failed download is reported through IsError rather than an exception, so
                    // it has to be checked here to show the status code.
                    if (downloader.IsError)
                    {
                        ClassSystem.MessageError(this, $"{downloader.StatusCode} : {downloader.ErrorString}");
                        App.cLog.Error($"{downloader.StatusCode} : {downloader.ErrorString}");
                        return;
                    }
                    ClassSystem.MessageInfo(this, Languages.Properties.Resources.VerifySuccess);
                }
            }
            catch
            {

            }
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            SaveSetting();
            // OK keeps the dialog open while either name or URL is empty; the values are still
            // copied into the properties.
            if (FileName.IsEmpty() || UrlLink.IsEmpty()) return;
            DialogResult = true;
        }

        private void SaveSetting()
        {
            FileName = text_name.Text;
            UrlLink = text_weblink.Text;
            UrlLinkUpdateOpenProject = check_WebLinkUpdateOpenProject.IsChecked ?? false;
            UrlLinkUpdatePublish = check_WebLinkUpdatePublish.IsChecked ?? false;
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
