/*
 * Lets the user manage processes and their versions on a remote server through a request class,
 * OrkestHttpRequest, and publish the open project to it as a new version. Loading the window fills
 * the process grid, from the list kept on ClassOrkestrData if it already holds items or from the
 * server if not. Selecting a process fills the version grid, fetching that process's versions only
 * once. Every change made on the server (add process, publish, delete, set current) ends by
 * reloading the process list, which rebuilds both grids. Requests run on background tasks and pass
 * errors back through a captured string. SetStatus shows these errors after the cursor is
 * restored.
 */
using static DiagramDesigner.Models.Globals;
using Ionic.Zip;
using MainHelpers;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiagramDesigner.Windows
{
    public partial class PublishAsOrkestrWindow : Window
    {
        /// <summary>
        /// Set only once the window has closed, so a caller holding this instance can tell it must
        /// open a new one.
        /// </summary>
        public bool IsClosed { get; private set; } = false;

        public PublishAsOrkestrWindow()
        {
            InitializeComponent();

            // The timer is created here but started only from Window_Loaded. Background priority
            // and the 100 ms delay let the first layout finish before the server check in
            // Timer_initialize_Tick runs.
            timer_initialize = new DispatcherTimer(DispatcherPriority.Background);
            timer_initialize.Tick += Timer_initialize_Tick;
            timer_initialize.Interval = TimeSpan.FromMilliseconds(100);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.IsClosed = true;
        }

        /// <summary>
        /// Remembers the selected process GUID in Variables, so that UpdateDataProcesses can select
        /// it again the next time the window opens. With nothing selected, the previously stored
        /// GUID is kept. Any error is ignored so that closing is never blocked.
        /// </summary>
        private void SaveSetting()
        {
            try
            {
                ClassOrkestrData.ProcessItem item = data_processes.GetSelectedObject<ClassOrkestrData.ProcessItem>();
                if (item != null)
                {
                    Variables.FormPublishAsOrkestr_LastSelectedGuid = item.GUID;
                }
            }
            catch { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for a window, and the flag keeps the grids and the
            // timer from being set up twice.
            if (this.IsLoadedWnd)
            {
                return;
            }
            this.IsLoadedWnd = true;

            this.DataContext = this;
            // The process list lives outside this window, so a list filled by an earlier request
            // is shown again without contacting the server. Only an empty list triggers a fetch.
            if (ClassOrkestrData.Processes.Count > 0)
            {
                UpdateDataProcesses();
            }
            else
            {
                UpdateProcesses();
            }
            // The version grid is sorted by its third column (index 2), newest first.
            data_versions.SortDataGrid(2, System.ComponentModel.ListSortDirection.Descending);

            timer_initialize.Start();
        }

        /// <summary>
        /// Computes the window bounds from the main window's bounds, or from the bounds saved by
        /// Window_Closing when there are any. For a first open with MainLeft 100, MainWidth 1200,
        /// MainTop 50 and MainHeight 900, this gives w = 800 and h = 600, pos.X = 100 + (600 - 400)
        /// = 300 and pos.Y = 50 + (450 - 300) = 200. The size is raised to the minimums only after
        /// the position is computed. ClassSystem.AdjustScreenPosition then gets the final position.
        /// </summary>
        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            try
            {
                System.Drawing.Point pos = System.Drawing.Point.Empty;
                double w = this.MinWidth;
                double h = this.MinHeight;
                try
                {
                    if (Variables.PublishAsOrkestrWindowRect.IsEmpty)
                    {
                        w = MainWidth / 3 * 2;
                        h = 600;
                        pos.X = (int)(MainLeft + (MainWidth / 2 - w / 2));
                        pos.Y = (int)(MainTop + (MainHeight / 2 - h / 2));
                    }
                    else
                    {
                        w = Variables.PublishAsOrkestrWindowRect.Width;
                        h = Variables.PublishAsOrkestrWindowRect.Height;
                        pos.X = (int)Variables.PublishAsOrkestrWindowRect.X;
                        pos.Y = (int)Variables.PublishAsOrkestrWindowRect.Y;
                    }
                }
                catch { }
                if (w < this.MinWidth) w = this.MinWidth;
                if (h < this.MinHeight) h = this.MinHeight;
                pos = ClassSystem.AdjustScreenPosition(pos, (int)w, (int)h, 0, 0);
                this.Width = w;
                this.Height = h;
                this.Left = pos.X;
                this.Top = pos.Y;
            }
            catch
            { }
        }

        /// <summary>
        /// ActualWidth and ActualHeight record the size the user resized to. SetPosition restores
        /// it the next time the window opens.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                SaveSetting();
                Variables.PublishAsOrkestrWindowRect = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Also opened from Timer_initialize_Tick when a request object cannot be created.
        /// Processes are reloaded only when the settings dialog is confirmed.
        /// </summary>
        private void mainmenu_edit_setting_Click(object sender, RoutedEventArgs e)
        {
            OrkestrSettingWindow win = new OrkestrSettingWindow();
            win.Owner = this;
            if (!win.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            UpdateProcesses();
        }

        private void tool_processes_refresh_Click(object sender, RoutedEventArgs e)
        {
            UpdateProcesses();
        }

        /// <summary>
        /// Clears the shared process list before the request, so on any failure the grid ends up
        /// empty rather than stale. Errors from the request object and exceptions from the call or
        /// from parsing both end in errorMessage. The finally block always restores the cursor and
        /// sets the status, where an empty message clears the label. It also always rebuilds the
        /// grid.
        /// </summary>
        private async void UpdateProcesses()
        {
            string errorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                ClassOrkestrData.Processes.Clear();
                SetStatus(Languages.Properties.Resources.Orkest_InfoGetProcesses);
                // The lambda assigns errorMessage, which is captured from the method. It can be
                // read safely in finally because the task has completed by the time the await
                // returns.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var ork = new OrkestHttpRequest())
                    {
                        if (ork.IsError)
                        {
                            errorMessage = ork.ErrorMessage;
                            return;
                        }
                        // The response text is parsed as a JSON array of process items and
                        // appended to the shared list.
                        string jsonString = ork.Get(ork.Server + "/api/process/read").ToString();
                        ClassOrkestrData.ProcessItem[] processes = JsonConvert.DeserializeObject<ClassOrkestrData.ProcessItem[]>(jsonString);
                        ClassOrkestrData.Processes.AddRange(processes);
                    }
                });

            }
            catch (Exception ez)
            {
                errorMessage = ez.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(errorMessage);
                UpdateDataProcesses();
            }
        }

        /// <summary>
        /// Rebuilds the process grid from the shared list, applying the name filter and selecting
        /// again the process whose GUID is pending. The pending GUID comes first from
        /// LastSelected_Guid, then from the current selection, then from the value saved in
        /// Variables. It is cleared after the loop, so it applies to one rebuild only.
        /// </summary>
        private void UpdateDataProcesses()
        {
            try
            {
                try
                {
                    if (string.IsNullOrEmpty(LastSelected_Guid))
                    {
                        ClassOrkestrData.ProcessItem item = data_processes.GetSelectedObject<ClassOrkestrData.ProcessItem>();
                        if (item != null) LastSelected_Guid = item.GUID;
                    }

                    // This step only fills in a null, so a GUID taken from the current selection
                    // takes priority over the saved one.
                    if (LastSelected_Guid == null)
                        LastSelected_Guid = Variables.FormPublishAsOrkestr_LastSelectedGuid;

                    data_processes.Items.Clear();

                    // After the grid is cleared, this empties the version grid. The call in
                    // finally fills it again for whatever is selected once the rebuild ends.
                    UpdateDataVersions();

                    if (ClassOrkestrData.Processes.Count == 0)
                        return;

                    foreach (var item in ClassOrkestrData.Processes)
                    {

                        // NameFilter1 is stored in lowercase, so matching does not depend on case.
                        // For example, typing "Inv" keeps a process named "Invoice Export".
                        if (NameFilter1.IsNotEmpty())
                        {
                            string v1 = (item.Name ?? "").ToLower();
                            if (!v1.Contains(NameFilter1))
                            {
                                continue;
                            }
                        }

                        int index = data_processes.Items.Add(item);
                        if (LastSelected_Guid != null)
                        {
                            if (LastSelected_Guid == item.GUID)
                            {
                                // UpdateLayout makes sure the row exists before ScrollIntoView is
                                // called, so a selection far down the list is brought into view.
                                data_processes.SelectedIndex = index;
                                data_processes.UpdateLayout();
                                data_processes.ScrollIntoView(data_processes.SelectedItem);
                            }
                        }
                    }
                    LastSelected_Guid = null;
                }
                catch
                {
                }
            }
            finally
            {
                UpdateDataVersions();
            }

        }

        /// <summary>
        /// Fills the version grid for the selected process. Versions are fetched from the server
        /// only when the process has none cached, so switching between processes costs one request
        /// per process. tool_versions_refresh_Click empties the cache to force a new fetch. A
        /// failed or erroring request is silent and leaves the grid empty.
        /// </summary>
        private async void UpdateDataVersions()
        {
            try
            {
                data_versions.Items.Clear();
                ClassOrkestrData.ProcessItem process = data_processes.GetSelectedObject<ClassOrkestrData.ProcessItem>();
                if (process == null) return;

                if (process.Versions.Count == 0)
                {
                    try
                    {
                        this.UseWaitCursor(true);
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            // CurrentVersion is reset before the fetch. InitalizeVersions then
                            // runs on the fetched versions.
                            process.CurrentVersion = null;
                            using (var ork = new OrkestHttpRequest())
                            {
                                if (ork.IsError)
                                {
                                    return;
                                }
                                string jsonString = ork.Get(ork.Server + "/api/processVersion/read/" + process.GUID).ToString();
                                ClassOrkestrData.ProcessVersionItem[] processVersions = JsonConvert.DeserializeObject<ClassOrkestrData.ProcessVersionItem[]>(jsonString);
                                process.Versions.AddRange(processVersions);
                                process.InitalizeVersions();
                            }
                        });

                        // Refreshes the process rows, since values shown there may have changed
                        // when the versions were loaded.
                        data_processes.Items.Refresh();

                    }
                    catch
                    {
                    }
                    finally
                    {
                        this.UseWaitCursor(false);
                    }
                }

                foreach (var procver in process.Versions)
                {
                    // Each version is flagged by comparing its id with the process's
                    // CurrentVersion_Id, so only a matching version is marked current.
                    procver.IsCurrentVersion = process.CurrentVersion_Id == procver.id;
                    var index = data_versions.Items.Add(procver);
                }

                data_versions.Items.Refresh();

            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a raw message into the status line. A message that starts with "403" or contains
        /// "Forbidden" is replaced by the localized authorization text. A leading "ERROR:" is
        /// removed. Both cases show in red, and anything else uses the theme foreground color. An
        /// empty message clears the label.
        /// </summary>
        private void SetStatus(string message)
        {

            Color mc = App.cThemeManager.ForegroundBrush.Color;

            if (message.StartsWith("403") || message.Contains("Forbidden"))
            {
                message = Languages.Properties.Resources.Orkest_InfoWrongAuth;
                mc = Colors.Red;
            }
            if (message.StartsWith("ERROR:"))
            {
                message = message.Substring("ERROR:".Length);
                mc = Colors.Red;
            }
            mainstatus_label.Text = message;
            mainstatus_label.Foreground = new SolidColorBrush(mc);
        }

        /// <summary>
        /// Selection is followed on mouse-up, so the version grid reloads on every click, even on
        /// the process that is already selected.
        /// </summary>
        private void data_processes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            UpdateDataVersions();
        }

        private void tool_processes_addprocess_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InputBoxTwoFieldsWindow win = new InputBoxTwoFieldsWindow();
                win.FormCaption = Languages.Properties.Resources.Orkest_AddProcessCaption;
                win.LabelCaption1 = Languages.Properties.Resources.Orkest_AddProcessLabelName;
                win.DefaultValue1 = "";
                win.LabelCaption2 = Languages.Properties.Resources.Orkest_AddPackageLabelDescription;
                win.DefaultValue2 = "";
                win.Owner = this;
                if (!win.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                // An empty name cancels the add. The description may be left empty.
                if (win.InputValue1.IsEmpty())
                    return;
                AddProcess(win.InputValue1, win.InputValue2);
            }
            catch { }
        }

        /// <summary>
        /// Sends the name and description as a create request and ignores the response body. The
        /// process list is reloaded in finally whether or not the request succeeded.
        /// </summary>
        private async void AddProcess(string processName, string processDesc)
        {
            string errorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var ork = new OrkestHttpRequest())
                    {
                        if (ork.IsError)
                        {
                            errorMessage = ork.ErrorMessage;
                            return;
                        }
                        ork.AddParam("name", processName);
                        ork.AddParam("Description", processDesc);
                        string jsonString = ork.Post(ork.Server + "/api/process/create").ToString();
                    }
                });

            }
            catch (Exception ez)
            {
                errorMessage = ez.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(errorMessage);
                UpdateProcesses();
            }
        }

        /// <summary>
        /// A local publish must succeed before anything is sent. The publish and the log entry both
        /// happen before the selection check, so they run even when no process is selected.
        /// DoEvents lets the UI update before the dialog opens.
        /// </summary>
        private void tool_processes_publish_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!App.MainModel.Publish(true, false))
                {
                    return;
                }
                App.MainModel.AddPublishLog(Languages.Properties.Resources.PublishAsOrkestrLog, "");
                App.DoEvents();
                ClassOrkestrData.ProcessItem item = data_processes.GetSelectedObject<ClassOrkestrData.ProcessItem>();
                if (item == null) return;

                InputBoxWindow win = new InputBoxWindow();
                win.FormCaption = Languages.Properties.Resources.Orkest_PublishVersionCaption;
                win.LabelCaption = Languages.Properties.Resources.Orkest_PublishVersionLabel;
                win.DefaultValue = "";
                win.CheckOptionTitle = Languages.Properties.Resources.PubOrk_SetCurrent;
                win.Owner = this;
                if (!win.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                PublishProcessVersion(item, win.InputValue, win.CheckOptionChecked);
            }
            catch { }
        }

        /// <summary>
        /// Uploads the open project file as a new version of the process. The file is sent
        /// base64-encoded along with its file name. The version name is the file name without
        /// extension plus the next number from the cached versions. For example, "Invoice.robot"
        /// with 3 cached versions becomes "Invoice 4", and with no cached versions it becomes
        /// "Invoice 1". The list is reloaded only when no error was reported.
        /// </summary>
        private async void PublishProcessVersion(ClassOrkestrData.ProcessItem process, string description, bool setCurrent)
        {
            string errorMessage = "";
            try
            {
                // The path is read on the UI thread before the task starts, and the lambda only
                // uses this captured string.
                string currentFile = App.MainModel.Project.ProjectRobot.FullName;

                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var ork = new OrkestHttpRequest())
                    {
                        if (ork.IsError)
                        {
                            errorMessage = ork.ErrorMessage;
                            return;
                        }

                        ork.AddField("ProcessGUID", process.GUID);
                        ork.AddField("Name", System.IO.Path.GetFileNameWithoutExtension(currentFile) + string.Format(" {0}", process.Versions.Count + 1));
                        ork.AddField("Description", description);
                        ork.AddField("ProcessFileName", System.IO.Path.GetFileName(currentFile));
                        ork.AddField("ProcessFile", ClassSystem.ToBase64File(currentFile));

                        string jsonString = ork.Post(ork.Server + "/api/processVersion/create").ToString();

                        // Setting the new version as current depends on the create response
                        // carrying a guid. If that response cannot be read or the second request
                        // fails, the failure is ignored and the upload still counts as successful.
                        if (setCurrent)
                        {
                            try
                            {
                                dynamic version = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                string processVersionGUID = $"{version.guid}";
                                ork.AddParam("ProcessGUID", process.GUID);
                                ork.AddParam("ProcessVersionGUID", processVersionGUID);
                                ork.Put(ork.Server + "/api/process/setProductionVersion").None();
                            }
                            catch { }
                        }
                    }
                });
            }
            catch (Exception ez)
            {
                errorMessage = ez.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(errorMessage);
                if (errorMessage.Length == 0)
                {
                    UpdateProcesses();
                }
            }
        }

        /// <summary>
        /// Clearing the cached versions makes UpdateDataVersions fetch them from the server again.
        /// </summary>
        private void tool_versions_refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClassOrkestrData.ProcessItem item = data_processes.GetSelectedObject<ClassOrkestrData.ProcessItem>();
                if (item == null) return;
                item.Versions.Clear();
                UpdateDataVersions();
            }
            catch { }
        }

        private void tool_versions_delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClassOrkestrData.ProcessVersionItem item = data_versions.GetSelectedObject<ClassOrkestrData.ProcessVersionItem>();
                if (item == null) return;

                MessageBoxResult res = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.Orkest_QDeleteVersion);
                if (res != MessageBoxResult.Yes) return;
                DeleteProcessVersion(item);
            }
            catch { }
        }

        /// <summary>
        /// Deletes the version by GUID and ignores the response body. The full process reload in
        /// finally drops every cached version list, so the grids are rebuilt from the server.
        /// </summary>
        private async void DeleteProcessVersion(ClassOrkestrData.ProcessVersionItem processVersion)
        {
            string errorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var ork = new OrkestHttpRequest())
                    {
                        if (ork.IsError)
                        {
                            errorMessage = ork.ErrorMessage;
                            return;
                        }

                        string jsonString = ork.Delete(ork.Server + "/api/processVersion/delete/" + processVersion.GUID).ToString();
                    }
                });

            }
            catch (Exception ez)
            {
                errorMessage = ez.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(errorMessage);
                UpdateProcesses();
            }
        }

        /// <summary>
        /// Saves the selected version's file to a user-chosen path. Version items from the list may
        /// lack file contents. In that case the full version is read synchronously on this thread
        /// and used in place of the list item, without being cached back, so each download repeats
        /// the request. An early return on a request error still runs finally, which restores the
        /// cursor and shows the error.
        /// </summary>
        private void tool_versions_download_Click(object sender, RoutedEventArgs e)
        {
            string errorMessage = "";
            try
            {
                ClassOrkestrData.ProcessVersionItem procver = data_versions.GetSelectedObject<ClassOrkestrData.ProcessVersionItem>();
                if (procver == null) return;

                if (string.IsNullOrEmpty(procver.ProcessFile))
                {
                    this.UseWaitCursor(true);
                    SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                    using (var ork = new OrkestHttpRequest())
                    {
                        if (ork.IsError)
                        {
                            errorMessage = ork.ErrorMessage;
                            return;
                        }
                        string jsonString = ork.Get(ork.Server + "/api/processVersion/read/" + procver.GUID).ToString();
                        procver = JsonConvert.DeserializeObject<ClassOrkestrData.ProcessVersionItem>(jsonString);

                        SetStatus(errorMessage);
                    }
                }


                this.UseWaitCursor(false);

                // Characters not allowed in file names are removed from the version name, which is
                // then offered as the default ".robot" file name.
                string name = ClassSystem.RemoveInvalidFilenameCharacters(procver.Name);

                using (System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog())
                {
                    dlg.Filter = Languages.Properties.Resources.FilterRobot;
                    try
                    {
                        dlg.FileName = name + ".robot";
                    }
                    catch { }
                    if (!(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)) return;
                    // The stored contents are base64, and the decoded bytes are written over the
                    // chosen file.
                    File.WriteAllBytes(dlg.FileName, Convert.FromBase64String(procver.ProcessFile));
                }

            }
            catch (Exception ez)
            {
                errorMessage = ez.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(errorMessage);
            }
        }



        /// <summary>
        /// Writes the selected version's file (fetched the same way as for a download) to a
        /// temporary zip and extracts it into a chosen folder. It then offers to open the project
        /// found there. If the user agrees, the project is opened and this window is closed.
        /// </summary>
        private void tool_versions_extractasproject_Click(object sender, RoutedEventArgs e)
        {
            string errorMessage = "";
            try
            {
                ClassOrkestrData.ProcessVersionItem procver = data_versions.GetSelectedObject<ClassOrkestrData.ProcessVersionItem>();
                if (procver == null) return;

                if (string.IsNullOrEmpty(procver.ProcessFile))
                {
                    this.UseWaitCursor(true);
                    SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                    using (var ork = new OrkestHttpRequest())
                    {
                        if (ork.IsError)
                        {
                            errorMessage = ork.ErrorMessage;
                            return;
                        }
                        string jsonString = ork.Get(ork.Server + "/api/processVersion/read/" + procver.GUID).ToString();
                        procver = JsonConvert.DeserializeObject<ClassOrkestrData.ProcessVersionItem>(jsonString);

                        SetStatus(errorMessage);
                    }
                }


                this.UseWaitCursor(false);

                string tmpFile = Paths.GetTempFile(".zip");
                File.WriteAllBytes(tmpFile, Convert.FromBase64String(procver.ProcessFile));

                CommonOpenFileDialog dlg = new CommonOpenFileDialog();
                dlg.IsFolderPicker = true;
                // The native folder picker is given this window's handle, so it opens as a modal
                // child of this window.
                if (!(dlg.ShowDialog(new WindowInteropHelper(this).Handle) == CommonFileDialogResult.Ok)) return;

                string destPath = dlg.FileName;
                ZipFile zip = ZipFile.Read(tmpFile);
                string destRoot = Path.GetFullPath(destPath);
                // The trailing separator stops a sibling folder from passing the check. With
                // destination "C:\out", the entry "..\out2\a" resolves to "C:\out2\a", which
                // starts with "C:\out" but not with "C:\out\".
                string destPrefix = destRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) ? destRoot : destRoot + Path.DirectorySeparatorChar;
                // All entries are checked before anything is extracted, so a single entry that
                // resolves outside the destination stops the whole extraction and nothing is
                // written. For example, "..\x" under "C:\out" resolves to "C:\x" and throws.
                foreach (ZipEntry entry in zip)
                {
                    string entryTarget = Path.GetFullPath(Path.Combine(destRoot, entry.FileName));
                    if (!entryTarget.StartsWith(destPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Invalid entry path in archive: " + entry.FileName);
                    }
                }
                zip.ExtractAll(destPath);

                string actionCenterFile = Path.Combine(destPath, "__app.process");
                // File.Delete does not throw when the file is absent, so archives without
                // "__app.process" are accepted.
                File.Delete(actionCenterFile);


                MessageBoxResult res1 = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.QuestionOpenProject);
                if (res1 == MessageBoxResult.Yes)
                {
                    // Only the first project file in the top folder is opened. Subfolders are not
                    // searched. With no match, the "ERROR:" prefix makes SetStatus show the
                    // message in red.
                    string[] sherpaFiles = Directory.GetFiles(destPath, "*." + Variables.ProjectExtension);
                    if (sherpaFiles.Length == 0)
                    {
                        errorMessage = "ERROR:" + Languages.Properties.Resources.FileNotFound + " *." + Variables.ProjectExtension;
                        return;
                    }
                    string sherpafile = sherpaFiles[0];
                    // Opening is queued at background priority, so it runs after this handler
                    // returns and the window has closed.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        App.MainModel.OpenFromFileName(sherpafile);
                    }), DispatcherPriority.Background);
                    this.Close();
                }

            }
            catch (Exception ez)
            {
                errorMessage = ez.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(errorMessage);
            }
        }


        private void tool_versions_setcurrent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClassOrkestrData.ProcessVersionItem item = data_versions.GetSelectedObject<ClassOrkestrData.ProcessVersionItem>();
                if (item == null) return;

                MessageBoxResult res = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.Orkest_QSetCurrent);
                if (res != MessageBoxResult.Yes) return;
                SetCurrentProcessVersion(item);
            }
            catch { }
        }

        /// <summary>
        /// The process GUID is taken from the version's own Process, not from the grid selection.
        /// </summary>
        private void SetCurrentProcessVersion(ClassOrkestrData.ProcessVersionItem processVersion)
        {
            SetCurrentProcessVersion(processVersion.Process.GUID, processVersion.GUID);
        }

        /// <summary>
        /// Marks the version as the production version on the server. The process list is reloaded
        /// in finally, even when the request fails, so IsCurrentVersion is recomputed from fresh
        /// data.
        /// </summary>
        private async void SetCurrentProcessVersion(string ProcessGUID, string ProcessVersionGUID)
        {
            string errorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var ork = new OrkestHttpRequest())
                    {
                        if (ork.IsError)
                        {
                            errorMessage = ork.ErrorMessage;
                            return;
                        }
                        ork.AddParam("ProcessGUID", ProcessGUID);
                        ork.AddParam("ProcessVersionGUID", ProcessVersionGUID);
                        string jsonString = ork.Put(ork.Server + "/api/process/setProductionVersion").ToString();
                    }
                });

            }
            catch (Exception ez)
            {
                errorMessage = ez.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(errorMessage);
                UpdateProcesses();
            }
        }



        /// <summary>
        /// Started by Window_Loaded and stopped on its first tick, so it fires only once per
        /// window.
        /// </summary>
        private DispatcherTimer timer_initialize = null;
        /// <summary>
        /// The GUID to select again during the next UpdateDataProcesses. It is cleared when that
        /// rebuild finishes.
        /// </summary>
        private string LastSelected_Guid = null;
        /// <summary>
        /// Lowercase substring used to filter process names. An empty value shows every process.
        /// </summary>
        public string NameFilter1 = "";
        private bool IsLoadedWnd = false;

        /// <summary>
        /// Creating a request object is used to check the connection settings. If it reports an
        /// error, the settings dialog is opened for the user.
        /// </summary>
        private void Timer_initialize_Tick(object sender, EventArgs e)
        {
            timer_initialize.Stop();

            using (var ork = new OrkestHttpRequest())
            {
                if (ork.IsError)
                {
                    mainmenu_edit_setting_Click(null, null);
                    return;
                }
            }


        }

        private void txtFilter1_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {


                TextBox txt = sender as TextBox;
                if (txt == null) return;
                if (this.NameFilter1 != txt.Text)
                {
                    // The text is stored in lowercase to match the lowercase names compared in
                    // UpdateDataProcesses. A null text becomes an empty filter.
                    this.NameFilter1 = (txt.Text ?? "").ToLower();

                    UpdateDataProcesses();
                }
            }
            catch
            { }
        }

    }
}
