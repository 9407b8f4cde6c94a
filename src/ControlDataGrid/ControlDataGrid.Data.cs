using System;
using System.Collections.Generic;

namespace ControlDataGrid
{
    public partial class ControlDataGrid
    {
        /// <summary>How a column shows its values.</summary>
        public enum DataColumnType
        {
            /// <summary>The value as text.</summary>
            String,
            /// <summary>A time of day (hours, minutes, seconds) of a DateTime value.</summary>
            LogHour,
            /// <summary>Text drawn as a link; a click on it raises CellContentClick.</summary>
            LogHyperLink
        }

        public class DataColumn
        {
            public string HeaderText { get; set; } = "";

            public DataColumnType Type { get; set; } = DataColumnType.String;

            public bool Visible { get; set; } = true;

            /// <summary>The column takes the room the other columns leave.</summary>
            public bool FitWidth { get; set; }

            /// <summary>Rows of RowsOriginal whose value in this column does not match are not shown.</summary>
            public ColumnFilter Filter { get; set; }

            /// <summary>The width its header and the values measured so far need.</summary>
            internal double Width { get; set; }

            /// <summary>The text a value shows in this column, on one line.</summary>
            internal string Format(object value)
            {
                if (value == null)
                    return "";
                if (Type == DataColumnType.LogHour && value is DateTime time)
                    return time.ToString("HH:mm:ss");
                return string.Format("{0}", value).Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            }
        }

        public class ColumnFilter
        {
            /// <summary>Text that a shown value contains, in any case; empty shows every row.</summary>
            public string Text { get; set; } = "";

            internal bool Matches(string value)
            {
                return string.IsNullOrEmpty(Text) || value.IndexOf(Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
        }

        public class DataCell
        {
            public object Value { get; set; }

            /// <summary>The font of this cell; null draws it in the grid's DefaultFont.</summary>
            public System.Drawing.Font Font { get; set; }

            /// <summary>Shown while the mouse is over the cell.</summary>
            public string ToolTip { get; set; }
        }

        public class DataRow
        {
            public DataRow(object[] values)
            {
                foreach (object value in values)
                    Cells.Add(new DataCell { Value = value });
            }

            public List<DataCell> Cells { get; } = new List<DataCell>();

            public DataCell this[int column] => Cells[column];

            /// <summary>The colour of the row's text; Color.Empty draws it in the theme's colour.</summary>
            public System.Drawing.Color ForeColor { get; set; } = System.Drawing.Color.Empty;
        }

        public class DataRowCollection : List<DataRow>
        {
            /// <summary>Adds a row of these values, one a column, and returns its index.</summary>
            public int Add(object[] values)
            {
                Add(new DataRow(values));
                return Count - 1;
            }
        }
    }
}
