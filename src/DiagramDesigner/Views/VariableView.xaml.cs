/*
 * Shows variable log entries in a custom data grid and keeps the same rows in a static list, so a
 * newly created view can refill itself from that list on first load. AddLog appends rows and
 * restarts a 100 ms timer, so a burst of additions ends in one refresh and scroll to the bottom.
 * On load the view registers itself on its VariableViewModel so the model can call these methods.
 * The other methods clear, filter, copy and search the rows, and most of them swallow exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ControlDataGrid;
using DiagramDesigner.ViewModels;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using System.Windows;
using Languages.Properties;

namespace DiagramDesigner.Views
{
    public partial class VariableView : UserControl, ViewModels.IVariableViewCommand
    {
        
        public VariableView()
        {
            InitializeComponent();
            this.Loaded += VariableView_Loaded;
        }
        /// <summary>
        /// Debounces grid refreshes after AddLog; created in VariableView_Loaded.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer ChangedTimer = null;

        private bool IsInternalLoaded = false;

        private void VariableView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree. The flag
            // limits setup to once, so handlers and columns are not added twice.
            if (IsInternalLoaded) return;
            IsInternalLoaded = true;
            (this.DataContext as VariableViewModel).ThisView = this;
            ChangedTimer = new System.Windows.Threading.DispatcherTimer();
            ChangedTimer.Tick += ChangedTimer_Tick;
            ChangedTimer.Interval = TimeSpan.FromMilliseconds(100);
            InitalizeListLog();
        }

        #region Log
        private void InitalizeListLog()
        {
            listVariable.vScrollBar = listVariableVScroll;
            listVariable.hScrollBar = listVariableHScroll;
            this.listVariable.CellDoubleClick += ListVariable_CellDoubleClick;
            this.listVariable.Initialize(Settings.Instance.IsDarkTheme);
            // Column 0 is hidden and holds the LogItem itself; the lookup methods below read it
            // back through row[0].
            if (this.listVariable.Columns.Count == 0)
            {
                this.listVariable.Columns.Add(new ControlDataGrid.ControlDataGrid.DataColumn() { HeaderText = "obj", Type = ControlDataGrid.ControlDataGrid.DataColumnType.String, Visible = false }); //0
                this.listVariable.Columns.Add(new ControlDataGrid.ControlDataGrid.DataColumn() { HeaderText = Languages.Properties.Resources.LogHeaderName, Type = ControlDataGrid.ControlDataGrid.DataColumnType.String }); //1
                this.listVariable.Columns.Add(new ControlDataGrid.ControlDataGrid.DataColumn() { HeaderText = Languages.Properties.Resources.LogHeaderVariableText, Type = ControlDataGrid.ControlDataGrid.DataColumnType.String, FitWidth = true }); //2
                this.listVariable.Columns.Add(new ControlDataGrid.ControlDataGrid.DataColumn() { HeaderText = Languages.Properties.Resources.LogHeaderType, Type = ControlDataGrid.ControlDataGrid.DataColumnType.String }); //3
            }
            this.listVariable.ReCalculateWidth = true;
            this.listVariable.EmptyStatus = Languages.Properties.Resources.VariableEmptyStatus;
            try
            {
                //Copy from Static yes - if not empty
                if (ControlDataGrid.StaticData.VariableRows.Count > 0)
                {
                    this.listVariable.RowsOriginal.Clear();
                    // After this block the static list and RowsOriginal hold the same row objects
                    // in the same order, and AddLog keeps adding to both.
                    this.listVariable.RowsOriginal.AddRange(ControlDataGrid.StaticData.VariableRows);
                    ControlDataGrid.StaticData.VariableRows.Clear();
                    for (var k = 0; k < this.listVariable.RowsOriginal.Count; k++) ControlDataGrid.StaticData.VariableRows.Add(this.listVariable.RowsOriginal[k]);
                }               
            }
            catch
            {
            }
            this.listVariable.UpdateData();
        }

        private void ListVariable_CellDoubleClick(object sender, ControlDataGrid.DataGridViewCellEventArgs e)
        {
            try
            {
                LogItem item = GetSelectedItem();
                if (item == null) return;
                // A double-click on column 1, the name column, sends the variable to the console
                // through the view model. Any other column opens a detail window positioned from
                // the main window rectangle.
                if (e.ColumnIndex == 1)
                {
                    (this.DataContext as VariableViewModel).OnMenuSendVarToConsole();
                }
                else
                {
                    System.Drawing.Rectangle rect = App.GetMainWindowRect();

                    FormViewLogItem frmInfo = new FormViewLogItem();
                    frmInfo.SetPosition(rect.Left, rect.Top, rect.Width, rect.Height);
                    frmInfo.Show(item);
                }
            }
            catch
            {
            }
        }

        private void ChangedTimer_Tick(object sender, EventArgs e)
        {
            // The timer only restarts on the next AddLog, so each burst of additions produces a
            // single refresh.
            ChangedTimer.Stop();
            try
            {
                // Turns off the ReCalculateWidth flag that InitalizeListLog set to true before
                // these follow-up refreshes.
                this.listVariable.ReCalculateWidth = false;
                this.listVariable.UpdateData();
                this.listVariable.ScrollBottom(false);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Stops the timer, appends the row, and restarts the timer in finally. The refresh
        /// therefore fires 100 ms after the last call in a burst, even if appending throws.
        /// </summary>
        public void AddLog(LogItem item)
        {
            ChangedTimer.Stop();
            try
            {
                try
                {
                    // Cap on stored rows: at 30001 rows the oldest 1000 are dropped, leaving
                    // 29001, and the new row makes 29002.
                    if (this.listVariable.RowsOriginal.Count > 30000) this.listVariable.RowsOriginal.RemoveRange(0, 1000);
                    object[] values = new object[this.listVariable.ColumnCount];
                    values[0] = item;
                    values[1] = item.MessageBlock;
                    values[2] = item.MessageText;
                    values[3] = item.MessageType;
                    // The values follow the column order set in InitalizeListLog: item, block,
                    // text, type.
                    int newIndex = this.listVariable.RowsOriginal.Add(values);
                    // The row color is the entry's foreground color passed through the theme
                    // manager.
                    this.listVariable.RowsOriginal[newIndex].ForeColor = App.cThemeManager.Apply(ClassSystem.ToColor(item.ForegroundColor));
                    try
                    {
                        //Add the last one to Static, capped like the grid.
                        if (ControlDataGrid.StaticData.VariableRows.Count > 30000) ControlDataGrid.StaticData.VariableRows.RemoveRange(0, 1000);
                        // The same row object is added to the static list, so a later view
                        // instance restores it on load.
                        ControlDataGrid.StaticData.VariableRows.Add(this.listVariable.RowsOriginal[newIndex]);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
            finally
            {
                ChangedTimer.Start();
            }
        }

        /// <summary>
        /// Copies alpha, red, green and blue from a WPF color into a System.Drawing color.
        /// </summary>
        private System.Drawing.Color ToColor(System.Windows.Media.Color c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public bool IsLogExists()
        {
            try
            {
                // Any exception while reading the count is reported as no log.
                return this.listVariable.RowCount > 0;
            }
            catch
            {
                return false;
            }
        }

        public void LogClear()
        {
            try
            {
                // Clears the source rows, the displayed rows and the static copy, so a view
                // created later does not restore the cleared entries.
                this.listVariable.RowsOriginal.Clear();
                this.listVariable.Rows.Clear();
                ControlDataGrid.StaticData.VariableRows.Clear();
                this.listVariable.UpdateData();
            }
            catch
            {
            }
        }

        public void CopyToClipboard()
        {
            try
            {
                ControlDataGrid.ControlDataGrid.DataRow row = this.listVariable.SelectedRow;
                if (row != null)
                {
                    // Column 0 holds the LogItem, and only its message text is copied.
                    LogItem item = row[0].Value as LogItem;
                    Clipboard.SetText(item.MessageText);
                }
            }
            catch
            {
            }
        }

        public LogItem GetSelectedItem()
        {
            ControlDataGrid.ControlDataGrid.DataRow row = this.listVariable.SelectedRow;
            if (row == null) return null;
            LogItem item = row[0].Value as LogItem;
            if (item == null) return null;
            return item;
        }

        public void SetFilter(string text)
        {
            try
            {
                // The filter is applied to column 1, the name column. The grid is refreshed only
                // when the text actually changes.
                ControlDataGrid.ControlDataGrid.DataColumn column = this.listVariable.Columns[1];
                if (column.Filter == null) column.Filter = new ControlDataGrid.ControlDataGrid.ColumnFilter();
                if (this.listVariable.Columns[1].Filter.Text != text)
                {
                    this.listVariable.Columns[1].Filter.Text = text;
                    this.listVariable.UpdateData();
                }
            }
            catch
            {
            }
        }

        public List<LogItem> GetCurrentItems()
        {
            List<LogItem> itemList = new List<LogItem>();

            try
            {
                // Walks from the last row upward and stops at the first entry whose MessageBlock
                // IsEmpty, so the result holds the newest group, newest first. For example, rows
                // A, empty, B, C give C, B. Rows without a LogItem are skipped.
                for (int row = this.listVariable.RowCount - 1; row >= 0; row--)
                {
                    LogItem item = this.listVariable.Rows[row][0].Value as LogItem;
                    if (item == null) continue;

                    if (item.MessageBlock.IsEmpty()) break;

                    itemList.Add(item);
                }
            }
            catch
            {
            }

            return itemList;
        }

        public LogItem FindLastItem(string messageBlock)
        {
            try
            {
                // Uses the same backward walk and boundary as GetCurrentItems. It returns the
                // newest entry whose block name matches case-insensitively, or null when none
                // matches or an error occurs.
                for (int row = this.listVariable.RowCount - 1; row >= 0; row--)
                {
                    LogItem item = this.listVariable.Rows[row][0].Value as LogItem;
                    if (item == null) continue;

                    if (item.MessageBlock.IsEmpty()) break;

                    if (item.MessageBlock.Equals(messageBlock, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }
            catch
            {
            }

            return null;
        }


        #endregion Log
    }
}
