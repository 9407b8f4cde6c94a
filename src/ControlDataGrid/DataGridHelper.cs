using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace System.Windows.Controls
{
    /// <summary>
    /// Selection and sorting of the program's WPF DataGrids, whose rows are the objects in their
    /// Items. In the namespace of DataGrid, so every file that uses a DataGrid has them.
    /// </summary>
    public static class DataGridHelper
    {
        /// <summary>The selected row's object, or null when none is selected or it is not a T.</summary>
        public static T GetSelectedObject<T>(this DataGrid grid) where T : class
        {
            return grid.SelectedItem as T;
        }

        /// <summary>The selected rows' objects that are T, in the order they were selected; null when there are none.</summary>
        public static List<T> GetListSelectedObject<T>(this DataGrid grid) where T : class
        {
            List<T> list = grid.SelectedItems.OfType<T>().ToList();
            return list.Count == 0 ? null : list;
        }

        /// <summary>The index in Items of the selected row, else of the current cell's row; -1 when there is neither.</summary>
        public static int GetSelectedIndexRow(this DataGrid grid)
        {
            if (grid.SelectedIndex >= 0)
                return grid.SelectedIndex;
            return grid.CurrentCell.Item == null ? -1 : grid.Items.IndexOf(grid.CurrentCell.Item);
        }

        /// <summary>
        /// Sorts the rows by the property the column shows, as a click on its header would; rows
        /// added later take their place in that order.
        /// </summary>
        public static void SortDataGrid(this DataGrid grid, int columnIndex, ListSortDirection direction)
        {
            DataGridColumn column = grid.Columns[columnIndex];
            string path = column.SortMemberPath;
            if (string.IsNullOrEmpty(path) && column is DataGridBoundColumn bound && bound.Binding is Binding binding)
                path = binding.Path?.Path;

            grid.Items.SortDescriptions.Clear();
            grid.Items.SortDescriptions.Add(new SortDescription(path, direction));
            foreach (DataGridColumn other in grid.Columns)
                other.SortDirection = null;
            column.SortDirection = direction;
        }
    }
}
