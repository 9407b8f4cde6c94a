using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using MahApps.Metro.Controls.Dialogs;
using MVVM_Framework;
using System;
using System.Diagnostics.Eventing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using ToolboxDesigner.Core;

namespace DiagramDesigner.ViewModels
{
    partial class HomeViewModel : ViewModelBase
    {
        #region Query Platform

        /// <summary>
        /// Dispatches on info.InternalName, and a name that matches no branch leaves the message
        /// empty, so nothing is logged. The whole body sits in a try with an empty catch, so any
        /// exception thrown while handling one notification drops that notification without a log
        /// entry.
        /// </summary>
        internal void ProcessedPSInfo(PSInfo info)
        {
            try
            {
                // This single entry serves every kind except InVar and OutVar, which build their
                // own entries and return before the final posting step.
                LogItem log = new LogItem();

                string message = "";
                // Set only by the Log branch so that its entry is still posted when the text is
                // empty, because it may carry a deserialized object.
                bool isListJSON = false;

                // These stay null when no matching block is found, and SetBlock at the end then
                // receives nulls.
                ProjectFileItem blockDiagram = null;
                DesignerItem blockItem = null;

                // Instead of calling FindBlock, this branch scans every diagram itself, clearing
                // the selection in each one and selecting every block whose ID occurs in info.ID.
                if (info.InternalName == "ParametersError")
                {
                    message = "Ошибка в коде блока";

                    foreach (ProjectFileItem diagram in Project.Diagrams)
                    {
                        diagram.Diagram.SelectionService.ClearSelection();

                        foreach (DesignerItem item in diagram.Diagram.Blocks)
                        {
                            // Removing the hyphens from the Guid text gives the 32-digit form, for
                            // example "3f2504e0-4f89-41d3-9a0c-0305e82c3301" becomes
                            // "3f2504e04f8941d39a0c0305e82c3301". A substring test is used, so
                            // info.ID may carry surrounding text or several IDs.
                            string id = item.ID.ToString().Replace("-", "");

                            if (info.ID.Contains(id))
                            {
                                diagram.Diagram.SelectionService.SelectItem(item);

                                // The tab is matched by ShortDisplayName. When several blocks
                                // match, the last one visited decides the selected tab and the
                                // block the entry links to.
                                TabItem tab = TabItemList.FirstOrDefault(t => t.Content.ShortDisplayName == diagram.Diagram.ShortDisplayName);
                                if (tab != null) SelectedTabIndex = TabItemList.IndexOf(tab);

                                // Whether any block matched decides which of the two error texts
                                // is used: the initial text stays when no block ID is found.
                                message = "Ошибка в свойствах блока";
                                blockDiagram = diagram;
                                blockItem = item;
                            }
                        }
                    }

                    // A non-empty InternalValue is Base64 text, decoded and appended after a
                    // colon.
                    if (!string.IsNullOrEmpty(info.InternalValue)) message = message + ": " + ClassSystem.FromBase64(info.InternalValue);

                    log.IsBold = true;
                    log.ForegroundColor = Colors.Red;

                    // A parameter error also stops the debug mode, unlike the other error kinds.
                    ModeDebugControl.Stop();
                }
                else if (info.InternalName == "InBlock")
                {
                    // The same lookup repeats in most branches. It passes false as the second
                    // argument; only the ErrorBlock branch passes true.
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    message = "Вход в блок";

                    log.ForegroundColor = Colors.Gray;
                }
                else if (info.InternalName == "OutBlock")
                {
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    message = "Выход из блока";

                    log.ForegroundColor = Colors.Gray;
                }
                else if (info.InternalName == "Detailed")
                {
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    // The raw value becomes the text, and a null value gives an empty message, so
                    // the entry is dropped by the check at the end.
                    message = info.InternalValue ?? "";

                    log.ForegroundColor = Colors.Gray;
                }
                else if (info.InternalName == "Started")
                {
                    message = "Started";

                    log.IsBold = true;
                }
                else if (info.InternalName == "Ended")
                {
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    // The elapsed time is appended exactly as sent, with no formatting.
                    message = "Ended. Elapsed time: " + info.InternalValue;

                    log.IsBold = true;
                }
                else if (info.InternalName == "Aborted")
                {
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    message = "Aborted on exception. Elapsed time: " + info.InternalValue;

                    log.IsBold = true;
                }
                else if (info.InternalName == "AbortedPause")
                {
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    message = "Paused on exception.";

                    log.IsBold = true;
                }
                else if (info.InternalName == "ErrorBlock")
                {
                    // The only FindBlock call that passes true.
                    FindBlock(info.ID, true, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    // The value is resolved through App.cErrorConst.Processed. A null result
                    // leaves the message empty, and then no entry is posted.
                    string errorText = App.cErrorConst.Processed(info.InternalValue);
                    message = errorText ?? "";

                    log.ForegroundColor = Colors.Red;
                    log.IsBold = true;
                }
                else if (info.InternalName == "ErrorBlockLight")
                {
                    // Same lookup and text resolution as ErrorBlock, but with the false flag and a
                    // grey, non-bold style.
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    string errorText = App.cErrorConst.Processed(info.InternalValue);
                    message = errorText ?? "";

                    log.ForegroundColor = Colors.Gray;
                    log.IsBold = false;
                }
                else if (info.InternalName == "Log")
                {
                    FindBlock(info.ID, false, out ProjectFileItem foundDiagram, out DesignerItem foundItem);

                    if (foundItem != null)
                    {
                        blockDiagram = foundDiagram;
                        blockItem = foundItem;
                    }

                    message = info.InternalValue ?? "";

                    // Only the first variable is attached: its IsType becomes the message type and
                    // its binary-deserialized form becomes RawObject.
                    var variable = info.Var.FirstOrDefault();
                    if (variable != null)
                    {
                        log.MessageType = variable.IsType ?? "";
                        log.RawObject = Serializer.Binary.Deserialize(info.Var.FirstOrDefault());
                    }

                    log.ForegroundColor = Colors.Black;
                    // Marks the entry for posting even when the text is empty.
                    isListJSON = true;
                }
                else if (info.InternalName == "InVar")
                {
                    // Each incoming variable gets its own entry labelled "[In] " plus its name,
                    // and no combined entry is built. A null Var list produces nothing.
                    if (info.Var != null)
                    {
                        ProjectFileItem diag;
                        DesignerItem desItem;

                        // The block is looked up once for all variables. Each entry gets a
                        // double-click link to it only when it was found.
                        FindBlock(info.ID, false, out diag, out desItem);

                        foreach (Models.Var variable in info.Var)
                        {
                            LogItem logVar = new LogItem();

                            logVar.MessageBlock = "[In] " + variable.Name;
                            logVar.MessageType = variable.IsType ?? "";
                            // GetVarValue supplies the display text, and the deserialized variable
                            // is kept alongside as RawObject.
                            logVar.Text = GetVarValue(variable);
                            logVar.RawObject = Serializer.Binary.Deserialize(variable);

                            logVar.ForegroundColor = Colors.DarkSlateGray;

                            if (desItem != null)
                            {
                                logVar.SetDblClick(diag, desItem);
                            }

                            LogViewModel.AddLog(logVar);
                        }
                    }

                    // Returns early because the entries were already posted, so the shared log
                    // must not be added.
                    return;
                }
                else if (info.InternalName == "OutVar")
                {
                    // Mirrors InVar with an "[Out] " prefix, one entry per outgoing variable.
                    if (info.Var != null)
                    {
                        ProjectFileItem diag;
                        DesignerItem desItem;

                        FindBlock(info.ID, false, out diag, out desItem);

                        foreach (var variable in info.Var)
                        {
                            LogItem log2 = new LogItem();

                            log2.MessageBlock = "[Out] " + variable.Name;
                            log2.MessageType = variable.IsType ?? "";
                            log2.Text = GetVarValue(variable);
                            log2.RawObject = Serializer.Binary.Deserialize(variable);

                            log2.ForegroundColor = Colors.DarkSlateGray;

                            if (desItem != null)
                            {
                                log2.SetDblClick(diag, desItem);
                            }

                            LogViewModel.AddLog(log2);
                        }
                    }

                    // Returns early for the same reason as the InVar branch.
                    return;
                }
                else if (info.InternalName == "ExecuteResult")
                {
                    // Each result is forwarded to the console view. The message stays empty, so
                    // the check below returns without a log entry.
                    if (info.PSResult != null)
                    {
                        foreach (BlockPSResult result in info.PSResult)
                        {
                            ConsoleViewModel.AddPSResult(result);
                        }
                    }
                }


                // Drops entries with no text unless they come from the Log branch. For example, an
                // unknown InternalName, ExecuteResult, or an ErrorBlock whose text resolved to
                // null all stop here.
                if (message.Length == 0 && !isListJSON) return;

                log.Text = message;
                // Links the entry to the block found above. Both values may be null when no block
                // matched.
                log.SetBlock(blockDiagram, blockItem);

                LogViewModel.AddLog(log);
            }
            catch
            {
            }
        }

        #endregion


        #region Editors

        /// <summary>
        /// Runs the window editor with an empty configuration and, if it returns content, adds a
        /// new InvokeShowWindow block to the current tab holding that content.
        /// </summary>
        private void OnStartWindowEditor()
        {
            try
            {
                // Saving happens before the empty-project and welcome-tab checks, so it runs even
                // when the method then exits.
                SaveAll(false);

                if (Project.IsEmptyProject) return;

                if (CurrentTabItem.IsWelcome) return;

                string configPath = "";

                // Variable names are joined with "|", so ["a", "b"] is passed as "a|b".
                string variables = String.Join("|", GetAllVariables(true));
                string windowContent = ClassInvokeCode.ShowWindowEditor(configPath, variables);

                // Empty editor output means there is nothing to store, and no block is added.
                if (windowContent.Length == 0) return;

                // Wrapped in double quotes, the form in which Configuration values are kept. For
                // example, abc becomes "abc", and the open handlers strip these quotes again
                // before editing.
                string result = $"\"{windowContent}\"";

                // The block is created by its toolbox name, and a null result ends the method.
                var newBlock = CurrentTabItem.Content.AddNewBlock("InvokeShowWindow");
                if (newBlock == null) return;

                if (newBlock.Content is ToolboxItemSettings newSetting)
                {
                    var confProperty = newSetting.Properties.FirstOrDefault(p => p.Name == "Configuration");
                    if (confProperty == null) return;

                    // The converted value from SetPropertyValue is also written to
                    // DynamicProperties under the same key, so both stores hold the new
                    // configuration.
                    object obj = newSetting.SetPropertyValue(confProperty, result);
                    newSetting.DynamicProperties["Configuration"] = obj;
                }
            }
            catch (System.Exception ex)
            {
                // Failures go to the application log at information level and are not shown to the
                // user.
                App.cLog.Information(ex.ToString());
            }
        }

        /// <summary>
        /// Edits an existing block's Configuration in the C# editor. The Python, Java, JavaScript,
        /// VB and window handlers below follow the same steps; only C# and VB pass the text through
        /// a reference step first.
        /// </summary>
        internal void OnOpenInvokeCSharpCode(DesignerItem item)
        {
            try
            {
                // Blocks whose content is not ToolboxItemSettings are ignored.
                if (!(item.Content is ToolboxItemSettings designerItemSetting)) return;

                SaveAll(false);

                Property confProperty = designerItemSetting.Properties.FirstOrDefault(p => p.Name == "Configuration");
                if (confProperty == null) return;

                string config = confProperty.Value ?? "";

                // A value beginning with "$" gets a warning box and is not opened in any editor.
                if (config.StartsWith("$"))
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerNotWorkOpenInvokeMessage,
                        Languages.Properties.Resources.ContainerNotWorkOpenInvokeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Removes every double quote, both the wrapping pair and any inside the text. For
                // example, "say \"hi\"" stored with quotes comes out as say hi.
                config = config.Replace("\"", "");

                // The configuration is rewritten in place by Project.AddReferencesCSharp before
                // the editor sees it.
                Project.AddReferencesCSharp(ref config);

                string variables = String.Join("|", GetAllVariables(true));
                // The project folder comes from Project.ProjectFile. If that is null the call
                // throws, and the exception is only logged.
                string projectFolder = Project.ProjectFile.DirectoryName;

                // Empty output from the editor leaves the block untouched.
                string scriptContent = ClassInvokeCode.ShowEditorCSharp(config, variables, projectFolder);
                if (scriptContent.Length == 0) return;

                string result = $"\"{scriptContent}\"";

                object obj = designerItemSetting.SetPropertyValue(confProperty, result);
                designerItemSetting.DynamicProperties["Configuration"] = obj;
            }
            catch (System.Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        /// <summary>
        /// Same sequence as the C# handler, without the reference step, using the Python editor.
        /// </summary>
        internal void OnOpenInvokePythonCode(DesignerItem item)
        {
            try
            {
                if (!(item.Content is ToolboxItemSettings designerItemSetting)) return;

                SaveAll(false);

                Property confProperty = designerItemSetting.Properties.FirstOrDefault(p => p.Name == "Configuration");
                if (confProperty == null) return;

                string config = confProperty.Value ?? "";

                if (config.StartsWith("$"))
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerNotWorkOpenInvokeMessage,
                        Languages.Properties.Resources.ContainerNotWorkOpenInvokeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                config = config.Replace("\"", "");

                string variables = String.Join("|", GetAllVariables(true));
                string projectFolder = Project.ProjectFile.DirectoryName;

                string scriptContent = ClassInvokeCode.ShowEditorPython(config, variables, projectFolder);
                if (scriptContent.Length == 0) return;

                string result = $"\"{scriptContent}\"";

                object obj = designerItemSetting.SetPropertyValue(confProperty, result);
                designerItemSetting.DynamicProperties["Configuration"] = obj;
            }
            catch (System.Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }


        }

        /// <summary>
        /// Same sequence as the Python handler, using the Java editor.
        /// </summary>
        internal void OnOpenInvokeJavaCode(DesignerItem item)
        {
            try
            {
                if (!(item.Content is ToolboxItemSettings designerItemSetting)) return;

                SaveAll(false);

                Property confProperty = designerItemSetting.Properties.FirstOrDefault(p => p.Name == "Configuration");
                if (confProperty == null) return;

                string config = confProperty.Value ?? "";

                if (config.StartsWith("$"))
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerNotWorkOpenInvokeMessage,
                        Languages.Properties.Resources.ContainerNotWorkOpenInvokeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                config = config.Replace("\"", "");

                string variables = String.Join("|", GetAllVariables(true));
                string projectFolder = Project.ProjectFile.DirectoryName;

                string scriptContent = ClassInvokeCode.ShowEditorJava(config, variables, projectFolder);
                if (scriptContent.Length == 0) return;

                string result = $"\"{scriptContent}\"";

                object obj = designerItemSetting.SetPropertyValue(confProperty, result);
                designerItemSetting.DynamicProperties["Configuration"] = obj;
            }
            catch (System.Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        /// <summary>
        /// Same sequence as the Python handler, using the JavaScript editor.
        /// </summary>
        internal void OnOpenInvokeJavaScriptCode(DesignerItem item)
        {
            try
            {
                if (!(item.Content is ToolboxItemSettings designerItemSetting)) return;

                SaveAll(false);

                Property confProperty = designerItemSetting.Properties.FirstOrDefault(p => p.Name == "Configuration");
                if (confProperty == null) return;

                string config = confProperty.Value ?? "";

                if (config.StartsWith("$"))
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerNotWorkOpenInvokeMessage,
                        Languages.Properties.Resources.ContainerNotWorkOpenInvokeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                config = config.Replace("\"", "");

                string variables = String.Join("|", GetAllVariables(true));
                string projectFolder = Project.ProjectFile.DirectoryName;

                string scriptContent = ClassInvokeCode.ShowEditorJavaScript(config, variables, projectFolder);
                if (scriptContent.Length == 0) return;

                string result = $"\"{scriptContent}\"";

                object obj = designerItemSetting.SetPropertyValue(confProperty, result);
                designerItemSetting.DynamicProperties["Configuration"] = obj;
            }
            catch (System.Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        /// <summary>
        /// Same sequence as the C# handler, with Project.AddReferencesVB rewriting the text before
        /// the VB editor opens.
        /// </summary>
        internal void OnOpenInvokeVBCode(DesignerItem item)
        {
            try
            {
                if (!(item.Content is ToolboxItemSettings designerItemSetting)) return;

                SaveAll(false);

                Property confProperty = designerItemSetting.Properties.FirstOrDefault(p => p.Name == "Configuration");
                if (confProperty == null) return;

                string config = confProperty.Value ?? "";

                if (config.StartsWith("$"))
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerNotWorkOpenInvokeMessage,
                        Languages.Properties.Resources.ContainerNotWorkOpenInvokeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                config = config.Replace("\"", "");

                Project.AddReferencesVB(ref config);

                string variables = String.Join("|", GetAllVariables(true));
                string projectFolder = Project.ProjectFile.DirectoryName;

                string scriptContent = ClassInvokeCode.ShowEditorVB(config, variables, projectFolder);
                if (scriptContent.Length == 0) return;

                string result = $"\"{scriptContent}\"";

                object obj = designerItemSetting.SetPropertyValue(confProperty, result);
                designerItemSetting.DynamicProperties["Configuration"] = obj;
            }
            catch (System.Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        /// <summary>
        /// Same sequence for a window block, except that no project folder is passed and the text
        /// goes to ShowWindowEditor.
        /// </summary>
        internal void OnOpenInvokeShowWindow(DesignerItem item)
        {
            try
            {
                if (!(item.Content is ToolboxItemSettings designerItemSetting)) return;

                SaveAll(false);

                Property confProperty = designerItemSetting.Properties.FirstOrDefault(p => p.Name == "Configuration");
                if (confProperty == null) return;

                string config = confProperty.Value ?? "";

                if (config.StartsWith("$"))
                {
                    MessageBox.Show(Languages.Properties.Resources.ContainerNotWorkOpenInvokeMessage,
                        Languages.Properties.Resources.ContainerNotWorkOpenInvokeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                config = config.Replace("\"", "");

                string variables = String.Join("|", GetAllVariables(true));

                // The stripped existing configuration is passed here, whereas OnStartWindowEditor
                // passes an empty one.
                string windowContent = ClassInvokeCode.ShowWindowEditor(config, variables);
                if (windowContent.Length == 0) return;

                string result = $"\"{windowContent}\"";

                object obj = designerItemSetting.SetPropertyValue(confProperty, result);
                designerItemSetting.DynamicProperties["Configuration"] = obj;
            }
            catch (System.Exception ex)
            {
                App.cLog.Information(ex.ToString());
            }
        }

        #endregion


        #region RenameDiagram

        /// <summary>
        /// Points every block whose DiagramName refers to the old diagram name at the new name,
        /// across all diagrams of the project.
        /// </summary>
        internal void RenameDiagram(string lastname, string newname)
        {
            try
            {
                // Quotes are removed from both names so they compare with the unquoted stored
                // value.
                lastname = lastname.Replace("\"", "");
                newname = newname.Replace("\"", "");

                foreach (ProjectFileItem diag in Project.Diagrams)
                {
                    foreach (DesignerItem item in diag.Diagram.Blocks)
                    {
                        // Only blocks with ToolboxItemSettings content can hold the DiagramName
                        // property.
                        if (!(item.Content is ToolboxItemSettings toolItemSetting)) continue;

                        if (toolItemSetting.DynamicProperties.ContainsKey("DiagramName"))
                        {
                            // Interpolation turns a null value into an empty string before the
                            // quotes are removed, so a null never matches a non-empty old name.
                            string config = $"{toolItemSetting.DynamicProperties["DiagramName"]}".Replace("\"", "");
                            if (config == lastname)
                            {
                                // Stored back quoted. For example, a stored "Main" with lastname
                                // Main and newname Start becomes "Start". Only DynamicProperties
                                // is written here.
                                toolItemSetting.DynamicProperties["DiagramName"] = "\"" + newname + "\"";
                            }
                        }
                    }
                }
            }
            catch { }
        }

        #endregion


        #region Log messages

        /// <summary>
        /// Logs only the exception's Message, in red bold, without the stack trace.
        /// </summary>
        internal void AddLogError(System.Exception ex)
        {
            LogItem log = new LogItem();

            log.ForegroundColor = Colors.Red;
            log.IsBold = true;
            log.Text = ex.Message;

            LogViewModel.AddLog(log);
        }

        /// <summary>
        /// Same red bold style as the exception overload, for plain error text.
        /// </summary>
        internal void AddLogError(string error)
        {
            LogItem log = new LogItem();

            log.ForegroundColor = Colors.Red;
            log.IsBold = true;
            log.Text = error;

            LogViewModel.AddLog(log);
        }

        /// <summary>
        /// Black text. App.DoEvents runs after posting, which the two error helpers do not do.
        /// </summary>
        internal void AddLogMessage(string message, bool isbold)
        {
            LogItem log = new LogItem();

            log.ForegroundColor = Colors.Black;
            log.IsBold = isbold;
            log.Text = message;

            LogViewModel.AddLog(log);

            App.DoEvents();
        }

        /// <summary>
        /// Dark-blue entry. It gets a clickable command block only when both the title and the
        /// command are non-empty.
        /// </summary>
        internal void AddLogMessageInfo(string message, bool isbold, string commandtitle = "", string command = "")
        {
            LogItem log = new LogItem();

            log.ForegroundColor = Colors.DarkBlue;
            log.IsBold = isbold;
            log.Text = message;

            if (commandtitle.IsNotEmpty() && command.IsNotEmpty())
            {
                log.MessageBlock = commandtitle;
                log.MessageBlockToolTip = "";
                log.MessageBlockCommand = command;
            }

            LogViewModel.AddLog(log);

            App.DoEvents();
        }

        /// <summary>
        /// Links the entry to a project file by its name. Any exception, such as a null fileItem,
        /// is swallowed and no entry is posted.
        /// </summary>
        internal void AddLogMessageFileItem(string message, ProjectFileItem fileItem)
        {
            try
            {
                LogItem log = new LogItem();

                log.ForegroundColor = Colors.DarkBlue;
                log.Text = message;

                log.MessageBlock = fileItem.ThisPath.Name;
                log.MessageBlockToolTip = "";
                // The command is the name and the file's full path joined by "|||".
                log.MessageBlockCommand = "SelectProjectItem|||" + fileItem.ThisPath.FullName;

                LogViewModel.AddLog(log);

                App.DoEvents();
            }
            catch { }
        }

        #endregion


        #region Git

        /// <summary>
        /// Клонировать данные из удаленного репозитория
        /// </summary>
        internal void OnGitCloneRepo()
        {
            try
            {
                // A null path means no repository was cloned, so no project is opened.
                string repoPath = cSherpaGit.OnGitCloneRepo();
                if (repoPath == null) return;

                OpenProject(repoPath);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Создать новый репозиторий на удаленном сервере и выгрузить текущий текущий проект.
        /// </summary>
        internal void OnGitCopyProjectRepo()
        {
            try
            {
                // Publish must succeed before the copy. Otherwise the user sees the save-project
                // warning and nothing is sent.
                bool res = Publish(false, false);
                if (!res)
                {
                    MessageBox.Show(Languages.Properties.Resources.SaveProjectForGitMessage, Languages.Properties.Resources.SaveProjectForGitTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SherpaGit.Error error = cSherpaGit.OnGitCopyProjectRepo(App.MainWindowHandle, Project.ProjectFile.FullName);

                // Plugin errors are written to the log, while exceptions thrown here go to a
                // message box.
                if (error.YesError)
                {
                    AddLogError(error.Value);
                    return;
                }

                // Error.Tag carries the path to open after a successful copy, and an empty Tag
                // ends the method without opening anything.
                if (string.IsNullOrEmpty(error.Tag)) return;

                OpenProject(error.Tag);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Выгрузить проект в удаленный репозиторий.
        /// </summary>
        internal void OnGitCommit()
        {
            try
            {
                // Commit, push and pull all require a project file that already exists on disk.
                if (Project.ProjectFile == null || !Project.ProjectFile.Exists)
                {
                    MessageBox.Show(Languages.Properties.Resources.SaveProjectForGitMessage, Languages.Properties.Resources.SaveProjectForGitTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SherpaGit.Error error = cSherpaGit.OnGitCommit(Project.ProjectFile.FullName);

                if (error.YesError)
                {
                    AddLogError(error.Value);
                    return;
                }

                // On success the plugin's Tag is formatted into the completion text and logged in
                // bold.
                AddLogMessageInfo(string.Format(Languages.Properties.Resources.GitExecuteCompleted, error.Tag), true);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        internal void OnGitPush()
        {
            try
            {
                if (Project.ProjectFile == null || !Project.ProjectFile.Exists)
                {
                    MessageBox.Show(Languages.Properties.Resources.SaveProjectForGitMessage, Languages.Properties.Resources.SaveProjectForGitTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Push asks for confirmation first, and any answer other than Yes cancels it.
                MessageBoxResult result = ClassSystem.MessageQuestion(App.ThisMainWindow, string.Format(Languages.Properties.Resources.GitExecuteQuestion, "Git Push"));

                if (result != MessageBoxResult.Yes) return;

                SherpaGit.Error error = cSherpaGit.OnGitPush(Project.ProjectFile.FullName);

                if (error.YesError)
                {
                    AddLogError(error.Value);
                    return;
                }

                // Success is reported in an information box, unlike commit, which logs it.
                ClassSystem.MessageInformation(null, string.Format(Languages.Properties.Resources.GitExecuteCompleted, "Git Push"));
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Получить изменения из удаленного репозитория
        /// </summary>
        internal void OnGitPull()
        {
            try
            {
                if (Project.ProjectFile == null || !Project.ProjectFile.Exists)
                {
                    MessageBox.Show(Languages.Properties.Resources.SaveProjectForGitMessage, Languages.Properties.Resources.SaveProjectForGitTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Pull uses the same confirmation and reporting pattern as push.
                MessageBoxResult result = ClassSystem.MessageQuestion(App.ThisMainWindow, string.Format(Languages.Properties.Resources.GitExecuteQuestion, "Git Pull"));

                if (result != MessageBoxResult.Yes) return;

                SherpaGit.Error error = cSherpaGit.OnGitPull(Project.ProjectFile.FullName);

                if (error.YesError)
                {
                    AddLogError(error.Value);
                    return;
                }

                ClassSystem.MessageInformation(null, string.Format(Languages.Properties.Resources.GitExecuteCompleted, "Git Pull"));
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Установка настроек Git.
        /// </summary>
        internal void OnGitSetting()
        {
            try
            {
                // Setting changes happen entirely inside the plugin, and only exceptions surface
                // here.
                cSherpaGit.OnGitSetting();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Sherpa Designer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Проинициализировать плагин.
        /// </summary>
        private void InitializeSherpaGit()
        {
            try
            {
                // Builds the plugin with the designer settings path and the current language. A
                // failure is swallowed, and the Git handlers' catch blocks report whatever their
                // later calls raise.
                cSherpaGit = new SherpaGit.Program();
                cSherpaGit.Initialize(MainHelpers.Paths.PathSettingDesigner, DiagramDesigner.Infrastructure.Settings.Instance.Language);
            }
            catch { }
        }

        #endregion


        /// <summary>
        /// Bound percentage text, set together with DiagramZoom by Instance_DiagramZoomChanged.
        /// </summary>
        public string DiagramZoomText
        {
            get
            {
                return _diagramZoomText;
            }
            set
            {
                SetProperty(ref _diagramZoomText, value, nameof(DiagramZoomText));
            }
        }
        /// <summary>
        /// The setter does not clamp; the 5 to 200 range is enforced by the zoom-changed handler.
        /// </summary>
        public int DiagramZoom
        {
            get
            {
                return _diagramZoom;
            }
            set
            {
                SetProperty(ref _diagramZoom, value, nameof(DiagramZoom));
            }
        }
        public string StatProject
        {
            get
            {
                return _statProject;
            }
            set
            {
                SetProperty(ref _statProject, value, nameof(StatProject));
            }
        }

        /// <summary>
        /// These paths are computed on each access by combining the settings constant folder with a
        /// per-language default process file name.
        /// </summary>
        private string _defaultFileInfoRu => System.IO.Path.Combine(DiagramDesigner.Infrastructure.Settings.PathSettingsConst, "default-ru.process");
        private string _defaultFileInfoEn => System.IO.Path.Combine(DiagramDesigner.Infrastructure.Settings.PathSettingsConst, "default-en.process");
        private string _defaultFileInfoPt => System.IO.Path.Combine(DiagramDesigner.Infrastructure.Settings.PathSettingsConst, "default-pt.process");

        /// <summary>
        /// Falls back to the system temp folder when no project file is set.
        /// </summary>
        public string StartCaptureCommandString => Project.ProjectFile?.FullName ?? System.IO.Path.GetTempPath();



        /// <summary>
        /// The index string is 1-based, so "3" removes the third list entry at position 2.
        /// Out-of-range values are ignored, and any exception is swallowed.
        /// </summary>
        internal void OnRemoveProjectList(string strIndex)
        {
            try
            {
                int index = strIndex.Trim().ToInt32();
                index--;

                if (index < 0 || index >= LastTenProjects.Count) return;
                string file = App.MainModel.LastTenProjects[index];
                string project = System.IO.Path.GetFileNameWithoutExtension(file);

                // The confirmation names the project by its file name without extension.
                MessageBoxResult answer = ClassSystem.MessageQuestion(App.ThisMainWindow, string.Format(Languages.Properties.Resources.RemoveProjectList, project));
                if (answer != MessageBoxResult.Yes) return;

                App.MainModel.LastTenProjects.RemoveAt(index);
                // The welcome page is rebuilt so that the list reflects the removal.
                WelcomeInitialize();
            }
            catch { }
        }

        /// <summary>
        /// Resets the tab's pin and showing state before the try block, so this runs even when
        /// closing all tabs skips the rest.
        /// </summary>
        internal void TabItemClosing(TabItem e)
        {
            ResetClosedTabState(e);

            try
            {
                // During close-all the save prompt and project removal are skipped.
                if (IsCloseAll) return;

                var diagram = e.Content;

                // A diagram that is not part of the project is removed from it with no save
                // prompt, so its unsaved changes are lost.
                if (diagram.IsNotInProject)
                {
                    Project.RemoveFileItem(diagram.FileItem);
                    return;
                }

                diagram.FileItem.Showing = false;

                if (diagram.IsChanged)
                {
                    // The box offers only Yes and No, so closing always proceeds: Yes saves first
                    // and No discards.
                    MessageBoxResult result = MessageBox.Show(string.Format(Languages.Properties.Resources.SaveAfterCloseMessage, diagram.ShortDisplayName), Languages.Properties.Resources.SaveAfterCloseTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);                    
                    switch (result)
                    {
                        case MessageBoxResult.Yes:
                            SaveDiagram(diagram);
                            break;
                        case MessageBoxResult.No:
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clamps the reported zoom to 5 through 200 before publishing it. For example, 3 shows 5%,
        /// 250 shows 200% and 80 shows 80%.
        /// </summary>
        private void Instance_DiagramZoomChanged(object sender, int e)
        {
            int val = e;
            if (val < 5) val = 5;
            if (val > 200) val = 200;

            DiagramZoom = val;
            DiagramZoomText = $"{val}%";
        }

        internal void OnSelectCenterDownPanel(int index)
        {
            // Raises the event only when something has subscribed to it.
            SelectCenterDownPanel?.Invoke(this, index);
        }

        public event EventHandler<int> SelectCenterDownPanel;
        public event EventHandler<int> SelectLeftTabControlIndex;

        /// <summary>
        /// Marks the current diagram as changed. Non-diagram tabs are ignored, and exceptions such
        /// as a null current tab are swallowed.
        /// </summary>
        public void DiagramOnChangedHeader()
        {
            try
            {
                if (CurrentTabItem.IsDiagram)
                {
                    CurrentTabItem.Content.SetChanged(true);
                }
            }
            catch { }
        }


        /// <summary>
        /// Safe to call with null. For diagram tabs it unpins the file item and its parent link and
        /// notifies the owning project through OnChangeInstance when FindProjectForDiagram finds
        /// one; every non-null tab is also unpinned.
        /// </summary>
        private void ResetClosedTabState(TabItem tab)
        {
            ProjectFileItem pfi = tab?.IsDiagram == true ? tab.Content.FileItem : null;
            if (pfi != null)
            {
                pfi.Showing = false;
                pfi.Pinned = false;
                if (pfi.ParentLinkItem != null) pfi.ParentLinkItem.Pinned = false;
                FindProjectForDiagram(tab.Content)?.OnChangeInstance();
            }
            if (tab != null) tab.IsPinned = false;
        }
    }
}
