// Stand-in for the ExcelDataReader.DataSet library: only the members this program uses.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Reads every sheet of the workbook from its start into one table each, named after the sheet,
        /// with the sheet's visible state in the table's extended property "visiblestate".
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration = null)
        {
            if (configuration == null)
                configuration = new ExcelDataSetConfiguration();

            self.Reset();
            var result = new DataSet();
            do
            {
                var tableConfiguration = configuration.ConfigureDataTable?.Invoke(self) ?? new ExcelDataTableConfiguration();
                result.Tables.Add(ReadTable(self, configuration, tableConfiguration));
            }
            while (self.NextResult());

            return result;
        }

        private static DataTable ReadTable(IExcelDataReader self, ExcelDataSetConfiguration configuration, ExcelDataTableConfiguration tableConfiguration)
        {
            var rows = new List<object[]>();
            object[] header = null;
            int columnCount = 0;
            while (self.Read())
            {
                var values = new object[self.FieldCount];
                for (int i = 0; i < values.Length; i++)
                    values[i] = self.GetValue(i);

                if (tableConfiguration.UseHeaderRow && header == null)
                    header = values;
                else
                    rows.Add(values);
                columnCount = Math.Max(columnCount, values.Length);
            }

            var table = new DataTable(self.Name);
            table.ExtendedProperties.Add("visiblestate", self.VisibleState);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columnCount; i++)
            {
                string name = header != null && i < header.Length ? Convert.ToString(header[i], CultureInfo.CurrentCulture) : null;
                if (string.IsNullOrEmpty(name))
                    name = "Column" + i.ToString(CultureInfo.InvariantCulture);
                // A DataTable cannot hold two columns of one name: a repeat gets its index added.
                if (names.Contains(name))
                    name = name + "_" + i.ToString(CultureInfo.InvariantCulture);
                names.Add(name);
                table.Columns.Add(name, configuration.UseColumnDataType ? ColumnType(rows, i) : typeof(object));
            }

            table.BeginLoadData();
            foreach (var values in rows)
            {
                var row = table.NewRow();
                for (int i = 0; i < values.Length; i++)
                    row[i] = values[i] ?? DBNull.Value;
                table.Rows.Add(row);
            }
            table.EndLoadData();
            return table;
        }

        private static Type ColumnType(List<object[]> rows, int column)
        {
            Type type = null;
            foreach (var values in rows)
            {
                object value = column < values.Length ? values[column] : null;
                if (value == null || value is DBNull)
                    continue;
                if (type == null)
                    type = value.GetType();
                else if (type != value.GetType())
                    return typeof(object);
            }
            return type ?? typeof(object);
        }
    }
}
