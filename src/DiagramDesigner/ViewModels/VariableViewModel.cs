/*
 * Feeds variable entries to the variables view and forwards its menu actions. AddLog and
 * AddSeparator queue LogItem objects in a list. A DispatcherTimer moves them to ThisView every 50
 * ms, oldest first, and while no view is attached they wait in the queue. Selected entries can be
 * sent to the console or to the watch window. AddVarToWatchWindow looks up a variable by name,
 * first in the queue and then in the view, and adds an empty placeholder when neither has it.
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
    public class VariableViewModel
    {
        public ICommand MenuSendVarToConsole { get; }
        public ICommand MenuAddVarToWatchWindow { get; }

        public IVariableViewCommand ThisView { get; set; } = null;

        /// <summary>
        /// Stopped at the start of each tick and restarted in finally, so a drain never overlaps
        /// the next tick.
        /// </summary>
        private DispatcherTimer ListLogTimer = null;
        /// <summary>
        /// Entries waiting for the next tick, oldest first. FindLastItem also searches this queue.
        /// </summary>
        private List<DiagramDesigner.Models.LogItem> ListLogItems = new List<DiagramDesigner.Models.LogItem>();

        public VariableViewModel()
        {
            // Both menu commands are enabled only while a view is attached and that view reports
            // that it has a log.
            MenuSendVarToConsole = new DelegateCommand(OnMenuSendVarToConsole, _ => IsLogExists());
            MenuAddVarToWatchWindow = new DelegateCommand(OnMenuAddVarToWatchWindow, _ => IsLogExists());

            ListLogTimer = new DispatcherTimer();
            ListLogTimer.Tick += ListLogTimer_Tick;
            ListLogTimer.Interval = TimeSpan.FromMilliseconds(50);
            ListLogTimer.Start();
        }

        public void OnButPanelViewCopyToClipboard()
        {
            if (ThisView == null) return;
            ThisView.CopyToClipboard();
        }

        public void OnMenuSendVarToConsole()
        {
            try
            {
                if (ThisView == null) return;
                var selectedItem = ThisView.GetSelectedItem();
                if (selectedItem == null) return;
                
                // The entry's existing MessageBlock is used as the variable name, unchanged.
                App.MainModel.ConsoleViewModel.AddText("$" + selectedItem.MessageBlock);
                App.MainModel.ConsoleViewModel.AddVariable(selectedItem);

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    App.MainModel.OnSelectCenterDownPanel(2);
                }), DispatcherPriority.Render);
            }
            catch
            {
            }
        } public void OnMenuAddVarToWatchWindow()
        {
            try
            {
                if (ThisView == null) return;
                var selectedItem = ThisView.GetSelectedItem();
                if (selectedItem == null) return;

                App.MainModel.AddWatchWindowNames(selectedItem);
            }
            catch
            {
            }
        }

        private void ListLogTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                ListLogTimer.Stop();
                if (ThisView == null) return;

                // Items are taken from the head, so the view receives them in the order they were
                // added.
                while (ListLogItems.Count > 0)
                {
                    var item = ListLogItems[0];
                    ListLogItems.RemoveAt(0);
                    ThisView.AddLog(item);
                }
            }
            catch
            {
            }
            finally
            {
                ListLogTimer.Start();
            }
        }

        public void AddLog(DiagramDesigner.Models.LogItem item)
        {
            try
            {
                // Adding an entry also expands the panel. Any failure is swallowed and the item is
                // then not queued.
                if (!App.MainModel.LogExpanded) App.MainModel.LogExpanded = true;
                ListLogItems.Add(item);
            }
            catch
            {
            }
        }

        private bool IsLogExists()
        {
            if (ThisView == null) return false;

            return ThisView.IsLogExists();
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

        internal void AddSeparator(string text)
        {
            // A separator has an empty MessageBlock and MessageType. FindLastItem stops at an
            // empty MessageBlock, so a name search in the queue only looks back as far as the
            // latest separator.
            var item = new DiagramDesigner.Models.LogItem();
            item.MessageBlock = "";
            item.MessageType = "";
            item.Text = text;
            item.ForegroundColor = System.Windows.Media.Colors.DarkBlue;

            ListLogItems.Add(item);    //remove this line to remove space line between diffenets Subprocesses Runs SeparatorText
        }

        internal void SetFilter(string text)
        {
            try
            {
                if (ThisView == null) return;
                ThisView.SetFilter(text);
            }
            catch
            {
            }
        }

        internal List<LogItem> GetCurrentItems()
        {
            try
            {
                // Returns null rather than an empty list when no view is attached or an error
                // occurs, so callers must check for null.
                if (ThisView == null) return null;
                return ThisView.GetCurrentItems();
            }
            catch
            {
                return null;
            }
        }

        internal void AddVarToWatchWindow(string name)
        {
            try
            {
                //Find the last occurrence of the variable
                var v = FindLastItem(name);

                //Find the last in disp
                if (v == null) v = ThisView?.FindLastItem(name);

                //Add the variable without value, so it is evaluated even if not yet exists
                if (v == null) v = new LogItem() { MessageBlock = name, Text = "", MessageType = "", RawObject = null };
                // Whatever was found or created is passed on. The placeholder has no RawObject and
                // an empty Text.
                App.MainModel.AddWatchWindowNames(v);
            }
            catch
            {
            }
        }

        private LogItem FindLastItem(string messageBlock)
        {
            try
            {
                // Walks from the newest entry to the oldest and stops at the first entry with an
                // empty MessageBlock. For example, with the queue [y, separator, x], a search for
                // "y" returns null, while a search for "X" returns x because the comparison
                // ignores case.
                for (int i = ListLogItems.Count - 1; i >= 0; i--)
                {
                    var item = ListLogItems[i];
                    if (item != null)
                    {
                        if (item.MessageBlock.IsEmpty())
                        {
                            //Not found
                            break;
                        }
                        else if (item.MessageBlock.Equals(messageBlock, StringComparison.OrdinalIgnoreCase))
                        {
                            //Found
                            return item;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
