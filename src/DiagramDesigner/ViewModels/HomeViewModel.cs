using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Media;
using DiagramDesigner.Controls;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using MVVM_Framework;
using ToolboxDesigner.Core;
using ToolboxDesigner.Windows;

namespace DiagramDesigner.ViewModels
{
    partial class HomeViewModel : ViewModelBase
    {
        #region Lists, Properties

        /// <summary>
        /// While true, tab collection changes renumber TabIndex but do not write the order back to
        /// the projects, so restoring a saved order cannot overwrite itself halfway through.
        /// </summary>
        bool isRestoringTabOrder = false;

        private CultureInfo _selectedLanguage = null;
        private string _selectedTheme = null;
        private int _diagramZoom = 0;
        private string _diagramZoomText = "";
        private string _statProject = "";
        private TabItem _selectedItem;
        private string _title;

        #endregion

        #region Panel Zoom View Commands

        private void OnButPanelViewOpenLogsFolder()
        {
            try
            {
                // Only the log panel (index 0) has a folder to open.
                if(PanelViewIndex == 0)
                {
                    LogViewModel.OnButPanelViewOpenLogsFolder();
                }
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Any version other than "1.00" or "1.25" leaves the index and switch unchanged.
        /// </summary>
        public void SetIndexProjectVersion()
        {
            if(Settings.Instance.ProjectVersion == "1.00")
            {
                IndexProjectVersion = 0;
                SwitchProjectVersion125 = false;
            }
            else if(Settings.Instance.ProjectVersion == "1.25")
            {
                IndexProjectVersion = 1;
                SwitchProjectVersion125 = true;
            }
        }
        private void SetProjectVersion(int indexProjectVersion)
        {
            try
            {
                if(indexProjectVersion == 0)
                {
                    Settings.Instance.ProjectVersion = "1.00"; SwitchProjectVersion125 = false;
                }
                else if(indexProjectVersion == 1)
                {
                    Settings.Instance.ProjectVersion = "1.25"; SwitchProjectVersion125 = true;
                }
                // Settings are saved even when the index is neither 0 nor 1, in which case the
                // version stays as it was.
                Settings.Instance.Save();
            }
            catch { }
        }
        /// <summary>
        /// Pushes the current switch to every block of every diagram in Project. The first
        /// exception stops the remaining blocks.
        /// </summary>
        private void SetSwitchProjectVersion()
        {
            try
            {
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    foreach (DesignerItem item2 in item.Diagram.Blocks)
                    {
                        item2.SwitchProjectVersion125 = SwitchProjectVersion125;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a 1-based order for diagram tabs that belong to a project. Other tabs are skipped
        /// and do not use up a number, so for tabs [Welcome, A, B], A gets 1 and B gets 2.
        /// </summary>
        private void SaveTabIndexOrder()
        {
            // Each project changed by the renumbering is collected once, so OnChangeInstance runs
            // at most once per project however many of its tabs moved.
            HashSet<ProjectViewModel> projectsToSave = new HashSet<ProjectViewModel>();

            int orderIndex = 1;
            foreach (var tab in TabItemList)
            {
                ProjectFileItem item = tab.IsDiagram ? tab.Content.FileItem : null;
                if (item == null || item.IsNotInProject)
                    continue;

                ProjectLinkItem link = item.ParentLinkItem;
                // Only tabs whose item or parent link disagrees with the new position are written,
                // and only their projects are marked changed.
                if (item.TabIndexOrder != orderIndex
                    || (link != null && link.TabIndexOrder != orderIndex))
                {
                    item.TabIndexOrder = orderIndex;
                    // The parent link, when present, is kept equal to the item so both sources of
                    // the order agree.
                    if (link != null) link.TabIndexOrder = orderIndex;

                    ProjectViewModel parentProject = FindProjectForDiagram(tab.Content);
                    if (parentProject != null) projectsToSave.Add(parentProject);
                }
                orderIndex++;
            }

            foreach (ProjectViewModel project in projectsToSave)
                project.OnChangeInstance();
        }
        /// <summary>
        /// The parent link's order wins over the item's own order. A non-diagram tab or an unset
        /// order yields 0.
        /// </summary>
        private static int GetTabIndexOrder(TabItem tab)
        {
            ProjectFileItem item = tab.IsDiagram ? tab.Content.FileItem : null;
            return item?.ParentLinkItem?.TabIndexOrder ?? item?.TabIndexOrder ?? 0;
        }

        private void TabItemList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Init TabIndex property
                for (int i = 0; i < TabItemList.Count; i++) TabItemList[i].TabIndex = i;

                if (!isRestoringTabOrder) SaveTabIndexOrder();

                // Only the first removed tab gets TabItemClosing. A removal event carrying several
                // items closes just that one.
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    if (e.OldItems.Count > 0)
                    {
                        if (e.OldItems[0] is TabItem item)
                        {
                            TabItemClosing(item);
                        }
                    }
                }
            }
            catch { }
        }
        #region Panel Clear Command
        private void OnButPanelViewClear()
        {
            try
            {
                // Panel indexes: 0 is the log, 1 the variables, 2 the console.
                if(PanelViewIndex == 0)
                {
                    LogViewModel.OnButPanelViewClear();
                }
                else if(PanelViewIndex == 1)
                {
                    VariableViewModel.OnButPanelViewClear();
                }
                else if(PanelViewIndex == 2)
                {
                    ConsoleViewModel.OnButPanelViewClear();
                }
            }
            catch { }
        }
        #endregion
        #region Panel Save to file
        private void OnButPanelViewSaveToFile()
        {
            try
            {
                if(PanelViewIndex == 0)
                {
                    LogViewModel.OnButPanelViewSaveToFile();
                }
            }
            catch { }
        }
        #endregion
        #region Panel Copy to clipboard
        private void OnButPanelViewCopyToClipboard()
        {
            try
            {
                if(PanelViewIndex == 0)
                {
                    LogViewModel.OnButPanelViewCopyToClipboard();
                }
                else if(PanelViewIndex == 1)
                {
                    VariableViewModel.OnButPanelViewCopyToClipboard();
                }
            }
            catch { }
        }
        #endregion

        private void OnButPanelViewOpenProjectFolderCommand()
        {
            try
            {
                string path = Project.ProjectFile.DirectoryName;
                Process.Start("explorer.exe", path);
            }
            catch { }
        }
        private void OnButPanelViewReloadLocalConsole()
        {
            try
            {
                if(PanelViewIndex == 2)
                {
                    ConsoleViewModel.OnButPanelViewReloadLocalConsole();
                }
            }
            catch { }
        }
        #region Commands

        #region AddDiagramTo
        private void OnAddDiagramToLibraryCommand(DirectoryInfo d)
        {
            try
            {
                Library.AddDiagramToLibrary(CurrentTabItem.Content.ThisPath, d);
            }
            catch { }
        }
        private bool CanAddDiagramToLibraryCommand(DirectoryInfo arg)
        {
            try
            {
                // Needs an open diagram tab that has a file path.
                return TabItemList.Count > 0 && CurrentTabItem.IsDiagram && CurrentTabItem.Content.ThisPath != null;
            }
            catch { return false; }
        }
        #endregion

        #endregion
        #region Find Replace
        private void OnFind()
        {
            try
            {
                //Model
                if(App.modelFindReplace == null) App.modelFindReplace = new FindReplaceViewModel();
                // The initial mode is set on every call. The window is created only once, so a
                // later call reuses the existing window and model.
                App.modelFindReplace.InitialShow = FindReplaceViewModel.InitialShowEnum.Find;

                if(App.windowFindReplace == null)
                {
                    //View
                    App.windowFindReplace = new FindReplaceWindow();
                    App.windowFindReplace.Owner = Application.Current.MainWindow;
                    App.windowFindReplace.DataContext = App.modelFindReplace;
                    App.windowFindReplace.Show();
                }
            }
            catch { }
        }
        private void OnFindNext()
        {
            if(App.modelFindReplace != null) App.modelFindReplace.OnFindNext();
        }
        private bool CanOnFindNext(object arg)
        {
            if(App.modelFindReplace == null) return false;
            else return App.modelFindReplace.CanOnFindNext();
        }
        private void OnReplace()
        {
            try
            {
                //Model
                if(App.modelFindReplace == null)
                {
                    App.modelFindReplace = new FindReplaceViewModel();
                }
                App.modelFindReplace.InitialShow = FindReplaceViewModel.InitialShowEnum.Replace;

                if(App.windowFindReplace == null)
                {
                    //View
                    App.windowFindReplace = new FindReplaceWindow();
                    App.windowFindReplace.Owner = Application.Current.MainWindow;
                    App.windowFindReplace.DataContext = App.modelFindReplace;
                    App.windowFindReplace.Show();
                }
            }
            catch { }
        }

        #endregion
        #region IManageRemoteRuns
        private void RunCloseRDPSession()
        {
            Run(true);
        }

        /// <summary>
        /// Maps each run mode to the command names enabled in it. Running modes allow only Pause
        /// and Stop, and the capture, breakpoint and selector modes allow none.
        /// </summary>
        private void FillEnabledCommands()
        {
            try
            {
                EnabledCommands.Clear();
                // Idle also allows running the active diagram and debugging blocks. Stopped lacks
                // those active-diagram commands.
                EnabledCommands[CurrentRunMode.CR_IDLE] = new string[]
                {
                "RunCommand", "DebugCommand", "StepIntoCommand", "StepOverCommand", "CaptureCommand", "CaptureCVCommand",
                    "CaptureImageCommand",
                "CaptureImageScreenThumbCommand", "CaptureOcrCommand", "RunActiveDiagramCommand", "DebugActiveDiagramCommand", "DebugActiveBlockCommand"
                };

                EnabledCommands[CurrentRunMode.CR_RUN] = new string[]
                {
                "PauseCommand", "StopCommand"
                };
                EnabledCommands[CurrentRunMode.CR_PAUSED] = new string[]
                {
                "RunCommand", "DebugCommand", "StepIntoCommand", "StepOverCommand", "StopCommand", "DebugActiveBlockCommand"
                };
                EnabledCommands[CurrentRunMode.CR_STOP] = new string[]
                {
                "RunCommand", "DebugCommand", "StepIntoCommand", "StepOverCommand", "CaptureCommand", "CaptureCVCommand",
                    "CaptureImageCommand",
                "CaptureImageScreenThumbCommand", "CaptureOcrCommand"
                };
                EnabledCommands[CurrentRunMode.CR_RUNDEBUG] = new string[]
                {
                "PauseCommand", "StopCommand"
                };
                EnabledCommands[CurrentRunMode.CR_RUNSTEPINTO] = new string[]
                {
                "PauseCommand", "StopCommand"
                };
                EnabledCommands[CurrentRunMode.CR_RUNSTEPOVER] = new string[]
                {
                "PauseCommand", "StopCommand"
                };
                EnabledCommands[CurrentRunMode.CR_SETBREAKPOINTS] = new string[0];
                EnabledCommands[CurrentRunMode.CR_STARTCAPTURE] = new string[0];
                EnabledCommands[CurrentRunMode.CR_STARTIMAGECAPTURE] = new string[0];
                EnabledCommands[CurrentRunMode.CR_STARTOCRCAPTURE] = new string[0];
                EnabledCommands[CurrentRunMode.CR_HIGHLIGHTSELECTOR] = new string[0];
                EnabledCommands[CurrentRunMode.CR_VERIFYSELECTOR] = new string[0];
            }
            catch { }
        }
        #endregion



        #region ToolboxItemSettings Commands

        private void OpenUrlVideo() {

            try {
                DesignerItem designerItem = CurrentTabItem.Content.SelectionService.GetSelectedDesignItem();
                if (designerItem == null)
                    return;
                ToolboxItemSettings toolboxSettings = designerItem.Content as ToolboxItemSettings;

                // A null or empty video URL does nothing. A malformed URL throws in the Uri
                // constructor and is swallowed.
                string url = toolboxSettings.UrlVideo ?? "";
                if (url.Length == 0) return;
                OpenUrlVideoWindow(new Uri(url));
            }
            catch { }
        }
        private void OnFindBlocksType(object obj) {

            try {
                dynamic newitem = ((dynamic)obj).PropertyName;

                DesignerItem designerItem = CurrentTabItem.Content.SelectionService.GetSelectedDesignItem();
                if (designerItem == null)
                    return;
                ToolboxItemSettings toolboxSettings = designerItem.Content as ToolboxItemSettings;

                ToolboxDesigner.Core.Property prop = null;
                foreach(var item in toolboxSettings.Properties) {
                    if (item.Name == newitem) {
                        prop = item;
                        break;
                    }

                }
                // The property is matched by name from the dynamic argument's PropertyName. No
                // match, an "Error processing" catalog or an empty value type means no search.
                if (prop == null) return;

                if (prop.CatalogName == "Error processing") return;

                if (string.IsNullOrEmpty(prop.ValueType)) return;

                string newText = "";
                // Output properties search for blocks taking that type as input, others for blocks
                // producing it. An Output property of type "String" gives "in:String".
                if(prop.CatalogName == "Output") {
                    newText += "in:";
                }
                else {
                  newText += "out:";
                }
                newText += prop.ValueType;

                // The Toolbox tab is the left pane's second tab.
                SelectLeftTabControlIndex?.Invoke(this, 1);
                Toolbox.OnSetSearchText(newText);

            }
            catch { }
        }
        #endregion

        #region HomeExtension Commands
        private void ExtractByTemplate()
        {
            try
            {
                Process.Start(MainHelpers.Paths.FilePatternGenerator);
            }
            catch { }
        }
        #endregion
        #region Update Diagrams
        private void UpdateDiagramForced()
        {
            MessageBoxResult result = MessageBox.Show(Languages.Properties.Resources.UpdateDiagramMessageForce, Settings.Instance.DesignerName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if(result == MessageBoxResult.Yes)
            {
                try
                {
                    // isFirst marks only the first diagram of the project. Any exception stops the
                    // remaining diagrams, and the completion log is still written.
                    bool isFirst = true;
                    foreach (ProjectFileItem item in Project.Diagrams)
                    {
                        item.Diagram.UpdateBlocks(true, isFirst);
                        isFirst = false;
                    }
                }
                catch { }
            }
            else if(result == MessageBoxResult.No)
            {
                if(CurrentTabItem != null)
                {
                    if(CurrentTabItem.IsDiagram)
                    {
                        CurrentTabItem.Content.UpdateBlocks(true, true);
                    }
                }
            }

            LogItem log = new LogItem { Text = Languages.Properties.Resources.UpdateDiagramCompleted };
            log.ForegroundColor = Colors.DarkBlue;
            LogViewModel.AddLog(log);
            LogExpanded = true;
        }

        private void UpdateBlocks()
        {
            MessageBoxResult result = MessageBox.Show(Languages.Properties.Resources.UpdateDiagramMessage, Settings.Instance.DesignerName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if(result == MessageBoxResult.Yes)
            {
                try
                {
                    bool isFirst = true;
                    foreach (ProjectFileItem item in Project.Diagrams)
                    {
                        item.Diagram.UpdateBlocks(false, isFirst);
                        isFirst = false;
                    }
                }
                catch { }
            }
            else if(result == MessageBoxResult.No)
            {
                if(CurrentTabItem != null)
                {
                    if(CurrentTabItem.IsDiagram)
                    {
                        CurrentTabItem.Content.UpdateBlocks(false, true);
                    }
                }
            }

            LogItem log = new LogItem { Text = Languages.Properties.Resources.UpdateDiagramCompleted };
            log.ForegroundColor = Colors.DarkBlue;
            LogViewModel.AddLog(log);
            LogExpanded = true;
        }
        /// <summary>
        /// Updates the active solution project, or Project when there is none, without asking
        /// first.
        /// </summary>
        private void UpdateBlocksProject()
        {
            ProjectViewModel targetProject = Solution?.ActiveProject ?? Project;
            if(targetProject == null)
            {
                return;
            }

            UpdateBlocksForProjects(new[] { targetProject }, false, Languages.Properties.Resources.UpdateDiagramCompleted);
        }
        private void UpdateBlocksSolution()
        {
            // Cancel returns without logging. No updates just the current diagram and logs only if
            // it did so.
            MessageBoxResult result = MessageBox.Show(Languages.Properties.Resources.UpdateDiagramMessage, Settings.Instance.DesignerName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if(result == MessageBoxResult.Cancel)
            {
                return;
            }

            if(result == MessageBoxResult.No)
            {
                if(CurrentTabItem != null && CurrentTabItem.IsDiagram)
                {
                    CurrentTabItem.Content.UpdateBlocks(false, true);

                    LogItem logCurrent = new LogItem { Text = Languages.Properties.Resources.UpdateDiagramCompleted };
                    logCurrent.ForegroundColor = Colors.DarkBlue;
                    LogViewModel.AddLog(logCurrent);
                    LogExpanded = true;
                }

                return;
            }

            // Yes updates all loaded projects. With none loaded it falls back to Project, and with
            // no Project it does nothing.
            var projectsToUpdate = (Solution?.LoadedProjects)?.Where(p => p != null).ToList();
            if(projectsToUpdate == null || projectsToUpdate.Count == 0)
            {
                if(Project == null)
                {
                    return;
                }

                projectsToUpdate = new List<ProjectViewModel> { Project };
            }

            UpdateBlocksForProjects(projectsToUpdate, false, Languages.Properties.Resources.UpdateDiagramCompleted);
        }
        /// <summary>
        /// The package file name is passed without its extension, so "Pkg.dll" is passed as "Pkg".
        /// </summary>
        public void UpdateBlocks(string name, string filename)
        {
            try
            {
                bool isFirst = true;
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    item.Diagram.UpdateBlocks(false, isFirst, name, Path.GetFileNameWithoutExtension(filename));
                    isFirst = false;
                }
            }
            catch { }

            LogItem log = new LogItem { Text = Languages.Properties.Resources.UpdateDiagramCompleted };
            log.ForegroundColor = Colors.DarkBlue;
            LogViewModel.AddLog(log);
            LogExpanded = true;
        }

        private void UpdateBlocksForProjects(IEnumerable<ProjectViewModel> projects, bool force, string logText)
        {
            if(projects == null)
            {
                return;
            }

            // Null entries and duplicates are dropped, so each project updates once. Null or empty
            // input returns without logging.
            var uniqueProjects = projects.Where(p => p != null)
                                         .Distinct()
                                         .ToList();
            if(uniqueProjects.Count == 0)
            {
                return;
            }

            // Project is switched to each project while its diagrams update. The finally block
            // restores the active solution project, or the prior Project when there is none, even
            // if the loop throws.
            ProjectViewModel currentProject = Project;
            ProjectViewModel targetProject = Solution?.ActiveProject ?? currentProject;

            try
            {
                // isFirst is true only for the very first diagram across all projects, not once
                // per project.
                bool isFirst = true;
                foreach (ProjectViewModel project in uniqueProjects)
                {
                    // A failure in one project skips the rest of that project's diagrams and moves
                    // on to the next project.
                    try
                    {
                        Project = project;
                        foreach (ProjectFileItem item in project.Diagrams)
                        {
                            item.Diagram.UpdateBlocks(force, isFirst);
                            isFirst = false;
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                if(targetProject != null)
                {
                    Project = targetProject;
                }
            }

            LogItem log = new LogItem { Text = logText };
            log.ForegroundColor = Colors.DarkBlue;
            LogViewModel.AddLog(log);
            LogExpanded = true;
        }

        public void UpdateMyBlocks()
        {
            try
            {
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    item.Diagram.UpdateMyBlocks();
                }
            }
            catch { }
        }

        #endregion

        #region Help Commands
        private void HelpItem1()
        {
            try
            {
                Process.Start(Languages.Properties.Resources.HelpItem1Url);
            }
            catch { }
        }
        #endregion

        private TabItem GetDiagramTabItem()
        {
            return TabItemList.FirstOrDefault(s => s.IsDiagram == true);
        }
        /// <summary>
        /// A welcome tab is closed and replaced by the first open diagram tab. If no diagram tab is
        /// open, the block is dropped.
        /// </summary>
        internal void ProcessBlock(Block block)
        {
            try
            {
                TabItem socket = CurrentTabItem;
                if (socket.IsWelcome) {
                    CloseTabItem(socket, true);
                    socket = null;
                }
                if(socket == null)
                {
                    socket = GetDiagramTabItem();
                }
                if (socket == null) return;
                socket.Content.ProcessBlock(block);
            }
            catch { }
        }
        /// <summary>
        /// The block is looked up by the log ID before Verify runs, and the log is replaced by
        /// Verify's result. The block is attached only when one was found.
        /// </summary>
        internal void AddLogMessage(LogItem log)
        {
            try
            {
                ProjectFileItem file;
                DesignerItem selectedItem;
                FindBlock(log.ID, false, out file, out selectedItem);

                log = ClassPerformCriticalError.Verify(log);

                if (selectedItem != null)
                {
                    log.SetBlock(file, selectedItem);
                }
                LogViewModel.AddLog(log);
            }
            catch { }
        }
        /// <summary>
        /// Same tab selection as ProcessBlock: the welcome tab is closed and the first diagram tab
        /// receives the list.
        /// </summary>
        internal void ProcessBlockList(BlockList blocks)
        {
            try
            {
                try
                {
                    TabItem socket = CurrentTabItem;
                    if (socket.IsWelcome)
                    { CloseTabItem(socket, true); socket = null; }
                    if (socket == null || socket.IsWelcome) { socket = GetDiagramTabItem(); }
                    if (socket == null) return;

                    socket.Content.ProcessBlockList(blocks);
                }
                catch { }
            }
            catch { }
        }

        #region Help command
        private void HelpItem2()
        {
            try
            {
                Process.Start(Languages.Properties.Resources.HelpItem2Url);
            }
            catch { }
        }
        private void HelpItem3()
        {
            try
            {
                OpenPath(Languages.Properties.Resources.HelpItem3Url);
            }
            catch { }
        }
        private void HelpAbout()
        {
            var aboutBox = new AboutBox();
            aboutBox.ShowDialog();
        }
        #endregion


        #region Know how 
        private void SendScrapeData()
        {
            // Capture needs a published project and a started debug control. The run mode is set
            // to capture before the command is sent, and the window is minimised first.
            if (!IsProjectPublished(false, Settings.Instance.ModeDebugRemote)) return;

            if (!ModeDebugControl.Start(true)) return;
            App.MinimizedMainWindow();

            Models.Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, null, null, "CollectDataPanel", null, "Panel");
        }

        private void SendClickOCRText() {
            if (!IsProjectPublished(false, Settings.Instance.ModeDebugRemote)) return;

            if (!ModeDebugControl.Start(true)) return;
            App.MinimizedMainWindow();

            Models.Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, null, null, "ClickOCRText", null, "Panel");
        }

        private void SendGetOCRText() {
            if (!IsProjectPublished(false, Settings.Instance.ModeDebugRemote)) return;

            if (!ModeDebugControl.Start(true)) return;
            App.MinimizedMainWindow();

            Models.Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, null, null, "GetOCRText", null, "Panel");
        }

        private void SendOCRImage()
        {
            if (!IsProjectPublished(false, Settings.Instance.ModeDebugRemote)) return;

            if (!ModeDebugControl.Start(true)) return;
            App.MinimizedMainWindow();

            Models.Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, null, null, "OCRImage", null, "Panel");
        }

        #endregion

        #region ArgProcessed
        /// <summary>
        /// Command-line steps run in a fixed order. Opening a file comes first, then remote package
        /// updates, then all packages or one named package. Each later step polls the earlier
        /// steps' flags every 100 ms until they are cleared.
        /// </summary>
        public async void ArgProcessed()
        {
            try
            {
                if(App.ArgBlocksFile.IsNotEmpty())
                {
                    ArgBlocksFileProcessed(App.ArgBlocksFile);
                }
                if(App.ArgOpenFile.IsNotEmpty())
                {
                    IsArgOpenFileProcessed = true;

                    ArgOpenFileProcessed(App.ArgOpenFile);
                }

                if(App.ArgUpdateRemotePackages == true)
                {
                    while(IsArgOpenFileProcessed == true)
                    {
                        await Task.Delay(100);
                    }

                    IsArgUpdateRemotePackages = true;

                    await Task.Run(ArgUpdateRemotePackages);
                }

                if(App.ArgUpdateAllPackages == true)
                {
                    // Updating all packages clears the single package name, so the named-package
                    // step below is skipped.
                    App.ArgUpdatePackageName = "";

                    while(IsArgOpenFileProcessed == true || IsArgUpdateRemotePackages == true)
                    {
                        await Task.Delay(100);
                    }

                    await Task.Run(ArgUpdateAllPackages);
                }

                if(App.ArgUpdatePackageName.IsNotEmpty())
                {
                    while(IsArgOpenFileProcessed == true || IsArgUpdateRemotePackages == true)
                    {
                        await Task.Delay(100);
                    }

                    ArgUpdatePackageName(App.ArgUpdatePackageName);
                }
            }
            catch { }
        }
        /// <summary>
        /// Matches the toolbox caption ignoring case and updates only the first match. If nothing
        /// matches, nothing happens.
        /// </summary>
        private void ArgUpdatePackageName(string name)
        {
            try
            {
                foreach(ToolboxSettings toolbox in Toolbox.ExternalToolboxList)
                {
                    if(toolbox.Caption.Equals(name, StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => { UpdateBlocks(toolbox.Name, toolbox.FileName); }));
                        break;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Runs from a worker task, so the diagram updates are posted to the UI thread. isFirst is
        /// false for every diagram here.
        /// </summary>
        private void ArgUpdateAllPackages()
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        foreach (ProjectFileItem item in Project.Diagrams)
                        {
                            item.Diagram.UpdateBlocks(false, false);
                        }
                    }
                    catch { }
                }));
            }
            catch { }
        }
        /// <summary>
        /// Runs through Task.Run as an async void method, so the caller's await ends at the first
        /// await in here. Callers wait on IsArgUpdateRemotePackages instead, which every exit
        /// clears, a failed one too.
        /// </summary>
        private async void ArgUpdateRemotePackages()
        {
            try
            {
                // Forces a refresh of the remote package list, then polls IsUpdated every 100 ms
                // with no time limit.
                cRemotePackages.StartForce();

                while(cRemotePackages.IsUpdated == false)
                {
                    await Task.Delay(100);
                }

                List<ClassOrkestrData.PackageItem> items = cRemotePackages.CompareItems();
                // With nothing to install, the flag is cleared at once and nothing is logged.
                if(items.Count == 0)
                {
                    IsArgUpdateRemotePackages = false;
                    return;
                }

                AddLogMessageInfo(Languages.Properties.Resources.StartUpdateRemotePackages, true);

                bool IsUpdate = false;
                foreach(ClassOrkestrData.PackageItem item in items)
                {
                    // A failed package is logged and the loop moves on. One success is enough to
                    // trigger the toolbox reload below.
                    cRemotePackages.InstallPackage(item, out string errorMessage);
                    if(errorMessage.IsNotEmpty())
                    {
                        AddLogError(Languages.Properties.Resources.ErrorUpdateRemotePackage + " \"" + item.Name + "\": " + errorMessage);
                    }
                    else
                    {
                        AddLogMessageInfo(Languages.Properties.Resources.SuccessUpdateRemotePackage + " \"" + item.Name + "\"", false);
                        IsUpdate = true;
                    }
                }

                AddLogMessageInfo(Languages.Properties.Resources.EndUpdateRemotePackages, true);

                await Task.Delay(1000);

                if(IsUpdate == true)
                {
                    // The package list is refreshed again after installing. The toolbox reload and
                    // the flag reset run on the UI thread.
                    cRemotePackages.StartForce();

                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Toolbox.UpdateToolboxList();
                        IsArgUpdateRemotePackages = false;
                    }));
                }
                else IsArgUpdateRemotePackages = false;

            }
            catch { IsArgUpdateRemotePackages = false; }
        }
        #endregion
    }
}
