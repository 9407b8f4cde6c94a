/*
 * Shows log entries in a ControlDataGrid and keeps a copy of its rows in StaticData.LogRows, so
 * that a later instance of the view can restore them. AddLog adds or merges rows and restarts a
 * 100 ms timer. Its tick does one grid refresh and scroll for a whole burst of entries. Clicking
 * an entry's block link, or moving through the grid with keys, runs that entry's block command.
 * ContinueNavigation sends a key back to the grid while the canvas still shows the block this view
 * last opened. The timers are created in the Loaded handler, so AddLog and the key handling depend
 * on Loaded having run first.
 */
using Microsoft.Win32;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using ControlDataGrid;
using static ControlDataGrid.ControlDataGrid;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.ViewModels;

namespace DiagramDesigner.Views
{
    public partial class LogView : UserControl, ILogViewCommand
    {
        /// <summary>
        /// Debounces grid refreshes after AddLog. It stays null until LogView_Loaded creates it.
        /// </summary>
        private DispatcherTimer ChangedTimer = null;
        /// <summary>
        /// Delays keyboard navigation so that several quick key presses in the grid run only one
        /// block command.
        /// </summary>
        private DispatcherTimer ShowBlockTimer = null;
        /// <summary>
        /// The last block command run from this grid. ContinueNavigation compares it with the block
        /// selected on the designer canvas.
        /// </summary>
        private string ShownBlockCommand = "";
        /// <summary>
        /// Folder of the last saved log file, used as the save dialog's starting folder. While it
        /// is null, the dialog opens in the Personal folder.
        /// </summary>
        private string previousLogDirectory = null;
        /// <summary>
        /// Loaded can fire more than once for the same control. This flag keeps the timers and grid
        /// handlers from being created and subscribed a second time.
        /// </summary>
        private bool IsInternalLoaded = false;

        //Log View
        public LogView()
        {
            InitializeComponent();
            this.Loaded += LogView_Loaded;
        }

        private void LogView_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsInternalLoaded) return;
            IsInternalLoaded = true;
            (this.DataContext as LogViewModel).ThisView = this;
            ChangedTimer = new DispatcherTimer();
            ChangedTimer.Tick += ChangedTimer_Tick;
            ChangedTimer.Interval = TimeSpan.FromMilliseconds(100);
            ShowBlockTimer = new DispatcherTimer();
            ShowBlockTimer.Tick += ShowBlockTimer_Tick;
            // The key-navigation delay (150 ms) is separate from the 100 ms refresh delay, so the
            // two timers do not interfere.
            ShowBlockTimer.Interval = TimeSpan.FromMilliseconds(150);
            InitalizeListLog();
        }
        #region listLog
        private void InitalizeListLog()
        {
            // The grid draws into scrollbars that are declared outside it, in the XAML.
            listLog.vScrollBar = listLogVScroll;
            listLog.hScrollBar = listLogHScroll;
            listLog.CellContentClick += ListLog_CellContentClick;
            listLog.CellDoubleClick += ListLog_CellDoubleClick;
            // Passing true for handledEventsToo makes ListLog_KeyDown run even after the grid has
            // handled the key. That handler acts only on handled keys.
            listLog.AddHandler(KeyDownEvent, new KeyEventHandler(ListLog_KeyDown), true);
            listLog.Initialize(Settings.Instance.IsDarkTheme);
            // Columns are added only once. Their order fixes the indices used everywhere in this
            // class: 0 holds the hidden LogItem, 1 the time, 2 the block/command link, 3 the text
            // and 4 the type.
            if (listLog.Columns.Count == 0)
            {
                listLog.Columns.Add(new DataColumn { HeaderText = "obj", Type = DataColumnType.String, Visible = false });
                listLog.Columns.Add(new DataColumn { HeaderText = Languages.Properties.Resources.LogHeaderTime, Type = DataColumnType.LogHour });
                listLog.Columns.Add(new DataColumn { HeaderText = Languages.Properties.Resources.LogHeaderBlockAndCommand, Type = DataColumnType.LogHyperLink });
                listLog.Columns.Add(new DataColumn { HeaderText = Languages.Properties.Resources.LogHeaderText, Type = DataColumnType.String, FitWidth = true });
                listLog.Columns.Add(new DataColumn { HeaderText = Languages.Properties.Resources.LogHeaderType, Type = DataColumnType.String });
            }
            listLog.ReCalculateWidth = true;
            listLog.EmptyStatus = Languages.Properties.Resources.LogEmptyStatus;
            // Restores rows kept in StaticData.LogRows, from a previous instance of this view,
            // then refills that store from the grid so later instances can restore them too.
            try {
                if (StaticData.LogRows.Count > 0)
                {
                    listLog.Rows.Clear();
                    listLog.Rows.AddRange(StaticData.LogRows);
                    StaticData.LogRows.Clear();
                    for (var k = 0; k < listLog.Rows.Count; k++) StaticData.LogRows.Add(listLog.Rows[k]);
                 }
            } catch { }
            // Runs even when the restore fails, so the grid always shows its columns and the
            // empty-status text.
            listLog.UpdateData();
        }

        private void ListLog_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                var mi = GetSelectedItem();
                if (mi == null) return;
                // Only the text (3) and type (4) columns open the detail window, which is placed
                // over the main window's rectangle.
                if (e.ColumnIndex == 3 || e.ColumnIndex == 4)
                {
                    System.Drawing.Rectangle rec = App.GetMainWindowRect();
                    FormViewLogItem dlg = new FormViewLogItem();
                    dlg.SetPosition(rec.Left, rec.Top, rec.Width, rec.Height);
                    dlg.Show(mi);
                }
            }
            catch { }
        }

        private void ListLog_CellContentClick(object sender, NamedDataGridViewCellEventArgs e)
        {
            try
            {
                var mi = GetSelectedItem();
                if (mi == null) return;
                // Column 2 is the hyperlink column. ShownBlockCommand is recorded before the
                // command runs so ContinueNavigation can later recognise the block that was
                // opened.
                if (e.ColumnIndex == 2)
                {
                    if (!mi.IsMessageBlockCommand) return;
                    ShownBlockCommand = mi.MessageBlockCommand;
                    App.MainModel.RunDblClickCommand(mi.MessageBlockCommand);
                }
            }
            catch { }
        }

        private void ListLog_KeyDown(object sender, KeyEventArgs e)
        {
            // Only keys the grid has already handled restart the timer. Stop followed by Start
            // resets the countdown, so holding a key down navigates once, 150 ms after the last
            // handled press.
            if (!e.Handled) return;
            ShowBlockTimer.Stop();
            ShowBlockTimer.Start();
        }

        private void ShowBlockTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first, which makes the timer fire once per key burst.
            ShowBlockTimer.Stop();
            try
            {
                var mi = GetSelectedItem();
                // Keyboard moves open only commands starting with "GoBlock|||". Other command
                // kinds run only through a click on the link column.
                if (mi == null || !mi.MessageBlockCommand.StartsWith("GoBlock|||")) return;
                ShownBlockCommand = mi.MessageBlockCommand;
                App.MainModel.RunDblClickCommand(mi.MessageBlockCommand);
            }
            catch { }
        }

        public bool ContinueNavigation(Key key)
        {
            try
            {
                // Returns true only when the selected document's canvas has a DesignerItem
                // selected whose ID matches the last command opened here. For example, after
                // running "GoBlock|||7", a selected item with ID 7 matches, case-insensitively.
                // The grid is then focused and the key is replayed to it as a KeyDown event.
                var item = App.MainModel.SelectedItem?.Content?.DesignerCanvas?.SelectedItem as DesignerItem;
                if (item == null || !string.Equals(ShownBlockCommand, $"GoBlock|||{item.ID}", StringComparison.OrdinalIgnoreCase)) return false;
                if (!listLog.Focus()) return false;
                // If the grid handles the replayed key, ListLog_KeyDown restarts ShowBlockTimer,
                // and the newly selected entry is opened.
                listLog.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(listLog), 0, key) { RoutedEvent = Keyboard.KeyDownEvent });
                return true;
            }
            catch { return false; }
        }

        private void ChangedTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: each burst of AddLog calls produces a single tick.
            ChangedTimer.Stop();
            try
            {
                // Column widths are not recalculated on these incremental refreshes. Only
                // InitalizeListLog enables that.
                listLog.ReCalculateWidth = false;
                listLog.UpdateData();
                listLog.ScrollBottom(!Settings.Instance.EnableAutoScrollLog);
            }
            catch { }
        }
        public void AddLog(LogItem item)
        {
            // Stopping here and starting in finally delays the refresh until 100 ms after the last
            // AddLog. For example, 50 entries added 10 ms apart cause one refresh about 100 ms
            // after the final one. The finally also runs on the early return for a merged pause
            // message.
            ChangedTimer.Stop();
            try
            {
                try
                {
                    // Grid and store are capped separately. Above 30000 rows the oldest 1000 are
                    // dropped, so 30001 rows become 29001 before the new row is added.
                    if (listLog.Rows.Count > 30000) listLog.Rows.RemoveRange(0, 1000);
                    if (StaticData.LogRows.Count > 30000) StaticData.LogRows.RemoveRange(0, 1000);
                    // For these four pause texts, if the last row has the same text,
                    // CheckLastMessage overwrites that row instead of adding a new one, so
                    // repeated pauses do not pile up.
                    if ((item.MessageText == "Paused on Step Into") || (item.MessageText == "Paused on Step Over") || (item.MessageText == "Paused on breakpoint expression") || (item.MessageText == "Paused on breakpoint"))
                    {
                        if (CheckLastMessage(item))
                        {
                            return;
                        }
                    }
                    // The array follows the column order set in InitalizeListLog, with the LogItem
                    // itself stored in the hidden column 0.
                    var values = new object[listLog.ColumnCount];
                    values[0] = item;
                    values[1] = item.Time;
                    values[2] = item.MessageBlock;
                    values[3] = item.MessageText;
                    values[4] = item.MessageType;
                    var i = listLog.Rows.Add(values);
                    if (item.IsBold)
                    {
                        // Bold applies only to the text cell, not to the whole row.
                        listLog.Rows[i][3].Font = new System.Drawing.Font(listLog.DefaultFont, System.Drawing.FontStyle.Bold);
                    }
                    listLog.Rows[i].ForeColor = App.cThemeManager.Apply(item.ForegroundColor.ToColor());
                    // The indexer takes column first and then row, so this sets the tooltip on the
                    // block-link cell.
                    listLog[2, i].ToolTip = item.MessageBlockToolTip;
                    try {
                        // Keeps the store mirroring the grid so a later instance can restore this
                        // row. A failure here does not stop the entry from being shown.
                        StaticData.LogRows.Add(listLog.Rows[i]);
                    } catch { }
                }
                catch (Exception ex) { App.cLog.Error(ex); }
            }
            finally
            {
                ChangedTimer.Start();
            }
        }
        /// <summary>
        /// Compares the last row's text cell with the item's text. string.Format turns a null cell
        /// into an empty string. On a match, all five cells take the new item's values, the store's
        /// last entry is replaced by that row, and true tells AddLog to skip adding a row. The
        /// row's colour, font and tooltip are left as they were. An exception returns false, so a
        /// new row is added.
        /// </summary>
        private bool CheckLastMessage(LogItem item)
        {
            try
            {
                if (listLog.Rows.Count == 0) return false;
                var r = listLog.Rows[listLog.Rows.Count - 1];
                if (string.Format("{0}", r.Cells[3].Value) == item.MessageText)
                {
                    r.Cells[0].Value = item;
                    r.Cells[1].Value = item.Time;
                    r.Cells[2].Value = item.MessageBlock;
                    r.Cells[3].Value = item.MessageText;
                    r.Cells[4].Value = item.MessageType;
                    // Relies on the store's last entry corresponding to the grid's last row, which
                    // AddLog keeps by appending to both.
                    if (StaticData.LogRows.Count > 0) StaticData.LogRows[StaticData.LogRows.Count - 1] = r;
                    return true;
                }
            }
            catch { }
            return false;
        }
        public bool IsLogExists()
        {
            try
            {
                return listLog.RowCount > 0;
            }
            catch { return false; }
        }
        public void LogClear()
        {
            try
            {
                listLog.Rows.Clear();
                // The store is cleared as well, so a later instance of the view does not restore
                // the cleared rows.
                StaticData.LogRows.Clear();
                listLog.UpdateData();
            }
            catch { }
        }
        public void CopyToClipboard()
        {
            try
            {
                // With a row selected, only that entry's ToString() text is copied.
                var i = listLog.SelectedRow;
                if (i != null)
                {   
                    var mi = i[0].Value as LogItem;
                    Clipboard.SetText(mi.ToString());
                }
                else
                {
                    // With nothing selected, the user is asked whether to copy everything. Yes
                    // joins each row's LogItem text with newlines, skipping rows whose hidden cell
                    // does not hold a LogItem.
                    var m = MessageBox.Show(Languages.Properties.Resources.NoLinesSelectedForCopying, "", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                    if (m == MessageBoxResult.Yes)
                    {
                        var sb = new StringBuilder();
                        for (var o = 0; o < listLog.RowCount; o++)
                        {
                            var mi = listLog.Rows[o][0].Value as LogItem;
                            if (mi != null)
                            {
                                if (sb.Length > 0) sb.Append(Environment.NewLine);
                                sb.Append(mi.ToString());
                            }
                        }
                        Clipboard.SetText(sb.ToString());
                    }
                }
            }
            catch { }
        }
        public void LogSave()
        {
            try
            {
                var sf = new SaveFileDialog();
                sf.Filter = Languages.Properties.Resources.TextFiles + " (*.txt)|*.txt|" + Languages.Properties.Resources.AllFiles + " (*.*)|*.*";
                // The dialog starts in the folder of the last successful save, or in the Personal
                // folder.
                sf.InitialDirectory = previousLogDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (sf.ShowDialog().GetValueOrDefault())
                {
                    var sb = new StringBuilder();
                    // Each row becomes one line, with newlines between entries and none after the
                    // last.
                    for (var f = 0; f < listLog.RowCount; f++)
                    {
                        var h = listLog.Rows[f][0].Value as LogItem;
                        if (sb.Length > 0) sb.Append(Environment.NewLine);
                        sb.Append(h.ToString());
                    }
                    File.WriteAllText(sf.FileName, sb.ToString());
                    // The folder is remembered only after the write has succeeded.
                    previousLogDirectory = Path.GetDirectoryName(sf.FileName);
                }
            }
            catch (Exception ex)
            {
                // Errors from the dialog or the write are logged and also shown to the user.
                App.cLog.Error(ex);
                MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Returns the LogItem in the selected row's hidden column. It returns null when no row is
        /// selected or when that cell holds no LogItem.
        /// </summary>
        public LogItem GetSelectedItem()
        {
            var l = listLog.SelectedRow;
            if (l == null) return null;
            var c = l[0].Value as LogItem;
            if (c == null) return null;
            return c;
        }
        /// <summary>
        /// Builds the same text as LogSave but leaves out entries whose text is exactly "Paused on
        /// breakpoint". iserror becomes true when any included entry's ForegroundColor equals
        /// Colors.Red. Left-out entries never set it.
        /// </summary>
        public string GetFullLog(out bool iserror)
        {
            iserror = false;
            var sb = new StringBuilder();
            for (var f = 0; f < listLog.RowCount; f++)
            {
                var h = listLog.Rows[f][0].Value as LogItem;
                if (h.MessageText == "Paused on breakpoint")
                {
                    continue;
                }
                if (sb.Length > 0) sb.Append(Environment.NewLine);
                sb.Append(h.ToString());
                if (h.ForegroundColor == Colors.Red)
                {
                    iserror = true;
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
