/*
 * Edits a DataTable held in a DiagramProperty. The table is deserialized from the property,
 * changed through column and row commands, loaded from JSON, CSV or XLSX files or saved as JSON,
 * and written back through TrySerialize with the binary serializer. While the run mode is a
 * running mode the model is read-only, its commands are disabled and the title shows the current
 * value instead of the default. Changes to the property's Value and to the run mode are tracked
 * through event subscriptions that Dispose removes. Grid refreshes and file loads set DataTable to
 * null and then to the table, so bindings reload it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MVVM_Framework;
using Newtonsoft.Json;

namespace DiagramDesigner.ViewModels
{
    class DataTableViewModel : ViewModelBase, IPropertySerializer, IDisposable
    {
        private DataTable? _dataTable;
        private readonly DiagramProperty? _property;
        private readonly MetroWindow? _window;
        private bool _isReadOnly;
        private string? _title;
        private IDialogCoordinator dialog = DialogCoordinator.Instance;

        public bool IsReadOnly { get => _isReadOnly; set => SetProperty(ref _isReadOnly, value, nameof(IsReadOnly)); }
        public string? Title { get => _title; set => SetProperty(ref _title, value, nameof(Title)); }
        public DataTable? DataTable { get => _dataTable; set => SetProperty(ref _dataTable, value, nameof(DataTable)); }
        private bool _canUserAddRows = false;
        public bool CanUserAddRows
        {
            get => _canUserAddRows;
            set => SetProperty(ref _canUserAddRows, value, nameof(CanUserAddRows));
        }
        public System.Windows.Input.ICommand? AddColumnCommand { get; }
        public System.Windows.Input.ICommand? DeleteColumnCommand { get; }
        public System.Windows.Input.ICommand? AddRowCommand { get; }
        public System.Windows.Input.ICommand? DeleteRowCommand { get; }
        public System.Windows.Input.ICommand? ChangeColumnTypes { get; }

        public DataTableViewModel(DiagramProperty property, MetroWindow window)
        {
            DataTable? value = property.DeserializeTo<DataTable>();

            // Read-only follows the running modes at creation, and later through
            // Variables_PropertyChanged.
            IsReadOnly = Variables.IsCurrentModeInRunningModes;
            if (IsReadOnly)
            {
                // In read-only mode, a value that does not deserialize as a DataTable is retried
                // as a string and shown as one row in an 'Information' column. Any value still
                // null becomes an empty table.
                if (value == null)
                {
                    string? values = property.DeserializeTo<string>();
                    if (values.IsNotEmpty())
                    {
                        value = new DataTable();
                        value.Columns.Add("Information");
                        value.Rows.Add(new object[] { values });
                    }
                }
            }

            DataTable = value ?? new DataTable();

            // Every command is disabled while read-only. Adding rows also needs at least one
            // column, and deleting a row needs a selected row.
            AddColumnCommand = new DelegateCommand(AddColumn, () => !IsReadOnly);
            DeleteColumnCommand = new DelegateCommand<string?>(DeleteColumn, (_) => !IsReadOnly);
            AddRowCommand = new DelegateCommand(AddRow, () => !IsReadOnly && DataTable.Columns.Count > 0);
            DeleteRowCommand = new DelegateCommand<DataRowView>(DeleteRow, (row) => !IsReadOnly && row != null);
            ChangeColumnTypes = new DelegateCommand(OnChangeColumnTypes, () => !IsReadOnly);

            UpdateTitle();

            // These fields are set after the table, commands and title are built; Dispose relies
            // on _property to unsubscribe.
            _property = property;
            _window = window;

            property.PropertyChanged += Property_PropertyChanged;
            
            Variables.PropertyChanged += Variables_PropertyChanged;
        }


        private void DeleteRow(DataRowView? obj)
        {
            DataTable.Rows.Remove(obj.Row);
        }

        private void AddRow()
        {
            DataTable.Rows.Add(DataTable.NewRow());
        }

        /// <summary>
        /// Removes the column whose name matches exactly. An unknown name makes First throw, which
        /// is swallowed and leaves the table unchanged.
        /// </summary>
        private void DeleteColumn(string? headerName)
        {
            try
            {
                var columnToRemove = DataTable.Columns.Cast<DataColumn>().First(c => c.ColumnName == headerName);
                DataTable.Columns.Remove(columnToRemove);
                UpdateDataGrid();
            }
            catch { }
        }

        /// <summary>
        /// Moves the column to displayIndex with SetOrdinal, shifting the others. An unknown name
        /// or an out-of-range index throws, and the exception is swallowed.
        /// </summary>
        internal void ReorderColumn(string headerName, int displayIndex)
        {
            try
            {
                var columnToRemove = DataTable.Columns.Cast<DataColumn>().First(c => c.ColumnName == headerName);
                DataTable.Columns[columnToRemove.ColumnName].SetOrdinal(displayIndex);
            }
            catch { }
        }

        private void AddColumn()
        {
            try
            {
                InputBoxWindow wnd = new InputBoxWindow();
                wnd.FormCaption = Settings.Instance.DesignerName;
                wnd.LabelCaption = Languages.Properties.Resources.EnterNewColumnName;
                wnd.DefaultValue = "";
                wnd.Owner = _window;

                // Cancelling leaves the table as it is.
                if (wnd.ShowDialog() != true) return;
                string result = wnd.InputValue;

                var headers = DataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName);
                // A name already present, compared ignoring case, is silently ignored. New columns
                // are always of type string.
                if (!headers.Any(header => header.Equals(result, StringComparison.OrdinalIgnoreCase)))
                {
                    DataTable.Columns.Add(new DataColumn(result, typeof(string)));
                    UpdateDataGrid();
                }
            }
            catch { }
        }

        private void OnChangeColumnTypes()
        {
            try
            {
                // Opens a non-modal window working on the same table; Window_WindowClosed picks up
                // the result when it closes.
                ChangeColumnTypesWindow wnd = new ChangeColumnTypesWindow();
                wnd.ThisDT = DataTable;
                wnd.Owner = _window;
                wnd.WindowClosed += Window_WindowClosed;
                wnd.Show();
            }
            catch { }
        }

        private void Window_WindowClosed(object sender, bool e)
        {
            try
            {
                // Only a true close result adopts the window's table. Setting null first forces a
                // refresh even when it is the same instance.
                if (e)
                {
                    DataTable = null;
                    DataTable = (sender as ChangeColumnTypesWindow).ThisDT;
                }
            }
            catch { }
        }

        /// <summary>
        /// Update DataGrid
        /// </summary>
        private void UpdateDataGrid()
        {
            // Assigning null and then the same table raises two changes, so bound views re-read
            // the table even though the reference has not changed.
            var dt = DataTable;
            DataTable = null;
            DataTable = dt;
        }

        public bool TrySerialize(out string value)
        {
            // Always reports success; the current table is written with the binary serializer.
            value = DiagramDesigner.Serializer.Binary.Serialize(DataTable);
            return true;
        }

        private void UpdateTitle()
        {
            // The label shows whether the table is the live current value, which is read-only, or
            // the editable default value.
            if (IsReadOnly)
                Title = 
                    "DataTable (" + 
                    Languages.Properties.Resources.CurrentValue + 
                    ")";
            else
                Title = 
                    "DataTable (" + 
                    Languages.Properties.Resources.DefaultValue + 
                    ")";
        }

        private void Variables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Variables.CurrentRunMode))
            {
                IsReadOnly = Variables.IsCurrentModeInRunningModes;
                UpdateTitle();
            }
        }

        private void Property_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reloads only when Value changes. A value that is not a DataTable becomes an empty
            // table, without the string fallback the constructor uses.
            if (sender is DiagramProperty property && e.PropertyName == nameof(property.Value))
            {
                DataTable? value = property.DeserializeTo<DataTable>();
                DataTable = value ?? new DataTable();
            }
        }

        public void Dispose()
        {
            // Removes both subscriptions made in the constructor; without this, those event
            // sources keep a reference to this instance and keep updating it.
            _property.PropertyChanged -= Property_PropertyChanged;
            Variables.PropertyChanged -= Variables_PropertyChanged;
        }

        internal void LoadFromFile()
        {
            try
            {
                OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.Filter = "All supported files (*.json, *.csv, *.xlsx)|*.json;*.csv;*.xlsx|All files (*.*)|*.*";
                if (fileDialog.ShowDialog() != DialogResult.OK) return;

                string filename = fileDialog.FileName;
                // The extension is lowercased, so '.JSON' and '.Csv' also match. Any other
                // extension loads nothing, but the grid is still refreshed.
                string ext = Path.GetExtension(filename).ToLower();

                if(ext == ".json")
                {
                    var jsonvalue = File.ReadAllText(fileDialog.FileName, System.Text.Encoding.UTF8);
                    FromJson(jsonvalue);
                }
                else if (ext == ".csv")
                {
                    FromCSV(filename);
                }
                else if (ext == ".xlsx")
                {
                    FromXLSX(filename);
                }
                
                UpdateDataGrid();
            }
            catch { }
        }
        private void FromCSV(string filename)
        {
            try
            {
                // Builds the table from the CSV file; on failure the current table is kept.
                var dtnew = ClassExcelFile.LoadCSVFile(filename);

                DataTable = null;
                DataTable = dtnew;
            }
            catch { }
        }
        private void FromXLSX(string filename)
        {
            try
            {
                var dtnew = ClassExcelFile.LoadXLSXFile(filename, true);

                DataTable = null;
                DataTable = dtnew;
            }
            catch { }
        }

        internal void SaveToFile()
        {
            try
            {
                SaveFileDialog fileDialog = new SaveFileDialog();
                fileDialog.Filter = "Json files (*.json)|*.json|All files (*.*)|*.*";
                fileDialog.DefaultExt = "json";
                if (fileDialog.ShowDialog() != DialogResult.OK) return;

                // ToJson returns an empty string on failure, and that string is still written to
                // the file.
                string jsonvalue = ToJson();
                File.WriteAllText(fileDialog.FileName, jsonvalue, System.Text.Encoding.UTF8);
            }
            catch { }
        }
        private void FromJson(string jsonvalue)
        {
            try
            {
                // Newtonsoft.Json reads the table; invalid JSON throws, the exception is
                // swallowed, and the current table stays in place.
                DataTable dt = JsonConvert.DeserializeObject<DataTable>(jsonvalue);
                DataTable = null;
                DataTable = dt;
            }
            catch { }
        }
        private string ToJson()
        {
            try
            {
                return JsonConvert.SerializeObject(DataTable);
            }
            catch { return ""; }
        }

    }
}
