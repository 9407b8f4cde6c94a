/*
 * Validates and publishes the diagram project, then controls the external execution client through
 * run, debug, step, stop and capture requests. Most entry points follow one path. A connected
 * client paused in CR_PAUSED is simply resumed. Otherwise IsProjectPublished validates and
 * publishes, ModeDebugControl.Start brings up the client, Globals.Variables.CurrentRunMode is set,
 * and SendCommand packs mode, breakpoints, block targets and the robot path into one XML message.
 * Shared state ties the calls together: _startupDiagramOverridePath picks a diagram to start from,
 * DebugFromBlockID carries a start block into the next sent command, and CountSendStop turns
 * repeated stops into an abort. The remaining methods forward toolbar actions to the current tab's
 * canvas.
 */
using Languages.Properties;
using MainHelpers;
using MVVM_Framework;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using ToolboxDesigner.Core;

namespace DiagramDesigner.ViewModels
{
    partial class HomeViewModel : ViewModelBase
    {
        #region Start execution

        /// <summary>
        /// Returns true only when all of these hold: the project has at least one diagram, the
        /// optional checks pass, the project is saved to disk, Publish succeeds and ProjectRobot is
        /// set. IsVerifyProperties turns on the text-property normalization and the block scan;
        /// isFull is handed straight to Publish. Failures are shown either in a message box or as a
        /// red log entry, and callers simply stop on false.
        /// </summary>
        public bool IsProjectPublished(bool IsVerifyProperties, bool isFull)
        {
            EnsureExecutionProject();
            // An empty diagram list ends the call before anything is saved or published.
            if (Project.Diagrams.Length == 0)
            {
                MessageBox.Show(Resources.ProjectNotDiagram, "Zenrato Designer", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (IsVerifyProperties)
            {
                //корректируем"строковые" свойста, чтобы в них текст был всегда задан правильно TrimStart,TrimEnd '"'
                try
                {
                    foreach (ProjectFileItem fileItem in Project.Diagrams)
                    {
                        foreach (Models.DiagramProperty p in fileItem.Diagram.Properties)
                        {
                            if (p.Type == "Text")
                            {
                                // The quoted form is rebuilt from the serialized DefaultValue, and
                                // the result overwrites both Value and DefaultValue. If the
                                // deserialized object is not a string, val is null, and the
                                // exception ends the whole normalization pass through the empty
                                // catch below.
                                string val = Serializer.Binary.Deserialize(p.DefaultValue) as string;
                                // A value shorter than two characters cannot hold an opening and a
                                // closing quote, so it is replaced by two quote characters. For
                                // example, x becomes an empty quoted string and its content is
                                // dropped, and a lone quote also becomes two quotes.
                                if (val.Length < 2)
                                {
                                    val = "\"\"";
                                    p.Value = Serializer.Binary.Serialize(val);
                                    p.DefaultValue = p.Value;
                                    continue;
                                }
                                bool IsChanged = false;
                                // Quotes are added only where missing. abc becomes "abc". "abc
                                // gets only the closing quote. An already quoted value is left as
                                // is and is not serialized again.
                                if (val.First() != '"')
                                {
                                    val = "\"" + val;
                                    IsChanged = true;
                                }
                                if (val.Last() != '"')
                                {
                                    val = val + "\"";
                                    IsChanged = true;
                                }
                                if (IsChanged)
                                {
                                    p.Value = Serializer.Binary.Serialize(val);
                                    p.DefaultValue = p.Value;
                                }
                            }
                        }
                    }
                }
                catch { }


                // Holds the first error found. Empty means the scan passed, and the length checks
                // after each loop use it to leave the nested loops.
                string ErrorPSSyntax = "";
                //verify blocks - sintaxis
                try
                {
                    ProjectFileItem dfileItem = null;
                    DesignerItem downDesignItem = null;
                    foreach (ProjectFileItem fileItem in Project.Diagrams)
                    {
                        foreach (DesignerItem designItem in fileItem.Diagram.Blocks)
                        {
                            // Only enabled blocks whose content is ToolboxItemSettings are
                            // checked; disabled blocks and other content never stop a run.
                            ToolboxItemSettings tis = designItem.Content as ToolboxItemSettings;
                            if (tis == null)
                                continue;

                            if (designItem.IsEnabled == false)
                                continue;
                            // An unverified block fails at once. This break leaves the block loop
                            // directly, and the length check in the file loop then ends the outer
                            // loop.
                            if (!designItem.IsPSVerified)
                            {
                                string dname = System.IO.Path.GetFileNameWithoutExtension(fileItem.Diagram.ShortDisplayName);
                                ErrorPSSyntax = Resources.InDiagramErrors + ": \"" + dname + "\" - \"" + tis.DisplayName + "\"";
                                dfileItem = fileItem;
                                downDesignItem = designItem;
                                break;
                            }
                            foreach (var p in tis.Properties)
                            {
                                // The message uses the caption and falls back to the internal name
                                // when the caption is null or empty.
                                string cname = String.IsNullOrEmpty(p.Caption) ? p.Name : p.Caption;
                                // Required and Output properties must have a value. This break
                                // only leaves the property loop, so the check after that loop is
                                // what stops the block loop.
                                if (p.CatalogName == "Required" || p.CatalogName == "Output")
                                {
                                    if (String.IsNullOrEmpty(p.Value))
                                    {
                                        ErrorPSSyntax = Resources.RequiredProperty + Environment.NewLine + cname;
                                        dfileItem = fileItem;
                                        downDesignItem = designItem;
                                        break;
                                    }
                                }
                                // A variable property that has a value must start with '$':
                                // $result passes, result fails. An empty variable is an error only
                                // in the Error processing category, because an empty Required or
                                // Output one was already caught above.
                                if (p.Type == "Variable")
                                {
                                    if (p.Value != null && p.Value.Length > 0)
                                    {
                                        if (p.Value[0] != '$')
                                        {
                                            ErrorPSSyntax = Resources.OnlyVariableProperty1 + Environment.NewLine + cname;
                                            dfileItem = fileItem;
                                            downDesignItem = designItem;
                                            break;
                                        }
                                    }
                                    else if (p.CatalogName == "Error processing")
                                    {
                                        ErrorPSSyntax = Resources.OnlyVariableProperty1 + Environment.NewLine + cname;
                                        dfileItem = fileItem;
                                        downDesignItem = designItem;
                                        break;
                                    }
                                }
                            }
                            if (ErrorPSSyntax.Length > 0)
                                break;
                        }
                        if (ErrorPSSyntax.Length > 0)
                            break;
                    }

                    // The log entry is linked to the failing diagram and block through SetBlock
                    // whenever both were recorded, and publishing is skipped. If the scan throws,
                    // the empty catch lets execution fall through to saving and publishing as if
                    // no error was found.
                    if (ErrorPSSyntax.Length > 0)
                    {
                        Models.LogItem infoStr = new Models.LogItem();
                        infoStr.ForegroundColor = System.Windows.Media.Colors.Red;
                        infoStr.IsBold = true;
                        infoStr.Text = ErrorPSSyntax;
                        if (dfileItem != null && downDesignItem != null)
                            infoStr.SetBlock(dfileItem, downDesignItem);
                        LogViewModel.AddLog(infoStr);
                        return false;
                    }
                }
                catch { }
            }

            // An unsaved project gets one Save call. The second check stops the run if the project
            // is still marked empty afterwards, since publishing needs it on disk.
            if (Project.IsEmptyProject)
                Project.Save();
            if (Project.IsEmptyProject)
            {
                MessageBox.Show(Resources.SaveProjectForRunMessage, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // Both a true result from Publish and a non-null ProjectRobot are required. Callers
            // read ProjectRobot.FullName right after a true result.
            if (Publish(isFull, true) == false)
                return false;

            if (Project.ProjectRobot == null)
                return false;

            return true;
        }

        #endregion

        /// <summary>
        /// Holding either Ctrl key runs only the diagram in the current tab. A plain run first
        /// drops any startup override left from an earlier active-diagram launch, so it does not
        /// carry over.
        /// </summary>
        void SendRunExtra()
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                SendRunActiveDiagram();
                return;
            }

            ClearStartupDiagramOverride();
            SendRun();
        }

        /// <summary>
        /// Returns the project file item shown in the current tab. It returns null when there is no
        /// tab, the welcome tab is active, the tab is not a diagram, or the file is not part of the
        /// project.
        /// </summary>
        ProjectFileItem GetCurrentRunnableDiagramFromTab()
        {
            if (CurrentTabItem == null || CurrentTabItem.IsWelcome || CurrentTabItem.IsDiagram == false)
                return null;

            var diagram = Project.GetFileItem(CurrentTabItem.Content);
            if (diagram == null || diagram.IsNotInProject)
                return null;

            return diagram;
        }

        void SetStartupDiagramOverride(ProjectFileItem diagram)
        {
            // Only the full path is stored, not the item, so GetStartupDiagramOverride resolves it
            // again against the project it is given. A null diagram or a null path clears the
            // override.
            _startupDiagramOverridePath = diagram?.ThisPath?.FullName;
        }

        void ClearStartupDiagramOverride()
        {
            _startupDiagramOverridePath = null;
        }

        /// <summary>
        /// Resolves the stored path in the given project. Returns null for a missing project or
        /// path, or when the item is missing, outside the project or not a diagram, so a stale path
        /// is ignored rather than used.
        /// </summary>
        ProjectFileItem GetStartupDiagramOverride(ProjectViewModel project)
        {
            if (project == null || _startupDiagramOverridePath.IsEmpty())
                return null;

            var diagram = project.GetFileItem(_startupDiagramOverridePath);
            if (diagram == null || diagram.IsNotInProject || diagram.IsDiagram == false)
                return null;

            return diagram;
        }

        /// <summary>
        /// Clears the variable view when nothing is running, and also the log if SettingRunClearLog
        /// is set, so a new run starts with empty panels. In other states Run resumes the session
        /// and the panels keep their content.
        /// </summary>
        void SendRun()
        {
            EnsureExecutionProject();
            if (Globals.Variables.IsStopMode)
            {
                VariableViewModel.OnButPanelViewClear();
                if (Settings.Instance.SettingRunClearLog)
                {
                    LogViewModel.OnButPanelViewClear();
                }
            }

            Run();
        }

        /// <summary>
        /// Sets the startup override to the current tab's diagram before SendRun, and clears it
        /// again if the launch throws, so a failed launch does not leave it for the next run. If
        /// the tab holds no project diagram, only a log message is written.
        /// </summary>
        void SendRunActiveDiagram()
        {
            try
            {
                var diagram = GetCurrentRunnableDiagramFromTab();
                if (diagram == null)
                {
                    AddLogMessageInfo(Resources.NeedAddDiagramToProject, true);
                    return;
                }

                try
                {
                    SetStartupDiagramOverride(diagram);
                    AddLogMessageInfo(string.Format(Resources.RunActiveDiagramText, diagram.DisplayName), false);
                    SendRun();
                }
                catch
                {
                    ClearStartupDiagramOverride();
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts a step-into session from the selected block of the current diagram.
        /// DebugFromBlockID is reset first so an earlier value is not sent if this attempt returns
        /// early. It is then set to the block ID that SendCommand puts into the next message. A
        /// null CurrentTabItem ends up in the outer catch.
        /// </summary>
        internal void SendDebugStepIntoBlock()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;

                DebugFromBlockID = null;


                var diagram = GetCurrentRunnableDiagramFromTab();
                if (diagram == null)
                {
                    AddLogMessageInfo(Resources.NeedAddDiagramToProject, true);
                    return;
                }
                var dblock = diagram.Diagram.SelectionService.GetSelectedDesignItem();
                if (dblock == null) return;
                // The selected block is passed through GetEnabledConnectedItemIfNeed and the
                // result becomes the start block. A null result ends the request without any log
                // message.
                dblock = diagram.Diagram.GetEnabledConnectedItemIfNeed(dblock);
                if (dblock == null) return;

                DebugFromBlockID = dblock.ID.ToString();

                try
                {
                    SetStartupDiagramOverride(diagram);

                    // The log is cleared and the start message written only when nothing is
                    // running. Otherwise SendDebug acts on the existing session.
                    if (Globals.Variables.IsStopMode)
                    {
                        if (Settings.Instance.SettingRunClearLog)
                        {
                            LogViewModel.OnButPanelViewClear();
                        }
                        AddLogMessageInfo(string.Format(Resources.DebugStepIntoBlockText, diagram.DisplayName, string.Format("{0} ({1})", dblock.DisplayName, dblock.ID)), false);
                    }

                    SendDebug(CurrentRunMode.CR_RUNSTEPINTO);
                }
                catch
                {
                    ClearStartupDiagramOverride();
                }
            }
            catch { }
        }

        /// <summary>
        /// Same flow as SendDebugStepIntoBlock, except that the session starts in CR_RUNDEBUG mode
        /// and logs DebugActiveBlockText.
        /// </summary>
        internal void SendDebugActiveBlock()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;

                DebugFromBlockID = null;


                var diagram = GetCurrentRunnableDiagramFromTab();
                if (diagram == null)
                {
                    AddLogMessageInfo(Resources.NeedAddDiagramToProject, true);
                    return;
                }
                var dblock = diagram.Diagram.SelectionService.GetSelectedDesignItem();
                if (dblock == null) return;
                dblock = diagram.Diagram.GetEnabledConnectedItemIfNeed(dblock);
                if (dblock == null) return;

                DebugFromBlockID = dblock.ID.ToString();
                try
                {
                    SetStartupDiagramOverride(diagram);

                    if (Globals.Variables.IsStopMode)
                    {
                        if (Settings.Instance.SettingRunClearLog)
                        {
                            LogViewModel.OnButPanelViewClear();
                        }
                        AddLogMessageInfo(string.Format(Resources.DebugActiveBlockText, diagram.DisplayName, string.Format("{0} ({1})", dblock.DisplayName, dblock.ID)), false);
                    }

                    SendDebug(CurrentRunMode.CR_RUNDEBUG);
                }
                catch
                {
                    ClearStartupDiagramOverride();
                }
            }
            catch { }
        }
 

        /// <summary>
        /// Has two paths. A connected client paused in CR_PAUSED is resumed by switching the mode
        /// to CR_RUN and sending a command with no robot path. Otherwise the project is verified
        /// and published, the client started, and the robot path sent as a fresh start.
        /// </summary>
        void Run(bool closeRDPSession = false)
        {
            if (ModeDebugControl.ActiveClient == true && Globals.Variables.CurrentRunMode == CurrentRunMode.CR_PAUSED)
            {
                // When the last mode was a debug mode, the user must confirm continuing as a plain
                // run; No leaves the session paused and unchanged.
                if (Globals.Variables.IsLastModeInDebugModes)
                {
                    MessageBoxResult result = MessageBox.Show(Resources.RunAfterDebug, "Zenrato Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.No)
                        return;
                }

                if (Settings.Instance.SettingRunMinimize)
                {
                    App.MinimizedMainWindow();
                }
                Globals.Variables.CurrentRunMode = CurrentRunMode.CR_RUN;
                SendCommand();
            }
            else
            {
                RemoveTabItemWelcome();

                // Property verification is on, and the remote-mode setting is passed as the isFull
                // flag for Publish.
                if (IsProjectPublished(true, Settings.Instance.ModeDebugRemote) == false)
                    return;
                if (ModeDebugControl.Start(false) == false)
                    return;
                // A fresh session resets the counter SendStop uses to decide when to abort, and
                // empties FindBlockCache.
                CountSendStop = 0;
                FindBlockCache.Clear();

                if (Settings.Instance.SettingRunMinimize)
                {
                    App.MinimizedMainWindow();
                }
                Globals.Variables.CurrentRunMode = CurrentRunMode.CR_RUN;
                SendCommand(Project.ProjectRobot.FullName);

                if (closeRDPSession)
                {
                    try
                    {
                        //This overcomes a race condition with the bot. 
                        //Without this, the bot sometimes tries starting processes via the remote session before the remote session is closed.
                        Thread t = new Thread(ThreadCloseRDPSession);
                        // Runs as a background thread so it does not keep the process alive at
                        // exit. The thread sleeps five seconds, then starts the helper at
                        // Paths.FileCloseRDPSession, and any failure is swallowed.
                        t.IsBackground = true;
                        t.Start();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Закрывает RDP сессию после запуска
        /// </summary>
        private void ThreadCloseRDPSession()
        {
            try
            {
                System.Threading.Thread.Sleep(5000);
                System.Diagnostics.Process.Start(Paths.FileCloseRDPSession);
            }
            catch { }
        }

        /// <summary>
        /// Pausing only switches the shared mode and sends it; no robot path goes with it.
        /// </summary>
        void SendPause()
        {
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_PAUSED;
            SendCommand();
        }

        /// <summary>
        /// Each call resets __NextBlockID and sends CR_STOP with an empty-GUID current block. The
        /// explicit mode overrides the global one for this message without changing
        /// Globals.Variables.CurrentRunMode.
        /// </summary>
        public void SendStop()
        {
            ClearStartupDiagramOverride();
            Globals.Variables.__NextBlockID = Guid.Empty;
            SendCommand(commandString: null, blockId: null, CurrentRunMode: (int)Models.CurrentRunMode.CR_STOP, blockInternalName: null, currentBlockID: Guid.Empty.ToString());
            // CountSendStop is checked before it is incremented. Starting from 0 after a fresh
            // start, the first four calls only send stop, and the fifth (counter 4) also aborts
            // the client.
            if (CountSendStop > 3)
                ModeDebugControl.Abort();
            CountSendStop++;
        }
        public void SendAbort()
        {
            // Aborts the client directly without sending a stop command, and clears the startup
            // override just as SendStop does.
            ClearStartupDiagramOverride();
            ModeDebugControl.Abort();
        }

        /// <summary>
        /// Find blocks with breakpoint
        /// </summary>
        private Models.BreakpointList FindBlocksWithBreakpoint()
        {
            try
            {
                // Breakpoints come from the blocks of the open tabs only, so a diagram with no
                // open tab contributes none. The method returns null both when there are none and
                // when enumeration throws, and SendCommand then sends no breakpoint list.
                var bpitems = TabItemList
                     .SelectMany(tab => tab.Content.Blocks.Where(block => block.Breakpoint)
                     .Select(block => new Models.Breakpoint(block.ID)));
                Models.BreakpointList result = null;
                // bpitems is a lazy query that is never null. Count() runs it once, and the
                // BreakpointList constructor enumerates it again.
                if (bpitems != null && bpitems.Count() > 0)
                {
                    result = new Models.BreakpointList(bpitems);
                }
                return result;

            }
            catch
            {
                return null;
            }
        }

        private void DeleteAllBreakpoints()
        {
            try
            {
                // Clears the flag on every breakpoint block in the open tabs; blocks in diagrams
                // without an open tab keep theirs. An exception silently stops the remaining ones.
                var bpitems = TabItemList
                     .SelectMany(tab => tab.Content.Blocks.Where(block => block.Breakpoint));
                foreach (var item in bpitems)
                {
                    item.SetBreakpoint(false);
                }

            }
            catch { }
        }

        /// <summary>
        /// Ctrl+Shift debugs from the selected block, and Ctrl alone debugs the current diagram.
        /// Without Ctrl, the log is cleared when stopped if the setting asks for it, and any
        /// startup override is dropped before a whole-project debug.
        /// </summary>
        void SendDebugExtra()
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    SendDebugActiveBlock();
                else
                    SendDebugActiveDiagram();
                return;
            }

            if (Globals.Variables.IsStopMode)
            {
                if (Settings.Instance.SettingRunClearLog)
                {
                    LogViewModel.OnButPanelViewClear();
                }
            }
            ClearStartupDiagramOverride();

            SendDebug();
        }

        /// <summary>
        /// When stopped, the variable view is emptied for a new session. During a session, a
        /// separator labelled with the debug text is added instead, so new values stay apart from
        /// earlier ones.
        /// </summary>
        public void SendDebug(CurrentRunMode runmode = CurrentRunMode.CR_RUNDEBUG)
        {
            if (Globals.Variables.IsStopMode)
            { 
                VariableViewModel.OnButPanelViewClear();  
            }
            else
            {
                VariableViewModel.AddSeparator(Resources.Debug);
            }
           
            SendDebugCommand(runmode);
        }

        /// <summary>
        /// The debugging twin of SendRunActiveDiagram: the override is set, a message logged, and
        /// the override removed again if the launch throws.
        /// </summary>
        void SendDebugActiveDiagram()
        {
            try
            {
                var diagram = GetCurrentRunnableDiagramFromTab();
                if (diagram == null)
                {
                    AddLogMessageInfo(Resources.NeedAddDiagramToProject, true);
                    return;
                }

                try
                {
                    SetStartupDiagramOverride(diagram);

                    if (Globals.Variables.IsStopMode)
                    {
                        if (Settings.Instance.SettingRunClearLog)
                        {
                            LogViewModel.OnButPanelViewClear();
                        }
                    }

                    AddLogMessageInfo(string.Format(Resources.DebugActiveDiagramText, diagram.DisplayName), false);
                    SendDebug(CurrentRunMode.CR_RUNDEBUG);
                }
                catch
                {
                    ClearStartupDiagramOverride();
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles three cases. With no connected client, or when stopped, a new session starts
        /// directly in step-into mode. When paused, the client is resumed for one step. In any
        /// other mode, such as a normal run, nothing happens.
        /// </summary>
        void SendStepInto()
        {
            if (ModeDebugControl.ActiveClient == false || Globals.Variables.IsStopMode)
            {
                ClearStartupDiagramOverride();
                VariableViewModel.OnButPanelViewClear();
                SendDebugCommand(CurrentRunMode.CR_RUNSTEPINTO);
            }
            else if (Globals.Variables.CurrentRunMode == CurrentRunMode.CR_PAUSED)
            {
                VariableViewModel.AddSeparator(Resources.StepInto);
                Globals.Variables.CurrentRunMode = CurrentRunMode.CR_RUNSTEPINTO;
                SendCommand();
            }
        }
        /// <summary>
        /// Same three cases as SendStepInto, using CR_RUNSTEPOVER and the step-over separator.
        /// </summary>
        void SendStepOver()
        {
            if (ModeDebugControl.ActiveClient == false || Globals.Variables.IsStopMode)
            {
                ClearStartupDiagramOverride();
                VariableViewModel.OnButPanelViewClear();
                SendDebugCommand(CurrentRunMode.CR_RUNSTEPOVER);
            }
            else if (Globals.Variables.CurrentRunMode == CurrentRunMode.CR_PAUSED)
            {
                VariableViewModel.AddSeparator(Resources.StepOver);
                Globals.Variables.CurrentRunMode = CurrentRunMode.CR_RUNSTEPOVER;
                SendCommand();
            }
        }

        /// <summary>
        /// Resumes a paused connected client in the requested mode, or else verifies and publishes,
        /// starts the client and sends the robot path. Any exception is swallowed, so a failed
        /// start gives no feedback from here.
        /// </summary>
        void SendDebugCommand(CurrentRunMode currentRunMode)
        {
            try
            {
                EnsureExecutionProject();
                if (ModeDebugControl.ActiveClient == true && Globals.Variables.CurrentRunMode == CurrentRunMode.CR_PAUSED)
                {
                    // The window is minimized only for CR_RUNDEBUG, so step modes leave it as it
                    // is. Either the debug-minimize setting or RunFromAutoDesigner enables it.
                    if (Settings.Instance.SettingDebugMinimize || Globals.Variables.RunFromAutoDesigner)
                    {
                        if (currentRunMode == CurrentRunMode.CR_RUNDEBUG)
                            App.MinimizedMainWindow();
                    }
                    Globals.Variables.CurrentRunMode = currentRunMode;
                    SendCommand();
                    return;
                }
                RemoveTabItemWelcome();
                if (IsProjectPublished(true, Settings.Instance.ModeDebugRemote) == false)
                    return;
                if (ModeDebugControl.Start(false) == false)
                {
                    return;
                }

                // As in Run, a fresh session resets the stop counter and the find cache.
                CountSendStop = 0;
                FindBlockCache.Clear();

                if (Settings.Instance.SettingDebugMinimize || Globals.Variables.RunFromAutoDesigner)
                {
                    if (currentRunMode == CurrentRunMode.CR_RUNDEBUG)
                        App.MinimizedMainWindow();
                }
                Globals.Variables.CurrentRunMode = currentRunMode;
                SendCommand(Project.ProjectRobot.FullName);
            }
            catch { }
        }

        #region Capture

        /// <summary>
        /// Capture requests skip property verification and start the client with Start(true), then
        /// minimize the window and send StartCaptureCommandString in CR_STARTCAPTURE mode. The
        /// capture methods below repeat this sequence and differ only in the block name, type or ID
        /// they attach.
        /// </summary>
        void SendCapture()
        {
            EnsureExecutionProject();
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString);
        }

        void SendCaptureImage()
        {
            EnsureExecutionProject();
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, blockInternalName: "ClickImageScreen");
        }

        void SendCaptureImageScreenThumb()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();

            // Starts empty and stays empty when there is no tab, content or selected block, since
            // that exception is swallowed. The capture is then still sent, just with an empty
            // block ID.
            string currentBlockID = "";
            try
            {
                var selected_block = CurrentTabItem.Content.SelectedBlock;
                currentBlockID = selected_block.ID.ToString();
            }
            catch { }

            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            string currentBlockId = currentBlockID;
            SendCommand(StartCaptureCommandString, blockId: currentBlockId, blockInternalName: "CaptureImageScreenThumb");
        }


        void SendCaptureOcr()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, blockInternalName: "ClickOCRText");
        }
        void SendCaptureRDP()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString);
        }

        void SendCaptureJava()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, blockInternalName: "CaptureJava");
        }

        void SendCaptureCV()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, blockInternalName: "CaptureCV");
        }

        #endregion

        /// <summary>
        /// Resets the current-find mark on every block of every project diagram. The inner try lets
        /// one failing diagram be skipped while the others are still cleared.
        /// </summary>
        public void ClearCurrentFindBlock()
        {
            try
            {
                foreach (var fileItem in Project.Diagrams)
                {
                    try
                    {
                        foreach (var item in fileItem.Diagram.Blocks)
                        {
                            if (item.IsCurrentFindBlock) item.IsCurrentFindBlock = false;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        void StartSAPExplorer()
        {
            try
            {
                // All files are saved through SaveAll(false) before the external tool at its Paths
                // entry is started; a failure in either step is swallowed.
                SaveAll(false);
                System.Diagnostics.Process.Start(Paths.FileZenratoSAPExplorer);
            }
            catch { }
        }

        void SendCaptureSAP()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, blockInternalName: "CaptureSAP");
        }

        void SendCaptureIE()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            // This one and the next tag the capture through blockInternalType rather than
            // blockInternalName.
            SendCommand(StartCaptureCommandString, blockInternalType: "IE");
        }

        void SendCaptureChrome()
        {
            if (IsProjectPublished(false, Settings.Instance.ModeDebugRemote) == false)
                return;
            if (ModeDebugControl.Start(true) == false)
                return;
            App.MinimizedMainWindow();
            Globals.Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;
            SendCommand(StartCaptureCommandString, blockInternalType: "Chrome");
        }

        /// <summary>
        /// This and the following toolbar actions only forward to the current tab's canvas or
        /// content. The welcome tab is skipped, and any exception, including a null CurrentTabItem,
        /// is swallowed.
        /// </summary>
        void SetEnabled()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.DesignerCanvas.EnabledSelection();
            }
            catch { }
        }
        void SendToggleOutput()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.DesignerCanvas.ToggleOutputSelection();
            }
            catch { }
        }
        void SendEditDescription()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.DesignerCanvas.EditDescriptionSelection();
            }
            catch { }
        }

        void SendExpressionOnPause()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.DesignerCanvas.ToggleExpressionOnPause();
            }
            catch { }
        }
        void SendExpressionOnPauseEdit()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.DesignerCanvas.EditExpressionOnPause();
            }
            catch { }
        }
        void CollapsedBlockHidden()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.CollapsedBlockHidden();
            }
            catch { }

        }
        void CollapsedBlockVisible()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.CollapsedBlockVisible();
            }
            catch { }
        }

        void SetBreakpoint()
        {
            try
            {
                if (CurrentTabItem.IsWelcome) return;
                CurrentTabItem.Content.DesignerCanvas.SetBreakpoint();
            }
            catch { }
        }

        /// <summary>
        /// Pushes breakpoints to the client only while a debug, step-into or step-over run is
        /// active; in any other mode nothing is sent. The project is republished first, with the
        /// result ignored, and the robot path is sent with CR_SETBREAKPOINTS.
        /// </summary>
        public void SendBreakpoints()
        {
            try
            {
                if (Globals.Variables.CurrentRunMode == CurrentRunMode.CR_RUNDEBUG ||
                    Globals.Variables.CurrentRunMode == CurrentRunMode.CR_RUNSTEPINTO ||
                    Globals.Variables.CurrentRunMode == CurrentRunMode.CR_RUNSTEPOVER)
                {
                    IsProjectPublished(false, Settings.Instance.ModeDebugRemote);
                    SendCommand(Project.ProjectRobot.FullName, CurrentRunMode: (int)Models.CurrentRunMode.CR_SETBREAKPOINTS);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds one Command and sends it as XML through ModeDebugControl.SendMessage. Parameters
        /// left null stay null in the message, except CurrentRunMode, which falls back to the
        /// global mode converted with ToInt.
        /// </summary>
        void SendCommand(string commandString = null, string blockId = null, int? CurrentRunMode = null, string blockInternalName = null, string currentBlockID = null, string blockInternalType = null)
        {
            try
            {
                bool IsNeedRebuild = false;

                Models.BreakpointList breakpoints = null;
                // Breakpoints are attached only in debug and pause modes; in other modes the field
                // stays null.
                if (Globals.Variables.IsCurrentModeInDebugAndPauseModes)
                {
                    breakpoints = FindBlocksWithBreakpoint();
                }

                // When the last mode was a debug mode and the project reports that a rebuild is
                // needed, the project is republished and the command string is replaced by the
                // robot path with NeedRebuild set. This replaces whatever the caller passed,
                // including the null of a resume.
                if (Globals.Variables.IsLastModeInDebugModes)
                {
                    if (Project.CheckNeedRebuild())
                    {
                        IsProjectPublished(false, Settings.Instance.ModeDebugRemote);
                        commandString = Project.ProjectRobot.FullName;
                        IsNeedRebuild = true;
                    }
                }

                Project.LockVersion();

                // Only a string that names an existing file is replaced by that file's Base64
                // form. Null and other strings pass through unchanged, and a failed conversion
                // keeps the original string.
                try
                {
                    //Передавать данные в режиме хабитат или через прокси можно только в BASE64
                    if (Settings.Instance.ModeDebugRemote && System.IO.File.Exists(commandString))
                    {
                        commandString = ClassSystem.ToBase64File(commandString);
                    }
                }
                catch { }

                // Flags are sent as their ToString text, True or False, and DebugFromBlockID is
                // taken from the shared field.
                var command = new Models.Command
                {
                    CurrentRunMode = CurrentRunMode ?? Globals.Variables.CurrentRunMode.ToInt(),
                    CurrentBlockID = currentBlockID,
                    CommandString = commandString,
                    BlockID = blockId,
                    BlockInternalName = blockInternalName,
                    Breakpoints = breakpoints,
                    BlockInternalType = blockInternalType,
                    DebugFromBlockID = DebugFromBlockID,
                    NeedRebuild = IsNeedRebuild.ToString(),
                    RunFromAutoDesigner = Globals.Variables.RunFromAutoDesigner.ToString(),
                };

                var element = command.ToXElement();
                ModeDebugControl.SendMessage(element);
                // Clearing here makes a start block apply to only one sent command. If building or
                // sending throws first, the field stays set until another request resets it.
                DebugFromBlockID = null;
            }
            catch { }
        }
    }
}
