/*
 * Shows one log entry in a window, either as read-only text or as a grid. Show and ShowDialog
 * store the LogItem before the form opens; the Load handler localizes the buttons, builds the text
 * box's context menu and then calls FillData. FillData picks a view from RawObject's runtime type
 * name: DataTable, list or array, hashtable or dictionary, otherwise text. GridObject keeps the
 * collection a grid was built from, so the double-click handlers can walk it again by row index
 * and open a child window of the same form for a nested value. Almost every handler swallows its
 * exceptions, so a failure leaves the window partly filled instead of raising.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DiagramDesigner
{
    public partial class FormViewLogItem : System.Windows.Forms.Form
    {
        /// <summary>
        /// Used only by saveallClick and kept per form instance; it stays null until the first
        /// successful save, and until then the dialog opens in the Personal folder.
        /// </summary>
        private string previousLogDirectory = null;
        public FormViewLogItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// FillData reads ThisItem without a null check, so it has to be set before Load runs. If
        /// the form is shown through a plain Form reference, the hiding Show methods are bypassed,
        /// ThisItem stays null and FillData's catch leaves the window blank.
        /// </summary>
        LogItem ThisItem = null;
        /// <summary>
        /// Only ShowListArray and ShowHashtableDictionary set this field. For a DataTable it stays
        /// null, and the double-click handler falls back to ThisItem.RawObject.
        /// </summary>
        object GridObject = null;
        ToolStripMenuItem ItemWordWrap = null;
        /// <summary>
        /// Hides Form.Show with `new` rather than overriding it, so only calls made through this
        /// type pass the item in.
        /// </summary>
        internal new void Show(LogItem item)
        {
            ThisItem = item;
            base.Show();
        }
        internal new void ShowDialog(LogItem item)
        {
            ThisItem = item;
            base.ShowDialog();
        }

        /// <summary>
        /// Centers the form over the given rectangle, then lets ClassSystem.AdjustScreenPosition
        /// adjust the point before it is applied. For example, a main window at 100,50 with size
        /// 1000x800 and a form of 800x400 gives X = 100 + (500 - 400) = 200 and Y = 50 + (400 -
        /// 200) = 250.
        /// </summary>
        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            try
            {
                Point CenterPosition = Point.Empty;
                double w = this.Width;
                double h = this.Height;
                try
                {
                    // The int casts truncate toward zero, so an odd size difference loses half a
                    // pixel.
                    CenterPosition.X = (int)(MainLeft + (MainWidth / 2 - w / 2));
                    CenterPosition.Y = (int)(MainTop + (MainHeight / 2 - h / 2));
                }
                catch { }
                if (w < this.Width) w = this.Width;
                if (h < this.Height) h = this.Height;
                CenterPosition = ClassSystem.AdjustScreenPosition(CenterPosition, (int)w, (int)h);

                this.Width = (int)w;
                this.Height = (int)h;
                this.Left = CenterPosition.X;
                this.Top = CenterPosition.Y;
            }
            catch { }
        }

        /// <summary>
        /// These four clipboard handlers belong to the text box's context menu built in Load. Any
        /// exception they raise is swallowed.
        /// </summary>
        private void cutClick(object sender, EventArgs e) { try { textBox.Cut(); } catch { } }
        private void copyClick(object sender, EventArgs e) { try { textBox.Copy(); } catch { } }
        private void pasteClick(object sender, EventArgs e) { try { textBox.Paste(); } catch { } }
        private void selectallClick(object sender, EventArgs e) { try { textBox.SelectAll(); } catch { } }
        /// <summary>
        /// Uses the WPF Microsoft.Win32.SaveFileDialog, whose ShowDialog returns bool?;
        /// GetValueOrDefault treats a null result as cancel. The directory is remembered only after
        /// WriteAllText succeeds, because a throw skips straight to the catch.
        /// </summary>
        private void saveallClick(object sender, EventArgs e)
        {
            try
            {
                Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();

                sfd.Filter = string.Format("{0} (*.txt)|*.txt|{1} (*.*)|*.*",
                                    Languages.Properties.Resources.TextFiles, Languages.Properties.Resources.AllFiles);

                sfd.InitialDirectory = previousLogDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                if (sfd.ShowDialog().GetValueOrDefault())
                {
                    File.WriteAllText(sfd.FileName, textBox.Text);
                    previousLogDirectory = Path.GetDirectoryName(sfd.FileName);
                }
            }
            catch { }
        }        
        /// <summary>
        /// Theme and localization run inside their own try. FillData is called after that block, so
        /// the data is still loaded if a resource or theme call throws.
        /// </summary>
        private void FormViewLogItem_Load(object sender, EventArgs e)
        {
            try
            {
                //Apply Theme
                App.cThemeManager.Apply(this);

                //Language
                but_close.Text = Languages.Properties.Resources.ButtonClose;
                but_save.Text = Languages.Properties.Resources.Save;
                but_jsonvoewer.Text = Languages.Properties.Resources.JSONViewer;

                // This runs after the theme is applied, so it overrides the text box color the
                // theme set. ApplyControl in FillData or ShowText runs later and may change it
                // again.
                textBox.BackColor = Color.White;

                ContextMenuStrip ctx = new ContextMenuStrip();
                ctx.Items.Add(new ToolStripMenuItem(Languages.Properties.Resources.Cut, null, new EventHandler(cutClick)));
                ctx.Items.Add(new ToolStripMenuItem(Languages.Properties.Resources.Copy, null, new EventHandler(copyClick)));
                ctx.Items.Add(new ToolStripMenuItem(Languages.Properties.Resources.Paste, null, new EventHandler(pasteClick)));
                ctx.Items.Add(new ToolStripSeparator());
                ctx.Items.Add(new ToolStripMenuItem(Languages.Properties.Resources.SelectAll, null, new EventHandler(selectallClick)));
                ctx.Items.Add(new ToolStripSeparator());
                ctx.Items.Add(new ToolStripMenuItem(Languages.Properties.Resources.SaveAll, null, new EventHandler(saveallClick)));
                ctx.Items.Add(new ToolStripSeparator());
                ctx.Items.Add(new ToolStripMenuItem(Languages.Properties.Resources.JSONViewer, null, new EventHandler(JSONViewerClick)));
                ctx.Items.Add(new ToolStripSeparator());
                // The field keeps a reference to this item so that wordwrapClick can update its
                // check mark.
                this.ItemWordWrap = new ToolStripMenuItem(Languages.Properties.Resources.WordWrap, null, new EventHandler(wordwrapClick));
                ctx.Items.Add(this.ItemWordWrap);

                // The initial wrap state comes from the persisted setting, not from the designer's
                // WordWrap = false.
                this.ItemWordWrap.Checked = Infrastructure.Settings.Instance.ViewLogWordWrap;

                textBox.ContextMenuStrip = ctx;

                textBox.WordWrap = this.ItemWordWrap.Checked;

            }
            catch { }

            FillData();
        }
        /// <summary>
        /// Works only while the first tab (the text tab) is selected. It parses the whole text and
        /// replaces it with an indented form, so {"a":1} becomes three lines. Text that is not JSON
        /// makes DeserializeObject throw, and the text stays unchanged. After a reformat, Save
        /// writes the indented text.
        /// </summary>
        private void JSONViewerClick(object sender, EventArgs e)
        {
            try
            {
                if (this.maintab.SelectedIndex == 0)
                {
                    string original = textBox.Text;
                    dynamic tmp = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(original);

                    textBox.Text = Newtonsoft.Json.JsonConvert.SerializeObject(tmp, Newtonsoft.Json.Formatting.Indented);
                }
            }
            catch { }
        }
        /// <summary>
        /// Flips the shared setting, mirrors it to the check mark and the text box, and saves
        /// settings right away. This handler has no try, so an exception from Save propagates.
        /// </summary>
        private void wordwrapClick(object sender, EventArgs e)
        {
            Infrastructure.Settings.Instance.ViewLogWordWrap = !Infrastructure.Settings.Instance.ViewLogWordWrap;

            this.ItemWordWrap.Checked = Infrastructure.Settings.Instance.ViewLogWordWrap;
            textBox.WordWrap = this.ItemWordWrap.Checked;

            Infrastructure.Settings.Instance.Save();
        }
        /// <summary>
        /// Hands the clicked link text straight to Process.Start; a failure to launch is ignored.
        /// </summary>
        private void textBox_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(e.LinkText);
            }
            catch { }
        }

        /// <summary>
        /// On the grid tab this delegates to SaveDataTable. Otherwise it writes the rich text box
        /// as plain text. Both paths share one SaveFileDialog, which is why each one sets Filter
        /// before showing it.
        /// </summary>
        private void but_save_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.maintab.SelectedTab == this.tab_datatable)
                {
                    SaveDataTable();
                    return;
                }

                saveFileDialog.Filter = string.Format("{0} (*.txt)|*.txt|{1} (*.*)|*.*",
                                     Languages.Properties.Resources.TextFiles, Languages.Properties.Resources.AllFiles);

                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                    return;
                textBox.SaveFile(saveFileDialog.FileName, RichTextBoxStreamType.PlainText);
            }
            catch { }
        }
        void SaveDataTable()
        {
            try
            {
                saveFileDialog.Filter = string.Format("{0} (*.xlsx)|*.xlsx|{1} (*.csv)|*.csv|{2} (*.*)|*.*",
                                     Languages.Properties.Resources.DataTableXlsxFiles, Languages.Properties.Resources.DataTableCsvFiles, Languages.Properties.Resources.AllFiles);

                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                    return;

                // The comparison is exact and case-sensitive. Only a lowercase ".xlsx" goes to
                // SaveXLSXFile; every other extension, including none, is written through
                // SaveCSVFile.
                string ext = Path.GetExtension(saveFileDialog.FileName);
                if (ext == ".xlsx")
                {
                    ClassExcelFile.SaveXLSXFile(data_datatable, saveFileDialog.FileName);
                }
                else
                {
                    ClassExcelFile.SaveCSVFile(data_datatable, saveFileDialog.FileName);
                }
            }
            catch { }
        }

        /// <summary>
        /// The window title is MessageBlock, or a fixed caption when that is empty. The type checks
        /// are substring matches on Type.Name: List`1 matches "List", String[] matches "[]" and
        /// Dictionary`2 matches "Dictionary". DataTable is tested first.
        /// </summary>
        private void FillData()
        {
            try
            {
                string txt = ThisItem.MessageBlock;

                if (txt.IsEmpty()) txt = "Log - Sherpa Designer";

                this.Text = txt;

                if (ThisItem.RawObject != null)
                {
                    string rawTyoeName = ThisItem.RawObject.GetType().Name;

                    if (rawTyoeName.Contains("DataTable"))
                    {
                        ShowDataTable(ThisItem.RawObject);
                        return;
                    }
                    else if (rawTyoeName.Contains("List") || rawTyoeName.Contains("[]"))
                    {
                        ShowListArray(ThisItem.RawObject);
                        return;
                    }
                    else if (rawTyoeName.Contains("Hashtable") || rawTyoeName.Contains("Dictionary"))
                    {
                        ShowHashtableDictionary(ThisItem.RawObject);
                        return;
                    }

                    // When RawObject itself is not a collection, its string form goes through
                    // Serializer.Binary.Deserialize2, and the result is routed by the same name
                    // tests. If that result is null, GetType throws, and the catch leaves only the
                    // title set.
                    var ret = Serializer.Binary.Deserialize2(ThisItem.RawObject.ToString());
                    if (ret.GetType().Name.Contains("DataTable"))
                    {
                        this.ShowDataTable(ret);
                        return;
                    }
                    else if (ret.GetType().Name.Contains("List") || ret.GetType().Name.Contains("[]"))
                    {
                        this.ShowListArray(ret);
                        return;
                    }
                    else if (ret.GetType().Name.Contains("Hashtable") || ret.GetType().Name.Contains("Dictionary"))
                    {
                        this.ShowHashtableDictionary(ret);
                        return;
                    }

                    this.ShowText(ThisItem.RawObject);
                }
                else
                {
                    // With no raw object, the plain MessageText is shown on the text tab.
                    this.maintab.SelectedTab = tab_text;
                    textBox.Text = ThisItem.MessageText;
                    App.cThemeManager.ApplyControl(ref textBox);
                }
            }
            catch { }
        }
        /// <summary>
        /// RawObject's string form is deserialized again here. A null result is formatted by {0} as
        /// an empty string.
        /// </summary>
        private void ShowText(object rawObject)
        {
            try
            {
                this.maintab.SelectedTab = tab_text;
                textBox.Text = string.Format("{0}", Serializer.Binary.Deserialize2(rawObject.ToString()));
                App.cThemeManager.ApplyControl(ref textBox);
            }
            catch { }
        }
        /// <summary>
        /// GridObject is assigned before the fill starts, so it is set even if building the table
        /// fails. Application.DoEvents processes pending window messages, including the tab switch,
        /// before the loop runs. Each entry is read through dynamic Key and Value, which fits both
        /// the DictionaryEntry of a Hashtable and the KeyValuePair of a Dictionary.
        /// </summary>
        private void ShowHashtableDictionary(object rawObject)
        {
            this.GridObject = rawObject;
            try
            {
                try
                {
                    this.maintab.SelectedTab = tab_datatable;
                    Application.DoEvents();

                    var dt = new DataTable();
                    dt.Columns.Add(new DataColumn(Languages.Properties.Resources.Key));
                    dt.Columns.Add(new DataColumn(Languages.Properties.Resources.Value));
                    foreach (var item in (dynamic)rawObject)
                    {
                        // A per-row try skips an entry that cannot be read instead of abandoning
                        // the whole table. Row order follows enumeration order, and
                        // DoubleClickHashtableDictionary counts rows against that same order.
                        try
                        {
                            dt.Rows.Add(new object[]{
                            string.Format("{0}", item.Key),
                            string.Format("{0}", item.Value) });
                        }
                        catch { }
                    }
                    this.data_datatable.DataSource = dt;
                }
                catch { }
            }
            finally
            {
                // The finally block resizes the cells even when filling fails or throws.
                ClassSystem.AutoResizeCells(data_datatable);
            }
        }
        /// <summary>
        /// Builds a one-column table in enumeration order, and GetStringFromObject flattens each
        /// element. DoubleClickListArray relies on row N being the Nth enumerated item.
        /// </summary>
        private void ShowListArray(object rawObject)
        {
            this.GridObject = rawObject;
            try
            {
                try
                {
                    this.maintab.SelectedTab = tab_datatable;
                    Application.DoEvents();

                    var dt = new DataTable();
                    dt.Columns.Add(new DataColumn(Languages.Properties.Resources.Value));
                    foreach (var item in (dynamic)rawObject)
                    {
                        try
                        {
                            dt.Rows.Add(new object[]{
                            this.GetStringFromObject(item) });
                        }
                        catch { }
                    }
                    this.data_datatable.DataSource = dt;
                }
                catch { }
            }
            finally
            {
                ClassSystem.AutoResizeCells(data_datatable);
            }
        }
        /// <summary>
        /// Flattens one level into a single cell. A List&lt;int&gt; of 1, 2, 3 becomes "1 | 2 | 3",
        /// a Dictionary of "a" to 1 becomes "a = 1", and null becomes "[null]". If the dynamic call
        /// fails, the catch falls back to plain formatting.
        /// </summary>
        private string GetStringFromObject(object item)
        {
            try
            {
                if (item == null) return "[null]";

                string typeName = item.GetType().Name;
                if (typeName.Contains("List") || typeName.Contains("[]"))
                {
                    return string.Join(" | ", (dynamic)item);
                }
                else if (typeName.Contains("Hashtable") || typeName.Contains("Dictionary"))
                {
                    List<string> ret = new List<string>();
                    foreach (var it in (dynamic)item)
                    {
                        ret.Add(string.Format("{0} = {1}", it.Key, it.Value));
                    }
                    return string.Join(" | ", ret);
                }
                else
                {
                    return string.Format("{0}", item);
                }
            }
            catch
            {
                return string.Format("{0}", item);
            }
        }
        /// <summary>
        /// Works on a copy, so replacing nested-table columns never changes the DataTable held by
        /// the LogItem. If rawObject is not a DataTable, the as-cast gives null, Copy throws and
        /// the grid keeps its previous contents. GridObject is not set on this path.
        /// </summary>
        private void ShowDataTable(object rawObject)
        {
            try
            {
                try
                {
                    this.maintab.SelectedTab = tab_datatable;
                    Application.DoEvents();

                    var dt = rawObject as DataTable;
                    DataTable dtClone = dt.Copy();

                    ProcessedDataTable(ref dtClone);

                    this.data_datatable.DataSource = dtClone;
                }
                catch { }
            }
            finally
            {
                ClassSystem.AutoResizeCells(data_datatable);
            }
        }
        /// <summary>
        /// Replaces each column typed DataTable with a DataTableItem column at the same ordinal, so
        /// the grid shows a clickable caption in place of the nested table. The values are
        /// collected before RemoveAt because removing the column discards them. SetOrdinal puts the
        /// new column back at index i, so the loop continues with the next column. For example,
        /// with columns Id, Details and Name, the Details column is removed, re-added at the end
        /// and then moved back to index 1.
        /// </summary>
        private void ProcessedDataTable(ref DataTable dt)
        {
            try
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (dt.Columns[i].DataType == typeof(DataTable))
                    {
                        string columnName = dt.Columns[i].ColumnName;
                        List<object> rawValues = new List<object>();

                        for (int r = 0; r < dt.Rows.Count; r++)
                        {
                            if ((dt.Rows[r][i] as DataTable) != null)
                            {
                                var t = dt.Rows[r][i] as DataTable;
                                rawValues.Add(new DataTableItem() { Table = t });
                            }
                            else
                            {
                                rawValues.Add(null);
                            }

                            dt.Rows[r][i] = null;
                        }

                        dt.Columns.RemoveAt(i);

                        var newCol = dt.Columns.Add(columnName, typeof(DataTableItem));
                        newCol.SetOrdinal(i);

                        for (int r = 0; r < dt.Rows.Count; r++)
                        {
                            dt.Rows[r][i] = rawValues[r];
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Handling this event, even with an empty body, suppresses the DataGridView's default
        /// error dialog for cell values it cannot display.
        /// </summary>
        private void data_datatable_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
        }

        private void but_close_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Wraps a nested table. The grid shows the localized ToString caption, and the
        /// double-click handler recovers the table through the Table property.
        /// </summary>
        class DataTableItem
        {
            public DataTable Table { get; set; } = null;
            public override string ToString()
            {
                return Languages.Properties.Resources.ShowTable;
            }
        }

        /// <summary>
        /// A cell holding a DataTableItem opens a child window whose title is the parent title,
        /// then " =&gt; ", then the column name. A double click on a header passes row -1, which
        /// makes the indexer throw; the exception is caught and nothing opens.
        /// </summary>
        private void data_datatable_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                //Double Click DataTable
                if ((data_datatable[e.ColumnIndex, e.RowIndex].Value as DataTableItem) != null)
                {
                    DataTable dt = (data_datatable[e.ColumnIndex, e.RowIndex].Value as DataTableItem).Table;
                    LogItem newItem = new LogItem();
                    newItem.MessageBlock = this.ThisItem.MessageBlock + " => " + data_datatable.Columns[e.ColumnIndex].Name;
                    newItem.RawObject = dt;

                    Rectangle MainRect = App.GetMainWindowRect();
                    FormViewLogItem frm = new FormViewLogItem();
                    frm.SetPosition(MainRect.Left, MainRect.Top, MainRect.Width, MainRect.Height);
                    frm.Show(newItem);

                    return;
                }

                // Because && binds tighter than ||, the column check applies only to the List and
                // Hashtable names. Arrays and dictionaries match a double click in any column. A
                // DataTable matches neither branch, so the double click does nothing.
                object gridObject = this.GridObject ?? this.ThisItem.RawObject;
                string rawTyoeName = gridObject.GetType().Name;

                //double click a list array
                if ((e.ColumnIndex == 0 && rawTyoeName.Contains("List")) || rawTyoeName.Contains("[]"))
                {
                    DoubleClickListArray(gridObject, e.RowIndex);
                    return;
                }
                else if ((e.ColumnIndex == 1 && rawTyoeName.Contains("Hashtable")) || rawTyoeName.Contains("Dictionary"))
                {
                    DoubleClickHashtableDictionary(gridObject, e.RowIndex);
                    return;
                }
            }
            catch { }
        }
        /// <summary>
        /// Counts rowIndex down while enumerating, so row 2 opens the third item. The untouched
        /// copy _rowIndex is kept for the child window's title.
        /// </summary>
        private void DoubleClickListArray(object rawObject, int rowIndex)
        {
            try
            {
                int _rowIndex = rowIndex;
                foreach (var item in (dynamic)rawObject)
                {
                    rowIndex--;
                    if (rowIndex < 0)
                    {
                        LogItem newItem = new LogItem();
                        newItem.MessageBlock = this.ThisItem.MessageBlock + string.Format(" => {0}", _rowIndex);
                        newItem.RawObject = item;
                        newItem.Text = GetStringFromObject(newItem.RawObject);

                        Rectangle MainRect = App.GetMainWindowRect();
                        FormViewLogItem frm = new FormViewLogItem();
                        frm.SetPosition(MainRect.Left, MainRect.Top, MainRect.Width, MainRect.Height);
                        frm.Show(newItem);

                        break;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Counts down the same way as DoubleClickListArray. The child window receives the entry's
        /// Value as its raw object and appends the Key to the title.
        /// </summary>
        private void DoubleClickHashtableDictionary(object rawObject, int rowIndex)
        {
            try
            {
                foreach (var item in (dynamic)rawObject)
                {
                    rowIndex--;
                    if (rowIndex < 0)
                    {
                        LogItem newItem = new LogItem();
                        newItem.MessageBlock = this.ThisItem.MessageBlock + string.Format(" => {0}", item.Key);
                        newItem.RawObject = item.Value;
                        newItem.Text = GetStringFromObject(newItem.RawObject);

                        Rectangle MainRect = App.GetMainWindowRect();
                        FormViewLogItem frm = new FormViewLogItem();
                        frm.SetPosition(MainRect.Left, MainRect.Top, MainRect.Width, MainRect.Height);
                        frm.Show(newItem);

                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// With MultiSelect off, at most one cell is selected. A null value formats as an empty
        /// string, which makes Clipboard.SetText throw, and the catch then ignores the copy.
        /// </summary>
        private void menu_cell_copy_Click(object sender, EventArgs e)
        {
            try
            {
                if (data_datatable.SelectedCells.Count == 0) return;

                string txt = string.Format("{0}", data_datatable.SelectedCells[0].Value);

                Clipboard.SetText(txt);
            }
            catch { }
        }

        /// <summary>
        /// Shares JSONViewerClick, so the button does nothing while the grid tab is selected.
        /// </summary>
        private void but_jsonvoewer_Click(object sender, EventArgs e)
        {
            JSONViewerClick(sender, e);
        }
    }
}
