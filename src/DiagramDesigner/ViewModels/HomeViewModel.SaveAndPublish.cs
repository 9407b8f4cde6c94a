/*
 * Locates diagrams and blocks across the open project, saves diagrams, projects and the solution,
 * closes everything, and publishes the compiled robot file to several destinations. Non-selecting
 * lookups share one cache, FindBlockCache, which OpenFileItem empties. SaveAll and CloseAll point
 * the shared Project property at each project in turn, so code that reads Project during a save or
 * close sees the project being processed; SaveAll puts the execution project back when it ends.
 * Publish saves everything, compiles a RobotFile and stores the result in Project.ProjectRobot,
 * which the publish commands then copy or log. Most steps catch exceptions and turn them into a
 * false result or no action.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Controls;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Windows;
using MahApps.Metro.Controls.Dialogs;
using MVVM_Framework;
using Newtonsoft.Json;
using OfficeOpenXml.FormulaParsing.Excel.Functions.RefAndLookup;
using ToolboxDesigner.Core;

#endregion

namespace DiagramDesigner.ViewModels
{
    internal partial class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Finds the project file item whose diagram's ShortDisplayName matches headerDiagram,
        /// ignoring case. When isselect is true it also opens the diagram and switches to its tab.
        /// When isselect is false, a hit is cached. Any exception leaves outDiagram null.
        /// </summary>
        public void FindDiagram(string headerDiagram, bool isselect, out ProjectFileItem outDiagram)
        {
            outDiagram = null;
            try
            {
                try
                {
                    // Lowercasing makes the match case-insensitive and gives one cache key per
                    // name. A null header throws here and is caught, so the result stays null.
                    headerDiagram = headerDiagram.ToLower();
                    if (!isselect)
                    {
                        // The cache is only read when nothing has to be shown. A selecting call
                        // must still clear selections and open the tab, so it always rescans.
                        var cashItem = FindBlockCache.FirstOrDefault(t => t.ID == headerDiagram);
                        if (cashItem != null)
                        {
                            outDiagram = cashItem.outDiagram;
                            return;
                        }
                    }

                    foreach (var fileItem in Project.Diagrams)
                    {
                        // Selections are cleared only in the diagrams visited up to the match,
                        // because the loop breaks there. Diagrams after the match keep their
                        // selections.
                        if (isselect) fileItem.Diagram.SelectionService.ClearSelection();
                        if (fileItem.Diagram.ShortDisplayName.ToLower() == headerDiagram)
                        {
                            outDiagram = fileItem;
                            if (isselect)
                            {
                                // OpenFileItem empties FindBlockCache, so a selecting call also
                                // drops every cached lookup.
                                OpenFileItem(fileItem);
                                // The tab is matched by display name, not by reference, so it is
                                // still found if the tab holds a separate view model for the same
                                // diagram.
                                var tabItem =
                                    TabItemList.FirstOrDefault(t => t.Content.ShortDisplayName == fileItem.Diagram.ShortDisplayName);
                                if (tabItem != null)
                                {
                                    SelectedTabIndex = TabItemList.IndexOf(tabItem);
                                }
                            }
                            else
                            {
                                // Only hits are cached. A name that is not found is searched again
                                // on every call. This entry shares the cache with FindBlock
                                // entries and sets no block.
                                FindBlockCache.Add(new FindBlockItem() {ID = headerDiagram, outDiagram = outDiagram});
                            }

                            break;
                        }
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Convenience overload that selects and centres the block. The found diagram and block are
        /// discarded.
        /// </summary>
        public void ShowBlock(Guid blockGuid)
        {
            ProjectFileItem outDiagram;
            DesignerItem outBlock;
            FindBlock(blockGuid.ToString(), true, out outDiagram, out outBlock);
        }

        public void ShowBlock(string blockId)
        {
            ProjectFileItem outDiagram;
            DesignerItem outBlock;
            FindBlock(blockId, true, out outDiagram, out outBlock);
        }

        /// <summary>
        /// Like ShowBlock, but also flags the found block as the current find result. outBlock is
        /// only set by the project-diagram search in FindBlock, not by its open-tab fallback. A
        /// block found only in an open tab outside the project is therefore selected but not
        /// flagged.
        /// </summary>
        public void ShowFindBlock(string blockId)
        {
            DesignerItem outBlock;
            ProjectFileItem outDiagram;
            FindBlock(blockId, true, out outDiagram, out outBlock);
            if (outBlock != null)
            {
                outBlock.IsCurrentFindBlock = true;
            }
        }

        /// <summary>
        /// Searches every diagram of the current Project for a block whose ID string equals
        /// blockId. Non-selecting hits are cached. Selecting calls open the diagram, select the
        /// block and centre it. If isselect is true and no project diagram contains the block, the
        /// open tabs are searched as a fallback.
        /// </summary>
        public void FindBlock(string blockId, bool isselect, out ProjectFileItem outDiagram, out DesignerItem outBlock)
        {
            outDiagram = null;
            outBlock = null;
            try
            {
                // Null, empty, or the string form of Guid.Empty count as "no block", and both
                // outputs stay null.
                if (string.IsNullOrEmpty(blockId)) return;
                if (blockId == string.Format("{0}", Guid.Empty)) return;
                // Guid.ToString() produces lowercase hex, so lowering the input lets an uppercase
                // ID such as "ABCD…" match a block whose ID prints as "abcd…".
                blockId = blockId.ToLower();
                if (!isselect)
                {
                    var cashItem = FindBlockCache.FirstOrDefault(t => t.ID == blockId);
                    if (cashItem != null)
                    {
                        outDiagram = cashItem.outDiagram;
                        outBlock = cashItem.outBlock;
                        return;
                    }
                }

                // Runs on every cache miss, including non-selecting calls, before any block is
                // found.
                ClearCurrentFindBlock();
                foreach (var fileItem in Project.Diagrams)
                {
                    if (isselect) fileItem.Diagram.SelectionService.ClearSelection();
                    // This is a full scan, costing diagrams × blocks comparisons per uncached
                    // call.
                    foreach (var designerItem in fileItem.Diagram.Blocks)
                    {
                        if (designerItem.ID.ToString() == blockId)
                        {
                            outDiagram = fileItem;
                            outBlock = designerItem;
                            if (isselect)
                            {
                                OpenFileItem(fileItem);
                                var tabItem =
                                    TabItemList.FirstOrDefault(t => t.Content.ShortDisplayName == fileItem.Diagram.ShortDisplayName);

                                if (tabItem != null)
                                {
                                    SelectedTabIndex = TabItemList.IndexOf(tabItem);
                                    // Selection and centring happen only if a tab for the diagram
                                    // exists after OpenFileItem. Otherwise the outputs are still
                                    // set but nothing is shown.
                                    tabItem.Content.SelectionService.SelectItem(designerItem);
                                    tabItem.Content.BlockCenter(designerItem);
                                }
                            }
                            else
                            {
                                FindBlockCache.Add(new FindBlockItem()
                                {
                                    ID = blockId, outBlock = outBlock,
                                    outDiagram = outDiagram
                                });
                            }

                            // The first match wins. If two diagrams held the same ID, the one
                            // earlier in Project.Diagrams would be returned. VerifyAsDublicateID
                            // gives duplicates new IDs during SaveAll.
                            return;
                        }
                    }
                }

                // The fallback covers diagrams that are open in tabs but not listed in the
                // project. It selects and centres the block but leaves both outputs null and
                // caches nothing.
                if (isselect)
                {
                    foreach (var tabItemContent in TabItemList)
                    {
                        foreach (var designerItem in tabItemContent.Content.Blocks)
                        {
                            if (designerItem.ID.ToString() == blockId)
                            {
                                SelectedTabIndex = TabItemList.IndexOf(tabItemContent);
                                tabItemContent.Content.SelectionService.SelectItem(designerItem);
                                tabItemContent.Content.BlockCenter(designerItem);
                                return;
                            }
                        }
                    }
                }

            }
            catch
            {
            }
        }

        #region Private methods

        /// <summary>
        /// Closes every tab, offers to save a dirty solution, and closes then clears every project.
        /// It returns false as soon as the user cancels any step. IsCloseAll is true for the whole
        /// run and reset in finally.
        /// </summary>
        private bool CloseAll()
        {
            try
            {
                IsCloseAll = true;
                // The loop iterates over a snapshot, so it keeps working if closing a tab changes
                // TabItemList. An exception on one tab is ignored and the loop moves on. A false
                // result means the user cancelled, and CloseAll stops.
                foreach (var tabItemContent in TabItemList.ToArray())
                {
                    try
                    {
                        if (!CloseTabItem(tabItemContent, false)) return false;
                    }
                    catch
                    {
                    }
                }

                TabItemList.Clear();

                // Cancel aborts with the tabs already closed. Yes saves the solution, and No
                // continues without saving.
                if (Solution?.SolutionFile != null && Solution.IsDirty)
                {
                    var result = MessageBox.Show(
                        string.Format(Languages.Properties.Resources.SolutionSaveChangesQuestion, Solution.HeaderForTitle),
                        "Sherpa Designer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                    if (result == MessageBoxResult.Yes)
                    {
                        Solution.Save();
                    }
                }

                // Each project becomes Project before its Close call. If Close returns false
                // (cancelled), CloseAll returns at once and Project keeps pointing at that
                // project.
                foreach (var projectViewModel in GetAllProjects().Distinct().ToArray())
                {
                    Project = projectViewModel;
                    if (projectViewModel != null && !projectViewModel.Close()) return false;
                }

                // Projects are cleared only after every Close has succeeded, so a cancel in the
                // loop above leaves all of them uncleared.
                foreach (var projectViewModel in GetAllProjects().Distinct().ToArray())
                {
                    projectViewModel?.Clear();
                }

                ResetSolution();
                Project = new ProjectViewModel();
                return true;
            }
            catch
            {
                // An unexpected exception counts as a completed close, so the caller proceeds as
                // if everything closed.
                return true;
            }
            finally
            {
                IsCloseAll = false;
            }
        }

        /// <summary>
        /// Marks every diagram of the current Project that is a diagram and not a link as
        /// SaveForced, then runs SaveAll even if marking failed. Diagrams of other projects in the
        /// solution are not marked.
        /// </summary>
        private void SaveAllForced()
        {
            try
            {
                foreach (var item in Project.Diagrams)
                {
                    if (item.IsDiagram && item.IsNotLink)
                    {
                        item.Diagram.SaveForced = true;
                    }
                }
            }
            catch
            {
            }

            SaveAll();
        }

        /// <summary>
        /// Forces a save of the current tab's diagram only, then saves everything else that has
        /// changed.
        /// </summary>
        private void SaveAllCurrentForced()
        {
            try
            {
                if (CurrentTabItem != null && CurrentTabItem.IsDiagram)
                {
                    CurrentTabItem.Content.SaveForced = true;
                }
            }
            catch
            {
            }

            SaveAll();
        }

        /// <summary>
        /// Saves in a fixed order. First IDs are made unique and duplicate properties are reported.
        /// Then every project's diagrams are saved, then changed open tabs, then every non-empty
        /// project file, then the solution. Any diagram that fails stops the whole save with false.
        /// isAutoIncVersion bumps each project's version before it is saved.
        /// </summary>
        private bool SaveAll(bool isAutoIncVersion=false)
        {
            // Captured before the loops, because they reassign Project. The finally block restores
            // it.
            var executionProject = GetExecutionProject();
            try
            {
                RemoveTabItemWelcome();

                // Runs across all projects before anything is written, so the saved files never
                // contain two blocks with the same ID.
                VerifyAsDublicateID();
                VerifyAsDublicateProperties();

                // Distinct stops a project that is listed more than once from being saved twice.
                // Null entries are skipped.
                foreach (var projectViewModel in GetAllProjects().Distinct().ToArray())
                {
                    if (projectViewModel == null) continue;
                    Project = projectViewModel;
                    projectViewModel.ProcessedReferences();
                    foreach (var item in projectViewModel.Diagrams)
                    {
                        // A false result, for example a cancelled Save As, leaves later diagrams,
                        // the projects and the solution unsaved.
                        if (!SaveDiagram(item.Diagram))
                            return false;
                    }
                }

                // If every project is null or still empty after the diagram pass, nothing more is
                // saved and the result is false.
                if (!GetAllProjects().Any(p => p != null && !p.IsEmptyProject))
                    return false;

                // The second pass covers open tabs, including diagrams that belong to no project.
                // Each is saved with its owning project as Project, falling back to the current
                // one.
                foreach (var tab in TabItemList)
                {
                    var diagram = tab.Content;
                    if (diagram.IsChanged || diagram.SaveForced)
                    {
                        var owner = FindProjectForDiagram(diagram) ?? Project;
                        if (owner != null)
                        {
                            Project = owner;
                        }

                        if (!SaveDiagram(diagram))
                            return false;
                    }
                }

                foreach (var projectViewModel in GetAllProjects().Distinct().ToArray())
                {
                    if (projectViewModel == null || projectViewModel.IsEmptyProject) continue;
                    Project = projectViewModel;
                    if (isAutoIncVersion)
                    {
                        projectViewModel.OnAutoIncVersion();
                    }
                    // Empty projects were skipped above, so only projects that have a file get
                    // saved.
                    projectViewModel.Save();
                }

                Solution?.Save();

                return true;
            }
            catch
            {
                // Any exception makes the whole save report failure. The finally block still
                // restores the execution project.
                return false;
            }
            finally
            {
                if (executionProject != null)
                {
                    Project = executionProject;
                }
            }
        }

        /// <summary>
        /// Logs, in red, each property name that has differing definitions across the current
        /// Project's diagrams. A definition is name|type|default. Under IsProjectVersion125, only
        /// global properties are compared. Nothing is changed.
        /// </summary>
        private void VerifyAsDublicateProperties()
        {
            try
            {
                var dict = new Dictionary<string, string>();
                var valueDict = new Dictionary<string, string>();
                foreach (var item in Project.Diagrams)
                {
                    foreach (var prop in item.Diagram.Properties)
                    {
                        if (IsProjectVersion125 && !prop.IsGlobal) continue;
                        var key = prop.Name;
                        var val = prop.Name + "|" + prop.Type + "|" + prop.DefaultValue;
                        // Once a mismatch is seen, the stored value becomes "", so every later
                        // diagram with that name is listed too. For example, A (X|Int|0), B
                        // (X|Int|1) and C (X|Int|0) give "A|B|C". If all three matched, the entry
                        // would stay "A" and nothing would be logged.
                        if (valueDict.ContainsKey(key))
                        {
                            if (valueDict[key] != val)
                            {
                                valueDict[key] = "";
                                dict[key] = dict[key] + "|" + item.Diagram.ShortDisplayName;
                            }
                        }
                        else
                        {
                            valueDict[key] = val;
                            dict[key] = item.Diagram.ShortDisplayName;
                        }
                    }
                }

                foreach (var keyValuePair in dict)
                {
                    // More than one diagram name after the split means at least one mismatch was
                    // recorded.
                    var vals = keyValuePair.Value.Split(new string[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                    if (vals.Length > 1)
                    {
                        var log = new LogItem();
                        log.Text = string.Format(Languages.Properties.Resources.DublicateProperties, keyValuePair.Key, string.Join(", ", vals));
                        log.ForegroundColor = Colors.Red;
                        LogViewModel.AddLog(log);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives a fresh Guid to every block whose lowercase ID was already seen, across all
        /// projects in project, diagram and block order. The first holder keeps its ID. The while
        /// loop repeats until the new ID is unused. List.Contains is a linear scan, so the cost
        /// grows with the square of the block count.
        /// </summary>
        private void VerifyAsDublicateID()
        {
            var list = new List<string>();
            foreach (var projectViewModel in GetAllProjects().Distinct())
            {
                if (projectViewModel == null) continue;
                foreach (var item in projectViewModel.Diagrams)
                {
                    foreach (var xDesignerItem in item.Diagram.Blocks)
                    {
                        var sGuid = xDesignerItem.ID.ToString().ToLower();
                        while (list.Contains(sGuid))
                        {
                            xDesignerItem.SetNewID(Guid.NewGuid());
                            sGuid = xDesignerItem.ID.ToString().ToLower();
                        }

                        list.Add(sGuid);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a diagram unconditionally. Unlike SaveDiagram, it skips the empty-project and
        /// not-in-project checks and ignores IsChanged. With no argument it uses the current tab. A
        /// null current tab throws here and is caught, so nothing is written.
        /// </summary>
        private void SaveForcedDiagram(DiagramViewModel diagramViewModel = null)
        {
            try
            {
                var diagram = diagramViewModel ?? CurrentTabItem.Content;
                if (diagram == null) return;
                if (!diagram.IsDiagram) return;
                diagram.SaveForced = true;
                diagram.CheckBlocksProcess();
                diagram.ExportToFileDirect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves one diagram, defaulting to the current tab. It returns false if the user cancels
        /// saving the project or the diagram, if there is no diagram, or on an exception.
        /// Non-diagram tabs count as saved.
        /// </summary>
        private bool SaveDiagram(DiagramViewModel diagramViewModel = null)
        {
            try
            {
                if (Project.IsEmptyProject)
                {
                    // SaveAs may be cancelled. Checking IsEmptyProject again detects that, and the
                    // save is abandoned.
                    Project.SaveAs();
                    if (Project.IsEmptyProject) return false;
                }

                var diagram = diagramViewModel ?? CurrentTabItem.Content;
                if (diagram == null) return false;
                if (!diagram.IsDiagram) return true;
                if (diagram.IsNotInProject)
                {
                    // A diagram opened from outside the project first needs a file location. If it
                    // is still outside after the dialog, the user cancelled.
                    diagram.ExportToFileAs();
                    if (diagram.IsNotInProject) return false;
                }

                // Block processing runs on every save, even when the diagram is unchanged and
                // nothing is written.
                diagram.CheckBlocksProcess();
                if (diagram.IsChanged || diagram.SaveForced)
                {
                    diagram.ExportToFileDirect();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs Save As for the given diagram's tab. If that diagram is null or not open, it uses
        /// the current tab. Welcome tabs are ignored. A project that is still empty after its own
        /// Save As prompt ends the call.
        /// </summary>
        private void SaveAsDiagram(DiagramViewModel diagramViewModel = null)
        {
            try
            {
                if (Project.IsEmptyProject)
                {
                    Project.SaveAs();
                    if (Project.IsEmptyProject) return;
                }

                var tabContent = TabItemList.FirstOrDefault(t => t.Content == diagramViewModel);
                if (tabContent != null)
                {
                    if (tabContent.IsWelcome) return;
                    tabContent.Content.ExportToFileAs();
                }
                else
                {
                    if (CurrentTabItem.IsWelcome) return;
                    var diagram = CurrentTabItem.Content;
                    diagram.ExportToFileAs();
                }

                // Resyncs SelectedItem with the current tab after the dialog.
                SelectedItem = CurrentTabItem;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switches to the file item's tab if its diagram is already open, otherwise loads it from
        /// disk. The find cache is emptied first, so later lookups rescan.
        /// </summary>
        private void OpenFileItem(ProjectFileItem fileItem)
        {
            try
            {
                FindBlockCache.Clear();
                var find = TabItemList.FirstOrDefault(item => item.Content.Equals(fileItem.Diagram));
                if (find == null)
                {
                    // The diagram is loaded with its full path and a null first argument.
                    AddToProjectFromFile(null, fileItem.ThisPath.FullName);
                }
                else
                {
                    SelectedTabIndex = TabItemList.IndexOf(find);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds a deep clone of the toolbox item to the current diagram under a new Guid, so the
        /// toolbox template is never changed, and selects the new block. When exactly one item is
        /// selected, the diagram's SelectedBlock is passed to AddNewBlock. Otherwise null is
        /// passed.
        /// </summary>
        private void AddItemToCanvas(ToolboxItemSettings obj)
        {
            if (CurrentTabItem == null) return;
            if (CurrentTabItem.IsWelcome) return;
            if (CurrentTabItem.Content == null) return;
            var deepClone = obj.DeepClone();
            if (CurrentTabItem.Content.SelectionService.CurrentSelection.Count == 1)
                CurrentTabItem.Content.SelectionService.SelectItem(CurrentTabItem.Content.AddNewBlock(deepClone,
                    Guid.NewGuid(), CurrentTabItem.Content.SelectedBlock, true));
            else
                CurrentTabItem.Content.SelectionService.SelectItem(CurrentTabItem.Content.AddNewBlock(deepClone,
                    Guid.NewGuid(), null, true));
        }

        /// <summary>
        /// Returns true when CloseAll reported a cancel, meaning the application should stay open.
        /// </summary>
        public bool SaveBeforeCloseApp()
        {
            return !CloseAll();
        }

        /// <summary>
        /// Shows the publish window, creating it only if none exists or the last one was closed, so
        /// repeated calls reuse one window. A new window is positioned over the main window's
        /// rectangle. The method itself does not compile anything.
        /// </summary>
        private void PublishAsOrkestr()
        {
            if (!EnsureCanPublish()) return;
            try
            {
                ClearStartupDiagramOverride();
                if (PublishAsOrkestrWnd == null || PublishAsOrkestrWnd.IsClosed)
                {
                    var rect = App.GetMainWindowRect();
                    PublishAsOrkestrWnd = new PublishAsOrkestrWindow();
                    PublishAsOrkestrWnd.Owner = Application.Current.MainWindow;
                    PublishAsOrkestrWnd.SetPosition(rect.Left, rect.Top, rect.Width, rect.Height);
                }

                PublishAsOrkestrWnd.Show();
                PublishAsOrkestrWnd.Activate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs a non-full publish, with no version bump or image cleanup. Publish resets
        /// ProjectRobot on entry, so if it fails AddPublishLog finds it null and logs nothing.
        /// </summary>
        private void PublishAsProject()
        {
            if (!EnsureCanPublish()) return;
            ClearStartupDiagramOverride();
            Publish(false, false);
            AddPublishLog(Languages.Properties.Resources.PublishAsProjectLog, "");
            App.DoEvents();
        }

        /// <summary>
        /// Publishes to a folder under PathMyRobots named after the project's directory. A project
        /// in "…\Demo" publishes to PathMyRobots\Demo.
        /// </summary>
        private void PublishAsMyRobots()
        {
            if (!EnsureCanPublish()) return;
            ClearStartupDiagramOverride();
            var pathMyRobots = Path.Combine(MainHelpers.Paths.PathMyRobots,
                Path.GetFileName(Project.ProjectFile.DirectoryName));
            PublishToPath(pathMyRobots);
            if (Project.ProjectRobot != null)
            {
                AddPublishLog(Languages.Properties.Resources.PublishAsMyRobotsLog,
                    Path.Combine(pathMyRobots, Project.ProjectRobot.Name));
                App.DoEvents();
            }
        }

        /// <summary>
        /// Runs a full publish, then registers the project as a block in RobotBlocks.xaml under
        /// PathMyBlocks and refreshes the toolbox. It needs either a robot name or a description.
        /// The check comes after compiling, so the robot file is already built when it fails.
        /// </summary>
        public void PublishAsRobotBlock()
        {
            if (!EnsureCanPublish()) return;
            try
            {
                ClearStartupDiagramOverride();
                if (!Publish(true)) return;

                if (Project.Properties.RobotName.IsEmpty() && Project.Properties.Description.IsEmpty())
                {
                    AddLogError(Languages.Properties.Resources.NeedFillProjectDescription);
                    App.DoEvents();
                    return;
                }

                var pathRobotBlocks = Path.Combine(MainHelpers.Paths.PathMyBlocks, "RobotBlocks.xaml");
                // An existing RobotBlocks.xaml is kept. Only a missing one is created from the
                // embedded template, with [[NAME]] replaced by a name that depends on the UI
                // language.
                if (!File.Exists(pathRobotBlocks))
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    var resourceName = "DiagramDesigner.Resources.RobotBlocksTemplate.xaml";
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        var resultTemplate = reader.ReadToEnd();
                        if (Settings.Instance.Language == "ru-RU")
                            resultTemplate = resultTemplate.Replace("[[NAME]]", "Блоки роботов");
                        else
                            resultTemplate = resultTemplate.Replace("[[NAME]]", "Robot Blocks");

                        File.WriteAllText(pathRobotBlocks, resultTemplate);
                    }
                }

                using (var createRobotBlock = new ClassCreateRobotBlock())
                {
                    var itemName = createRobotBlock.Processed(pathRobotBlocks, Project);
                    // An empty item name from Processed means registration failed. An error is
                    // logged and the toolbox is not refreshed.
                    if (itemName.IsEmpty())
                    {
                        AddPublishLog(Languages.Properties.Resources.PublishError, "");
                        App.DoEvents();
                        return;
                    }

                    var frm = Toolbox;
                    frm.UpdateToolboxList();
                    AddPublishLog(String.Format(Languages.Properties.Resources.PublishAsRobotBlockLog, itemName), "");
                    App.DoEvents();
                }
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
        }

        /// <summary>
        /// Same as the MyRobots target, but the copy goes directly to the user's desktop folder.
        /// </summary>
        private void PublishAsDesktop()
        {
            if (!EnsureCanPublish()) return;
            ClearStartupDiagramOverride();
            var pathToDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            PublishToPath(pathToDesktop);
            if (Project.ProjectRobot != null)
            {
                AddPublishLog(Languages.Properties.Resources.PublishAsDesktopLog,
                    Path.Combine(pathToDesktop, Project.ProjectRobot.Name));
                App.DoEvents();
            }
        }

        private void PublishAsDebugRemote()
        {
            if (!EnsureCanPublish()) return;
            // When the remote debug service cannot start, this returns without any message.
            if (!DebugRemoteService.Instance.IsCanStart) return;
            ClearStartupDiagramOverride();
            var pathWorkData = MainHelpers.Paths.PathWorkData;
            PublishToPath(pathWorkData);
            if (Project.ProjectRobot != null)
            {
                var publishFileName = Path.Combine(pathWorkData, Project.ProjectRobot.Name);
                // The robot is first copied into PathWorkData, then that copy's name and full path
                // are handed to the remote service.
                DebugRemoteService.Instance.ClientSaveRobot(Project.ProjectRobot.Name, publishFileName);
                AddPublishLog(Languages.Properties.Resources.PublishAsDebugRemoteLog, Project.ProjectRobot.Name);
                App.DoEvents();
            }
        }

        /// <summary>
        /// Runs a full publish and copies the compiled robot into path under the same file name,
        /// overwriting any existing file. The directory is created if needed. Exceptions are shown
        /// in a message box. Callers check ProjectRobot afterwards to decide whether to log.
        /// </summary>
        private void PublishToPath(string path)
        {
            if (!EnsureCanPublish()) return;
            try
            {
                if (!Publish(true))
                    return;
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                var outFile = Path.Combine(path, Project.ProjectRobot.Name);
                File.Copy(Project.ProjectRobot.FullName, outFile, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PublishAs()
        {
            if (!EnsureCanPublish()) return;
            try
            {
                ClearStartupDiagramOverride();
                // Holding Ctrl turns the command into a non-full project publish with no file
                // dialog.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    PublishAsProject();
                    return;
                }

                if (!Publish(true)) return;
                var extension = Globals.Variables.CompiledProjectExtension;
                // The filter has two entries: the compiled extension and all files. For an
                // extension "ext" it reads "*.ext|*.ext|All files (*.*)|*.*".
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "*." + extension + "|*." + extension + "|" + Languages.Properties.Resources.AllFiles +
                             " (*.*)|*.*"
                };
                dlg.InitialDirectory = Settings.Instance.PreviousDirectory;
                dlg.FileName = Project.ProjectRobot.Name;
                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    try
                    {
                        // A failed copy is ignored without a log entry, but the chosen directory
                        // is still remembered.
                        File.Copy(Project.ProjectRobot.FullName, dlg.FileName, true);
                        AddPublishLog(Languages.Properties.Resources.PublishAsLog, dlg.FileName);
                        App.DoEvents();
                    }
                    catch
                    {
                    }

                    Settings.Instance.PreviousDirectory = Path.GetDirectoryName(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds a bold dark-blue entry to the log pane. It does nothing when no robot was compiled.
        /// A non-empty filename adds an "open" link whose command is "ShowFile|||" followed by the
        /// path. A null filename throws and is caught, so nothing is logged.
        /// </summary>
        public void AddPublishLog(string publishAsLog, string filename)
        {
            try
            {
                if (Project.ProjectRobot == null) return;
                var logItem = new LogItem();
                logItem.ForegroundColor = Colors.DarkBlue;
                logItem.IsBold = true;
                logItem.Text = publishAsLog;
                if (filename.Length > 0)
                {
                    logItem.MessageBlock = Languages.Properties.Resources.PublishLogOpen;
                    logItem.MessageBlockToolTip = Languages.Properties.Resources.PublishLogOpenToolTip;
                    logItem.MessageBlockCommand = "ShowFile|||" + filename;
                }

                LogViewModel.AddLog(logItem);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the "finish debugging" message when publishing is blocked.
        /// </summary>
        private bool EnsureCanPublish()
        {
            if (CanPublish())
            {
                return true;
            }

            MessageBox.Show(Languages.Properties.Resources.PublishFinishDebugging, "Sherpa Designer",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Publishing is blocked in debug or pause modes and while stopped at a breakpoint.
        /// </summary>
        private bool CanPublish()
        {
            return !Globals.Variables.IsCurrentModeInDebugAndPauseModes &&
                   !(Globals.Variables.CurrentRunMode == CurrentRunMode.CR_PAUSEBREAKPOINT);
        }

        /// <summary>
        /// Compiles the execution project into a robot file and stores it in Project.ProjectRobot.
        /// isFull selects the full compile and also bumps the version through SaveAll and allows
        /// image cleanup. isRunBuild skips the debug-mode check. Returns false on any blocked,
        /// empty, unsaved or failed step.
        /// </summary>
        public bool Publish(bool isFull, bool isRunBuild=false)
        {
            if (!isRunBuild && !EnsureCanPublish())
                return false;
            try
            {
                var executionProject = EnsureExecutionProject();
                if (executionProject == null)
                {
                    return false;
                }

                // Reset before anything can fail, so after a failure ProjectRobot is null. The
                // publish commands rely on that when deciding whether to log.
                Project.ProjectRobot = null;
                if (Project.IsEmptyProject)
                {
                    MessageBox.Show(Languages.Properties.Resources.SaveDiagramForPublishMessage,
                        Languages.Properties.Resources.SaveDiagramForPublishTitle, MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                if (!SaveAll(isFull)) return false;
                if (isFull && Settings.Instance.DeleteUnusedImages)
                {
                    DeleteUnusedImages();
                }

                var file = new RobotFile(Project);
                // A startup-diagram override, when set, is passed to the compiler by its display
                // name.
                var startupDiagram = GetStartupDiagramOverride(Project);
                if (startupDiagram != null)
                {
                    file.StartupDiagramNameOverride = startupDiagram.DisplayName;
                }
                if (isFull)
                {
                    file.CompiledFull();
                }
                else
                {
                    file.Compiled();
                }

                Project.ProjectRobot = file.FileRobot;
                return true;
            }
            catch (Exception ex)
            {
                // Compile errors go to the log pane, not to a message box.
                AddLogError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes every .png directly in the project's Images folder that no Image-typed block
        /// property in the current Project refers to. A property value v refers to Images\v.png.
        /// The match is an exact, case-sensitive comparison of the full path. A missing Images
        /// folder makes GetFiles throw, which is caught, so nothing is deleted.
        /// </summary>
        private void DeleteUnusedImages()
        {
            try
            {
                var pathImages = Path.Combine(Project.ProjectFile.DirectoryName, "Images");
                var imgByPng = new List<string>();
                imgByPng.AddRange(Directory.GetFiles(pathImages, "*.png"));

                foreach (ProjectFileItem projectFileItem in Project.Diagrams)
                {
                    foreach (DesignerItem designerItem in projectFileItem.Diagram.Blocks)
                    {
                        var settings = designerItem.Content as ToolboxItemSettings;
                        if (settings == null) continue;

                        foreach (var property in settings.Properties)
                        {
                            if (property.Type == "Image")
                            {
                                if (property.Value != null && property.Value.Length > 0)
                                {
                                    var pPath = Path.Combine(pathImages, property.Value + ".png");
                                    if (imgByPng.Contains(pPath))
                                        imgByPng.Remove(pPath);
                                }
                            }
                        }
                    }
                }

                foreach (var png in imgByPng)
                {
                    try
                    {
                        // A file that cannot be deleted is skipped and the others are still tried.
                        File.Delete(png);
                        App.cLog.Log("Delete unused image: " + png);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void RunModeChanged(object sender, PropertyChangedEventArgs e)
        {

            if (e.PropertyName.Equals("CurrentRunMode"))
            {
                //commands enable/disable depending on run mode
                if ((Globals.Variables.CurrentRunMode != CurrentRunMode.CR_HIGHLIGHTSELECTOR) || (Globals.Variables.CurrentRunMode != CurrentRunMode.CR_VERIFYSELECTOR))
                {
                    // Returning to stop clears any startup-diagram override, so the next run or
                    // publish uses the project's normal startup diagram.
                    if (Globals.Variables.CurrentRunMode == CurrentRunMode.CR_STOP)
                    {
                        ClearStartupDiagramOverride();
                    }
                    // Makes WPF re-evaluate CanExecute for every command, so buttons reflect the
                    // new run mode.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// A command is enabled when its name is in EnabledCommands' list for the current run mode
        /// and at least one tab is open. A lookup failure disables it.
        /// </summary>
        private bool CanExecuteCommands(string commandName)
        {
            try
            {
                if (TabItemList.Count == 0) return false;
                return EnabledCommands[Globals.Variables.CurrentRunMode].Any(com => com.Equals(commandName));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the current diagram tab has at least one selected item.
        /// </summary>
        private bool CanSelectionMore()
        {
            try
            {
                var tabItem = CurrentTabItem;
                if (tabItem == null) return false;
                if (!tabItem.IsDiagram) return false;
                return tabItem.Content.SelectionService.CurrentSelection.Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the current diagram tab has a selected design item that is not a point
        /// connector.
        /// </summary>
        private bool CanSelectionOne()
        {
            try
            {
                var tabItem = CurrentTabItem;
                if (tabItem == null) return false;
                if (!tabItem.IsDiagram) return false;
                var designerItem = tabItem.Content.SelectionService.GetSelectedDesignItem();
                if (designerItem == null) return false;
                if (designerItem.IsPointConnector) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The solution's active project takes priority. Without a solution or active project, the
        /// current Project is used.
        /// </summary>
        private ProjectViewModel GetExecutionProject()
        {
            return Solution?.ActiveProject ?? Project;
        }

        /// <summary>
        /// Points Project at the execution project if they differ, then returns Project. It returns
        /// null only when there is neither an active project nor a current Project.
        /// </summary>
        private ProjectViewModel EnsureExecutionProject()
        {
            var executionProject = GetExecutionProject();
            if (executionProject != null && !ReferenceEquals(Project, executionProject))
            {
                Project = executionProject;
            }

            return Project;
        }

        /// <summary>
        /// Adds the diagram of the current tab, opened from outside the project, to the project's root.
        /// </summary>
        private void OnAddCurrentDiagramIntoProjectCommand(string o)
        {
            try
            {
                // The current tab's file is added by its full path. A missing tab or path throws,
                // and the error is written to the application log.
                AddToProjectFromFile(null, CurrentTabItem.Content.ThisPath.FullName);
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
        }

        /// <summary>
        /// Enabled only for a diagram tab whose view model is not among the current Project's
        /// diagrams.
        /// </summary>
        private bool CanAddCurrentDiagramIntoProjectCommand(string o)
        {
            try
            {
                if (TabItemList.Count == 0) return false;
                var tabItem = CurrentTabItem;
                if (tabItem == null) return false;
                if (!tabItem.IsDiagram) return false;
                return !Project.Diagrams.Select(d => d.Diagram).Contains(CurrentTabItem.Content);
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
