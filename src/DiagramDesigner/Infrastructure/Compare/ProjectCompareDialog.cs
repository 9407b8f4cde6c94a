/*
 * Holds the data types for comparing two projects: the options that select which aspects are
 * compared, one difference record, and the result listing records for a left and a right project
 * path. Each DiffItem carries its location (category, diagram, item and property), both values and
 * a kind, and the kind's display text comes from localized resources.
 */
using System.Collections.Generic;
using System.IO.Compression;
using DiagramDesigner.Infrastructure.Compare;

namespace DiagramDesigner.Infrastructure.Compare
{
    internal sealed class ProjectCompareOptions
    {
        public bool CompareDiagramStructure { get; set; } = true;
        public bool CompareProjectProperties { get; set; } = true;
        public bool CompareDiagramVariables { get; set; } = true;
        public bool CompareBlockStructure { get; set; } = true;
        public bool CompareBlockVersions { get; set; } = true;
        public bool CompareBlockPropertyValues { get; set; } = true;
        public bool CompareConnections { get; set; } = true;
        public bool CompareExternalFilesAndLinks { get; set; } = true;
        /// <summary>
        /// The only option that starts as false; every aspect toggle starts as true.
        /// </summary>
        public bool IgnoreEmptyDifferences { get; set; } = false;
    }

    internal sealed class DiffItem
    {
        public string Category { get; set; } = "";
        public string Diagram { get; set; } = "";
        public string Item { get; set; } = "";
        public string Property { get; set; } = "";
        public string LeftValue { get; set; } = "";
        public string RightValue { get; set; } = "";
        public string Message { get; set; } = "";
        public DiffKind Kind { get; set; }

        /// <summary>
        /// Warning also counts as a difference; only Equal does not.
        /// </summary>
        public bool IsDifference => Kind != DiffKind.Equal;

        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case DiffKind.Added: return Languages.Properties.Resources.CompareVersionsStatusAdded;
                    case DiffKind.Removed: return Languages.Properties.Resources.CompareVersionsStatusRemoved;
                    case DiffKind.Changed: return Languages.Properties.Resources.CompareVersionsStatusChanged;
                    case DiffKind.Warning: return Languages.Properties.Resources.CompareVersionsStatusWarning;
                    // Any kind without its own case, Equal included, shows the equal text.
                    default: return Languages.Properties.Resources.CompareVersionsStatusEqual;
                }
            }
        }
    }

    internal sealed class ProjectComparisonResult
    {
        public string LeftProjectPath { get; set; } = "";
        public string RightProjectPath { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so a new result can be filled without a null check.
        /// </summary>
        public List<DiffItem> Items { get; set; } = new List<DiffItem>();
    }
}
