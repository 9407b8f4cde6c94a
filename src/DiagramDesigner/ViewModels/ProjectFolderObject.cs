/*
 * Persisted folder node: its relative path and its nested folders, files and links, with each list
 * starting empty.
 */
using System.Collections.Generic;

namespace DiagramDesigner.ViewModels
{
	internal class ProjectFolderObject
	{
		public string RelativePath { get; set; } = "";

		public List<ProjectFolderObject> Folders { get; set; } = new List<ProjectFolderObject>();
		public List<ProjectFileObject> Files { get; set; } = new List<ProjectFileObject>();
		public List<ProjectLinkObject> Links { get; set; } = new List<ProjectLinkObject>();
	}
}
