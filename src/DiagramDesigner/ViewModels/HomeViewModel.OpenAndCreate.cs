using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using MVVM_Framework;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Windows;
using MainHelpers;
using System.Xml.Linq;

namespace DiagramDesigner.ViewModels
{
    internal partial class HomeViewModel : ViewModelBase
    {
        #region Arguments Processed

        public void ArgBlocksFileProcessed(string path)
        {
            try
            {
                // Read and parse failures reach the catch below and are only logged, so the user
                // sees no message.
                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);

                XElement xel = XElement.Parse(json);
                object obj = xel.FromXElement();
                // Content that parses but is not a BlockList is dropped without a log entry and
                // without opening a diagram.
                if (!(obj is BlockList))
                    return;
                
                BlockList blocks = obj as BlockList;
                
                NewDiagram();

                // Queued at Render priority so the tab created by NewDiagram is in place before
                // the blocks are added to it.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    ProcessBlockList(blocks);

                    // Queued again from inside the first callback, so auto-placement runs only
                    // after ProcessBlockList has finished.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                    {
                        App.MainModel.CurrentTabItem.Content.OnAutoPlacementBlocksProcessed();
                    }));
                }));
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
        }

        public void ArgOpenFileProcessed(string path, bool questionOpen = false)
        {
            try
            {
                // Missing files and unknown extensions do nothing, and any exception is swallowed,
                // so a bad argument never shows a message.
                FileInfo fileInfo = new FileInfo(path);
                if (fileInfo != null && fileInfo.Exists)
                {
                    string project_ext = Variables.ProjectExtension;
                    string diagram_ext = Variables.DiagramExtension;

                    string ext = fileInfo.Extension;
                    // A solution file closes the open work only when questionOpen is set.
                    // Otherwise OpenProject is called directly, and OpenProjectInternal closes
                    // everything itself through CloseAll.
                    if (ext.Equals(".sherpax", StringComparison.OrdinalIgnoreCase))
                    {
                        if (questionOpen)
                        {
                            if (!CloseAll())
                                return;
                        }
                        OpenProject(fileInfo.FullName);
                    }
                    else if (ext.Equals("." + project_ext, StringComparison.OrdinalIgnoreCase))
                    {
                        // A project file asks for confirmation only when questionOpen is set and
                        // the current project has content. An empty project is replaced without
                        // asking.
                        if (questionOpen)
                        {
                            if (!Project.IsEmptyProject)
                            {
                                string message = string.Format(Languages.Properties.Resources.ArgsOpenProjectMessage, Path.GetFileNameWithoutExtension(path));
                                MessageBoxResult result_message = MessageBox.Show(message,
                                    Languages.Properties.Resources.ArgsOpenProjectTitle,
                                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                                if (result_message == MessageBoxResult.No)
                                    return;
                            }
                        }
                        // OpenProject only queues the open, so the file is loaded after this
                        // method returns.
                        OpenProject(fileInfo.FullName);
                    }
                    else if (ext.Equals("." + diagram_ext, StringComparison.OrdinalIgnoreCase))
                    {
                        // A diagram is added to the current project rather than replacing it, so
                        // no close or confirmation is needed.
                        AddToProjectFromFile(null, fileInfo.FullName);
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Operation item

        private void PasteTemplateIntoDiagram(FileViewModel template)
        {
            // The welcome tab has no diagram content to paste into.
            if (CurrentTabItem.IsWelcome)
                return;

            Template t = Library.CreateTemplate(template.File, true, true);
            // A null result from CreateTemplate means nothing is pasted, and the user is not told.
            if (t != null)
                CurrentTabItem.Content.PasteTemplate(t);
        }

        private void AddTemplateToProject(FileViewModel template)
        {
            string path = template.File.FullName;
            AddToProjectFromFile(null, path);
        }

        #endregion

        #region TabItem processed

        private void RemoveTabItemWelcome()
        {
            try
            {
                TabItem item = TabItemList.Where(t => t.IsWelcome).FirstOrDefault();
                if (item != null)
                {
                    TabItemList.Remove(item);
                }
            }
            catch { }

            // Если есть пустая вкладка - удаляем её
            try
            {
                // Stepping the index back after RemoveAt keeps the next item, which has shifted
                // into this slot, from being skipped.
                for (int index = 0; index < TabItemList.Count; index++)
                {
                    if (TabItemList[index] == null)
                    {
                        TabItemList.RemoveAt(index);
                        index--;
                    }
                }
            }
            catch { }
        }
        #endregion

        #region NewProject, OpenFiles, OpenSolution

        /// <summary>
        /// Создание Sherpa-solution (*.sherpax) и добавление проекта (*.sherpa).
        /// </summary>
        internal void NewSolution()
        {
            try
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Title = Languages.Properties.Resources.SolutionCreateTitle;
                dialog.Filter = Languages.Properties.Resources.SolutionFiles + " (*.sherpax)|*.sherpax|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
                dialog.InitialDirectory = Settings.Instance.PreviousDirectory;
                if (dialog.ShowDialog() != true)
                    return;

                // Both dialogs run before CloseAll, so cancelling either one leaves the open
                // solution untouched.
                Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog();
                openDialog.Title = Languages.Properties.Resources.SolutionAddProjectTitle;
                openDialog.Filter = Languages.Properties.Resources.ProjectFiles + " (*." + Variables.ProjectExtension + ")|*." + Variables.ProjectExtension + "|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
                openDialog.InitialDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
                if (openDialog.ShowDialog() != true)
                    return;

                // CloseAll returning false means the user declined to close unsaved work, so
                // creation stops before anything is reset.
                if (!CloseAll())
                    return;

                Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);

                ResetSolution();
                Solution.CreateEmpty(dialog.FileName);

                // When the project cannot be added, the new solution has been created in memory
                // but is never saved or added to the recent list.
                if (!Solution.AddProject(openDialog.FileName, true, saveAfterAdd: false))
                    return;

                Solution.Save();
                // Only the solution path goes into the recent list, not the project path.
                LastTenProjects.AddRemove(dialog.FileName);

                OpenLoadedSolutionTabs();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Создание нового проекта (*.sherpa).
        /// </summary>
        internal void NewProject()
        {
            try
            {
                // The rectangle is read but not used by this method.
                System.Drawing.Rectangle rectMain = App.GetMainWindowRect();
                CreateProjectWindow wnd = new CreateProjectWindow();
                wnd.Owner = System.Windows.Application.Current.MainWindow;
                if (wnd.ShowDialog() == true)
                {
                    // Queued at Render priority so the project is created after the dialog has
                    // closed and the main window has redrawn.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                    {
                        CreateProjectWithIndex(wnd.FullPathProject, wnd.CreateWithIndex);
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Шаблон создания проекта:
        /// </summary>
        /// <param name="fullPathProject">Полный путь к Проекту</param>
        private void CreateProjectWithIndex(string fullPathProject, int createWithIndex)
        {
            try
            {
                // Index 0 creates a project and runs the script generator. Index 1 creates a
                // project only. Index 2 copies the framework. Indices 3 and 4 start an external
                // converter. Any other value does nothing.
                if (createWithIndex == 0)
                {
                    if (!CloseAll())
                        return;

                    CreateProjectAndSave(fullPathProject);
                    OnScriptGenerator();
                }

                if (createWithIndex == 1)
                {
                    if (!CloseAll())
                        return;

                    CreateProjectAndSave(fullPathProject);
                }

                // Новый каркас
                if (createWithIndex == 2)
                {
                    if (!CloseAll())
                        return;

                    CopyFrameworks(fullPathProject);

                    OpenProject(fullPathProject);
                }

                // Конвертор UI-Path
                if (createWithIndex == 3)
                {
                    // The converters need the newer .NET runtime. Without it the user gets a log
                    // message and no process is started.
                    if (!ClassSystem.CheckDotNetInstalled())
                    {
                        AddLogMessage(Languages.Properties.Resources.NeedInstallDotNet8, true);
                        return;
                    }

                    // The project folder is created ahead of time so the external converter has a
                    // target directory. An empty path skips this step.
                    if (fullPathProject.IsNotEmpty())
                    {
                        // Create folder project
                        string path_first = Path.GetDirectoryName(fullPathProject);
                        Directory.CreateDirectory(path_first);
                    }

                    // The converter runs as a separate process. No project is opened here and this
                    // method does not wait for it.
                    System.Diagnostics.Process.Start(Paths.FileUiPathCnv);
                }

                // Конвертор Blue-Prism
                if (createWithIndex == 4)
                {
                    if (!ClassSystem.CheckDotNetInstalled())
                    {
                        AddLogMessage(Languages.Properties.Resources.NeedInstallDotNet8, true);
                        return;
                    }

                    if (fullPathProject.IsNotEmpty())
                    {
                        // Create folder project
                        string path_first = Path.GetDirectoryName(fullPathProject);
                        Directory.CreateDirectory(path_first);
                    }

                    System.Diagnostics.Process.Start(Paths.FileBluePrismCnv);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Languages.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CopyFrameworks(string fullPathProject)
        {
            try
            {
                string path_project = Path.GetDirectoryName(fullPathProject);
                string path_frameworks = Paths.PathFrameworks;

                // CreateDirectory does nothing when the folder already exists, so the copy always
                // has a target.
                Directory.CreateDirectory(path_project);
                ClassSystem.CopyFilesRecursively(path_frameworks, path_project);

                // The copied framework ships a project file with this fixed name. Renaming it to
                // the chosen path is what makes the following OpenProject find it.
                string fullpath_frw_project = Path.Combine(path_project, "Sherpa Enterprise Framework.sherpa");

                // File.Move throws if the chosen name already exists. The exception is swallowed,
                // and OpenProject is still called by the caller.
                File.Move(fullpath_frw_project, fullPathProject);
            }
            catch
            {
            }
        }

        private void CreateProjectAndSave(string fullPathProject)
        {
            // create empty project
            Project = new ProjectViewModel();
            // create empty solution
            ResetSolution();

            // create new diagram
            NewDiagram();

            // save info about create project
            CreateProject_FullPathProject = fullPathProject;
            // The main diagram is placed next to the project file, named from the localized
            // MainDiagram resource with the diagram extension.
            CreateProject_FullPathDiagram = Path.Combine(Path.GetDirectoryName(fullPathProject), Languages.Properties.Resources.MainDiagram + "." + Variables.DiagramExtension);

            //Save project and diagram
            SaveAll(false);

            // Auto-create solution when creating new project (without showing dialog)
            if (Project.ProjectFile != null)
            {
                // The solution is placed where GetSolutionPathForProject points, which is the same
                // place PrivateOpenProjectAsSolution looks later. This means reopening the project
                // finds this solution.
                string solution_path = GetSolutionPathForProject(Project.ProjectFile.FullName);
                // Resetting a second time discards the empty solution made earlier, so SaveAll
                // above never wrote into a solution file.
                ResetSolution();
                Solution.CreateEmpty(solution_path);
                Solution.AttachProject(Project, true, saveAfterAdd: false);
                Solution.Save();
                LastTenProjects.AddRemove(solution_path);
            }
        }

        /// <summary>
        /// Открытие проекта в корректном потоке 
        /// (путем добавления действия в очередь)
        /// </summary>
        /// <param name="path"></param>
        internal void OpenProject(string path)
        {
            // Queued at Background priority so the open runs after pending layout and render work
            // and outside the caller's stack.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                OpenProjectInternal(path);
                // Cleared after every queued open, even a failed or cancelled one, so argument
                // handling is not left marked as in progress.
                IsArgOpenFileProcessed = false;
            }));
        }

        /// <summary>
        /// Открытие проекта
        /// </summary>
        /// <param name="path"></param>
        private void OpenProjectInternal(string path)
        {
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // The .slnsherpa extension is accepted here and in OpenSolution, but
                // OpenFromFileName routes only .sherpax.
                if (ext == ".sherpax" || ext == ".slnsherpa")
                {
                    PrivateOpenSolution(path);
                    return;
                }

                // Extensions are compared in lower case, so the configured project and diagram
                // extensions match regardless of their case.
                if (ext == "." + Variables.ProjectExtension.ToLowerInvariant())
                {
                    PrivateOpenProjectAsSolution(path);
                    return;
                }

                if (ext == "." + Variables.DiagramExtension.ToLowerInvariant())
                {
                    OpenDiagram(path);
                    return;
                }

                System.Windows.MessageBox.Show(Languages.Properties.Resources.SelectedFileNotValidFile, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Languages.Properties.Resources.FileNotFound, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void PrivateOpenSolution(string path)
        {
            // Find diagram first tab for set breadcrumb
            TabItem tabDiagram = null;

            try
            {
                // The flag stays set for the whole open and is always reset in the finally block,
                // including on the early returns.
                IsOpenProject = true;

                FindBlockCache.Clear();
                ClearNavigation();

                // The existence check runs before CloseAll, so a missing file does not close the
                // current work.
                if (!File.Exists(path))
                {
                    System.Windows.MessageBox.Show(path, Languages.Properties.Resources.FileNotFound, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(path);

                if (!CloseAll())
                    return;

                ResetSolution();
                Solution.FromFile(path);

                // A solution with no active project still leaves Project non-null.
                Project = Solution.ActiveProject ?? new ProjectViewModel();

                OpenLoadedSolutionTabs();

                // The solution is added to the recent list first. Its own project paths are then
                // removed, so the list does not hold both a solution and its projects.
                LastTenProjects.AddRemove(path);
                RemoveSolutionProjectsFromRecent();

                // Set active tab the navigation (breadcrumb) after opening solution
                tabDiagram = TabItemList.FirstOrDefault(t => t.IsDiagram);
                if (tabDiagram != null)
                {
                    AddNavigation(tabDiagram);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Languages.Properties.Resources.FileNotFound, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                IsOpenProject = false;
            }
        }

        /// <summary>
        /// Opens a project file (*.sherpa) as a solution: opens the solution next to it when it exists, otherwise creates one from the project.
        /// </summary>
        private void PrivateOpenProjectAsSolution(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    System.Windows.MessageBox.Show(path, Languages.Properties.Resources.FileNotFound, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                string solutionPath = GetSolutionPathForProject(path);

                // An existing solution beside the project takes precedence. The project is then
                // opened only as part of that solution.
                if (File.Exists(solutionPath))
                {
                    PrivateOpenSolution(solutionPath);
                    return;
                }

                if (!CloseAll())
                    return;

                Settings.Instance.PreviousDirectory = Path.GetDirectoryName(path);

                Project = new ProjectViewModel();
                Project.FromFile(path);
                ResetSolution();
                Solution.CreateEmpty(solutionPath);
                Solution.AttachProject(Project, true, saveAfterAdd: false);
                // A failed save is ignored and the project still opens. The File.Exists check
                // below then keeps an unsaved solution out of the recent list.
                try
                {
                    Solution.Save();
                }
                catch
                {
                }
                // Project is reassigned from the solution so both refer to the same active project
                // object.
                Project = Solution.ActiveProject ?? new ProjectViewModel();

                OpenLoadedSolutionTabs();

                // Add recently opened solution only (created from project when missing), not the project file.
                if (File.Exists(solutionPath))
                {
                    LastTenProjects.AddRemove(solutionPath);
                    RemoveSolutionProjectsFromRecent();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Languages.Properties.Resources.FileNotFound, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void OpenDiagram(string path)
        {
            try
            {
                // A missing diagram gets a message here. Other failures while adding are reported
                // through the catch below.
                if (File.Exists(path))
                {
                    AddToProjectFromFile(null, path);
                }
                else
                    System.Windows.MessageBox.Show(path, Languages.Properties.Resources.FileNotFound, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, Languages.Properties.Resources.FileNotFound, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Removes entries with project file path (.sherpa) from the recent list so only solution files (.sherpax) are shown.
        /// </summary>
        private void RemoveSolutionProjectsFromRecent()
        {
            try
            {
                // Any null link in the chain, or no project files at all, leads to the early
                // return and leaves the recent list unchanged.
                var projectPaths = Solution?.LoadedProjects?
                    .Where(p => p?.ProjectFile != null)
                    .Select(p => p.ProjectFile.FullName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (projectPaths == null || projectPaths.Length == 0)
                {
                    return;
                }

                foreach (var projectPath in projectPaths)
                {
                    // Iterating backwards lets RemoveAt remove every duplicate without shifting
                    // the entries still to be checked.
                    for (int i = LastTenProjects.Count - 1; i >= 0; i--)
                    {
                        // Paths are compared ignoring case, which matches Windows file name rules.
                        if (string.Equals(LastTenProjects[i], projectPath, StringComparison.OrdinalIgnoreCase))
                        {
                            LastTenProjects.RemoveAt(i);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        internal void OpenFiles()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            string extProject = Variables.ProjectExtension;
            string extDiagram = Variables.DiagramExtension;
            string extSolution = "sherpax";
            // Filter order is: solutions, projects, diagrams, all supported, all files. The
            // solution filter is the default.
            dialog.Filter = Languages.Properties.Resources.SolutionFiles + " (*." + extSolution + ")|*." + extSolution + "|" + Languages.Properties.Resources.ProjectFiles + " (*." + extProject + ")|*." + extProject + "|" + Languages.Properties.Resources.DiagramFiles + " (*." + extDiagram + ")|*." + extDiagram + "|" + Languages.Properties.Resources.SupportedFiles + " (*." + extSolution + ",*." + extProject + ",*." + extDiagram + ")|*." + extSolution + ";*." + extProject + ";*." + extDiagram + "|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
            dialog.InitialDirectory = Settings.Instance.PreviousDirectory;

            if (dialog.ShowDialog() == true)
            {
                OpenFromFileName(dialog.FileName);
            }
        }

        public void OpenFromFileName(string fileName)
        {
            try
            {
                string extProject = Variables.ProjectExtension;
                string extDiagram = Variables.DiagramExtension;
                string extSolution = "sherpax";

                // The directory is remembered before the extension is checked, so even a rejected
                // file updates the next dialog's start folder.
                Settings.Instance.PreviousDirectory = Path.GetDirectoryName(fileName);
                var extPath = Path.GetExtension(fileName);
                if (extPath.Equals("." + extSolution, StringComparison.OrdinalIgnoreCase))
                {
                    OpenProject(fileName);
                }
                else if (extPath.Equals("." + extProject, StringComparison.OrdinalIgnoreCase))
                {
                    OpenProject(fileName);
                }
                else if (extPath.Equals("." + extDiagram, StringComparison.OrdinalIgnoreCase))
                {
                    AddToProjectFromFile(null, fileName);
                }
                else
                {
                    System.Windows.MessageBox.Show(Languages.Properties.Resources.SelectedFileNotValidFile, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                // The stack trace is shown as the message and the exception text as the title.
                System.Windows.MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        internal void OpenSolution()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = Languages.Properties.Resources.SolutionFiles + " (*.sherpax;*.slnsherpa)|*.sherpax;*.slnsherpa|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
            dialog.InitialDirectory = Settings.Instance.PreviousDirectory;
            if (dialog.ShowDialog() == true)
            {
                OpenProject(dialog.FileName);
            }
        }

        #endregion

        #region AddProjectToSolution

        internal void AddProjectToSolution()
        {
            try
            {
                // A solution must already exist. A project cannot be added to an unsaved or empty
                // state.
                if (Solution == null || Solution.SolutionFile == null)
                {
                    System.Windows.MessageBox.Show(Languages.Properties.Resources.SolutionOpenOrCreateFirst, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string extProject = Variables.ProjectExtension;
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.Filter = Languages.Properties.Resources.ProjectFiles + " (*." + extProject + ")|*." + extProject + "|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
                dialog.InitialDirectory = Settings.Instance.PreviousDirectory;
                if (dialog.ShowDialog() != true)
                    return;

                Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);

                // A false result covers both a duplicate project and a project that could not be
                // opened. Both show the same message.
                if (!Solution.AddProject(dialog.FileName, true, saveAfterAdd: false))
                {
                    System.Windows.MessageBox.Show(Languages.Properties.Resources.SolutionProjectAlreadyAddedOrCannotOpen, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The main diagram is opened for the solution's active project, which AddProject
                // is relied on to have set.
                OpenMainDiagramForProject(Solution.ActiveProject);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion

        #region Find and replace item
        public void ShowFindReplaceItem(ClassFindReplaceControl.FindReplaceItem item, bool onlyLog = false)
        {
            try
            {
                if (!onlyLog)
                {
                    // A block ID takes precedence over the diagram header, so a match inside a
                    // block jumps to the block rather than the whole diagram.
                    if (item.BlockID.Length > 0)
                    {
                        ShowFindBlock(item.BlockID);
                    }
                    else if (item.DiagramHeader.Length > 0)
                    {
                        ShowDiagram(item.DiagramHeader);
                    }
                }

                LogItem mes = new LogItem();
                mes.ForegroundColor = System.Windows.Media.Colors.Gray;
                // The checks are separate ifs, not else-ifs. If an item matched more than one
                // type, the last one would set the text. An item matching none is logged with the
                // default text.
                if (item is ClassFindReplaceControl.FindAreaBlockNameItem)
                {
                    mes.Text = string.Format(Languages.Properties.Resources.FindAreaBlockNameItemText, item.BlockName, item.BlockID, item.DiagramHeader);
                }
                if (item is ClassFindReplaceControl.FindAreaVariableItem)
                {
                    // Variable matches without a block belong to the diagram itself and use the
                    // second message format.
                    if (item.BlockID.Length > 0)
                        mes.Text = string.Format(Languages.Properties.Resources.FindAreaVariableItemText1, item.BlockName, item.DiagramHeader, item.Name);
                    else
                        mes.Text = string.Format(Languages.Properties.Resources.FindAreaVariableItemText2, item.Name, item.DiagramHeader);
                }
                if (item is ClassFindReplaceControl.FindAreaBlockPropertyItem)
                {
                    mes.Text = string.Format(Languages.Properties.Resources.FindAreaBlockPropertyItemText, item.BlockName, item.DiagramHeader, item.Name);
                }
                if (item is ClassFindReplaceControl.FindAreaValueDefaultItem)
                {
                    mes.Text = string.Format(Languages.Properties.Resources.FindAreaValueDefaultItemText, item.Name, item.DiagramHeader);
                }
                if (item is ClassFindReplaceControl.FindAreaSelectorItem)
                {
                    mes.Text = string.Format(Languages.Properties.Resources.FindAreaSelectorItemText, item.BlockName, item.DiagramHeader);
                }
                if (item is ClassFindReplaceControl.FindAreaDisplayNameItem)
                {
                    mes.Text = string.Format(Languages.Properties.Resources.FindAreaDisplayNameItemText, item.BlockName, item.BlockID, item.DiagramHeader);
                }

                mes.SetBlock(item);

                App.MainModel.AddLogMessage(mes);
            }
            catch
            {
            }
        }

        #endregion

        #region Full verify Block

        private void OnFullVerifyBlock()
        {
            FullVerifyBlockProcessed(false);
        }

        private void OnFullVerifyBlockCurrent()
        {
            FullVerifyBlockProcessed(true);
        }

        private void FullVerifyBlockProcessed(bool onlyCurrentDiagram)
        {
            try
            {
                // Calling this while a check is running asks whether to stop it. Clearing the
                // queue makes the next tick log the summary and finish.
                if (FullVerifyBlockTimer.IsEnabled)
                {
                    var result_stop_full_verify = MessageBox.Show(Languages.Properties.Resources.FullVerifyBlockAnswer2, "Sherpa Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result_stop_full_verify == MessageBoxResult.No)
                        return;
                    else
                    {
                        FullVerifyBlockList.Clear();
                        return;
                    }
                }

                // Everything is saved first so the check runs against the saved state. A cancelled
                // or failed save aborts the check.
                if (!SaveAll(false))
                    return;

                var result = MessageBox.Show(Languages.Properties.Resources.FullVerifyBlockAnswer1, "Sherpa Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                    return;

                // Queue, long-path list and counters are reset only after the user confirms, so
                // declining leaves the previous results intact.
                FullVerifyBlockList.Clear();
                ListCheckLongPath.Clear();
                CountPSVerifiedError = 0;
                CountDiagramNotFoundError = 0;

                if (onlyCurrentDiagram)
                {
                    // Data for long path and pseudocode/diagram verify.
                    try
                    {
                        // A failure here, for example a non-diagram current tab, only skips the
                        // long-path check for this tab.
                        ListCheckLongPath.Add(CurrentTabItem.Content.FileItem);
                    }
                    catch
                    { }

                    try
                    {
                        var blocks = CurrentTabItem.Content.Blocks;
                        foreach (DesignerItem b in blocks)
                        {
                            FullVerifyBlockList.Enqueue(b);
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Each diagram is handled in its own try blocks, so one diagram that cannot
                    // load does not stop the others from being queued.
                    foreach (ProjectFileItem fileItem in Project.Diagrams)
                    {
                        // Data for long path
                        try
                        {
                            ListCheckLongPath.Add(fileItem);
                        }
                        catch
                        { }

                        // Data for pseudocode/diagram verify
                        try
                        {
                            var blocks = fileItem.Diagram.Blocks;
                            foreach (DesignerItem b in blocks)
                            {
                                FullVerifyBlockList.Enqueue(b);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                AddLogMessage(Languages.Properties.Resources.FullVerifyBlockStart, true);
                // The timer processes one block per tick, so the UI stays responsive during long
                // checks.
                FullVerifyBlockTimer.Start();
            }
            catch
            {
            }
        }

        private bool CheckLongPath(ProjectFileItem fileItem, out int pathLenght)
        {
            pathLenght = 0;

            try
            {
                // The path is built from the names of the item's folders joined onto the work-data
                // root. It is not the file's actual location on disk.
                string filename = fileItem.ThisPath.Name;
                ProjectFolderItem item_folder = fileItem.Folder;
                while (item_folder != null)
                {
                    filename = Path.Combine(item_folder.ThisPath.Name, filename);
                    item_folder = item_folder.Folder;
                }
                filename = Path.Combine(Paths.PathWorkData, filename);

                pathLenght = filename.Length;
                // Paths over 240 characters are reported. For example, the root "C:\W", folder "A"
                // and file "d.x" give "C:\W\A\d.x", which is 10 characters and is not reported.
                if (pathLenght > 240)
                    return true;
                else
                    return false;
            }
            catch
            {
                // Any failure counts as a path that is not too long, so no warning is shown for
                // it.
                return false;
            }
        }
        #endregion

        #region StartDesignerModules
        internal void OnStartSherpaExplorer()
        {
            try
            {
                System.Diagnostics.Process.Start(Paths.FileSherpaExplorer);
            }
            catch { }
        }

        internal void OnStartRequestConstructor()
        {
            try
            {
                string args = string.Empty;
                if (Settings.Instance.IsDarkTheme)
                {
                    // The constructor receives "BlackTheme" as its only argument when the dark
                    // theme is on. Otherwise it receives an empty argument string.
                    args = "BlackTheme";
                }
                System.Diagnostics.Process.Start(Paths.FileRequestConstructor, args);
            }
            catch { }
        }

        private void OnStartSherpaRegex()
        {
            try
            {
                // One instance is reused while it is open. A new one is made only after the old
                // one has closed.
                if (RegexTesterWnd == null || RegexTesterWnd.IsClosed)
                {
                    System.Drawing.Rectangle rectMain = App.GetMainWindowRect();
                    RegexTesterWnd = new RegexTesterWindow();
                    RegexTesterWnd.SetPosition(rectMain.Left, rectMain.Top, rectMain.Width, rectMain.Height);
                }

                // Show followed by Activate brings an already open, non-modal window to the front.
                RegexTesterWnd.Show();
                RegexTesterWnd.Activate();
            }
            catch { }
        }

        private void OnSettingApp()
        {
            try
            {
                // An existing settings window that has not closed is shown again rather than
                // rebuilt.
                if (SettingWnd == null || SettingWnd.IsClosed)
                {
                    System.Drawing.Rectangle rectMain = App.GetMainWindowRect();
                    SettingWnd = new SettingWindow();
                    SettingWnd.Owner = System.Windows.Application.Current.MainWindow;
                }
                SettingWnd.ShowDialog();
            }
            catch { }
        }
        #endregion

        #region Script Generator

        private void OnScriptGenerator()
        {
        }

        private void OnManagerPackage()
        {
            try
            {
                if (ManagerPackageWnd == null || ManagerPackageWnd.IsClosed)
                {
                    System.Drawing.Rectangle rectMain = App.GetMainWindowRect();
                    ManagerPackageWnd = new ManagerPackageWindow();
                    ManagerPackageWnd.SetPosition(rectMain.Left, rectMain.Top, rectMain.Width, rectMain.Height);
                }

                // Owner is set on every call, including for a reused window, before the modal
                // ShowDialog.
                ManagerPackageWnd.Owner = System.Windows.Application.Current.MainWindow;
                ManagerPackageWnd.ShowDialog();

                // The toolbox is reloaded only after the dialog closes, and only when local
                // packages changed.
                if (ManagerPackageWnd.IsChangedLocalPackages)
                {
                    Toolbox.UpdateToolboxList();
                }
            }
            catch { }
        }
        #endregion

        #region FullVerify
        private void FullVerifyBlockTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The timer stays enabled while a block is verified, so PSVerifiedEnd logs its
                // errors. It is stopped when the queue is empty; an exception also stops it, which
                // ends the run.
                if (FullVerifyBlockList.Count == 0)
                {
                    FullVerifyBlockTimer.Stop();
                    AddLogMessage(Languages.Properties.Resources.FullVerifyBlockEnd, true);

                    if (CountPSVerifiedError > 0)
                    {
                        LogItem mes_count_error = new LogItem();
                        mes_count_error.ForegroundColor = System.Windows.Media.Colors.Red;
                        mes_count_error.Text = string.Format(Languages.Properties.Resources.PSVerifiedCount, CountPSVerifiedError);
                        App.MainModel.AddLogMessage(mes_count_error);
                    }

                    if (CountDiagramNotFoundError > 0)
                    {
                        LogItem mes_count_diagram = new LogItem();
                        mes_count_diagram.ForegroundColor = System.Windows.Media.Colors.Red;
                        mes_count_diagram.Text = string.Format(Languages.Properties.Resources.DiagramNotFoundCount, CountDiagramNotFoundError);
                        App.MainModel.AddLogMessage(mes_count_diagram);
                    }

                    // The "no errors" line is logged only when both counters are zero. The
                    // long-path warnings that follow do not affect it.
                    if (CountPSVerifiedError == 0 && CountDiagramNotFoundError == 0)
                    {
                        LogItem mes_count_error = new LogItem();
                        mes_count_error.ForegroundColor = System.Windows.Media.Colors.Blue;
                        mes_count_error.Text = Languages.Properties.Resources.ErrorsNotFound;
                        App.MainModel.AddLogMessage(mes_count_error);
                    }

                    foreach (ProjectFileItem fileItem in ListCheckLongPath)
                    {
                        int pathLenght;
                        if (CheckLongPath(fileItem, out pathLenght))
                        {
                            // The trailing argument carries an action name and a full path
                            // separated by "|||", which a log click can use to select the item.
                            AddLogMessageInfo(string.Format(Languages.Properties.Resources.WarningLongPath, pathLenght),
                                true, fileItem.ShortDisplayName, "SelectProjectItem|||" + fileItem.ThisPath.FullName);
                        }
                    }

                    return;
                }

                DesignerItem itemDsg = FullVerifyBlockList.Dequeue();
                // Both verifiers run on every block. The error counters are not changed here.
                App.PSVerified.Verify(itemDsg);
                App.BlockVerified.Verify(itemDsg);

                if (FullVerifyBlockList.Count > 0)
                {
                    // Progress is logged every 20 remaining blocks. For example, 100 queued blocks
                    // log at 80, 60, 40 and 20 remaining.
                    if (FullVerifyBlockList.Count % 20 == 0)
                    {
                        AddLogMessage(string.Format(Languages.Properties.Resources.FullVerifyBlockCount, FullVerifyBlockList.Count), false);
                    }
                }
            }
            catch { FullVerifyBlockTimer.Stop(); }
        }
        #endregion

        #region Update Stat Project
        internal void UpdateStatProject()
        {
            try
            {
                List<string> list = new List<string>();

                int count_element = 0;
                int count_blocks_design = 0;

                if (CurrentTabItem != null)
                {
                    if (CurrentTabItem.IsDiagram)
                    {
                        list.Add(CurrentTabItem.Content.ShortDisplayName);
                        // The first number shown is the block count of the current diagram only.
                        // It is 0 when the current tab is not a diagram.
                        count_blocks_design = CurrentTabItem.Content.Blocks.Count();
                    }
                }

                // The current diagram is counted first and its name is recorded. Project diagrams
                // with the same short name are then skipped, so it is not counted twice.
                count_element = count_blocks_design;
                foreach (ProjectFileItem fileItem in Project.Diagrams)
                {
                    // Diagrams are told apart only by short display name. Two diagrams with the
                    // same name count once toward the total.
                    if (list.Contains(fileItem.Diagram.ShortDisplayName))
                        continue;
                    else
                        list.Add(fileItem.Diagram.ShortDisplayName);

                    count_element = count_element + fileItem.Diagram.Blocks.Count();
                }

                StatProject = string.Format(Languages.Properties.Resources.StatProjectValue, count_blocks_design, count_element);

                // All tabs are refreshed, not just the current one.
                App.DesignersTabControl.UpdateAllTabs();
            }
            catch
            {
            }
        }
        #endregion

        #region Events Verify Block
        public void ShowDiagram(string headerDiagram)
        {
            ProjectFileItem fileItem;
            // The out value is discarded. The call is made only for its effect of bringing the
            // diagram into view.
            FindDiagram(headerDiagram, true, out fileItem);
            return;
        }
        #endregion
    }
}
