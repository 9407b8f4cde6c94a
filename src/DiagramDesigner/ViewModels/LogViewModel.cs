/*
 * Buffers log entries and hands them to the log view from a DispatcherTimer. AddLog and
 * AddLogNotExpand only queue items in a synchronized collection. Every 50 ms the timer drains that
 * queue, in order, into ThisView; while no view is attached it does nothing and the items wait.
 * The other members forward toolbar and menu actions to ThisView or to App.MainModel: sending the
 * selected entry to the console as a variable, opening today's log folder and jumping to the block
 * that a log command refers to.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DiagramDesigner.Models;
using MVVM_Framework;
using Languages.Properties;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.ViewModels
{
    public class LogViewModel
    {
        public ICommand MenuSendVarToConsole { get; }

        public ILogViewCommand ThisView { get; set; } = null;

        /// <summary>
        /// Stopped at the start of each tick and restarted in finally, so a slow drain never
        /// overlaps the next tick and an exception does not end the polling.
        /// </summary>
        private DispatcherTimer ListLogTimer = null;
        /// <summary>
        /// A synchronized collection, so items can be added while the timer removes them.
        /// </summary>
        private System.Collections.Generic.SynchronizedCollection<DiagramDesigner.Models.LogItem> ListLogItems = new SynchronizedCollection<DiagramDesigner.Models.LogItem>();

        public LogViewModel()
        {
            // The menu command is enabled only while a view is attached and that view reports that
            // it has a log.
            MenuSendVarToConsole = new DelegateCommand(OnMenuSendVarToConsole, _ => IsLogExists());

            ListLogTimer = new DispatcherTimer();
            ListLogTimer.Tick += ListLogTimer_Tick;
            ListLogTimer.Interval = TimeSpan.FromMilliseconds(50);
            ListLogTimer.Start();
        }

        private bool IsLogExists()
        {
            if (ThisView == null) return false;
           
            return ThisView.IsLogExists();
        }

        public void OnMenuSendVarToConsole()
        {
            try
            {
                if (ThisView == null) return;
                var selectedItem = ThisView.GetSelectedItem();
                if (selectedItem == null) return;
                       
                // Overwrites the entry's message block with a generated variable name. That name
                // then goes to the console prefixed with "$", and the entry is registered as a
                // console variable.
                selectedItem.MessageBlock = selectedItem.GenerateNameVariable();
                
                App.MainModel.ConsoleViewModel.AddText("$" + selectedItem.MessageBlock);
                App.MainModel.ConsoleViewModel.AddVariable(selectedItem);

                // The panel switch is queued at Render priority, so it runs after the current work
                // on the dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    App.MainModel.OnSelectCenterDownPanel(2);
                }), DispatcherPriority.Render);
            }
            catch
            {
            }
        }
        public void OnButPanelViewOpenLogsFolder()
        {
            try
            {
                var folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Sherpa RPA Data", "Log");
                // Adds one subfolder per day, named from today's date as year_month_day.
                // CreateDirectory does not fail when the folder already exists, so Explorer is
                // always given an existing folder.
                folder = System.IO.Path.Combine(folder, DateTime.Now.ToString("yyyy_MM_dd"));

                System.IO.Directory.CreateDirectory(folder);

                System.Diagnostics.Process.Start("explorer.exe", folder);
            }
            catch
            {
            }
        }

        public void OnButPanelViewCopyToClipboard()
        {
            if (ThisView == null) return;
            ThisView.CopyToClipboard();
        }
        public void OnButPanelViewSaveToFile()
        {
            if (ThisView == null) return;
            ThisView.LogSave();
        }

        private void ListLogTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                ListLogTimer.Stop();
                // With no view attached, items stay queued until a view is set.
                if (ThisView == null) return;

                // Items are taken from the head, so they reach the view in the order they were
                // added.
                while (ListLogItems.Count > 0)
                {
                    var item = ListLogItems[0];
                    ListLogItems.RemoveAt(0);
                    ThisView.AddLog(item);
                }
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
            }
            finally
            {
                ListLogTimer.Start();
            }
        }

        public void AddLog(DiagramDesigner.Models.LogItem item)
        {
            // Any logged entry expands the log panel.
            if (!App.MainModel.LogExpanded) App.MainModel.LogExpanded = true;

            // A bold red entry logged in a running mode triggers a screenshot to
            // ErrorFileScreenshot when that path is not empty. This happens on the caller's
            // thread, before the item is queued.
            if (System.Windows.Media.Colors.Red == item.ForegroundColor && item.IsBold && Globals.Variables.IsCurrentModeInRunningModes)
            {
                if (Globals.Variables.ErrorFileScreenshot.Length > 0)
                {
                    ClassSystem.CreateScreenshot(Globals.Variables.ErrorFileScreenshot);
                }
            }

            ListLogItems.Add(item);
        }

        /// <summary>
        /// Queues the item the same way, but does not expand the panel or check for a screenshot.
        /// </summary>
        public void AddLogNotExpand(DiagramDesigner.Models.LogItem item)
        {
            ListLogItems.Add(item);
        }

        /// <summary>
        /// Opens the diagram that holds the command's block and, when IsSelected, selects and
        /// centres the block. Blocks are found by ID across the project's diagrams.
        /// </summary>
        public void SelectLog(LogCommand logCommand)
        {
            try
            {
                if (logCommand == null) return;
                if (logCommand.IsSelected)
                {
                    App.MainModel.ShowBlock(logCommand.IDDesigner);
                    return;
                }
                // For a command that is not selected, only the diagram holding the block is found
                // and opened by its short display name; the block itself is not selected.
                App.MainModel.FindBlock(logCommand.IDDesigner.ToString(), false, out ProjectFileItem diagram, out _);
                if (diagram != null) App.MainModel.FindDiagram(diagram.ShortDisplayName, true, out _);
            }
            catch
            {
            }
        }

        public void OnButPanelViewClear()
        {
            try
            {
                if (ThisView == null) return;
                ThisView.LogClear();
            }
            catch
            {
            }
        }

        internal string GetFullLog(out bool iserror)
        {
            iserror = false;
            try
            {
                if (ThisView == null) return "";

                //Line to wait for the last display in the log screen
                while (ListLogItems.Count > 0)
                {
                    // Polls every 100 ms until the timer has drained the queue, so the text read
                    // below includes every queued entry.
                    System.Threading.Thread.Sleep(100);
                }

                return ThisView.GetFullLog(out iserror);
            }
            catch
            {
                // Any failure is reported through iserror, together with an empty string.
                iserror = true;
                return "";
            }
        }

    }
}
