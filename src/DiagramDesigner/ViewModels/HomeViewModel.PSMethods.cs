/*
 * Applies verification results and variable values to the open project and answers double-click
 * commands from log entries. PSVerifiedEnd finds a block by id across the project diagrams, sets
 * its verified flags and those of its properties, logs failures while a full verification run is
 * active, and refreshes the property grid. SetDiagramVariable matches a variable name to diagram
 * properties through GetPropertyName2Version, then builds display text with GetVarDiagramValue and
 * GetVarValue for the watch views. RunDblClickCommand splits a "|||"-separated command and sends
 * most actions through the dispatcher.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Models;
using EditMyBlocks;
using Languages.Properties;
using Microsoft.Win32;
using Newtonsoft.Json;
using PowerShellHost;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.PerformanceData;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ToolboxDesigner.Core;

namespace DiagramDesigner.ViewModels
{
    internal partial class HomeViewModel : MVVM_Framework.ViewModelBase
    {
        internal void PSVerifiedEnd(bool status, Guid iD, string PropertyName)
        {
            // Any exception in the search is swallowed here, so processing stops silently. For
            // example, a null PropertyName with a false status throws at the Length check.
            try
            {
                // iD is the guid of block instance in diagram
                // the toolbox settings (ToolboxItemSettings) is the real object to set
                foreach (ProjectFileItem diagramprojectfileitem in Project.Diagrams)
                {
                    DesignerItem designeritem = diagramprojectfileitem.Diagram.FindBlock(iD);
                    if (designeritem != null)
                    {
                        // Verifying an already verified block changes nothing, so the property
                        // reset and grid refresh are skipped.
                        if (designeritem.IsPSVerified && status) return;
                        designeritem.IsPSVerified = status;
                        // Only blocks whose Content is ToolboxItemSettings with at least one
                        // property get per-property flags. Other blocks keep just the block flag
                        // set above.
                        if (!(designeritem.Content is ToolboxItemSettings toolboxitemsettings)) return;
                        if (toolboxitemsettings.Properties.Count == 0) return;
                        // A success, or a failure that names no property, marks every property
                        // verified. Otherwise only the named properties are marked failed.
                        if (status || PropertyName.Length == 0)
                        {
                            foreach (Property tip in toolboxitemsettings.Properties) tip.IsPSVerified = true;
                        }
                        else
                        {
                            foreach (Property propertyv in toolboxitemsettings.Properties)
                            {
                                // PropertyName is split on commas and matched exactly against each
                                // Name without trimming. "User,Password" fails both User and
                                // Password and marks the rest verified, but "User, Password" fails
                                // only User.
                                if (PropertyName.Split(',').Contains(propertyv.Name))
                                {
                                    propertyv.IsPSVerified = false;

                                    // Failures are written to the log and counted only while
                                    // FullVerifyBlockTimer is enabled. At other times just the
                                    // flag changes.
                                    if (FullVerifyBlockTimer.IsEnabled)
                                    {
                                        string Reason = Resources.InDiagramErrors + ": \"" + diagramprojectfileitem.Diagram.InnerHeader + "\" - \"" + toolboxitemsettings.DisplayName + "\"";
                                        LogItem logitem = new LogItem();
                                        logitem.ForegroundColor = System.Windows.Media.Colors.Red;
                                        logitem.IsBold = true;
                                        logitem.Text = Reason;
                                        // Attaches the diagram item and the block to the entry, so
                                        // a log line carries where the error sits.
                                        logitem.SetBlock(diagramprojectfileitem, designeritem);
                                        LogViewModel.AddLog(logitem);
                                        // The error counter grows once per failed property, not
                                        // once per block.
                                        App.MainModel.CountPSVerifiedError++;
                                    }
                                }
                                else
                                {
                                    propertyv.IsPSVerified = true;
                                }
                            }
                        }
                        // After the flags change, the settings are re-initialised and the grid is
                        // redrawn. The return means only the first diagram containing the block id
                        // is handled.
                        toolboxitemsettings.InitValues();
                        App.ItemPropertyGrid.Update();
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        public void SetDiagramVariable(Var @var)
        {
            try
            {
                // Only diagrams currently open as tabs are searched. Closed diagrams are not
                // updated.
                List<DiagramViewModel> diagrams = TabItemList.Select(item => item.Content).ToList();

                foreach (DiagramViewModel diagram in diagrams)
                {
                    // The match uses the versioned name. In a project that is not version 1.00, a
                    // local property Count in class Main is found by "clsMain_Count".
                    DiagramProperty property = diagram.Properties.FirstOrDefault(p => GetPropertyName2Version(p, diagram, '_') == @var.Name);
                    if (property != null)
                    {
                        property.Value = GetVarDiagramValue(@var);
                    }
                }

                // add to watch window
                LogItem logitem = new LogItem();
                // Shows the name in dotted form, so "clsMain_Count" appears as "clsMain.Count".
                logitem.MessageBlock = ConvertPropertyName2Version(@var.Name) ?? "";
                logitem.MessageType = @var.IsType ?? "";
                logitem.Text = GetVarValue(@var);
                logitem.RawObject = Serializer.Binary.Deserialize(@var);
                logitem.ForegroundColor = Colors.Black;
                VariableViewModel.AddLog(logitem);
                // Skipped when no watch window is set.
                WatchWnd?.SetItem(logitem);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Version 1.00 projects, empty names and global properties keep the plain name. Any other
        /// property is prefixed with "cls" plus the diagram class name. With class Main, separator
        /// '_' and name Count, the result is "clsMain_Count".
        /// </summary>
        public string GetPropertyName2Version(DiagramProperty property, DiagramViewModel diagram, char separator = '_')
        {
            if (IsProjectVersion100) return property.Name;
            else if (string.IsNullOrEmpty(property.Name)) return property.Name;
            else if (property.IsGlobal) return property.Name;
            else
            {
                string cls = diagram.ClassName;
                string name = string.Format("cls{0}{1}{2}", cls, separator, property.Name);
                return name;
            }
        }

        private string ConvertPropertyName2Version(string propertyname)
        {
            if (IsProjectVersion100) return propertyname;
            else if (string.IsNullOrEmpty(propertyname)) return propertyname;
            else
            {
                if (propertyname.StartsWith("cls"))
                {
                    // Only the first underscore becomes a dot, so "clsMain_Max_Count" gives
                    // "clsMain.Max_Count". Names without the "cls" prefix, or with no underscore
                    // after position 0, come back unchanged.
                    int pos = propertyname.IndexOf("_");
                    if (pos > 0)
                    {
                        return propertyname.Substring(0, pos) + "." + propertyname.Substring(pos + 1);
                    }
                }

                return propertyname;
            }
        }

        /// <summary>
        /// Only the five scalar types listed are deserialized and formatted. Every other type, and
        /// any deserialization failure, returns the raw Value string, or "" when it is null.
        /// </summary>
        private string GetVarDiagramValue(Var @var)
        {
            try
            {
                // set value in diagram variable control

                switch (@var.IsType ?? "")
                {
                    case "Single":
                    case "Double":
                    case "Boolean":
                    case "DateTime":
                    case "Decimal":
                        {
                            var deserializedItem = Serializer.Binary.Deserialize(@var.Value);
                            return String.Format("{0}", deserializedItem);
                        }
                    default:
                        return @var.Value ?? "";
                }
            }
            catch
            {
                return @var.Value ?? "";
            }
        }

        /// <summary>
        /// Chooses a format by substring tests on IsType, checked in order, so a type name holding
        /// both "List" and "Dictionary" takes the list branch. Every collection branch joins its
        /// items with " | ".
        /// </summary>
        private string GetVarValue(Var @var)
        {
            try
            {
                string type = @var.IsType ?? "";

                // List<string>
                // List<string>[]
                if (type.Contains("List") || type.Contains("[]"))
                {
                    StringBuilder sb = new StringBuilder();
                    dynamic deserializedItem = Serializer.Binary.Deserialize(@var.Value);
                    // Each element is formatted by GetStringFromObject, so nested lists and
                    // dictionaries are flattened one level.
                    foreach (dynamic item in (IEnumerable)deserializedItem)
                    {
                        if (sb.Length > 0) sb.Append(" | ");
                        sb.Append(GetStringFromObject(item));
                    }
                    return sb.ToString();
                }
                // Hashtable
                // Dictionary<string, string>
                else if (type.Contains("Hashtable") || type.Contains("Dictionary"))
                {
                    StringBuilder sb = new StringBuilder();
                    dynamic deserializedItem = Serializer.Binary.Deserialize(@var.Value);
                    // Hashtable enumeration yields DictionaryEntry and Dictionary yields
                    // KeyValuePair. Both expose Key and Value, which the dynamic access relies on.
                    foreach (dynamic item in (IEnumerable)deserializedItem)
                    {
                        if (sb.Length > 0) sb.Append(" | ");
                        sb.Append(String.Format("{0} = {1}", item.Key, item.Value));
                    }
                    return sb.ToString();
                }
                // DataTable
                else if (type.Contains("DataTable"))
                {
                    // Produces a header of column captions joined by "|", then one line per row.
                    // Columns A and B with a row holding 1 and 2 give "A|B", a newline, then "1|2"
                    // and a newline.
                    StringBuilder sb = new StringBuilder();
                    var deserializedItem = Serializer.Binary.Deserialize(@var.Value);
                    DataTable table = (DataTable)deserializedItem;
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        if (sb.Length > 0) sb.Append("|");
                        sb.Append(table.Columns[i].Caption ?? "");
                    }
                    // The newline is added only when the header has text. A table with no columns
                    // therefore yields an empty string.
                    if (sb.Length > 0) sb.Append(Environment.NewLine);
                    for (int j = 0; j < table.Rows.Count; j++)
                    {
                        string line = "";
                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            if (line.Length > 0) line += "|";
                            line += $"{table.Rows[j][i]}";
                        }
                        sb.AppendLine(line);
                    }
                    return sb.ToString();
                }
                else
                {
                    var deserializedItem = Serializer.Binary.Deserialize(@var.Value);
                    return String.Format("{0}", deserializedItem);
                }
            }
            catch
            {
                // If the typed formatting fails, a plain ToString-style format is tried next, and
                // finally the raw Value string.
                try
                {
                    var deserializedItem = Serializer.Binary.Deserialize(@var.Value);
                    return String.Format("{0}", deserializedItem);
                } catch
                {
                }
                return @var.Value ?? "";
            }
        }

        private string GetStringFromObject(dynamic item)
        {
            try
            {
                // Null elements show as "[null]" instead of empty text.
                if (item == null) return "[null]";

                // The branch is chosen by runtime type name. List<string> reports "List`1" and
                // string[] reports "String[]", so both take the first branch.
                string type = item.GetType().Name;
                if (type.Contains("List") || type.Contains("[]"))
                {
                    // List<string>
                    // List<string>[]
                    return string.Join(" | ", item);
                }
                else if (type.Contains("Hashtable") || type.Contains("Dictionary"))
                {
                    List<string> sb = new List<string>();
                    foreach (dynamic item2 in (IEnumerable)item)
                    {
                        sb.Add(String.Format("{0} = {1}", item2.Key, item2.Value));
                    }
                    return string.Join(" | ", sb);
                }
                else
                {
                    return String.Format("{0}", item);
                }
            }
            catch
            {
                // If dynamic member access fails, for example an entry without Key, the item is
                // simply formatted as a whole.
                return String.Format("{0}", item);
            }
        }

        internal void RunDblClickCommand(string command)
        {
            try
            {
                // The first field selects the action. Because empty entries are removed,
                // consecutive separators collapse and later fields move forward. An empty command
                // throws on strarr[0], and the outer catch swallows it.
                string[] strarr = command.Split(new[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
                if (strarr[0] == "Url")
                {
                    // Url|||file:///C:/DiagramDesigner/Examples/add-OutListViewUserProfiles.pdf 

                    try
                    {
                        // Opens the target with its default handler. Failures are ignored.
                        Process.Start(strarr[1]);
                    }  catch
                    {
                    }
                }
                else if (strarr[0] == "GoBlock")
                {
                    // GoBlock|||331fb43a...|||6cc2b177...|||UserPassword
                    App.Current.Dispatcher.BeginInvoke((Action)(()
                    =>
                    {
                        // Runs later at Render priority. The diagram id comes from field 1, and
                        // the block id from field 2, or from field 1 when only one id is given. An
                        // unparsable id ends the action silently.
                        if (!Guid.TryParse(strarr[1], out Guid diagramid)) return;
                        if (!Guid.TryParse(strarr.Length > 2 ? strarr[2] : strarr[1], out Guid blockid)) return;
                        // activate diagram tab / or open the diagram tab

                        LogCommand logcommand = new LogCommand()
                        {
                            IsSelected = true,
                            DiagramGuid = diagramid,
                            IDDesigner = blockid,
                        };
                        // Navigation goes through the log selection path, using a command marked
                        // as selected that carries both ids.
                        LogViewModel.SelectLog(logcommand);

                    }), DispatcherPriority.Render);
                }
                else if (strarr[0] == "GoDiagram")
                {
                    // Looks up the diagram by name in field 1 and activates it. The lookup result
                    // is discarded.
                    App.Current.Dispatcher.BeginInvoke((Action)(()
                      =>
                    {
                        // GoDiagram|||<diagram name>
                        // activate diagram
                        FindDiagram(strarr[1], true, out _);
                    }), DispatcherPriority.Render);
                }
                else if (strarr[0] == "ShowFile")
                {
                    // ShowFile|||C:\\DiagramDesigner\\Log\\TempDD\\26041_20240303110154198.ps1
                    // ShowFile|||C:\DiagramDesigner\Log\TempDD\24048_20240712145631187.ddFile
                    try
                    {
                        // Explorer's /select switch opens the containing folder with the file
                        // highlighted. The path is quoted so spaces survive.
                        Process.Start("explorer.exe", $"/select,\"{strarr[1]}\"");
                    } catch
                    {
                    }
                }
                else if (strarr[0] == "SelectProjectItem")
                {
                    // SelectProjectItem|||<full path>
                    App.Current.Dispatcher.BeginInvoke((Action)(()
                      =>
                    {
                        // Nothing happens when no project is loaded.
                        Project?.SelectProjectItem(strarr[1]);
                    }), DispatcherPriority.Render);
                }

                else if (strarr[0] == "RemoveFileItems")
                {
                    // RemoveFileItems||||||||
                    App.Current.Dispatcher.BeginInvoke((Action)(()
                      =>
                    {
                        // Field 1 names the project file by full path, and every later field is
                        // passed to RemoveFileItems. If no project matches, nothing is removed.
                        GetAllProjects().FirstOrDefault(p => p.ProjectFile?.FullName == strarr[1])?.RemoveFileItems(strarr.Skip(2).ToArray());
                    }), DispatcherPriority.Render);
                }
            }
            catch
            { }
        }
    }
}
