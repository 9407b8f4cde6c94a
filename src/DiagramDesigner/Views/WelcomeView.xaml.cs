/*
 * Intercepts navigation in the welcome page's embedded WinForms browser and turns special URL
 * prefixes into application actions: opening files, running named commands or opening a path. For
 * each of these the navigation is cancelled; any other URL navigates normally. Files are
 * dispatched by extension, either opening them as a project or adding a diagram to the project.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Interaction logic for WelcomeView.xaml
    /// </summary>
    public partial class WelcomeView
    {
        public WelcomeView()
        {
            InitializeComponent();
        }

        private void MainBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string hash = e.Url.ToString();

            // "open:A" must be tested before "open:", which also matches it; both strip their
            // prefix and call OpenFiles.
            if (hash.StartsWith("open:A"))
            {
                OpenFiles(hash.Substring("open:A".Length));
                e.Cancel = true;
            }
            else if (hash.StartsWith("open:"))
            {
                OpenFiles(hash.Substring("open:".Length));
                e.Cancel = true;
            }
            else if (hash.StartsWith("command:"))
            {
                RunCommand(hash.Substring("command:".Length));
                e.Cancel = true;
            }
            else if (hash.StartsWith("openpath:"))
            {
                App.MainModel.OpenPath(hash.Substring("openpath:".Length));
                e.Cancel = true;
            }
        }

        private void OpenFiles(string value)
        {
            value = value.Replace("/", "\\");
            // Values shorter than two characters are ignored, since the next check reads value[1].
            if (value.Length < 2) return;

            // A drive letter ("C:") or a UNC prefix ("\\") marks an absolute path. For example,
            // "samples\a.sherpax" is resolved against the parent of the application's startup
            // folder.
            if ((value[1] != ':') && !value.StartsWith("\\\\"))
            {
                //This is not a 'real' path. It should be handled relative to application.
                value = Path.Combine(Path.GetDirectoryName(Application.StartupPath), value);
            }

            string extProject = Models.Globals.Variables.ProjectExtension;
            string extDiagram = Models.Globals.Variables.DiagramExtension;
            string extWorkflow = "sherpax";
            string ext = Path.GetExtension(value);
            // The workflow and project extensions both open as a project, a diagram file is added
            // to the project, and any other extension does nothing.
            if (ext.Equals("." + extWorkflow, StringComparison.OrdinalIgnoreCase))
            {
                App.MainModel.OpenProject(value);
                return;
            }
            if (ext.Equals("." + extProject, StringComparison.OrdinalIgnoreCase))
            {
                App.MainModel.OpenProject(value);
                return;
            }
            if (ext.Equals("." + extDiagram, StringComparison.OrdinalIgnoreCase))
            {
                App.MainModel.AddToProjectFromFile(null, value);
                return;
            }

        }

        /// <summary>
        /// Unknown commands are ignored. For RemoveProjectList, the text after the command name is
        /// passed on, so "RemoveProjectList3" passes "3".
        /// </summary>
        private void RunCommand(string value)
        {
            if (value == "NewProject")
            {
                App.MainModel.NewProject();
            }
            else if (value == "OpenFiles")
            {
                App.MainModel.OpenFiles();
            }

            else if (value == "CloneRepo")
            {
                App.MainModel.OnGitCloneRepo();
            }

            else if (value.StartsWith("RemoveProjectList"))
            {
                App.MainModel.OnRemoveProjectList(value.Replace("RemoveProjectList", ""));
            }




        }

    }
}
