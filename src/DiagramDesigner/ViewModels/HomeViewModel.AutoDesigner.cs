/*
 * Gives the AutoDesigner feature access to the open project: it finds diagrams by file name or
 * finds the block whose ID equals Variables.__NextBlockID, then reads or changes them. A run
 * request sets the diagram's input arguments, clears the log, opens the diagram's tab and queues a
 * debug run. A separate call reads the log afterwards, so the two calls must come in that order.
 * Selector calls rewrite the selector property on that block and save its diagram, and a summary
 * of corrected selectors can be posted to the AutoDesigner chat. Failures are swallowed or
 * returned as message text rather than thrown.
 */
using DiagramDesigner.AutoDesigner;
using DiagramDesigner.Functionality;
using static DiagramDesigner.Models.Globals;
using MVVM_Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace DiagramDesigner.ViewModels
{
    internal partial class HomeViewModel : ViewModelBase
    {
        #region [AutoDesigner]

        /// <summary>
        /// Matches on the file name without extension, so a diagram at any folder depth with the
        /// same base name counts as a match; only the first match is removed.
        /// </summary>
        internal void RemoveDiagramFromProject(string fileDiagram)
        {
            try
            {
                string diagramName = Path.GetFileNameWithoutExtension(fileDiagram);
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    if (Path.GetFileNameWithoutExtension(item.ThisPath.ToString()) == diagramName)
                    {
                        Project.RemoveFileItemPermamently(item);
                        // Ends enumeration right after the removal call, so Project.Diagrams is
                        // not iterated again once an item has been removed.
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string when the run was started, and otherwise a message saying the
        /// diagram was not found or the exception text; it does not wait for the diagram to finish.
        /// </summary>
        internal string AutoDesignerExecuteDiagram(string nameDiagram, string input_arguments)
        {
            try
            {
                ProjectFileItem diagramItem = null;
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    if (Path.GetFileNameWithoutExtension(item.ThisPath.ToString()) == nameDiagram)
                    {
                        diagramItem = item;
                        break;
                    }
                }
                if (diagramItem == null)
                    return "Диаграмма с таким именем не найдена в проекте!";

                diagramItem.Diagram.SetInputArguments(input_arguments);
                LogViewModel.OnButPanelViewClear();
                AddTabItem(diagramItem);
                // The flag and the debug run are queued on the dispatcher instead of run inline,
                // so they happen after this method has returned and after the tab added above has
                // been processed at a higher priority.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Variables.RunFromAutoDesigner = true;
                    SendDebugActiveDiagram();
                }), DispatcherPriority.Render);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Meant to be called after AutoDesignerExecuteDiagram: it returns the whole log text, and
        /// iserror comes from the log or is set to true when an exception is caught; a missing
        /// diagram returns the not-found message with iserror still false.
        /// </summary>
        internal string GetExecuteDiagramResult(string nameDiagram, out bool iserror)
        {
            iserror = false;
            try
            {
                ProjectFileItem diagramItem = null;
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    if (Path.GetFileNameWithoutExtension(item.ThisPath.ToString()) == nameDiagram)
                    {
                        diagramItem = item;
                        break;
                    }
                }
                if (diagramItem == null)
                    return "Диаграмма с таким именем не найдена в проекте!";

                // The log is read before GetOutputArguments is called on the diagram.
                string log = LogViewModel.GetFullLog(out iserror);
                diagramItem.Diagram.GetOutputArguments();
                return log;
            }
            catch (Exception ex)
            {
                iserror = true;
                return ex.Message;
            }
        }

        /// <summary>
        /// Searches every diagram item for the block whose ID equals Variables.__NextBlockID and
        /// remembers both the block and its diagram, stopping at the first hit.
        /// </summary>
        internal void SetNewSelector(string value)
        {
            try
            {
                DesignerItem currentBlock = null;
                DiagramViewModel currentDiagram = null;
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    if (item.IsDiagram)
                    {
                        foreach (DesignerItem block in item.Diagram.Blocks)
                        {
                            if (block.ID == Variables.__NextBlockID)
                            {
                                currentBlock = block;
                                currentDiagram = item.Diagram;
                                break;
                            }
                        }
                    }
                    // The inner break only leaves the block loop, so this check also ends the
                    // outer loop.
                    if (!(currentBlock is null)) break;
                }
                if (currentBlock is null) return;

                // Only the first selector property whose value converts is changed; if
                // ConvertSelector reports failure, the loop moves on to the next selector-typed
                // property, and if none converts nothing is saved.
                foreach (var property in currentBlock.ToolboxItemSettings.Properties)
                {
                    string propertyType = property.Type.ToLower();
                    // Type names are lowered first, so "Selector" and "SELECTOR" both match.
                    if (propertyType == "selector")
                    {
                        string newSelector = AutoDesignerHelpers.ConvertSelector(value, out bool converted);
                        if (converted)
                        {
                            property.Value = newSelector;
                            // The converted text goes into the property, while the raw input is
                            // kept as OldSelector; GetOldSelectorCurrentBlock returns this raw
                            // value later.
                            currentBlock.ToolboxItemSettings.OldSelector = value;
                            currentBlock.ToolboxItemSettings.Update();
                            // Both flags are set before SaveDiagram so that the save is not
                            // skipped for a diagram seen as unchanged.
                            currentDiagram.SaveForced = true;
                            currentDiagram.IsChanged = true;
                            SaveDiagram(currentDiagram);
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same block lookup as SetNewSelector and returns an empty string when no block
        /// has that ID.
        /// </summary>
        internal string GetOldSelectorCurrentBlock()
        {
            try
            {
                DesignerItem currentBlock = null;
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    if (item.IsDiagram)
                    {
                        foreach (DesignerItem block in item.Diagram.Blocks)
                        {
                            if (block.ID == Variables.__NextBlockID)
                            {
                                currentBlock = block;
                                break;
                            }
                        }
                    }
                    if (!(currentBlock is null)) break;
                }
                if (currentBlock is null) return "";
                return currentBlock.ToolboxItemSettings.OldSelector;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the PSCache of the diagram that contains the current block; when no diagram
        /// contains it, the dereference throws and the catch returns an empty string.
        /// </summary>
        internal string GetCurrentPSCodeDiagram()
        {
            try
            {
                DiagramViewModel currentDiagram = null;
                foreach (ProjectFileItem item in Project.Diagrams)
                {
                    if (item.IsDiagram)
                    {
                        foreach (DesignerItem block in item.Diagram.Blocks)
                        {
                            if (block.ID == Variables.__NextBlockID)
                            {
                                currentDiagram = item.Diagram;
                                break;
                            }
                        }
                    }
                    if (currentDiagram != null) break;
                }
                return currentDiagram.PSCache ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Walks the chat history in order and returns the text of the earliest message marked as
        /// from the user, or an empty string if there is none.
        /// </summary>
        internal string GetFirstUserMessageAutoDesignerShat()
        {
            try
            {
                foreach (MessageItem message in AutoDesigner.ThisChat.Messages)
                {
                    if (message.IsUser) return message.Message;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a report with a header line, a blank line, then one line per entry, "prototype:
        /// message", where the Guid key names the block; for example, a block with prototype P and
        /// value "not found" adds "P: not found".
        /// </summary>
        internal void AddAutoDesignerErrorSelector(Dictionary<Guid, string> errorSelector)
        {
            try
            {
                var text = new StringBuilder();
                text.AppendLine("In these functions, you need to change the selectors:");
                text.AppendLine();

                foreach (KeyValuePair<Guid, string> error in errorSelector)
                {
                    foreach (ProjectFileItem item in Project.Diagrams)
                    {
                        // The first diagram that contains the block ends the search for that key;
                        // blocks whose prototype is empty are left out of the report.
                        DesignerItem block = item.Diagram.FindBlock(error.Key);
                        if (!(block is null))
                        {
                            string prototype = AutoDesignerHelpers.FindBlockPrototype(block.InternalName);
                            if (prototype.Length > 0)
                                text.AppendLine(prototype + ": " + error.Value);
                            break;
                        }
                    }
                }

                // The report is posted as an assistant message whose ToolResult holds the full
                // text; OnChanged refreshes it and SaveHistory persists the chat.
                MessageItem message = AutoDesigner.AddAssistantMessage("Была произведена корректировка селекторов", null, null);
                MessageSessionData sessionData = message.SessionData;
                if (sessionData != null) sessionData.ToolResult = text.ToString();
                message.OnChanged();
                AutoDesigner.SaveHistory();
            }
            catch { }
        }

        #endregion
    }
}
