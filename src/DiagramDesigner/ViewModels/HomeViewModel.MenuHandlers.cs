/*
 * Handles the designer's menu and tab context-menu commands: generating a Word document from the
 * project through an external tool, opening tool windows, closing and pinning tabs, tab history
 * navigation, stopping a run, bulk compiling of invoke-code blocks and finding unused diagram
 * variables. Most handlers read shared view-model state (Project, Solution, CurrentTabItem,
 * TabItemList and Settings.Instance) and push UI work through the WPF dispatcher, so tab closing
 * and diagram creation run after the current command returns. Bulk compilation is split between a
 * starter that fills CompileInvokeCodeBlocksList and a timer tick that compiles one queued block
 * per tick. Almost every handler wraps its body in a try/catch, so a failure ends that command
 * without reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Management.Automation;
using System.IO;
using System.Windows;
using System.Windows.Input;
using MVVM_Framework;
using System.ServiceModel;
using System.Diagnostics;
using System.Xml.Linq;
using System.Linq;
using System.ServiceModel.Channels;
using System.Resources;
using System.Security.Permissions;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Windows;
using MainHelpers;
using Newtonsoft.Json;
using System.ServiceModel.Description;
using Languages;
using System.Windows.Threading;
using ToolboxDesigner.Core;
using System.IO.Compression;
using System.Windows.Media;
using Microsoft.Win32;
using System.Linq.Expressions;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.CodeCompletion;
using RegexTesterLanguage;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using System.Threading;
using static ClassOrkestrData;
using TabItem = DiagramDesigner.Models.TabItem;

namespace DiagramDesigner.ViewModels
{
    partial class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Lets the user choose the output .docx, deletes any file already at that path, logs a
        /// start message, then queues the external generator on the dispatcher and reports success
        /// or error once it has finished.
        /// </summary>
        private void OnPddGenerator()
        {
            try
            {
                //---
                SaveFileDialog saveFile = new SaveFileDialog();
                saveFile.Filter = "Word file *.docx|*.docx";
                saveFile.InitialDirectory = Settings.Instance.PreviousDirectory;
                // The suggested name is the project file name with its extension swapped, e.g.
                // "Order.proj" becomes "Order.docx".
                saveFile.FileName = System.IO.Path.ChangeExtension(this.Project.ProjectFile.Name, ".docx");
                // ShowDialog returns null or false when the user cancels; GetValueOrDefault maps
                // null to false, so either case ends the command here.
                if (saveFile.ShowDialog().GetValueOrDefault() == false) return;
                //---
                try { File.Delete(saveFile.FileName); } catch (Exception ex) { }
                try
                {
                    AddLogMessageInfo(Languages.Properties.Resources.PddGeneratorStart, true, "", "");
                    // Pumps pending UI messages so the start message is drawn before the queued
                    // generation blocks the UI thread.
                    App.DoEvents();
                    // Generation runs later on the UI thread at Background priority, after input
                    // and rendering already queued, so this handler returns before the tool has
                    // even started.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        string ret = OnPddGeneratorProcessed(saveFile.FileName, Settings.Instance.FilePDDTemplate);
                        App.cLog.Log(ret);
                        // Success is decided only by whether the combined error and standard
                        // output contains the text "Error:" anywhere; the raw output is always
                        // written to the log first.
                        if (ret.Contains("Error:"))
                        {
                            AddLogError(Languages.Properties.Resources.PddGeneratorError);
                        }
                        else
                        {
                            AddLogMessageInfo(string.Format(Languages.Properties.Resources.PddGeneratorEnd, saveFile.FileName), true, "", "");
                        }
                        // Opens the result, if it exists, even after an error message; the delete
                        // above keeps an older file from being shown as the new one.
                        if (File.Exists(saveFile.FileName))
                            Process.Start(saveFile.FileName);
                    }), DispatcherPriority.Background);
                    //---
                }
                catch (Exception ex)
                {
                }
                // Runs as soon as the work is queued, so the remembered directory is updated even
                // if generation later fails.
                Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(saveFile.FileName);
                //---
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs the external generator as a hidden child process and returns its standard error
        /// followed by its standard output, or the exception text if starting or reading fails.
        /// </summary>
        private string OnPddGeneratorProcessed(string fileNameResult, string fileTemplateDocx)
        {
            try
            {
                // The main toolbox definition is always passed to the tool as its first argument.
                string fileToolbox = System.IO.Path.Combine(Paths.PathExternalToolboxes, "MainToolbox.xaml");
                //---
                if (Extensions.IsEmpty(fileTemplateDocx))
                {
                    // An empty template setting falls back to the default template path from
                    // Paths.
                    fileTemplateDocx = Paths.FilePddGeneratorTemplateDefault;
                }
                //---
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = MainHelpers.Paths.FilePddGenerator,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true
                };
                // Every path is wrapped in quotes so spaces survive, e.g. "C:\t\MainToolbox.xaml"
                // "C:\p\Order.proj" "C:\t\tpl.docx" -out "C:\out\Order.docx".
                psi.Arguments = "\"" + fileToolbox + "\"" + " \"" + this.Project.ProjectFile.FullName + "\"" + " \"" + fileTemplateDocx + "\"" + " -out " + "\"" + fileNameResult + "\"";
                var executingProcess = new System.Diagnostics.Process() { StartInfo = psi };
                // If the executable is missing, Start throws, and the catch below returns the
                // exception text in place of tool output.
                executingProcess.Start();
                //---
                string resultOutput = "";
                using (System.IO.StreamReader sr = new System.IO.StreamReader(executingProcess.StandardOutput.BaseStream, System.Text.Encoding.UTF8))
                {
                    using (System.IO.StreamReader err = new System.IO.StreamReader(executingProcess.StandardError.BaseStream, System.Text.Encoding.UTF8))
                    {
                        // Waits at most 10 seconds; after that both pipes are read to the end
                        // anyway, so a tool that is still running keeps this call, and the UI
                        // thread it runs on, blocked until it closes its output streams.
                        // Standard output is read on a worker thread while standard error is
                        // drained here, so neither pipe can fill and stall the child.
                        Task<string> stdOutTask = Task.Run(() => sr.ReadToEnd());
                        executingProcess.WaitForExit(10000);
                        string errOut = err.ReadToEnd();
                        string stdOut = stdOutTask.Result;
                        //---
                        resultOutput = errOut + stdOut;
                    }
                }
                //---
                return resultOutput;
            }
            catch (Exception ex)
            {
                // Exceptions are turned into the returned string rather than rethrown, so the
                // caller logs them like ordinary tool output.
                return Extensions.toString(ex);
            }
        }

        private void OnProjectProperties(object obj)
        {
            try
            {
                // Passes -1 rather than a ProjectPropertyTabEnum value, unlike the debug-settings
                // handler below, which opens the Debug tab.
                this.Project.ShowProjectProperties(-1);
            }
            catch (Exception ex)
            {
            }
        }

        private void OnDebuggingSettings(object obj)
        {
            try
            {
                this.Project.ShowProjectProperties((int)ProjectPropertyTabEnum.Debug);
            }
            catch (Exception ex)
            {
            }
        }

        private void OnShowDebugRemoteWindow(object obj)
        {
            try
            {
                // One instance is reused while it stays open; a new window is built only when none
                // exists or the previous one was closed.
                if (this.DebugRemoteWnd == null || this.DebugRemoteWnd.IsClosed == true)
                {
                    this.DebugRemoteWnd = new DebugRemoteWindow();
                }
                //---
                this.DebugRemoteWnd.Show();
                this.DebugRemoteWnd.Activate();
            }
            catch (Exception ex)
            {
            }
        }

        private void OnDebugRemoteService()
        {
            // Starts or stops the remote debug server to match the current setting, so calling it
            // after the setting changes brings the service in line.
            if (Settings.Instance.ModeDebugRemote == true)
            {
                DebugRemoteService.Instance.ServerStart();
            }
            else
            {
                DebugRemoteService.Instance.ServerStop();
            }
        }

        private void OnMigrateUIPath(object obj)
        {
            CreateProjectWithIndex("", 3);
        }

        private void OnMigrateBluePrism(object obj)
        {
            CreateProjectWithIndex("", 4);
        }

        private void OnSaveAll(object obj)
        {
            SaveAll(false);
        }

        /// <summary>
        /// Walks from the context menu to the WPF tab it was opened on and then to that tab's
        /// model; a null or wrong type at any step yields null.
        /// </summary>
        private static TabItem GetContextMenuTab(object obj)
        {
            ContextMenu cm = obj as ContextMenu;
            System.Windows.Controls.TabItem ti = cm?.PlacementTarget as System.Windows.Controls.TabItem;
            return ti?.DataContext as TabItem;
        }

        /// <summary>
        /// Enables pinning only for a diagram tab whose file item belongs to a project and whose
        /// project can be found; files opened from outside a project cannot be pinned.
        /// </summary>
        private bool CanToggleTabPin(object obj)
        {
            TabItem thisTabItem = GetContextMenuTab(obj);
            if (thisTabItem?.IsDiagram != true) return false;
            ProjectFileItem fileItem = thisTabItem.Content.FileItem;
            return fileItem != null && !fileItem.IsNotInProject && FindProjectForDiagram(thisTabItem.Content) != null;
        }

        private void OnTabItemTogglePin(object obj)
        {
            TabItem thisTabItem = GetContextMenuTab(obj);
            // Repeats the enable conditions so the command does nothing if it runs when they no
            // longer hold.
            if (thisTabItem?.IsDiagram != true) return;
            ProjectViewModel project = FindProjectForDiagram(thisTabItem.Content);
            ProjectFileItem fileItem = thisTabItem.Content.FileItem;
            if (project == null || fileItem == null || fileItem.IsNotInProject) return;
            // The new state is written to the file item, to its parent link item if it has one,
            // and to the tab, so all three agree; OnChangeInstance then reports the project as
            // changed.
            bool newPinned = !thisTabItem.IsPinned;
            fileItem.Pinned = newPinned;
            if (fileItem.ParentLinkItem != null) fileItem.ParentLinkItem.Pinned = newPinned;
            thisTabItem.IsPinned = newPinned;
            project.OnChangeInstance();
        }

        private void OnTabItemClose(object obj)
        {
            try
            {
                // The command parameter is the context menu itself; a null or non-tab placement
                // target, or a tab without a model, makes the command do nothing.
                ContextMenu cm = obj as ContextMenu;
                if (cm == null) return;
                Control ctrl = cm.PlacementTarget as System.Windows.Controls.TabItem;
                if (ctrl == null) return;
                object tabItem = ctrl.DataContext;
                TabItem thisTabItem = tabItem as TabItem;
                // The close is queued at Background priority so it runs after the menu command has
                // returned; the flags false,false close just this tab.
                if (thisTabItem == null) return;
                //---
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //---Close the tab
                    App.MainModel.CloseTabItem(thisTabItem, false, false);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same lookup as the single-tab close, but calls CloseTabItem with flags true,false,
        /// keeping the clicked tab and closing the others.
        /// </summary>
        private void OnTabItemCloseAllButThis(object obj)
        {
            try
            {
                ContextMenu cm = obj as ContextMenu;
                if (cm == null) return;
                Control ctrl = cm.PlacementTarget as System.Windows.Controls.TabItem;
                if (ctrl == null) return;
                object tabItem = ctrl.DataContext;
                TabItem thisTabItem = tabItem as TabItem;
                if (thisTabItem == null) return;
                //---
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //---Close the tab
                    App.MainModel.CloseTabItem(thisTabItem, true, false);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex) { }
        }

        private void OnTabItemCloseAllButMain(object obj)
        {
            try
            {
                TabItem thisTabItem = null;
                // Keeps the first tab marked as main and closes the rest with the same flags as
                // the close-all-but-this handler.
                foreach (TabItem item in this.TabItemList)
                {
                    if (item.IsMain)
                    {
                        thisTabItem = item;
                        break;
                    }
                }
                if (thisTabItem != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        //---Close the tab
                        App.MainModel.CloseTabItem(thisTabItem, true, false);
                    }), System.Windows.Threading.DispatcherPriority.Background);
                    //---
                    return;
                }
                // With no main tab open, the project's main diagram is opened in a new tab first,
                // so it becomes the tab that survives.
                DiagramViewModel diagram = this.Project.GetMainDiagram();
                thisTabItem = this.AddTabItem(diagram);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //---Close the tab
                    App.MainModel.CloseTabItem(thisTabItem, true, false);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
            }
        }

        private void OnTabItemCloseAllButPinned(object obj)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // TabItemList.Where is lazy, so the set of unpinned tabs is evaluated inside
                // CloseTabItems when the queued action runs, not when the command fires.
                CloseTabItems(TabItemList.Where(tab => !tab.IsPinned));
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnTabItemCloseAll(object obj)
        {
            try
            {
                ContextMenu cm = obj as ContextMenu;
                if (cm == null) return;
                Control ctrl = cm.PlacementTarget as System.Windows.Controls.TabItem;
                if (ctrl == null) return;
                object tabItem = ctrl.DataContext;
                TabItem thisTabItem = tabItem as TabItem;
                // Flags false,true ask CloseTabItem to close every tab; the clicked tab only
                // serves as the starting point.
                if (thisTabItem == null) return;
                //---
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //---Close the tab
                    App.MainModel.CloseTabItem(thisTabItem, false, true);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
            }
        }

        public void OnButOpenWatchWindow()
        {
            try
            {
                // Creation, ownership and placement happen only for a new window; an existing open
                // window is just shown and brought to front.
                if (this.WatchWnd == null || this.WatchWnd.IsClosed == true)
                {
                    var ret = App.GetMainWindowRect();
                    this.WatchWnd = new WatchWindow();
                    if (Settings.Instance.WatchWindowTopMainWindow)
                    {
                        // An owned WPF window stays above its owner and is minimised with it, so
                        // this setting keeps the watch window over the main window.
                        WatchWnd.Owner = Application.Current.MainWindow;
                    }
                    // Places the new window using the main window's bounds.
                    this.WatchWnd.SetPosition(ret.Left, ret.Top, ret.Width, ret.Height);
                }
                this.WatchWnd.Show();
                this.WatchWnd.Activate();
            }
            catch (Exception ex)
            {
            }
        }
        public void OnButOpenRemoteConsoleWindow()
        {
            try
            {
                // Same reuse-or-create rule as the watch window, with its own top-most setting.
                if (this.RemoteConsoleWnd == null || this.RemoteConsoleWnd.IsClosed == true)
                {
                    var ret = App.GetMainWindowRect();
                    this.RemoteConsoleWnd = new RemoteConsoleWindow();
                    if (Settings.Instance.RemoteConsoleWindowTopMainWindow)
                    {
                        RemoteConsoleWnd.Owner = Application.Current.MainWindow;
                    }
                    this.RemoteConsoleWnd.SetPosition(ret.Left, ret.Top, ret.Width, ret.Height);
                }
                this.RemoteConsoleWnd.Show();
                this.RemoteConsoleWnd.Activate();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; the view is reset only after the running process
        /// has stopped or the stop loop has ended.
        /// </summary>
        private async void SaveAndClose()
        {
            try
            {
                //---
                await SendStopAsync();
                //---
                CloseAll();
                //---
                ShowWelcome();
                // After all tabs are closed, the welcome page and a fresh diagram are shown, and
                // the first tab is selected.
                NewDiagram();
                //--
                WelcomeInitialize();
                //---
                SelectedTabIndex = 0;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Polls on a thread-pool thread so the UI thread is free while waiting for the run to
        /// stop.
        /// </summary>
        private async Task SendStopAsync()
        {
            await Task.Run(new Action(() =>
            {
                if (CanExecuteCommands("StopCommand"))
                {
                    SendStop();
                }
                //---
                int cnt = 3000;
                // Checks every 100 ms while the stop command is still available; cnt starts at
                // 3000 and drops 100 per pass, so after 30 passes it is 0 and on the 31st, about
                // 3.1 s in, it goes negative.
                while (CanExecuteCommands("StopCommand"))
                {
                    System.Threading.Thread.Sleep(100);
                    cnt -= 100;
                    //---
                    if (cnt < 0)
                    {
                        // From then on, each pass while the run continues sends four more stop
                        // requests, every 100 ms, until the stop command is no longer available.
                        SendStop();
                        SendStop();
                        SendStop();
                        SendStop();
                    }
                }
            }));
        }
        /// <summary>
        /// The event can arrive from any thread; Dispatcher.Invoke adds the log item on the UI
        /// thread and blocks the raising thread until that is done.
        /// </summary>
        private void CRemotePackages_DifferentVersion(object sender, PackageItem e)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    //---
                    string mess = String.Format(Languages.Properties.Resources.DifferentVersionItem, e.LocalVersion, e.RemoteVersion);
                    //---
                    var item = new LogItem();
                    item.ForegroundColor = Colors.DarkBlue;
                    item.IsBold = true;
                    item.Text = mess;
                    // The package name is used as the message block so the line can be grouped or
                    // found by package.
                    item.MessageBlock = e.Name;
                    LogViewModel.AddLog(item);
                }));
            }
            catch (Exception ex)
            {
            }
        }

        private void OnZoomAdd()
        {
            try
            {
                // The welcome page has no diagram, so zooming is skipped there.
                if (CurrentTabItem.IsWelcome == true) return;
                CurrentTabItem.Content.OnZoomAdd();
            }
            catch (Exception ex) { }
        }
        private void OnZoomSubtract()
        {
            try
            {
                if (CurrentTabItem.IsWelcome == true) return;
                CurrentTabItem.Content.OnZoomSubtract();
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Auto placement and auto connecting apply only to diagram tabs; other tab kinds are
        /// ignored.
        /// </summary>
        private void OnAutoPlacementBlocks()
        {
            try
            {
                //---
                if (CurrentTabItem.IsDiagram == true)
                {
                    CurrentTabItem.Content.OnAutoPlacementBlocks();
                }
            }
            catch (Exception ex) { }
        }

        private void OnAutoConnectDragonBlocks()
        {
            try
            {
                if (CurrentTabItem.IsDiagram == true)
                {
                    CurrentTabItem.Content.OnAutoConnectDragonBlocks();
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// The alternate active-diagram run behaves exactly like the normal one.
        /// </summary>
        private void SendRunAlternateActiveDiagram()
        {
            SendRunActiveDiagram();
        }

        /// <summary>
        /// Refuses to start when a run is already active, then requires a successful publish and a
        /// Yes from the user before clearing the block cache and launching the robot script.
        /// </summary>
        private void SendRunAlternatePiP()
        {
            try
            {
                //---Is running
                if (this.cPiPControl.CheckAlreadyRunning() == true)
                {
                    MessageBox.Show(Languages.Properties.Resources.PiPAlreadyRunning, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                //---
                if (Publish(true, false) == false)
                {
                    return;
                }
                //---
                var result = MessageBox.Show(Languages.Properties.Resources.RunPiPQuestion, "Sherpa Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                    return;
                //---
                FindBlockCache.Clear();
                // The script is launched only if the robot file exists, yet the started message is
                // logged either way.
                if (this.Project.ProjectRobot != null && this.Project.ProjectRobot.Exists == true)
                {
                    this.cPiPControl.LaunchScript(this.Project.ProjectRobot.FullName);
                }
                //---
                AddLogMessageInfo(String.Format(Languages.Properties.Resources.PiPStartedInfo, this.Project.ProjectRobot.Name), true, "", "");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Open file in project by mouse double clicked in project tree
        /// </summary>
        /// <param name="obj">Project File Item</param>
        private void OpenFileItemProject(object obj)
        {
            // Selects the project owning the clicked node before opening, so later commands act on
            // that project.
            try
            {
                //---
                SyncActiveProjectFromSelection(obj);
                // Diagram nodes open in a designer tab; any other file is handed to Process.Start
                // and opened by its associated program.
                if (obj is ProjectFileItem)
                {
                    //---
                    var fileItem = obj as ProjectFileItem;
                    if (fileItem.IsDiagram == true)
                    {
                        this.AddTabItem(fileItem);
                    }
                    else
                    {
                        Process.Start(fileItem.ThisPath.FullName);
                    }
                }
                else
                {
                    //---
                    var linkItem = obj as ProjectLinkItem;
                    // Anything that is neither a file item nor a link item is ignored.
                    if (linkItem == null) return;
                    if (linkItem.IsDiagram == true)
                    {
                        this.AddTabItem(linkItem);
                    }
                    else
                    {
                        Process.Start(linkItem.ThisPath.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Sets the item's Showing flag to whether any open tab holds its diagram, compared with
        /// Equals.
        /// </summary>
        internal void CheckExistsTab(ProjectFileItem fileItem)
        {
            try
            {
                //---
                var tab = this.TabItemList.FirstOrDefault(item => item.Content.Equals(fileItem.Diagram));
                fileItem.Showing = tab != null;
            }
            catch (Exception ex) { }
        }
        internal void AddNavigation(TabItem curTab)
        {
            //---
            cNavigation.Add(curTab);
        }
        internal void ClearNavigation()
        {
            //---
            this.cNavigation.Clear();
        }
        /// <summary>
        /// Steps back through the history until it reaches a header that still has an open tab,
        /// skipping entries whose tabs have been closed, and selects that tab.
        /// </summary>
        private void OnNavigationMoveBack()
        {
            try
            {
                try
                {
                    IsNavigationMove = true;
                    // Ends when the history returns null; the finally below still runs on this
                    // return.
                    while (true)
                    {
                        var header = this.cNavigation.MoveBack();
                        if (header == null)
                            return;
                        //---
                        var tab = this.TabItemList.FirstOrDefault(item => item.Content.InnerHeader.Equals(header));
                        if (tab != null)
                        {
                            SelectedTabIndex = (this.TabItemList.IndexOf(tab));
                            break;
                        }
                    }
                    //---
                }
                catch (Exception ex) { }
            }
            finally
            {
                // Cleared in finally so the flag is reset on every exit, including early returns
                // and swallowed exceptions.
                IsNavigationMove = false;
            }
        }

        /// <summary>
        /// Mirror of the back navigation, stepping forward over closed tabs.
        /// </summary>
        private void OnNavigationMoveForward()
        {
            try
            {
                try
                {
                    IsNavigationMove = true;
                    while (true)
                    {
                        var header = this.cNavigation.MoveForward();
                        if (header == null)
                            return;
                        var tab = this.TabItemList.FirstOrDefault(item => item.Content.InnerHeader.Equals(header));
                        if (tab != null)
                        {
                            SelectedTabIndex = (this.TabItemList.IndexOf(tab));
                            break;
                        }
                    }
                    //---
                }
                catch (Exception ex) { }
            }
            finally
            {
                IsNavigationMove = false;
            }
        }

        private void OnDeleteUnusedVariable()
        {
            DeleteUnusedVariable(false);
        }

        private void OnDeleteUnusedVariableCurrent()
        {
            DeleteUnusedVariable(true);
        }

        /// <summary>
        /// Collects variable names from the current diagram or from every project diagram, searches
        /// the whole project for each by whole word, logs those with no block hit and lets the user
        /// choose which to delete.
        /// </summary>
        private void DeleteUnusedVariable(bool onlyCurrent)
        {
            try
            {
                //---Find all variables in Project->Variables section
                var listVars = new Dictionary<string, string>();
                //---
                if (onlyCurrent == true)
                {
                    try
                    {
                        var customProperties = CurrentTabItem.Content.Properties;
                        //---
                        foreach (var item in customProperties)
                        {
                            // Keys are unique, so a name declared in several diagrams is kept
                            // once, tied to the first diagram seen.
                            if (listVars.ContainsKey(item.Name))
                                continue;
                            //---
                            listVars.Add(item.Name, CurrentTabItem.Content.InnerHeader);

                        }
                    }
                    catch (Exception ex) { }
                }
                else
                {
                    // A diagram that fails to load its properties is skipped, and the scan goes on
                    // with the rest.
                    foreach (var fileItem in this.Project.Diagrams)
                    {
                        try
                        {
                            var customProperties = fileItem.Diagram.Properties;
                            //---
                            foreach (var item in customProperties)
                            {
                                if (listVars.ContainsKey(item.Name))
                                    continue;
                                //---
                                listVars.Add(item.Name, fileItem.Diagram.InnerHeader);

                            }
                        }
                        catch (Exception ex) { }
                    }
                }
                //---
                var listRemove = new Dictionary<string, string>();
                // The search looks in variables, block properties and selectors of all diagrams,
                // case-insensitive and whole-word, but not in block names or default values.
                var findModel = new FindReplaceViewModel();
                //---
                findModel.FindAreaBlockName = false;
                findModel.FindAreaVariable = true;
                findModel.FindAreaBlockProperty = true;
                findModel.FindAreaValueDefault = false;
                findModel.FindAreaSelector = true;
                //--
                findModel.FindWhoCurrent = false;
                findModel.FindWhoAll = true;
                findModel.FindMatchCase = false;
                findModel.FindMatchWholeWord = true;
                //---
                foreach (var item in listVars)
                {
                    var ret = findModel.GetFindAll(item.Key);
                    // A name counts as used if any hit has a non-empty BlockID; hits without a
                    // block, such as the declaration itself, do not count.
                    if (ret != null && ret.Any(found => found.BlockID.Length > 0))
                    {
                        continue;
                    }
                    //---
                    var infoMes = new LogItem();
                    infoMes.ForegroundColor = Colors.Gray;
                    infoMes.Text = String.Format(Languages.Properties.Resources.FindUnusedVariableDiagram, item.Key);
                    infoMes.SetDiagram(item.Value);
                    AddLogMessage(infoMes);
                    //---
                    listRemove.Add(item.Key, item.Value);
                }
                //---Show Window
                var mainRect = App.GetMainWindowRect();
                var win = new DeleteUnusedVariableWindow();
                {
                    win.Owner = Application.Current.MainWindow;
                    //---
                    win.SetListVars(listRemove);
                    // Nothing is deleted unless the dialog returns true; only checked entries
                    // whose names were collected above are removed.
                    var result = win.ShowDialog();
                    //---
                    if (result.HasValue && result.Value == true)
                    {
                        foreach (var item in win.Checkboxes)
                        {
                            if (item.Checked == true)
                            {
                                // Each removal targets the diagram named by the checkbox, through
                                // RemovePropertyDiagram.
                                if (listVars.ContainsKey(item.Name))
                                {
                                    RemovePropertyDiagram(item.Name, item.DiagramName);
                                }
                            }
                        }
                    }
                }
                //---
            }
            catch (Exception ex) { }
        }

        private void OnCompileInvokeCodeBlocks()
        {
            OnCompileInvokeCodeBlocks(false);
        }

        private void OnCompileInvokeCodeBlocksCurrent()
        {
            OnCompileInvokeCodeBlocks(true);
        }

        /// <summary>
        /// Either asks to cancel a compile already under way or saves everything, asks to confirm,
        /// queues the invoke-code blocks and starts the timer that compiles them one by one.
        /// </summary>
        private void OnCompileInvokeCodeBlocks(bool onlyCurrent)
        {
            try
            {
                //---
                if (CompileInvokeCodeBlocksTimer.IsEnabled == true)
                {
                    //---Question to stop
                    //---
                    var result2 = MessageBox.Show(Languages.Properties.Resources.CompileInvokeCodeBlocksAnswer2, "Sherpa Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result2 == MessageBoxResult.No)
                        return;
                    // Clearing the queue is how the run is stopped: the next tick finds it empty,
                    // logs the end message and leaves the timer off.
                    CompileInvokeCodeBlocksList.Clear();
                    return;
                }
                //---
                SaveAll(false);
                //---
                var result = MessageBox.Show(Languages.Properties.Resources.CompileInvokeCodeBlocksAnswer1, "Sherpa Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                    return;
                // The queue is emptied before refilling, so blocks from an earlier cancelled run
                // are not compiled.
                CompileInvokeCodeBlocksList.Clear();
                if (onlyCurrent == true)
                {
                    try
                    {
                        var blockList = CurrentTabItem.Content.Blocks;
                        foreach (var item in blockList)
                        {
                            string internalName = item.InternalName;
                            // Only the C#, Python and VB invoke-code block kinds are queued, by
                            // exact internal name.
                            if (internalName == "InvokeCSharpCode" || internalName == "InvokePythonCode" || internalName == "InvokeVBCode")
                            {
                                CompileInvokeCodeBlocksList.Enqueue(item);
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                else
                {
                    //---Add By Diagram Blocks
                    try
                    {
                        foreach (var fileItem in this.Project.Diagrams)
                        {
                            var blockList = fileItem.Diagram.Blocks;
                            foreach (var item in blockList)
                            {
                                string internalName = item.InternalName;
                                if (internalName == "InvokeCSharpCode" || internalName == "InvokePythonCode" || internalName == "InvokeVBCode")
                                {
                                    CompileInvokeCodeBlocksList.Enqueue(item);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                //---
                AddLogMessage(Languages.Properties.Resources.CompileInvokeCodeBlocksStart, true);
                CompileInvokeCodeBlocksTimer.Start();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Compiles one queued block per tick, stopping the timer while it works and restarting it
        /// afterwards so ticks never overlap.
        /// </summary>
        private void CompileInvokeCodeBlocksTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped first so a slow compile cannot let another tick start before this one
                // ends.
                CompileInvokeCodeBlocksTimer.Stop();
                //---Run Compile
                if (CompileInvokeCodeBlocksList.Count == 0)
                {
                    // An empty queue ends the run: the end message is logged and the timer is not
                    // restarted.
                    AddLogMessage(Languages.Properties.Resources.CompileInvokeCodeBlocksEnd, true);
                    return;
                }
                var item = CompileInvokeCodeBlocksList.Dequeue();
                OnCompileLibraryInvokeBlock(item);
                //---
                //---Show count
                if (CompileInvokeCodeBlocksList.Count > 0)
                {
                    // Progress is logged when the remaining count is a multiple of five, e.g. with
                    // 10 left it logs and with 9 left it does not.
                    if (CompileInvokeCodeBlocksList.Count % 5 == 0)
                    {
                        AddLogMessage(String.Format(Languages.Properties.Resources.CompileInvokeCodeBlocksCount, CompileInvokeCodeBlocksList.Count), false);
                    }
                }
                //---    
                CompileInvokeCodeBlocksTimer.Start();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Reads the block's Configuration value and compiles it relative to the project directory
        /// with the compiler matching the block's internal name.
        /// </summary>
        private void OnCompileLibraryInvokeBlock(DesignerItem item)
        {
            try
            {
                //---Block Type
                //---Get Content
                var content = item.Content as ToolboxItemSettings;
                if (content == null)
                    return;
                //---
                var prop = content.Properties.FirstOrDefault(p => p.Name == "Configuration");
                // A block without a Configuration property is skipped; a null value becomes empty
                // and a value starting with "$" is a variable reference, so it cannot be compiled
                // here.
                if (prop == null)
                    return;
                //---
                string fileNameConfiguration = prop.Value;
                //---Check Empty
                if (fileNameConfiguration == null)
                    fileNameConfiguration = "";
                //---Check Variable
                if (fileNameConfiguration.StartsWith("$"))
                {
                    //--Can not Compile
                    return;
                }
                //---Remove "
                fileNameConfiguration = fileNameConfiguration.Replace("\"", "");
                //---Project Directory
                string projectDirectory = this.Project.ProjectFile.DirectoryName;
                //---
                if (content.InternalName == "InvokeCSharpCode")
                {
                    // Surrounding quotes have already been stripped, e.g. "\"lib\\a.cfg\"" becomes
                    // lib\a.cfg, before it is passed with the project directory.
                    ClassInvokeCode.CompileLibraryCSharp(fileNameConfiguration, projectDirectory);
                }
                else if (content.InternalName == "InvokePythonCode")
                {
                    ClassInvokeCode.CompileLibraryPython(fileNameConfiguration, projectDirectory);
                }
                else if (content.InternalName == "InvokeVBCode")
                {
                    ClassInvokeCode.CompileLibraryVB(fileNameConfiguration, projectDirectory);
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Removes the first property named nameVar from the first project diagram whose
        /// InnerHeader matches; further diagrams with the same header are not visited.
        /// </summary>
        private void RemovePropertyDiagram(string nameVar, string innerHeaderDiagram)
        {
            try
            {
                foreach (var projectFileItem in this.Project.Diagrams)
                {
                    try
                    {
                        if (projectFileItem.Diagram.InnerHeader == innerHeaderDiagram)
                        {
                            var customProperties = projectFileItem.Diagram.Properties;
                            //---
                            foreach (var item in customProperties)
                            {
                                if (item.Name == nameVar)
                                {
                                    // The loop exits right after Remove, so the collection is
                                    // never enumerated again once it has been changed.
                                    projectFileItem.Diagram.Properties.Remove(item);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    catch (Exception ex) { }
                }
            }
            catch (Exception ex) { }
        }
        //---
        internal void CheckExistsDiagram(string fullname)
        {
            // Only files with the diagram extension are checked; the extension comparison ignores
            // case.
            try
            {
                //---Duplicate Check
                var fileExt = Path.GetExtension(fullname).ToLower();
                string extensionOnly = "." + Variables.DiagramExtension.ToLower();
                if (fileExt != extensionOnly)
                    return;
                //---
                string thisNameWithoutExtension = ClassSystem.GetNameWithoutExtension(fullname);
                //---
                foreach (var item in this.Project.Diagrams)
                {
                    // Compares names without extension using ordinal, case-sensitive equality and
                    // logs a warning for every project diagram that matches.
                    string projectNameWithoutExtension = ClassSystem.GetNameWithoutExtension(item.ThisPath.FullName);
                    //---Is the same name
                    if (thisNameWithoutExtension == projectNameWithoutExtension)
                    {
                        //---Notification to forder
                        this.AddLogMessageInfo(String.Format(Languages.Properties.Resources.WarningDuplicateDiag, item.ThisPath.FullName, fullname), true, "", "");
                    }
                }
            }
            catch (Exception ex) { }
        }
        //---

        /// <summary>
        /// Get title of application
        /// </summary>
        /// <returns></returns>
        private string GetTitleDiagramDesigner()
        {
            // Builds the window title from the designer name and version plus the solution, active
            // project or single project, whichever is present.
            try
            {
                string diagramDesigner = Settings.Instance.DesignerName + " v" + System.Windows.Forms.Application.ProductVersion;
                string solutionName = Solution?.HeaderForTitle;
                string activeProjName = Solution?.ActiveProject?.HeaderForTitle;
                string projectName = Project?.HeaderForTitle;
                //---
                if (Solution?.SolutionFile != null)
                {
                    // With a solution file loaded, e.g. "Sln - ProjA - Designer vX", the active
                    // project part is dropped when it is empty.
                    if (Extensions.IsNotEmpty(activeProjName))
                    {
                        return solutionName + " - " + activeProjName + " - " + diagramDesigner;
                    }
                    return solutionName + " - " + diagramDesigner;
                }
                // Without a solution, a non-empty project header gives "Proj - Designer vX";
                // otherwise only the designer name and version are shown.
                if (Extensions.IsNotEmpty(projectName))
                {
                    return projectName + " - " + diagramDesigner;
                }
                return diagramDesigner;
            }
            catch (Exception ex)
            {
                // On any error the title falls back to the designer name and version alone.
                return Settings.Instance.DesignerName + " v" + System.Windows.Forms.Application.ProductVersion;
            }
        }

        /// <summary>
        /// Opens or reuses the watch window first, so WatchWnd is set before the item is added.
        /// </summary>
        internal void AddWatchWindowNames(LogItem item)
        {
            try
            {
                //---New Window
                this.OnButOpenWatchWindow();
                //---
                this.WatchWnd.AddItem(item);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Finds an image whose file name without extension equals the guid, ignoring case, first
        /// in the project's Images folder and then in the shared images folder, copying a shared
        /// hit into the project folder when that folder exists.
        /// </summary>
        internal FileInfo GetFileThumbImage(string guid)
        {

            //---Search in project folder, Images
            //---Search To MainHelpers.Paths.PathExternalImages
            try
            {
                //---

                DirectoryInfo curImagesDir = null;
                FileInfo curImageInFolderImages = null; //Search in project folder, Images
                FileInfo curImageInFolderTools = null;  //Search In MainHelpers.Paths.PathExternalImages

                //---Project Images Directory
                if (this.Project.ProjectFile != null)
                {
                    // The project's Images folder sits next to the project file; without a project
                    // file only the shared folder is searched.
                    curImagesDir = new DirectoryInfo(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(this.Project.ProjectFile.FullName), "Images"));
                    if (curImagesDir.Exists == true)
                    {
                        // The extension is ignored, so "ABC.png" and "abc.jpg" both match the guid
                        // "abc", and the first one enumerated is used.
                        curImageInFolderImages = curImagesDir.EnumerateFiles().FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f.Name).Equals(guid, StringComparison.InvariantCultureIgnoreCase));
                    }
                }
                //---
                if (curImageInFolderImages != null && curImageInFolderImages.Exists == true)
                {
                    return curImageInFolderImages;
                }
                //---Check In MainHelpers.Paths.PathExternalImages
                var toolsImagesDir = new DirectoryInfo(Paths.PathExternalImages);
                if (toolsImagesDir.Exists == true)
                {
                    curImageInFolderTools = toolsImagesDir.EnumerateFiles().FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f.Name).Equals(guid, StringComparison.InvariantCultureIgnoreCase));
                    if (curImageInFolderTools != null && curImageInFolderTools.Exists == true)
                    {
                        if (curImagesDir != null)
                        {
                            if (curImagesDir.Exists == true)
                            {
                                string newFileNameForCopy = System.IO.Path.Combine(curImagesDir.FullName, curImageInFolderTools.Name);
                                // Copying keeps the image with the project; File.Copy does not
                                // overwrite, and any exception sends the method to the catch,
                                // which returns null.
                                File.Copy(curImageInFolderTools.FullName, newFileNameForCopy);
                                curImageInFolderImages = new FileInfo(newFileNameForCopy);
                            }
                        }
                    }
                }
                //---
                if (curImageInFolderImages != null && curImageInFolderImages.Exists == true)
                {
                    return curImageInFolderImages;
                }
                // When no project Images folder exists, the shared file is returned without being
                // copied.
                if (curImageInFolderTools != null && curImageInFolderTools.Exists == true)
                {
                    return curImageInFolderTools;
                }
                //---
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the XML, deserialises it, and passes the result on only when it is a BlockList;
        /// any other type gives null from the as-cast and is ignored.
        /// </summary>
        internal void AddBlocks(string xml)
        {
            try
            {
                var xElement = XElement.Parse(xml);
                var item = DiagramDesigner.Infrastructure.XmlExtensions.FromXElement(xElement) as BlockList;
                //---

                if (item is BlockList)
                {
                    ProcessBlockList(item);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Title changes are handled by rerunning the selected-item handler.
        /// </summary>
        internal void OnChangeTitle()
        {
            try
            {
                OnChangeSelectedItem();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Adds the diagram file to the project, then in queued dispatcher steps lays out blocks,
        /// fills the diagram from the given description, code and arguments, and finally exports
        /// and saves.
        /// </summary>
        internal void CreateDiagram(string fileDiagram, string diagram_description, string diagram_code, string input_arguments, string output_arguments)
        {
            try
            {
                AddToProjectFromFile(null, fileDiagram);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Works on whatever tab is current when this queued action runs, so it relies
                    // on the add above having made the new diagram current.
                    App.MainModel.CurrentTabItem.Content.OnAutoPlacementBlocksProcessed();
                    //---
                    App.MainModel.CurrentTabItem.Content.CreateDiagram(diagram_description, diagram_code, input_arguments, output_arguments);
                    //---
                    App.MainModel.CurrentTabItem.Content.SaveForced = true;
                    // SaveForced marks the diagram for saving even if change tracking does not
                    // flag it, before the refresh.
                    App.MainModel.CurrentTabItem.Content.UpdateAll();
                    //---Save
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A second Render-priority dispatch runs the export and SaveAll only after
                        // the updates queued by UpdateAll have been processed.
                        App.MainModel.CurrentTabItem.Content.ExportToFileDirect();
                        App.MainModel.SaveAll(false);
                    }), System.Windows.Threading.DispatcherPriority.Render);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while adding the file are logged; failures inside the
                // queued actions are not caught here.
                App.cLog.Error(ex);
            }
        }
    }
}
