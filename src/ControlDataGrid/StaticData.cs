using System.Collections.Generic;

namespace ControlDataGrid
{
    /// <summary>
    /// Rows kept for the life of the program, so a log or variable view created again starts with
    /// the rows the previous one showed.
    /// </summary>
    public static class StaticData
    {
        public static List<ControlDataGrid.DataRow> LogRows { get; } = new List<ControlDataGrid.DataRow>();

        public static List<ControlDataGrid.DataRow> VariableRows { get; } = new List<ControlDataGrid.DataRow>();
    }
}
