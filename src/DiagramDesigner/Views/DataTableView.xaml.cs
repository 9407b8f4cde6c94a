/*
 * Shows a table in a DataGrid, replacing each automatically generated column with a text column
 * bound through an indexer path, and reports column moves to a DataTableViewModel by header name.
 */
using System.Windows.Controls;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Dataview zeigt eine Tabelle an
    /// </summary>
    public partial class DataTableView : UserControl
    {
        /// <summary>
        /// Initalisierung
        /// </summary>
        public DataTableView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Columns neuordnen
        /// </summary>
        private void DataTableGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // The "[Name]" path reads each row by key, as in row["Price"], rather than by a
            // property; header and sort path use the same name.
            e.Column = new DataGridTextColumn { Header = e.PropertyName, SortMemberPath = e.PropertyName, Binding = new System.Windows.Data.Binding("[" + e.PropertyName + "]") };
        }
        /// <summary>
        /// Columns neu einordnen
        /// </summary>
        private void DataTableGrid_ColumnDisplayIndexChanged(object sender, DataGridColumnEventArgs e)
        {
            try
            {
                var r = DataContext as DiagramDesigner.ViewModels.DataTableViewModel;
                // A null header formats to an empty string. If DataContext is not a
                // DataTableViewModel, r is null and the exception is swallowed, so the move is not
                // reported.
                r.ReorderColumn(string.Format("{0}", e.Column.Header), e.Column.DisplayIndex);
            }
            catch { }
        }
    }
}
