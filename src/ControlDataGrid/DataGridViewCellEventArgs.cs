using System;

namespace ControlDataGrid
{
    /// <summary>The cell of the grid that a click or double click was on.</summary>
    public class DataGridViewCellEventArgs : EventArgs
    {
        public DataGridViewCellEventArgs(int columnIndex, int rowIndex)
        {
            ColumnIndex = columnIndex;
            RowIndex = rowIndex;
        }

        public int ColumnIndex { get; }

        /// <summary>The row's index in Rows.</summary>
        public int RowIndex { get; }
    }

    /// <summary>A click on the content of a cell, with the header of the cell's column.</summary>
    public class NamedDataGridViewCellEventArgs : DataGridViewCellEventArgs
    {
        public NamedDataGridViewCellEventArgs(int columnIndex, int rowIndex, string name)
            : base(columnIndex, rowIndex)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
