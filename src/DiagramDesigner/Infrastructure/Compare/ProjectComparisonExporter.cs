/*
 * Writes a list of project comparison differences to disk, either as a plain-text report or as a
 * worksheet in an Excel workbook, choosing by the target file's extension. Both formats carry the
 * two project paths and, for each difference, its kind, category, diagram, item, property, both
 * values and a comment, with labels taken from localized resources. The sealed classes below are
 * plain data holders for snapshots of a project, its diagrams, blocks, variables, connections and
 * external items. Their strings default to empty, and their dictionaries compare keys without
 * regard to case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Languages;

namespace DiagramDesigner.Infrastructure.Compare
{
    internal static class ProjectComparisonExporter
    {
        public static void Save(string fileName, IEnumerable<DiffItem> items, string leftProjectPath, string rightProjectPath)
        {
            // Path.GetExtension gives null only for a null path; the fallback sends that case,
            // like any non-.xlsx extension or none at all, to the text format. Example:
            // "report.XLSX" goes to Excel and "report.csv" to text.
            string ext = Path.GetExtension(fileName) ?? "";
            if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                SaveAsExcel(fileName, items, leftProjectPath, rightProjectPath);
            }
            else
            {
                SaveAsText(fileName, items, leftProjectPath, rightProjectPath);
            }
        }

        /// <summary>
        /// Writes a header with both project paths and the current local time, then a five-line
        /// block per difference ending in a blank line; an existing file is overwritten.
        /// </summary>
        private static void SaveAsText(string fileName, IEnumerable<DiffItem> items, string leftProjectPath, string rightProjectPath)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(Languages.Properties.Resources.CompareVersionsReportTitle);
            sb.AppendLine(Languages.Properties.Resources.CompareVersionsFirstProject + ": " + leftProjectPath);
            sb.AppendLine(Languages.Properties.Resources.CompareVersionsSecondProject + ": " + rightProjectPath);
            // Invariant culture keeps the timestamp layout identical whatever the user's regional
            // settings.
            sb.AppendLine(Languages.Properties.Resources.CompareVersionsDate + ": " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine();

            foreach (DiffItem item in items)
            {
                // Each difference opens with its kind in brackets, followed by category, diagram,
                // item and property on one line.
                sb.AppendLine($"[{item.KindText}] {item.Category} | {Languages.Properties.Resources.CompareVersionsDiagramColumn}: {item.Diagram} | {Languages.Properties.Resources.CompareVersionsItemColumn}: {item.Item} | {Languages.Properties.Resources.CompareVersionsPropertyColumn}: {item.Property}");
                sb.AppendLine("  " + Languages.Properties.Resources.CompareVersionsLeftValue + " : " + item.LeftValue);
                sb.AppendLine("  " + Languages.Properties.Resources.CompareVersionsRightValue + ": " + item.RightValue);
                sb.AppendLine("  " + Languages.Properties.Resources.CompareVersionsComment + " : " + item.Message);
                sb.AppendLine();
            }

            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }

        private static void SaveAsExcel(string fileName, IEnumerable<DiffItem> items, string leftProjectPath, string rightProjectPath)
        {
            // EPPlus opens the file if it exists, so other worksheets in it are kept and written
            // back by Save.
            using (OfficeOpenXml.ExcelPackage excel = new OfficeOpenXml.ExcelPackage(new FileInfo(fileName)))
            {
                // A sheet already bearing the report's name is deleted and recreated, so rerunning
                // the export replaces its contents instead of clashing with the existing sheet
                // name.
                OfficeOpenXml.ExcelWorksheet sheet = excel.Workbook.Worksheets.FirstOrDefault(w => w.Name == Languages.Properties.Resources.CompareVersionsSheetName);
                if (sheet != null) excel.Workbook.Worksheets.Delete(sheet);
                sheet = excel.Workbook.Worksheets.Add(Languages.Properties.Resources.CompareVersionsSheetName);

                // Rows 1 and 2 hold the project paths, row 3 stays blank, row 4 holds the column
                // headers in the same order as the text report, and differences start at row 5.
                sheet.Cells[1, 1].Value = Languages.Properties.Resources.CompareVersionsFirstProject;
                sheet.Cells[1, 2].Value = leftProjectPath;
                sheet.Cells[2, 1].Value = Languages.Properties.Resources.CompareVersionsSecondProject;
                sheet.Cells[2, 2].Value = rightProjectPath;

                sheet.Cells[4, 1].Value = Languages.Properties.Resources.CompareVersionsStatusColumn;
                sheet.Cells[4, 2].Value = Languages.Properties.Resources.CompareVersionsCategoryColumn;
                sheet.Cells[4, 3].Value = Languages.Properties.Resources.CompareVersionsDiagramColumn;
                sheet.Cells[4, 4].Value = Languages.Properties.Resources.CompareVersionsItemColumn;
                sheet.Cells[4, 5].Value = Languages.Properties.Resources.CompareVersionsPropertyColumn;
                sheet.Cells[4, 6].Value = Languages.Properties.Resources.CompareVersionsLeftValue;
                sheet.Cells[4, 7].Value = Languages.Properties.Resources.CompareVersionsRightValue;
                sheet.Cells[4, 8].Value = Languages.Properties.Resources.CompareVersionsComment;

                // The row counter advances once per difference, so n items fill rows 5 to 4+n.
                int row = 5;
                foreach (DiffItem item in items)
                {
                    sheet.Cells[row, 1].Value = item.KindText;
                    sheet.Cells[row, 2].Value = item.Category;
                    sheet.Cells[row, 3].Value = item.Diagram;
                    sheet.Cells[row, 4].Value = item.Item;
                    sheet.Cells[row, 5].Value = item.Property;
                    sheet.Cells[row, 6].Value = item.LeftValue;
                    sheet.Cells[row, 7].Value = item.RightValue;
                    sheet.Cells[row, 8].Value = item.Message;
                    row++;
                }

                // AutoFit runs over the used range reported by Dimension, which spans the header
                // and all data rows.
                if (sheet.Dimension != null)
                {
                    sheet.Cells[sheet.Dimension.Address].AutoFitColumns();
                }

                excel.Save();
            }
        }
    }

    /// <summary>
    /// Captured state of one project; each string starts empty and the property dictionary ignores
    /// key case.
    /// </summary>
    internal sealed class ProjectSnapshot
    {
        public string ProjectFilePath { get; set; } = "";
        public string ProjectDirectory { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string ProjectVersion { get; set; } = "";
        public string ProductVersion { get; set; } = "";
        public Dictionary<string, string> ProjectProperties { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<DiagramSnapshot> Diagrams { get; set; } = new List<DiagramSnapshot>();
        public List<ExternalItemSnapshot> ExternalItems { get; set; } = new List<ExternalItemSnapshot>();
    }

    /// <summary>
    /// One diagram file with its variables, blocks and connections, each keyed case-insensitively;
    /// LoadError stays empty unless set.
    /// </summary>
    internal sealed class DiagramSnapshot
    {
        public string RelativePath { get; set; } = "";
        public string FullPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string LoadError { get; set; } = "";
        public Dictionary<string, VariableSnapshot> Variables { get; set; } = new Dictionary<string, VariableSnapshot>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, BlockSnapshot> Blocks { get; set; } = new Dictionary<string, BlockSnapshot>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ConnectionSnapshot> Connections { get; set; } = new Dictionary<string, ConnectionSnapshot>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One block on a diagram, with connector names and properties keyed case-insensitively.
    /// </summary>
    internal sealed class BlockSnapshot
    {
        public string Id { get; set; } = "";
        public string InternalName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string Version { get; set; } = "";
        public string LoadError { get; set; } = "";
        public Dictionary<string, string> ConnectorNames { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, BlockPropertySnapshot> Properties { get; set; } = new Dictionary<string, BlockPropertySnapshot>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class BlockPropertySnapshot
    {
        public string Name { get; set; } = "";
        public string Caption { get; set; } = "";
        public string Type { get; set; } = "";
        public string Value { get; set; } = "";
        public string DefaultValue { get; set; } = "";
    }

    /// <summary>
    /// IsGlobal is kept as a string rather than a bool.
    /// </summary>
    internal sealed class VariableSnapshot
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string Value { get; set; } = "";
        public string DefaultValue { get; set; } = "";
        public string Description { get; set; } = "";
        public string IsGlobal { get; set; } = "";
    }

    /// <summary>
    /// Records both ends by id, connector name, block name and connector title, and stores the
    /// arrow symbols as text.
    /// </summary>
    internal sealed class ConnectionSnapshot
    {
        public string Key { get; set; } = "";
        public string SourceId { get; set; } = "";
        public string SinkId { get; set; } = "";
        public string SourceConnectorName { get; set; } = "";
        public string SinkConnectorName { get; set; } = "";
        public string SourceBlockName { get; set; } = "";
        public string SinkBlockName { get; set; } = "";
        public string SourceConnectorTitle { get; set; } = "";
        public string SinkConnectorTitle { get; set; } = "";
        public string SourceArrowSymbol { get; set; } = "";
        public string SinkArrowSymbol { get; set; } = "";
    }

    /// <summary>
    /// Exists is the only non-string field and defaults to false.
    /// </summary>
    internal sealed class ExternalItemSnapshot
    {
        public string Category { get; set; } = "";
        public string IdentityKey { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PathValue { get; set; } = "";
        public string Url { get; set; } = "";
        public bool Exists { get; set; }
    }

    /// <summary>
    /// Left and Right have no default, so either stays null until assigned.
    /// </summary>
    internal sealed class DiagramPair
    {
        public DiagramSnapshot Left { get; set; }
        public DiagramSnapshot Right { get; set; }
    }
}
