/*
 * Lets the user rename the columns of a DataTable and change their data types. The caller sets
 * ThisDT before the window loads. Window_Loaded fills the type choices, and FillData copies each
 * column's name and type name into Items in column order, which the view binds through
 * DataContext. On OK, the edits are applied to an empty clone, the rows are copied across, ThisDT
 * is replaced by the new table and WindowClosed is raised with true. When nothing differs the
 * window just closes; on an exception it stays open with ThisDT's names restored.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для ChangeColumnTypesWindow.xaml
    /// </summary>
    public partial class ChangeColumnTypesWindow : Window
    {
        /// <summary>
        /// Raised only from the OK path, and only when at least one name or type changed; the
        /// caller then reads the converted table from ThisDT.
        /// </summary>
        public event EventHandler<bool> WindowClosed = null;

        public class ColumnItem
        {
            public string ColumnName { get; set; } = "";
            public string ColumnType { get; set; } = "";
        }

        public ObservableCollection<string> ListColumnTypes { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<ColumnItem> Items { get; set; } = new ObservableCollection<ColumnItem>();

        /// <summary>
        /// Serves as both input and output: the caller sets it before showing the window, and a
        /// successful OK with changes replaces it with the converted table.
        /// </summary>
        public DataTable ThisDT = null;
        public ChangeColumnTypesWindow()
        {
            InitializeComponent();

            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Entries are Type.Name values ("Int32", not "int"), so they match the DataType.Name
            // strings that FillData puts into each ColumnItem.
            ListColumnTypes.Clear();
            ListColumnTypes.Add(typeof(String).Name);
            ListColumnTypes.Add(typeof(int).Name);
            ListColumnTypes.Add(typeof(double).Name);
            ListColumnTypes.Add(typeof(decimal).Name);
            ListColumnTypes.Add(typeof(DateTime).Name);
            ListColumnTypes.Add(typeof(bool).Name);
            ListColumnTypes.Add(typeof(byte).Name);
            ListColumnTypes.Add(typeof(char).Name);
            ListColumnTypes.Add(typeof(Guid).Name);
            ListColumnTypes.Add(typeof(short).Name);
            ListColumnTypes.Add(typeof(long).Name);
            ListColumnTypes.Add(typeof(sbyte).Name);
            ListColumnTypes.Add(typeof(Single).Name);
            ListColumnTypes.Add(typeof(TimeSpan).Name);
            ListColumnTypes.Add(typeof(UInt16).Name);
            ListColumnTypes.Add(typeof(UInt32).Name);
            ListColumnTypes.Add(typeof(UInt64).Name);
            // DataTable and Hashtable live outside the System namespace, which is why but_ok_Click
            // maps them by hand instead of resolving "System." + name.
            ListColumnTypes.Add(typeof(DataTable).Name);
            ListColumnTypes.Add(typeof(Hashtable).Name);


            FillData();
        }

        private void FillData()
        {
            try
            {
                Items.Clear();

                for (int c = 0; c < ThisDT.Columns.Count; c++)
                {
                    DataColumn col = ThisDT.Columns[c];
                    ColumnItem item = new ColumnItem() { ColumnName = col.ColumnName, ColumnType = col.DataType.Name ?? "" };
                    Items.Add(item);
                }
            }
            catch
            { 
            }
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            string[] originalNames = null;
            try
            {
                bool hasDifference = false;
                originalNames = new string[Items.Count];


                // Clone copies the schema without rows; DataColumn.DataType can only be changed
                // while a column holds no data, so types are changed here rather than on ThisDT.
                DataTable dtNew = ThisDT.Clone();

                // Items[c] is taken to describe ThisDT.Columns[c], which holds because FillData
                // adds one item per column in the same order.
                for (int c = 0; c < Items.Count; c++)
                {
                    string oldName = ThisDT.Columns[c].ColumnName;
                    string newName = Items[c].ColumnName ?? "";
                    string oldType = ThisDT.Columns[c].DataType.Name;
                    string newType = Items[c].ColumnType ?? "";

                    if (oldName != newName)
                    {
                        hasDifference = true;
                        // Renaming ThisDT too keeps both tables' column names aligned for
                        // ImportRow; a name already used by another column throws, and the catch
                        // restores the original names and keeps the window open.
                        originalNames[c] = oldName;
                        ThisDT.Columns[c].ColumnName = newName;
                        dtNew.Columns[c].ColumnName = newName;
                    }

                    if (oldType != newType)
                    {
                        hasDifference = true;
                        if (newType == "DataTable")
                        {
                            dtNew.Columns[c].DataType = typeof(DataTable);
                        }
                        else if (newType == "Hashtable")
                        {
                            dtNew.Columns[c].DataType = typeof(Hashtable);
                        }
                        else
                        {
                            // Example: choosing "Int32" resolves "System.Int32"; every other list
                            // entry is a type in the System namespace.
                            dtNew.Columns[c].DataType = Type.GetType("System." + newType);
                        }
                    }
                }



                if (hasDifference)
                {
                    // ImportRow moves each row into the retyped columns; an exception here still
                    // leaves ThisDT as the original table, since the swap comes only after this
                    // loop.
                    for (int r = 0; r < ThisDT.Rows.Count; r++)
                    {
                        dtNew.ImportRow(ThisDT.Rows[r]);
                    }

                    ThisDT = dtNew;

                    WindowClosed?.Invoke(this, true);
                }
            }
            catch (Exception ex)
            {
                if (originalNames != null)
                {
                    // Only the slots set during renaming are non-null, so columns that were not
                    // renamed keep their names.
                    for (int c = originalNames.Length - 1; c >= 0; c--)
                    {
                        if (originalNames[c] != null)
                            ThisDT.Columns[c].ColumnName = originalNames[c];
                    }
                }
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The window closes when the change succeeded or had nothing to do.
            Close();
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
