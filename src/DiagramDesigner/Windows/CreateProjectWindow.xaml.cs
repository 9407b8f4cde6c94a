using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs;
using MainHelpers;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Interaction logic for CreateProjectWindow.xaml
    /// </summary>
    public partial class CreateProjectWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Set only when OK succeeds: the full path of the project file to create and the chosen
        /// template index.
        /// </summary>
        public string FullPathProject = "";
        public int CreateWithIndex = -1;

        public CreateProjectWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The box is checked before the text boxes are filled, so the first help text already
            // includes the project subfolder.
            check_createdirectory.IsChecked = true;
            FillData();
            text_projectname.Text = Languages.Properties.Resources.NewProject;
            SetRadioCreateWith();
            text_projectname.Focusable = true;
            Keyboard.Focus(text_projectname);
            text_projectname.SelectAll();
        }

        private void SetRadioCreateWith()
        {
            // Indexes 1 to 4 match GetRadioCreateWith; any other stored value leaves every radio
            // button unchecked.
            if (Settings.Instance.CreateWithIndex == 1)
                radio_createblank.IsChecked = true;
            else if (Settings.Instance.CreateWithIndex == 2)
                radio_createframework.IsChecked = true;
            else if (Settings.Instance.CreateWithIndex == 3)
                radio_createuipath.IsChecked = true;
            else if (Settings.Instance.CreateWithIndex == 4)
                radio_createblueprism.IsChecked = true;
        }

        private void FillData()
        {
            try
            {
                text_location.Items.Clear();
                // The default projects folder is added to the saved list, if missing, so the list
                // always has at least one entry.
                AddDefaultProjectLocation();
                foreach (var item in Settings.Instance.CreateProjectPaths)
                {
                    text_location.Items.Add(item);
                }
                // Selects the most recent location, since AddLastPath keeps the last used path at
                // index 0.
                text_location.SelectedIndex = 0;
            }
            catch
            {

            }
        }

        private void AddDefaultProjectLocation()
        {
            if (Settings.Instance.CreateProjectPaths.Contains(Paths.PathProjects))
                return;
            Settings.Instance.CreateProjectPaths.Add(Paths.PathProjects);
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The typed location is saved as most recent before creating the folder, so it is
                // remembered even if creation fails.
                AddLastPath(text_location.Text);
                var ThisProjectPath = GetFullPath();
                // CreateDirectory does nothing if the folder already exists, so an existing folder
                // is reused rather than rejected.
                Directory.CreateDirectory(ThisProjectPath);
                // Example: location C:\P, name Demo, subfolder on gives
                // C:\P\Demo\Demo.<ProjectExtension>.
                FullPathProject = Path.Combine(ThisProjectPath, $"{text_projectname.Text}.{Variables.ProjectExtension}");
                CreateWithIndex = GetRadioCreateWith();
                Settings.Instance.CreateWithIndex = CreateWithIndex;
                Settings.Instance.Save();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ClassSystem.MessageError(this, ex.Message);
            }
        }

        private int GetRadioCreateWith()
        {
            if (radio_createblank.IsChecked ?? false)
                return 1;
            if (radio_createframework.IsChecked ?? false)
                return 2;
            if (radio_createuipath.IsChecked ?? false)
                return 3;
            if (radio_createblueprism.IsChecked ?? false)
                return 4;

            // Falls back to blank when no option is checked.
            return 1;
        }

        private void AddLastPath(string text)
        {
            // Removing before inserting keeps each path in the list only once, moved to the front.
            if (Settings.Instance.CreateProjectPaths.Contains(text))
                Settings.Instance.CreateProjectPaths.Remove(text);
            Settings.Instance.CreateProjectPaths.Insert(0, text);
            Settings.Instance.Save();
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void text_location_TextChanged(object sender, TextChangedEventArgs e)
        {
            FillLocationHelp();
        }

        private void text_location_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FillLocationHelp();
        }

        private void FillLocationHelp()
        {
            try
            {
                var thisLocation = GetFullPath();
                text_viewlocation.Text = string.Format(Languages.Properties.Resources.CreateProjectLocationHelp, thisLocation);
                text_viewlocation2.Text = "";
                if (check_createdirectory.IsChecked ?? false)
                {
                    // This is only a warning; OK still goes ahead when the folder exists.
                    if (Directory.Exists(thisLocation))
                    {
                        text_viewlocation2.Text = Languages.Properties.Resources.DirectoryAlreadyExists;
                    }
                }
            }
            catch
            {
            }
        }

        private string GetFullPath()
        {
            var p1 = text_location.Text;
            var p2 = "";
            if (check_createdirectory.IsChecked ?? false)
            {
                p2 = text_projectname.Text;
            }
            // The trailing " " segment makes Combine add a separator after the last part; Trim
            // then removes the space, so the result ends with a separator. Example: C:\P and Demo
            // give C:\P\Demo\.
            return Path.Combine(p1, p2, " ").Trim();
        }

        private void check_createdirectory_Checked(object sender, RoutedEventArgs e)
        {
            FillLocationHelp();
        }

        private void text_projectname_TextChanged(object sender, TextChangedEventArgs e)
        {
            FillLocationHelp();
        }

        private void but_location_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                try
                {
                    // Setting InitialDirectory to text that is not a valid folder can throw, so a
                    // failure here must not stop the picker from opening.
                    dialog.InitialDirectory = text_location.Text;
                }
                catch { }
                if (dialog.ShowDialog(new WindowInteropHelper(this).Handle) != CommonFileDialogResult.Ok)
                    return;
                text_location.Text = dialog.FileName;
            }
            catch
            {
            }
        }

        private void check_createdirectory_Unchecked(object sender, RoutedEventArgs e)
        {
            FillLocationHelp();
        }
    }
}
