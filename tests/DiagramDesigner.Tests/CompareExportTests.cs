using System;
using System.IO;
using System.Text;
using DiagramDesigner.Infrastructure.Compare;
using Xunit;

namespace DiagramDesigner.Tests
{
    public class CompareExportTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CompareExport." + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private static readonly DiffItem[] Items =
        {
            new DiffItem { Kind = DiffKind.Changed, Category = "Blocks", Diagram = "Main", Item = "b1.DisplayName", LeftValue = "Start", RightValue = "Begin" },
            new DiffItem { Kind = DiffKind.Added, Category = "Diagram variables", Diagram = "Main", Item = "count", RightValue = "Int32 = 0", Message = "Only in the second project" },
        };

        [Fact]
        public void TextReport_HoldsBothProjectsAndABlockPerDifference()
        {
            string file = Path.Combine(folder, "report.txt");
            ProjectComparisonExporter.Save(file, Items, "v1/Robot.sproj", "v2/Robot.sproj");

            var lines = File.ReadAllLines(file, Encoding.UTF8);
            Assert.Equal("Project comparison report", lines[0]);
            Assert.Equal("First project: v1/Robot.sproj", lines[1]);
            Assert.Equal("Second project: v2/Robot.sproj", lines[2]);
            Assert.Equal("", lines[4]);
            Assert.Equal("[Changed] Blocks | Diagram: Main | Item: b1.DisplayName | Property: ", lines[5]);
            Assert.Equal("  First project value : Start", lines[6]);
            Assert.Equal("  Second project value: Begin", lines[7]);
            Assert.Equal("[Added] Diagram variables | Diagram: Main | Item: count | Property: ", lines[10]);
            Assert.Equal("  Comment : Only in the second project", lines[13]);
        }
    }
}
