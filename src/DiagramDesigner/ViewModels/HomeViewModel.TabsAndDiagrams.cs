/*
 * Manages the editor's tabs of open diagrams and keeps the current Project in step with whatever
 * diagram or tree item is being acted on. Opening a file, link or nested diagram flows through
 * AddToProjectFromFile into the AddTabItem overloads, which reuse a tab already holding the same
 * diagram or append a new one, and then select it. Closing goes through CloseTabItems and the
 * private CloseTabItem, which asks about unsaved changes and returns false on a refused close so a
 * batch stops there. Before most tab actions, Project is switched to the project owning the item
 * or diagram, so later code that reads Project acts on the right one. Variable and property lists
 * for editors are gathered from the current tab, the other open tabs and the project's diagrams,
 * with rules chosen by the project version flags.
 */
using DiagramDesigner;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.Views;
using DiagramDesigner.Windows;
using Languages.Properties;
using LightInject;
using ToolboxDesigner.Core;
using MahApps.Metro.Controls;
using MVVM_Framework;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;
using ICSharpCode.AvalonEdit.Editing;
using MainHelpers;

namespace DiagramDesigner.ViewModels
{
    internal partial class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Opens a non-modal video window owned by the main window and positioned over the main
        /// window's rectangle, with a VideoPlayViewModel for the given address as its data context.
        /// Any failure, from reading the rectangle to showing the window, is swallowed, so the
        /// caller gets no signal.
        /// </summary>
        private void OpenUrlVideoWindow(Uri url)
        {
            try
            {
                var rectangle = App.GetMainWindowRect();

                var videoPlayWindow = new ToolboxDesigner.Windows.VideoPlayWindow();
                videoPlayWindow.Owner = Application.Current.MainWindow;
                videoPlayWindow.SetPosition(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
                videoPlayWindow.DataContext = new VideoPlayViewModel(url);
                videoPlayWindow.Show();
            }
            catch { }
        }

        /// <summary>
        /// Entry point that discards the project item returned by OnOpenNestedDiagramAndReturn and
        /// keeps its default confirmCreate value.
        /// </summary>
        public void OnOpenNestedDiagram(ToolboxItemSettings itemSettings)
        {
            OnOpenNestedDiagramAndReturn(itemSettings);
        }

        /// <summary>
        /// Resolves the nested diagram named by a container block and opens it in a tab, creating
        /// the file from the default template when nothing matches. The name is looked up first
        /// among the project's diagrams by file name, then as a file beside the current diagram.
        /// Returns the project item from AddToProjectFromFile, or null when there is no diagram
        /// tab, the name is empty or the marker value, the user declines, or an exception is
        /// logged.
        /// </summary>
        public ProjectFileItem OnOpenNestedDiagramAndReturn(ToolboxItemSettings itemSettings, bool confirmCreate = true)
        {
            try
            {
                // A missing tab or a welcome tab has no diagram or folder to resolve against, so
                // nothing opens.
                if (CurrentTabItem == null) return null;
                if (CurrentTabItem.IsWelcome) return null;
                var item = CurrentTabItem.Content;
                item.CheckBlocksProcess();

                // The creation prompt is kept only when GetNestedDiagramName(false) yields a name.
                // If that form is empty while the true form below yields one, a missing file is
                // created without asking.
                confirmCreate &= !string.IsNullOrEmpty(itemSettings.GetNestedDiagramName(false));

                var diagramName = itemSettings.GetNestedDiagramName(true);
                if (string.IsNullOrEmpty(diagramName))
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerCaptionIsClearMessage, Languages.Properties.Resources.ContainerCaptionIsClearTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }
                // This marker value cannot name a file, so the user is warned and nothing opens.
                if (diagramName == "{{{IsExpression}}}")
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerNotWorkOpenDiagramMessage, Languages.Properties.Resources.ContainerNotWorkOpenDiagramTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                FileInfo diagramFileInfo = null;
                // Ищем файл в проекте
                foreach (var diagram in Project.Diagrams)
                {
                    // Matching uses the file name only and is case-insensitive through ToLower, so
                    // "Sub.a" and "sub.A" count as the same diagram. The first hit wins.
                    if (diagram.Diagram.ThisPath.Name.ToLower() == diagramName.ToLower())
                    {
                        diagramFileInfo = diagram.Diagram.ThisPath;
                        break;
                    }
                }

                if (diagramFileInfo == null)
                {
                    // When the current diagram is flagged as not in the project, the search beside
                    // it is skipped and the user is asked to save it first.
                    if (item.IsNotInProject)
                    {
                        MessageBox.Show(Languages.Properties.Resources.SaveDiagramForAttachMessage, Languages.Properties.Resources.SaveDiagramForAttachTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }

                    // Ищем файл рядом с текущей схемой
                    string currentDiagramFolder = item.ThisPath.DirectoryName;
                    // diagramName is combined as a relative path. With the current diagram in
                    // C:\Work and the name "Sub", the checked file is C:\Work\Sub. A rooted name
                    // replaces the folder entirely.
                    string nestedFile = Path.Combine(currentDiagramFolder, diagramName);
                    if (File.Exists(nestedFile))
                    {
                        diagramFileInfo = new FileInfo(nestedFile);
                    }


                }

                if (diagramFileInfo == null)
                {
                    // The new file goes in the current diagram's folder, the same place the second
                    // search looked.
                    var __folder = item.ThisPath.Directory.FullName;

                    var newNestedFile = Path.Combine(__folder, diagramName);

                    // The question is asked only when confirmCreate survived the check above. Any
                    // answer other than Yes returns null and writes no file.
                    if (confirmCreate && MessageBox.Show(string.Format(Languages.Properties.Resources.NestedDiagramNotFoundCreateQuestion, diagramName, __folder), Settings.Instance.DesignerName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return null;
                    }

                    // A fresh view model from the container imports the language-specific default
                    // diagram and, only if the import succeeds, exports it under the new name.
                    var newNestedDiagram = App.Container.Create<DiagramViewModel>();
                    newNestedDiagram.IsFastLoad = false;
                    if (newNestedDiagram.ImportFromFile(GetDefaultDiagram(), true))
                    {
                        newNestedDiagram.ExportToFile(newNestedFile);
                    }
                    // The log entry depends on the file actually existing, so a failed import or
                    // export logs nothing. The FileInfo below is still built and passed on.
                    if (File.Exists(newNestedFile))
                    {
                        LogViewModel.AddLog(new LogItem() { Text = string.Format(Languages.Properties.Resources.NestedDiagramCreated, newNestedFile) });
                    }
                    diagramFileInfo = new FileInfo(newNestedFile);
                }

                // With no folder given, the file is found in or added to the project and shown in
                // a tab.
                return AddToProjectFromFile(null, diagramFileInfo.FullName);
            }
            catch (Exception ex)
            {
                // Any exception in the whole lookup-and-create sequence is logged with its full
                // text and turns into a null result.
                LogItem log = new LogItem();
                log.Text = string.Format("OnOpenNestedDiagram: {0}", ex);
                LogViewModel.AddLog(log);
                return null;
            }
        }

        /// <summary>
        /// Opens a path as a tab, preferring a link entry over a file entry. The active project is
        /// first synced to the folder's owner, then a link for the path is looked up. If a link is
        /// found, its tab is shown and null is returned even though something opened. Otherwise the
        /// file item is fetched, or added under the folder, the solution is notified, and the item
        /// is returned. Any exception yields null.
        /// </summary>
        internal ProjectFileItem AddToProjectFromFile(ProjectFolderItem folder, string fullName)
        {
            try
            {
                SyncActiveProjectFromSelection(folder);
                var link = Project.GetLinkItem(fullName);
                if (link != null)
                {
                    AddTabItem(link);
                    Project.OnChangeInstance();
                    return null;
                }
                var fileItem = Project.GetFileItem(fullName);
                if (fileItem == null) fileItem = Project.AddFileItem(folder, fullName);
                // The notification is sent even when the item already existed. Solution may be
                // null for a standalone project.
                Solution?.NotifyProjectStructureChanged(Project);
                AddTabItem(fileItem);
                Project.OnChangeInstance();
                return fileItem;
            }
            catch { return null; }
        }

        /// <summary>
        /// Shows a project file's diagram. A tab whose content Equals the diagram is selected;
        /// otherwise a new tab is added through the DiagramViewModel overload. Non-diagram files
        /// are ignored. Showing is set afterwards, and OpenLoadedSolutionTabs reopens diagrams that
        /// have that flag set.
        /// </summary>
        internal void AddTabItem(ProjectFileItem fileItem)
        {
            if (fileItem == null) return;
            SyncActiveProjectFromSelection(fileItem);
            if (fileItem.IsDiagram)
            {
                var tabItem = TabItemList.FirstOrDefault(item => item.Content.Equals(fileItem.Diagram));
                if (tabItem == null)
                {
                    AddTabItem(fileItem.Diagram);
                }
                else
                {
                    SelectedTabIndex = TabItemList.IndexOf(tabItem);
                }
                fileItem.Showing = true;
            }
        }

        /// <summary>
        /// Same flow as the file overload, but for a link entry. It sets the link's own Showing
        /// flag.
        /// </summary>
        internal void AddTabItem(ProjectLinkItem linkItem)
        {
            if (linkItem == null) return;
            SyncActiveProjectFromSelection(linkItem);
            if (linkItem.IsDiagram)
            {
                var tabItem = TabItemList.FirstOrDefault(item => item.Content.Equals(linkItem.Diagram));
                if (tabItem == null)
                {
                    AddTabItem(linkItem.Diagram);
                }
                else
                {
                    SelectedTabIndex = TabItemList.IndexOf(tabItem);
                }
                linkItem.Showing = true;
            }
        }
        /// <summary>
        /// Removes a file's tab without any save prompt and selects the tab to its left. For a tab
        /// at index 3, indexNext is 2, and that tab is selected after the removal. For index 0,
        /// Math.Max keeps the value at 0, which selects the new first tab if any tabs remain.
        /// Showing is cleared on the tab content's file item and on the argument.
        /// </summary>
        internal void RemoveTabItem(ProjectFileItem fileItem)
        {
            try
            {
                if (fileItem == null) return;
                if (fileItem.IsDiagram)
                {
                    var tabItem = TabItemList.FirstOrDefault(item => item.Content.Equals(fileItem.Diagram));
                    if (tabItem != null)
                    {
                        // The index is computed before the removal. The left neighbour keeps its
                        // position when the tab to its right is removed, so the index still points
                        // to it.
                        var indexNext = Math.Max(0, TabItemList.IndexOf(tabItem) - 1);
                        TabItemList.Remove(tabItem);
                        tabItem.Content.FileItem.Showing = false;
                        if (indexNext >= 0 && indexNext < TabItemList.Count) SelectedTabIndex = indexNext;
                    }
                    fileItem.Showing = false;
                }
            }
            catch { }
        }
        /// <summary>
        /// Link counterpart of the method above, with the same selection rule. Showing is cleared
        /// on the link and on the tab content's file item.
        /// </summary>
        internal void RemoveTabItem(ProjectLinkItem linkItem)
        {
            try
            {
                if (linkItem == null) return;
                if (linkItem.IsDiagram)
                {
                    var tabItem = TabItemList.FirstOrDefault(item => item.Content.Equals(linkItem.Diagram));
                    if (tabItem != null)
                    {
                        var indexNext = Math.Max(0, TabItemList.IndexOf(tabItem) - 1);
                        TabItemList.Remove(tabItem);
                        tabItem.Content.FileItem.Showing = false;
                        if (indexNext >= 0 && indexNext < TabItemList.Count) SelectedTabIndex = indexNext;
                    }
                    linkItem.Showing = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Chooses which tabs to close: all of them, all but the given one (compared by reference),
        /// or just the given one. isCloseAll wins when both flags are set.
        /// </summary>
        internal void CloseTabItem(Models.TabItem item, bool isCloseAllButThis = false, bool isCloseAll = false)
        {
            var itemsToClose = isCloseAll
                ? TabItemList.ToArray()
                : isCloseAllButThis
                    ? TabItemList.Where(tab => !ReferenceEquals(tab, item)).ToArray()
                    : new[] { item };

            CloseTabItems(itemsToClose);
        }

        /// <summary>
        /// Closes the given tabs in order and stops at the first close that is refused, so after a
        /// Cancel the later tabs stay open. IsCloseAll is forced to true for the duration and
        /// restored in finally, so even an exception leaves the previous value in place.
        /// Project?.OnChangeInstance runs once at the end.
        /// </summary>
        private void CloseTabItems(IEnumerable<Models.TabItem> items)
        {
            var isCloseAll = IsCloseAll;
            IsCloseAll = true;
            try
            {
                // The items are copied with ToArray because the closes below remove entries from
                // TabItemList, which may be the source of items.
                foreach (var item in items.ToArray())
                {
                    // Entries no longer in the list are skipped rather than closed a second time.
                    if (item == null || !TabItemList.Contains(item)) continue;
                    if (!CloseTabItem(item, true)) break;
                }
            }
            finally
            {
                IsCloseAll = isCloseAll;
                Project?.OnChangeInstance();
            }
        }

        /// <summary>
        /// Closes one tab and reports whether a batch may continue. Welcome tabs are simply
        /// removed. For a changed diagram, Yes saves (and returns false if saving fails), No
        /// discards, and any other answer returns false. With IsInternalRemove set, the tab is
        /// taken out of the list. An exception also returns true, and OnChangeInstance runs on
        /// every path.
        /// </summary>
        private bool CloseTabItem(Models.TabItem item, bool IsInternalRemove = true)
        {
            try
            {
                if (item.IsWelcome)
                {
                    TabItemList.Remove(item);
                    return true;
                }
                var content = item.Content;
                SyncActiveProjectFromDiagram(content);
                if (content.IsChanged)
                {
                    // The tab is selected before the prompt so the diagram the question names is
                    // the one on screen.
                    SelectedTabIndex = TabItemList.IndexOf(item);
                    switch (MessageBox.Show(string.Format(Languages.Properties.Resources.SaveAfterCloseMessage, content.ShortDisplayName), Languages.Properties.Resources.SaveAfterCloseTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                    {
                        case MessageBoxResult.Yes:
                            if (!SaveDiagram(content)) return false;
                            break;
                        case MessageBoxResult.No: break;
                        default: return false;
                    }
                }
                // A diagram that the project contains but that is flagged IsNotInProject is
                // removed from the project when its tab closes. Other diagrams stay in the
                // project.
                if (Project.ContainsDiagram(content) && content.IsNotInProject)
                {
                    Project.RemoveDiagram(content);
                }
                if (IsInternalRemove)
                {
                    // IsCloseAll is set to true only around the removal and restored in finally.
                    // This matches the state CloseTabItems sets for a batch close.
                    var isCloseAll = IsCloseAll;
                    IsCloseAll = true;
                    try { TabItemList.Remove(item); }
                    finally { IsCloseAll = isCloseAll; }
                }
                return true;
            }
            catch { return true; }
            finally { Project.OnChangeInstance(); }
        }

        private void ShowWelcome()
        {
            WelcomeViewModel welcome = App.Container.Create<WelcomeViewModel>();
            // The chained assignment sets SelectedTabIndex to the current count, which is the
            // index the new tab takes. With 2 tabs, both TabIndex and SelectedTabIndex become 2
            // just before the add.
            TabItemList.Add(new Models.TabItem() { Content = welcome.Reload(), TabIndex = SelectedTabIndex = TabItemList.Count });
        }

        /// <summary>
        /// Passes no folder and ignores the resulting project item.
        /// </summary>
        public void NewDiagram()
        {
            NewDiagram(null);
        }

        /// <summary>
        /// Creates a diagram by copying the default template into the temp path, overwriting any
        /// file with the same name, then adds it to the project under the given folder and opens
        /// it. An empty name is replaced by one generated by App.MainModel.Project. A name N
        /// becomes the file N plus the configured diagram extension.
        /// </summary>
        public ProjectFileItem NewDiagram(ProjectFolderItem instance, string newname = "")
        {
            if (newname.IsEmpty()) newname = App.MainModel.Project.GenerateNameDiagram();
            var filename = MainHelpers.Paths.GetTempPath(newname + "." + Globals.Variables.DiagramExtension);
            File.Copy(GetDefaultDiagram(), filename, true);
            var fileItem = AddToProjectFromFile(instance, filename);
            return fileItem;
        }

        /// <summary>
        /// Picks the default template by the configured language. ru-RU and pt-PT must match
        /// exactly; any other value, including null, gets the English file.
        /// </summary>
        private string GetDefaultDiagram()
        {
            if (Settings.Instance.Language == "ru-RU") return _defaultFileInfoRu;
            else if (Settings.Instance.Language == "pt-PT") return _defaultFileInfoPt;
            else return _defaultFileInfoEn;
        }

        /// <summary>
        /// Core tab opener for a diagram view model. It syncs the active project to the diagram's
        /// owner and reuses a tab whose content Equals the diagram; otherwise it appends a tab with
        /// the reloaded content. The resulting tab is always selected. The pin state comes from the
        /// parent link's Pinned if the file item has a parent link, else from the file item, else
        /// false. An existing tab is updated to that value.
        /// </summary>
        private Models.TabItem AddTabItem(DiagramViewModel content)
        {
            SyncActiveProjectFromDiagram(content);
            var tabItem = TabItemList.FirstOrDefault(item => item.Content.Equals(content));
            var fileItem = content.FileItem;
            var tabIsPinned = fileItem?.ParentLinkItem?.Pinned ?? fileItem?.Pinned ?? false;
            if (tabItem == null)
            {
                // Reload is called only when a new tab is created. A reused tab keeps its current
                // content object.
                tabItem = new Models.TabItem() { Content = content.Reload(), TabIndex = TabItemList.Count, IsPinned = tabIsPinned };
                TabItemList.Add(tabItem);
            }
            else
            {
                tabItem.IsPinned = tabIsPinned;
            }
            SelectedTabIndex = TabItemList.IndexOf(tabItem);
            return tabItem;
        }

        /// <summary>
        /// Asks whether to restart, but saves the selected language and theme whatever the answer,
        /// so they are stored either way. On Yes, IsRestarting is saved, a new process is started
        /// from the application assembly's location, and the current one shuts down.
        /// </summary>
        public void NeedRestart()
        {
            var result = MessageBox.Show(Languages.Properties.Resources.RestartAppMessage, Languages.Properties.Resources.RestartApp, MessageBoxButton.YesNo, MessageBoxImage.Question);
            Settings.Instance.Language = SelectedLanguage.Name;
            // The selected theme is compared with the localized dark-theme caption, so the match
            // uses the current UI language's text.
            Settings.Instance.IsDarkTheme = SelectedTheme == Languages.Properties.Resources.ThemeDark;
            Settings.Instance.Save();
            if (result == MessageBoxResult.Yes)
            {
                Settings.Instance.IsRestarting = true;
                Settings.Instance.Save();
                Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Lists the display names of all project diagrams except those flagged Main. An exception
        /// stops the scan and returns what was gathered so far.
        /// </summary>
        internal List<string> GetAllDiagrams()
        {
            var result = new List<string>();
            try
            {
                foreach (var item in Project.Diagrams)
                {
                    if (item.Main)
                    {
                        continue;
                    }
                    var pathName = item.Diagram.ShortDisplayName;
                    result.Add(pathName);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Builds the solution path beside the project, keeping the project's base name.
        /// C:\P\Demo.x becomes C:\P\Demo with the solution extension.
        /// </summary>
        private string GetSolutionPathForProject(string projectPath)
        {
            var folder = Path.GetDirectoryName(projectPath);
            var projectName = Path.GetFileNameWithoutExtension(projectPath);
            return Path.Combine(folder, projectName + ".sherpax");
        }

        /// <summary>
        /// Gives a lone project its own solution file. In order, it resets the solution, creates an
        /// empty one at the derived path, attaches the project, saves, and then updates the recent
        /// list. Failures are logged and leave whatever state had been reached.
        /// </summary>
        internal void EnsureSolutionForStandaloneProject(ProjectViewModel project)
        {
            try
            {
                if (project?.ProjectFile == null)
                {
                    return;
                }

                // No solution is created when a saved solution is open, including one whose
                // projects are still loading, or when a solution holding other projects is open.
                // Only a standalone project gets its own solution, named after the project and
                // placed in its folder.
                if (Solution?.SolutionFile != null)
                {
                    return;
                }

                // A solution without a file that is empty, or that already contains this project,
                // still goes on to be rebuilt from scratch below.
                if (Solution != null && Solution.Projects.Count > 0 && !Solution.ContainsProject(project.ProjectFile.FullName))
                {
                    return;
                }

                var solutionPath = GetSolutionPathForProject(project.ProjectFile.FullName);
                ResetSolution();
                Solution.CreateEmpty(solutionPath);
                Solution.AttachProject(project, true, false);
                Solution.Save();
                // The solution path is added to the recent list before the solution's projects are
                // taken out of it.
                LastTenProjects.AddRemove(solutionPath);
                RemoveSolutionProjectsFromRecent();
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
        }

        /// <summary>
        /// Returns the solution's non-null loaded projects. When there is no solution or none are
        /// loaded, it returns only the current Project, which may itself be null.
        /// </summary>
        private IEnumerable<ProjectViewModel> GetAllProjects()
        {
            var projects = Solution?.LoadedProjects?.Where(p => p != null).ToArray();
            if (projects != null && projects.Length > 0) return projects;
            return new[] { Project };
        }

        /// <summary>
        /// Reopens tabs after a solution loads. Each non-empty project is made current in turn, and
        /// every diagram flagged Showing is reopened. The tabs are then sorted by their saved order
        /// and the previously active project is restored. isRestoringTabOrder is set for the whole
        /// run and restored in finally, and any exception ends the run quietly.
        /// </summary>
        private void OpenLoadedSolutionTabs()
        {
            var isRestoringTabOrder = this.isRestoringTabOrder;
            this.isRestoringTabOrder = true;
            try
            {
                Models.TabItem firstDiagram = null;
                var activeProject = Solution?.ActiveProject;
                foreach (var project in GetAllProjects().Distinct().ToArray())
                {
                    if (project == null || project.IsEmptyProject) continue;
                    Project = project;
                    var main = project.MainDiagram;
                    if (firstDiagram == null && main != null)
                    {
                        // Only the first main diagram found opens this way and becomes the final
                        // selection. Main diagrams of later projects appear only if they are
                        // flagged Showing.
                        firstDiagram = AddTabItem(main);
                    }
                    foreach (ProjectFileItem item in project.Diagrams)
                    {
                        if (item.Showing) AddTabItem(item.Diagram);
                    }
                }
                var orderedTabs = TabItemList
                    .OrderBy(tab =>
                    {
                        // Sort key: non-diagram tabs such as the welcome tab get 0 and go first.
                        // Diagrams with a positive saved order sort by it, and those with 0 or
                        // less go last. OrderBy is stable, so ties keep their current order. For
                        // welcome, 3, 0 and 1, the result is welcome, 1, 3, then the unordered
                        // diagram.
                        var index = GetTabIndexOrder(tab);
                        if (!tab.IsDiagram) return 0L;
                        return index > 0 ? index : long.MaxValue;
                    })
                    .ToList();
                // Applies the sorted order with Move so the same tab objects stay in the
                // collection. Each step places the right tab at position i while earlier positions
                // are already final, so one pass is enough.
                for (int i = 0; i < orderedTabs.Count; i++)
                {
                    var index = TabItemList.IndexOf(orderedTabs[i]);
                    if (index != i) TabItemList.Move(index, i);
                }
                // The loop left Project set to the last processed project, so the one active
                // before loading is put back. The selection falls back to index 0 when no main
                // diagram opened.
                if (activeProject != null) Project = activeProject;
                IsOpenProject = false;
                SelectedTabIndex = firstDiagram != null ? TabItemList.IndexOf(firstDiagram) : 0;
            }
            catch { }
            finally
            {
                this.isRestoringTabOrder = isRestoringTabOrder;
            }
        }

        /// <summary>
        /// Makes the project current and opens its main diagram, or its first diagram when no main
        /// one is set. Null or empty projects and any exceptions are ignored.
        /// </summary>
        internal void OpenMainDiagramForProject(ProjectViewModel project)
        {
            try
            {
                if (project == null || project.IsEmptyProject) return;
                Project = project;
                var main = project.MainDiagram ?? project.Diagrams.FirstOrDefault()?.Diagram;
                if (main != null)
                {
                    AddTabItem(main);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes every diagram tab whose content belongs to the project, matched by reference
        /// through FindProjectForDiagram, with the usual save prompts. It works on a snapshot of
        /// the list and returns false as soon as one close is refused or an exception occurs,
        /// leaving the remaining tabs open. A null project counts as success.
        /// </summary>
        internal bool CloseTabsForProject(ProjectViewModel project)
        {
            try
            {
                if (project == null) return true;
                foreach (var tab in TabItemList.ToArray())
                {
                    if (!tab.IsDiagram) continue;
                    if (!ReferenceEquals(FindProjectForDiagram(tab.Content), project)) continue;
                    if (!CloseTabItem(tab, true))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets Project to the owner of a selected item. FindProjectForSelection falls back to the
        /// current Project, so the assignment may leave it unchanged. Exceptions from the lookup or
        /// the assignment are swallowed.
        /// </summary>
        private void SyncActiveProjectFromSelection(object selectedItem)
        {
            try
            {
                var selectedProject = FindProjectForSelection(selectedItem);
                if (selectedProject == null) return;
                Project = selectedProject;
            }
            catch { }
        }

        /// <summary>
        /// Project changes only when some project in GetAllProjects contains the diagram; otherwise
        /// the current one stays.
        /// </summary>
        private void SyncActiveProjectFromDiagram(DiagramViewModel diagram)
        {
            try
            {
                var ownerProject = FindProjectForDiagram(diagram);
                if (ownerProject == null) return;
                Project = ownerProject;
            }
            catch { }
        }

        /// <summary>
        /// Linear search that returns the first project containing the diagram, with Distinct
        /// skipping repeated entries. With no loaded solution projects, only the current Project is
        /// checked.
        /// </summary>
        internal ProjectViewModel FindProjectForDiagram(DiagramViewModel diagram)
        {
            if (diagram == null) return null;
            foreach (var project in GetAllProjects().Distinct())
            {
                if (project?.ContainsDiagram(diagram) == true)
                {
                    return project;
                }
            }
            return null;
        }

        /// <summary>
        /// Asks the solution for the project item owning the selection. Without a solution or a
        /// match, the current Project is returned.
        /// </summary>
        private ProjectViewModel FindProjectForSelection(object selectedItem)
        {
            var projectItem = Solution?.FindProjectItem(selectedItem);
            return projectItem?.Project ?? Project;
        }

        /// <summary>
        /// Collects the properties of the nested diagram referenced by the selected block, when
        /// that block is a ProcessContainer with a usable name. Every project diagram whose file
        /// name matches case-insensitively adds all its properties, tagged with its display name
        /// and the flag true. An exception leaves the collection as built so far.
        /// </summary>
        public VariableItemCollection GetAllVariablesNestedDiagram()
        {
            var varItems = new VariableItemCollection();

            try
            {

                var block = App.MainModel.CurrentTabItem?.Content?.SelectedBlock;
                if (block != null)
                {
                    
                    if (block.InternalName == "ProcessContainer")
                    {
                        var nestedDiagramName = "";

                        var toolboxItemSettings = block.Content as ToolboxItemSettings;
                        if (toolboxItemSettings != null)
                        {
                            nestedDiagramName = toolboxItemSettings.GetNestedDiagramName(false);
                            
                        }

                        if (!string.IsNullOrEmpty(nestedDiagramName))
                        {
                            // The marker value is not a file name, so no lookup is made.
                            if (nestedDiagramName != "{{{IsExpression}}}")
                            {
                                // Ищем файл в проекте
                                foreach (var diagram in Project.Diagrams)
                                {
                                    if (diagram.Diagram.ThisPath.Name.ToLower() == nestedDiagramName.ToLower())
                                    {
                                        foreach (var prop in diagram.Diagram.Properties) varItems.Add(prop.Name, prop.Type, diagram.Diagram.ShortDisplayName, true);
                                    }
                                }

                            }
                        }



                    }
                }

            }
            catch
            {

            }

            return varItems;
        }

        /// <summary>
        /// Dispatches on the project version flags, checking version 100 first. If neither flag is
        /// set, an empty collection is returned. Only the version 100 path uses onlyCurrentDiagram.
        /// </summary>
        public VariableItemCollection GetAllVariables(bool onlyCurrentDiagram = true)
        {
            if (IsProjectVersion100)
            {
                return InternalGetAllVariables100(onlyCurrentDiagram);
            }
            else if (IsProjectVersion125)
            {
                return InternalGetAllVariables125();
            }
            else return new VariableItemCollection();

        }

        /// <summary>
        /// Version 100 gathering. It first adds the nested diagram's properties for a selected
        /// ProcessContainer, as GetAllVariablesNestedDiagram does. It then adds the current
        /// diagram's properties and every block setting of type Variable, and, when
        /// onlyCurrentDiagram is false, the same from other open tabs and then from the remaining
        /// project diagrams. Every entry carries the flag true. The two phases have separate try
        /// blocks, so a failure in the first still lets the second run.
        /// </summary>
        private VariableItemCollection InternalGetAllVariables100(bool onlyCurrentDiagram)
        {
            var varItems = new VariableItemCollection();


            try
            {

                var block = App.MainModel.CurrentTabItem?.Content?.SelectedBlock;
                if (block != null)
                {

                    if (block.InternalName == "ProcessContainer")
                    {
                        var nestedDiagramName = "";

                        var toolboxItemSettings = block.Content as ToolboxItemSettings;
                        if (toolboxItemSettings != null)
                        {
                            nestedDiagramName = toolboxItemSettings.GetNestedDiagramName(false);

                        }

                        if (!string.IsNullOrEmpty(nestedDiagramName))
                        {
                            if (nestedDiagramName != "{{{IsExpression}}}")
                            {
                                // Ищем файл в проекте
                                foreach (var diagram in Project.Diagrams)
                                {
                                    if (diagram.Diagram.ThisPath.Name.ToLower() == nestedDiagramName.ToLower())
                                    {
                                        foreach (var prop in diagram.Diagram.Properties) varItems.Add(prop.Name, prop.Type, diagram.Diagram.ShortDisplayName, true);
                                    }
                                }

                            }
                        }



                    }
                }

            }
            catch
            {

            }

            try
            {
                var diagramsNameList = new List<string>();
                var tabItem = CurrentTabItem;

                // A welcome tab returns here, holding only the nested-diagram entries and skipping
                // the clean-up at the end.
                if (tabItem.IsWelcome) return varItems;

                diagramsNameList.Add(tabItem.Content.ShortDisplayName);
                foreach (var prop in tabItem.Content.Properties) varItems.Add(prop.Name, prop.Type, tabItem.Content.ShortDisplayName, true);
                foreach (var block in tabItem.Content.Blocks)
                {
                    var settings = block.Content as ToolboxItemSettings;
                    if (settings != null)
                    {
                        foreach (var prop in settings.Properties)
                        {
                            if (prop.Type == "Variable" && !string.IsNullOrEmpty(prop.Value))
                            {
                                // Leading and trailing '$' characters are trimmed, so "$count$"
                                // and "$count" both become "count". Inner '$' characters are kept.
                                varItems.Add(prop.Value.Trim(new char[] { '$' }), prop.ValueType, tabItem.Content.ShortDisplayName, true);
                            }
                        }
                    }
                }
                if (!onlyCurrentDiagram)
                {
                    foreach (var item in TabItemList)
                    {
                        if (item.IsWelcome)
                        {
                            continue;
                        }

                        // diagramsNameList keys on display name, so diagrams that share a display
                        // name are read only once, and the first one seen wins.
                        if (diagramsNameList.Contains(item.Content.ShortDisplayName))
                        {
                            continue;
                        }

                        diagramsNameList.Add(item.Content.ShortDisplayName);
                        foreach (var prop in item.Content.Properties) varItems.Add(prop.Name, prop.Type, item.Content.ShortDisplayName, true);
                        foreach (var block in item.Content.Blocks)
                        {
                            var settings = block.Content as ToolboxItemSettings;
                            if (settings != null)
                            {
                                foreach (var prop in settings.Properties)
                                {
                                    if (prop.Type == "Variable" && !string.IsNullOrEmpty(prop.Value))
                                    {
                                        varItems.Add(prop.Value.Trim(new char[] { '$' }), prop.ValueType, item.Content.ShortDisplayName, true);
                                    }
                                }
                            }
                        }
                    }
                    // Project diagrams already read from a tab are skipped by the same name check,
                    // so only the rest add entries here.
                    foreach (var item in Project.Diagrams)
                    {
                        if (diagramsNameList.Contains(item.Diagram.ShortDisplayName))
                        {
                            continue;
                        }
                        diagramsNameList.Add(item.Diagram.ShortDisplayName);
                        foreach (var prop in item.Diagram.Properties) varItems.Add(prop.Name, prop.Type, item.Diagram.ShortDisplayName, true);
                        foreach (var block in item.Diagram.Blocks)
                        {
                            var settings = block.Content as ToolboxItemSettings;
                            if (settings != null)
                            {
                                foreach (var prop in settings.Properties)
                                {
                                    if (prop.Type == "Variable" && !string.IsNullOrEmpty(prop.Value))
                                    {
                                        varItems.Add(prop.Value.Trim(new char[] { '$' }), prop.ValueType, item.Diagram.ShortDisplayName, true);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Duplicates are merged and the ErrorMessage entry is removed after both phases.
            varItems.InternalDistinct();
            varItems.InternalRemove("ErrorMessage");
            return varItems;
        }

        /// <summary>
        /// Version 125 gathering is scoped by globality. The current diagram adds all its
        /// properties with their own IsGlobal flag and its Variable block settings as non-global.
        /// Other open tabs, and then other project diagrams, add only properties marked IsGlobal.
        /// Block settings of other diagrams are never read. CurrentClassName comes from the current
        /// diagram.
        /// </summary>
        private VariableItemCollection InternalGetAllVariables125()
        {
            var varItems = new VariableItemCollection();


            try
            {
                var diagramsNameList = new List<string>();
                var tabItem = CurrentTabItem;

                // A welcome tab yields an empty collection and skips the clean-up at the end.
                if (tabItem.IsWelcome) return varItems;
                
                varItems.CurrentClassName = tabItem.Content.ClassName;
                diagramsNameList.Add(tabItem.Content.ShortDisplayName);
                foreach (var prop in tabItem.Content.Properties)
                {
                    varItems.Add(prop.Name, prop.Type, tabItem.Content.ShortDisplayName, prop.IsGlobal);
                }
                foreach (var block in tabItem.Content.Blocks)
                {
                    var settings = block.Content as ToolboxItemSettings;
                    if (settings != null)
                    {
                        foreach (var prop in settings.Properties)
                        {
                            if (prop.Type == "Variable" && !string.IsNullOrEmpty(prop.Value))
                            {
                                varItems.Add(prop.Value.Trim(new char[] { '$' }), prop.ValueType, tabItem.Content.ShortDisplayName, false);
                            }
                        }
                    }
                }

                foreach (var item in TabItemList)
                {
                    if (item.IsWelcome)
                    {
                        continue;
                    }

                    if (diagramsNameList.Contains(item.Content.ShortDisplayName))
                    {
                        continue;
                    }

                    diagramsNameList.Add(item.Content.ShortDisplayName);
                    foreach (var prop in item.Content.Properties)
                    {
                        if (prop.IsGlobal)
                        {
                            varItems.Add(prop.Name, prop.Type, item.Content.ShortDisplayName, prop.IsGlobal);
                        }
                    }
                }



                foreach (var item in Project.Diagrams)
                {
                    if (diagramsNameList.Contains(item.Diagram.ShortDisplayName))
                    {
                        continue;
                    }
                    diagramsNameList.Add(item.Diagram.ShortDisplayName);
                    foreach (var prop in item.Diagram.Properties)
                    {
                        if (prop.IsGlobal)
                        {
                            varItems.Add(prop.Name, prop.Type, item.Diagram.ShortDisplayName, prop.IsGlobal);
                        }
                    }
                }
            }
            catch { }
            varItems.InternalDistinct();
            varItems.InternalRemove("ErrorMessage");
            return varItems;
        }
        /// <summary>
        /// Collects property objects from the current diagram, followed by every project diagram
        /// with a different display name. A welcome tab gives an empty collection, and an exception
        /// keeps what was added so far.
        /// </summary>
        internal ObservableCollection<DiagramProperty> GetAllProperties()
        {
            var properties = new ObservableCollection<DiagramProperty>();
            try
            {
                var tabItem = CurrentTabItem;
                if (tabItem.IsWelcome) return properties;
                properties.AddRange(tabItem.Content.Properties);

                foreach (var item in Project.Diagrams)
                {
                    if (item.Diagram.ShortDisplayName == tabItem.Content.ShortDisplayName)
                    {
                        continue;
                    }
                    properties.AddRange(item.Diagram.Properties);
                }

            }
            catch { }
            properties.Distinct();
            return properties;
        }

        /// <summary>
        /// Initializes the first welcome tab, if there is one. Failures are swallowed, including
        /// content that is not a WelcomeViewModel.
        /// </summary>
        internal void WelcomeInitialize()
        {
            try
            {
                var tab = TabItemList.FirstOrDefault(item => item.IsWelcome);
                if (tab == null) return;

                var welcome = tab.Content as WelcomeViewModel;
                welcome.Initialize();
            }
            catch { }
        }

        /// <summary>
        /// Opens a path in Windows Explorer after turning forward slashes into backslashes. Values
        /// shorter than two characters are ignored. A value whose second character is not ':' is
        /// joined to the parent of the startup folder: "docs/a" with a startup folder of C:\App\bin
        /// becomes C:\App\docs\a. A UNC path also fails that check, but Path.Combine keeps it as it
        /// is because it is rooted. A failed start is swallowed.
        /// </summary>
        internal void OpenPath(string value)
        {
            value = value.Replace("/", "\\");
            if (value.Length < 2) return;
            if (!(value[1] == ':'))
            {
                value = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.StartupPath), value);
            }

            try
            {
                Process.Start("explorer.exe", value);
            }
            catch { }
        }
    }

}
