/*
 * Serialized form of a whole project: version, theme, references, properties, and the tree of
 * folders, files and links. It also strips a leading parent-directory prefix from stored relative
 * paths. It counts the files and links with a given extension across the whole tree.
 */
using DiagramDesigner.Infrastructure;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json;
using PSHelpers;
using System;
using System.Collections.Generic;

namespace DiagramDesigner.ViewModels
{
	internal class ProjectObject
	{
		/// <summary>
		/// Version and theme default to the current application settings when the object is
		/// constructed.
		/// </summary>
		public string Version { get; set; } = Settings.Instance.ProjectVersion;
		public bool IsDarkTheme { get; set; } = Settings.Instance.IsDarkTheme;
		public string ProductVersion { get; set; } = "";
		public ReferencesObject References { get; set; } = new ReferencesObject();
		public PropertiesObject Properties { get; set; } = new PropertiesObject();
		public List<ProjectFolderObject> Folders { get; set; } = new List<ProjectFolderObject>();
		public List<ProjectFileObject> Files { get; set; } = new List<ProjectFileObject>();
		public List<ProjectLinkObject> Links { get; set; } = new List<ProjectLinkObject>();

		/// <summary>
		/// Links are left alone because they store absolute paths.
		/// </summary>
		internal void CorrectRelativePath()
		{
			foreach (var folder in Folders) CorrectRelativePath(folder);
			foreach (var file in Files) CorrectRelativePath(file);
		}
		/// <summary>
		/// Counts entries whose extension equals ext exactly, with the dot and case-sensitive, so
		/// ".pdf" does not match a.PDF. Null lists are replaced in place with empty ones, at this
		/// level and in every folder visited.
		/// </summary>
		internal int GetCountFiles(string ext)
		{
			int res = 0;

			Files = Files ?? new List<ProjectFileObject>();
			Folders = Folders ?? new List<ProjectFolderObject>();
			Links = Links ?? new List<ProjectLinkObject>();

			foreach (var item in Files)
			{
				if (System.IO.Path.GetExtension(item.RelativePath) == ext) res++;
			}
			foreach (var item in Links)
			{
				if (System.IO.Path.GetExtension(item.AbsolutePath) == ext) res++;
			}

			foreach (var folder in Folders)
			{
				GetCountFiles(ref res, folder, ext);
			}
			return res;
		}
		/// <summary>
		/// Recursive helper that adds to the shared counter through ref.
		/// </summary>
		private void GetCountFiles(ref int count, ProjectFolderObject mainFolder, string ext)
		{
			mainFolder.Files = mainFolder.Files ?? new List<ProjectFileObject>();
			mainFolder.Folders = mainFolder.Folders ?? new List<ProjectFolderObject>();
			mainFolder.Links = mainFolder.Links ?? new List<ProjectLinkObject>();

			foreach (var item in mainFolder.Files)
			{
				if (System.IO.Path.GetExtension(item.RelativePath) == ext) count++;
			}
			foreach (var item in mainFolder.Links)
			{
				if (System.IO.Path.GetExtension(item.AbsolutePath) == ext) count++;
			}
			foreach (var folder in mainFolder.Folders)
			{
				GetCountFiles(ref count, folder, ext);
			}
		}
		/// <summary>
		/// Removes one leading ..\ from the folder path, so ..\Docs\Sub becomes Docs\Sub, while
		/// ..\..\Docs keeps its second prefix. Nested folders and files get the same treatment.
		/// </summary>
		private void CorrectRelativePath(ProjectFolderObject mainfolder)
		{
			if (mainfolder.RelativePath.IsNotEmpty())
			{
				if (mainfolder.RelativePath.StartsWith("..\\"))
				{
					mainfolder.RelativePath = mainfolder.RelativePath.Substring("..\\".Length);
				}
			}
			foreach (var folder in mainfolder.Folders) CorrectRelativePath(folder);
			foreach (var file in mainfolder.Files) CorrectRelativePath(file);
		}
		private void CorrectRelativePath(ProjectFileObject file)
		{
			if (file.RelativePath.IsNotEmpty())
			{
				if (file.RelativePath.StartsWith("..\\"))
				{
					file.RelativePath = file.RelativePath.Substring("..\\".Length);
				}
			}
		}
	}
}
