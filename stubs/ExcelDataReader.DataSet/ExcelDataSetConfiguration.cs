// Stand-in for the ExcelDataReader.DataSet library: only the members this program uses.
using System;

namespace ExcelDataReader
{
    /// <summary>
    /// How AsDataSet builds the tables of a workbook; the stand-in reads none of it (see AsDataSet).
    /// </summary>
    public class ExcelDataSetConfiguration
    {
        public bool UseColumnDataType { get; set; }

        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }
}
