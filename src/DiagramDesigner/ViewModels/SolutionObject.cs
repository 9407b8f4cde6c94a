/*
 * Plain data classes for a solution: a version string, the active project's relative path, and a
 * list of project entries, each holding its own relative path; every property starts non-null.
 */
using System.Collections.Generic;

namespace DiagramDesigner.ViewModels
{
    public class SolutionObject
    {
        public string Version { get; set; } = "1.00";

        public string ActiveProjectRelativePath { get; set; } = "";

        public List<SolutionProjectObject> Projects { get; set; } = new List<SolutionProjectObject>();
    }

    public class SolutionProjectObject
    {
        public string RelativePath { get; set; } = "";
    }
}
