/*
 * Static helpers that move tabular data between DataTable or DataGridView objects and
 * semicolon-separated CSV files or XLSX workbooks. The save methods write one header row first and
 * then one line or sheet row per data row. All values are written as text, and every failure is
 * silently ignored. LoadCSVFile returns null on failure, while exceptions from LoadXLSXFile reach
 * the caller.
 */
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using System;
using System.CodeDom;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Documents;
using System.Windows.Forms;

namespace DiagramDesigner
{
    public class ClassExcelFile
    {

        public static DataTable LoadCSVFile(string filename)
        {
            DataTable dtable;
            try
            {
                dtable = new DataTable();
                // The file is decoded with the system default ANSI code page, uses semicolons as
                // separators and treats the first record as headers.
                using (CsvReader csv = new CsvReader(new StreamReader(filename, Encoding.Default), true, ';'))
                {
                    // A repeated header gets an underscore and its index added, so two columns
                    // called "Date" become "Date" and, for example, "Date_3".
                    csv.DuplicateHeaderEncountered += (s, e) => e.HeaderName = string.Format("{0}_{1}", e.HeaderName, e.Index);
                    dtable.Load(csv);
                }
            }
            catch { dtable = null; }

            return dtable;
        }

        public static void SaveCSVFile(DataTable dataTable, string filename)
        {
            try
            {
                // A null table produces no file. Quotes in cell values are doubled, but header
                // names are written as they are.
                if (dataTable == null) return;
                var seperator = ";";
                var encoding = Encoding.Default;
                using (StreamWriter output = new StreamWriter(filename, false, encoding))
                {

                    int nColumn = dataTable.Columns.Count;

                    // First we will write the headers.
                    for (int i = 0; i < nColumn; i++)
                    {
                        // The caption is preferred, and the column name is used when the caption
                        // is empty.
                        var name = dataTable.Columns[i].Caption.Length == 0 ? dataTable.Columns[i].ColumnName : dataTable.Columns[i].Caption;
                        output.Write("\"" + name + "\"");
                        if (i < nColumn - 1)
                        {
                            output.Write(seperator);
                        }
                    }
                    output.Write(output.NewLine);
                    // Now write all the rows.
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        DataRow dRow = dataTable.Rows[i];
                        for (int j = 0; j < nColumn; j++)
                        {
                            if (dRow[j] != null)
                            {
                                // Each value is quoted, with inner quotes doubled. Example: He
                                // said "hi" is written as "He said ""hi""". A missing DataRow
                                // value is DBNull rather than null, so it is written as a pair of
                                // quotes.
                                string value = "\"" + dRow[j].ToString().Replace("\"", "\"\"") + "\"";
                                output.Write(value);
                            }
                            if (j < nColumn - 1)
                            {
                                output.Write(seperator);
                            }
                        }
                        output.Write(output.NewLine);
                    }

                    output.Close();
                }
            }
            catch { }
        }

        public static void SaveCSVFile(DataGridView datagrid, string filename)
        {
            try
            {
                if (datagrid == null) return;
                var seperator = ";";
                var encoding = Encoding.Default;
                using (StreamWriter output = new StreamWriter(filename, false, encoding))
                {

                    int nColumn = datagrid.Columns.Count;

                    // First we will write the headers.
                    for (int i = 0; i < nColumn; i++)
                    {
                        var name = datagrid.Columns[i].HeaderText;
                        output.Write("\"" + name + "\"");
                        if (i < nColumn - 1)
                        {
                            output.Write(seperator);
                        }
                    }
                    output.Write(output.NewLine);
                    // Now write all the rows.
                    for (int i = 0; i < datagrid.Rows.Count; i++)
                    {
                        DataGridViewRow dRow = datagrid.Rows[i];
                        for (int j = 0; j < nColumn; j++)
                        {
                            // A grid cell whose Value is null writes nothing at all, leaving two
                            // adjacent separators.
                            if (dRow.Cells[j].Value != null)
                            {
                                string value = "\"" + dRow.Cells[j].Value.ToString().Replace("\"", "\"\"") + "\"";
                                output.Write(value);
                            }
                            if (j < nColumn - 1)
                            {
                                output.Write(seperator);
                            }
                        }
                        output.Write(output.NewLine);
                    }

                    output.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the first worksheet is read, across the columns of its used range. Without headers,
        /// columns are named "Column 1", "Column 2" and so on. Repeated header texts get "~" added
        /// until they are unique, so "Name" and "Name" become "Name" and "Name~".
        /// </summary>
        public static DataTable LoadXLSXFile(string path, bool hasHeader = true)//первый параметр это путь до файла, второй означает есть ли у таблицы ферхний заголовок или нет
        {
            using (var pck = new OfficeOpenXml.ExcelPackage())
            {//чтение файла
                using (var stream = File.OpenRead(path))
                {
                    pck.Load(stream);
                }
                var ws = pck.Workbook.Worksheets.First();
                DataTable tbl = new DataTable();//создаем таблицу датасета в который будем получать данные
                foreach (var firstRowCell in ws.Cells[1, 1, 1, ws.Dimension.End.Column])//добавляем столбцы таблицы
                {
                    string newName = hasHeader ? firstRowCell.Text : string.Format("Column {0}", firstRowCell.Start.Column);
                    while (tbl.Columns.Contains(newName))
                    {
                        newName = newName + "~";
                    }
                    tbl.Columns.Add(newName);
                }
                // With a header row, data starts on sheet row 2, so that row becomes DataTable row
                // 0.
                int startRow = hasHeader ? 2 : 1;
                for (int rowNum = startRow; rowNum <= ws.Dimension.End.Row; rowNum++)
                {
                    var wsRow = ws.Cells[rowNum, 1, rowNum, ws.Dimension.End.Column];
                    DataRow row = tbl.Rows.Add();
                    foreach (var cell in wsRow)//Запись строк таблицы
                    {
                        // Sheet columns are numbered from 1 and DataTable columns from 0. Cells
                        // the range does not yield stay DBNull.
                        row[cell.Start.Column - 1] = cell.Text;
                    }
                }
                return tbl;
            }
        }

        public static void SaveXLSXFile(DataTable dataTable, string filename)
        {
            try
            {
                if (dataTable == null) return;
                // An existing file is deleted so that ExcelPackage starts a new, empty workbook
                // instead of opening the old one.
                if (File.Exists(filename)) File.Delete(filename);
                // The single worksheet is named after the file name without its extension.
                var wsName = Path.GetFileNameWithoutExtension(filename);
                using (var p = new ExcelPackage(new FileInfo(filename)))
                {
                    ExcelWorksheet ws = p.Workbook.Worksheets.Add(wsName);
                    var rowIndex = 1;
                    var colIndex = 1;

                    foreach (DataColumn col in dataTable.Columns)
                    {
                        ws.Cells[rowIndex, colIndex++].Value = col.Caption;
                    }
                    rowIndex++;
                    foreach (DataRow row in dataTable.Rows)
                    {
                        colIndex = 1;
                        foreach (var value in row.ItemArray)
                        {
                            // Each value is stored as its ToString text, so numbers and dates land
                            // in the sheet as text.
                            var vvv = value != null ? value.ToString() : "";
                            ws.Cells[rowIndex, colIndex].Value = vvv;
                            try
                            {
                                // Any value containing "http" is also given a hyperlink. Text that
                                // Uri cannot parse as an absolute address, such as "see http
                                // docs", throws, and that exception is caught for that cell only,
                                // so the plain text stays.
                                if (vvv.Contains("http"))
                                {
                                    ws.Cells[rowIndex, colIndex].Hyperlink = new Uri(vvv);
                                }
                            }
                            catch { }
                            colIndex++;
                        }
                        rowIndex++;
                    }
                    p.Save();
                }

            }
            catch { }
        }

        public static void SaveXLSXFile(DataGridView datagrid, string filename)
        {
            try
            {
                if (datagrid == null) return;
                // Same steps as the DataTable overload, with headers taken from the grid's
                // HeaderText.
                if (File.Exists(filename)) File.Delete(filename);
                var wsName = Path.GetFileNameWithoutExtension(filename);
                using (var p = new ExcelPackage(new FileInfo(filename)))
                {
                    ExcelWorksheet ws = p.Workbook.Worksheets.Add(wsName);
                    var rowIndex = 1;
                    var colIndex = 1;
                    int colCount = datagrid.Columns.Count;
                    for (int i = 0; i < colCount; i++)
                    {
                        var name = datagrid.Columns[i].HeaderText;
                        ws.Cells[rowIndex, colIndex++].Value = name;
                    }
                    rowIndex++;
                    for (int i = 0; i < datagrid.Rows.Count; i++)
                    {
                        DataGridViewRow row = datagrid.Rows[i];
                        colIndex = 1;
                        for (int j = 0; j < colCount; j++)
                        {
                            // Formatting with {0} turns a null cell value into an empty string, so
                            // every cell gets a value.
                            string vvv = string.Format("{0}", row.Cells[j].Value);
                            ws.Cells[rowIndex, colIndex].Value = vvv;
                            try
                            {
                                if (vvv.Contains("http"))
                                {
                                    ws.Cells[rowIndex, colIndex].Hyperlink = new Uri(vvv);
                                }
                            }
                            catch { }
                            colIndex++;
                        }
                        rowIndex++;

                    }
                    p.Save();
                }

            }
            catch { }
        }
    }
}
