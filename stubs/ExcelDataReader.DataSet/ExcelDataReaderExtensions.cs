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
        /// with the sheet's visible state in the table's extended property "visiblestate". Every row is
        /// data and every column holds objects: the program turns the header row and the column types
        /// of the configuration off, so they are not read.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration = null)
        {
            self.Reset();
            var result = new DataSet();
            do
            {
                result.Tables.Add(ReadTable(self));
            }
            while (self.NextResult());

            return result;
        }

        private static DataTable ReadTable(IExcelDataReader self)
        {
            var rows = new List<object[]>();
            int columnCount = 0;
            while (self.Read())
            {
                var values = new object[self.FieldCount];
                for (int i = 0; i < values.Length; i++)
                    values[i] = self.GetValue(i);
                rows.Add(values);
                columnCount = Math.Max(columnCount, values.Length);
            }

            var table = new DataTable(self.Name);
            table.ExtendedProperties.Add("visiblestate", self.VisibleState);
            for (int i = 0; i < columnCount; i++)
                table.Columns.Add("Column" + i.ToString(CultureInfo.InvariantCulture), typeof(object));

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
    }
}
