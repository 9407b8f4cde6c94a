/*
 * Builds a welcome page and shows it in the view's browser. It copies an HTML template folder into
 * a temp folder, fills in recent-project placeholders in index.html, recolors main.css for the
 * dark theme when that is on, and then navigates to the generated index.html. The constructor
 * creates the view with this object as its DataContext, so Initialize can reach View.MainBrowser.
 * Each call rebuilds the temp folder from the template.
 */
using DiagramDesigner.Services;
using DiagramDesigner.Views;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DiagramDesigner.ViewModels
{
    internal class WelcomeViewModel : DiagramViewModel
    {
        public WelcomeView View { get; set; }

        public string Header { get; set; } = Languages.Properties.Resources.WelcomeTitle;

        public WelcomeViewModel(IPaletteService paletteService) : base(paletteService)
        {
            this.IsDiagram = false;

            this.View = new WelcomeView() { DataContext = this };
        }

        public void Initialize()
        {
            string languageCode = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            // The template folder is chosen by the two-letter culture code, such as "en"; the "en"
            // folder is used if no folder exists for it.
            string pageStart = Path.Combine(MainHelpers.Paths.PathDesigner, @"WelcomePage", languageCode);
            if (!Directory.Exists(pageStart))
                pageStart = Path.Combine(MainHelpers.Paths.PathDesigner, @"WelcomePage", "en");

            string pageFolder = Path.Combine(MainHelpers.Paths.PathWelcomePage, "temp");

            // Deleting a folder that does not exist throws, and the empty catch lets the first run
            // continue.
            try { Directory.Delete(pageFolder, true); } catch { };

            CopyDirectory(new DirectoryInfo(pageStart), new DirectoryInfo(pageFolder));

            string inxedFile = Path.Combine(pageFolder, "index.html");

            var pageText = File.ReadAllText(inxedFile, Encoding.UTF8);

            ReplaceLastProjects(ref pageText);

            File.WriteAllText(inxedFile, pageText, Encoding.UTF8);

            string mainCSS = Path.Combine(pageFolder, "main.css");

            var mainText = File.ReadAllText(mainCSS, Encoding.UTF8);

            if (Infrastructure.Settings.Instance.IsDarkTheme)
            {
                // This must run before the plain "color: #FFFFFF;" replacement below, which would
                // otherwise also match inside background-color declarations.
                mainText = mainText.Replace("background-color: #FFFFFF;", "background-color: #252525;");
                mainText = mainText.Replace("color: #FFFFFF;", "color: #DADADA;");
                mainText = mainText.Replace("#000000", "#F7F7F7");
                mainText = mainText.Replace("#1BA1DB", "#333333");
            }

            File.WriteAllText(mainCSS, mainText, Encoding.UTF8);

            if (MainHelpers.Paths.IsLorrotix)
            {
            }

            string uriPath = string.Format("file:///{0}", inxedFile);
            this.View.MainBrowser.Navigate(new Uri(uriPath));
        }

        private void CopyDirectory(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into it’s new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                // Overwrite is allowed because the target may still hold files if the earlier
                // delete failed.
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyDirectory(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Slot numbers start at 1. With two recent projects, {{{ProjectName1}}} and
        /// {{{ProjectName2}}} are filled, and slots 3 through 20 are replaced with empty strings so
        /// no raw placeholders remain.
        /// </summary>
        private void ReplaceLastProjects(ref string pageText)
        {
            int i = 1;

            pageText = pageText.Replace("{{{ProjectCount}}}", App.MainModel.LastTenProjects.Count.ToString());

            for (int j = 0; j < App.MainModel.LastTenProjects.Count; j++)
            {
                var filePath = App.MainModel.LastTenProjects[j];
                var head = Path.GetFileNameWithoutExtension(filePath);

                pageText = pageText.Replace("{{{ProjectName" + i.ToString() + "}}}", head);
                pageText = pageText.Replace("{{{ProjectPath" + i.ToString() + "}}}", filePath);
                // A slot holding a project gets "x" as its delete marker. Empty slots get "", so
                // they show no delete control.
                pageText = pageText.Replace("{{{ProjectDelete" + i.ToString() + "}}}", "x");

                i++;
            }
            // j starts at i and both increase together, so i names the same slot as j.
            for (int j = i; j <= 20; j++)
            {
                pageText = pageText.Replace("{{{ProjectName" + i.ToString() + "}}}", "");
                pageText = pageText.Replace("{{{ProjectPath" + i.ToString() + "}}}", "");
                pageText = pageText.Replace("{{{ProjectDelete" + i.ToString() + "}}}", "");

                i++;
            }
        }
    }
}
