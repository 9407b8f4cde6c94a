// Stand-in for the ExcelDataReader.DataSet library: only the members this program uses.
using System;

namespace ExcelDataReader
{
    /// <summary>
    /// How AsDataSet builds the tables of a workbook.
    /// </summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>
        /// When true, a column whose values all have one type gets that type; otherwise every column is object.
        /// </summary>
        public bool UseColumnDataType { get; set; } = true;

        /// <summary>
        /// Called with the reader positioned on each sheet, before its rows are read.
        /// </summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    /// <summary>
    /// How AsDataSet builds the table of one sheet.
    /// </summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// When true, the first row gives the column names and is not a data row.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }
}
