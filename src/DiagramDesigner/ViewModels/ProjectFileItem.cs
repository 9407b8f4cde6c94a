/*
 * Represents one file in the project tree. It holds the file's path, its owning folder, its tab
 * state and its type flags, and it loads a DiagramViewModel when the extension matches the diagram
 * extension. Each path change goes through SetData, which resets the name, raises change
 * notifications, reclassifies the file and refreshes the diagram header; Rename, RenameFolder and
 * Correct all end there. When the item is built for a ProjectLinkItem, it keeps a back reference
 * to that link and reads and writes Showing through it.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using LightInject;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using static DiagramDesigner.Models.Globals;

namespace DiagramDesigner.ViewModels
{
	class ProjectFileItem : TreeViewItem, IDragDrop
	{
		#region Fileds

		/// <summary>
		/// Null means the file is outside the project. In that case IsNotInProject is true, Rename
		/// keeps the old name and CanDrag is false.
		/// </summary>
		private ProjectFolderItem _Folder = null;

		private FileInfo _thisPath;

		private bool _main = false;
		private bool _showing = false;
		private bool _pinned = false;
		private int _tabIndexOrder = 0;
		private string _displayName = Languages.Properties.Resources.NoName;

		/// <summary>
		/// Set only by the link constructor. While it is non-null, the link owns the Showing value
		/// rather than _showing.
		/// </summary>
		private ProjectLinkItem _ParentLinkItem = null;
		internal ProjectLinkItem ParentLinkItem { get { return _ParentLinkItem; } }

		#endregion Fileds

		// IsLink
		#region Properies

		public bool IsLink { get { return _ParentLinkItem != null; } }
		public bool IsNotLink { get { return _ParentLinkItem == null; } }

		public FileInfo ThisPath { get { return _thisPath; } }
		public bool IsNotInProject { get { return _Folder == null; } }
		public ProjectFolderItem Folder { get { return _Folder; } }
		public bool Main { get { return _main; } set => SetProperty(ref _main, value); }
		public bool Showing
		{
			get => _ParentLinkItem == null ? _showing : _ParentLinkItem.Showing;
			set
			{
				// Both copies are written so the link and this item agree, but the getter reads
				// only the link's value when a link exists.
				SetProperty(ref _showing, value);
				if (_ParentLinkItem != null) _ParentLinkItem.Showing = value;
			}
		}
		public bool Pinned { get { return _pinned; } set => SetProperty(ref _pinned, value); }
		public int TabIndexOrder { get { return _tabIndexOrder; } set => SetProperty(ref _tabIndexOrder, value); }
		public DiagramViewModel Diagram = null;
		public bool NeedSave = false;
		public bool IsFileDiagram { get; set; } = false;
		public bool IsFileExcel { get; set; } = false;
		public bool IsFileWord { get; set; } = false;
		public bool IsFileArchive { get; set; } = false;
		public bool IsFileAudio { get; set; } = false;
		public bool IsFileImage { get; set; } = false;
		public bool IsFilePdf { get; set; } = false;
		public bool IsFilePowerpoint { get; set; } = false;
		public bool IsDiagram { get { return Diagram != null; } }

		#endregion Properies

		#region Contructors

		/// <summary>
		/// Showing is assigned before LoadDiagram because the diagram loads in fast mode when the
		/// file is not showing.
		/// </summary>
		public ProjectFileItem(ProjectLinkItem parentlink, ProjectFolderItem parent, string filename, bool showing = true)
		{
			_ParentLinkItem = parentlink;
			SetData(parent, filename);
			Showing = showing;
			LoadDiagram();
		}
		public ProjectFileItem(ProjectFolderItem parent, string filename, bool showing = true)
		{
			SetData(parent, filename);
			Showing = showing;
			LoadDiagram();
		}
		/// <summary>
		/// Adopts an already built diagram instead of loading one from disk, and points that
		/// diagram back at this item. A null diagram leaves IsDiagram false.
		/// </summary>
		public ProjectFileItem(ProjectFolderItem parent, string filename, DiagramViewModel diagram)
		{
			SetData(parent, filename);
			Diagram = diagram;
			if (Diagram != null)
			{
				Diagram.FileItem = this;
			}
		}

		#endregion Contructors

		#region Functions

		/// <summary>
		/// Resets the display name to the bare file name, so C:\p\Flow.txt shows as Flow.txt. It
		/// then clears and recomputes the type flags for the new extension.
		/// </summary>
		internal void SetData(ProjectFolderItem toFolder, string fileName)
		{
			_Folder = toFolder;
			_thisPath = new FileInfo(fileName);
			_displayName = _thisPath.Name;
			OnChandeDisplayName();
			SetFileType();
			Diagram?.OnChangedHeader();
		}
		private void OnChandeDisplayName()
		{
			OnPropertyChanged("DisplayName");
			OnPropertyChanged("IsNotInProject");
		}
		private void LoadDiagram()
		{
			try
			{
				// Both sides are lower-cased, so an upper-case extension on disk still matches the
				// diagram extension.
				string ext = ThisPath.Extension.ToLower();
				if (ext == "." + Variables.DiagramExtension.ToLower())
				{
					// The view model comes from the LightInject container. A failed import or any
					// exception leaves Diagram null, so IsDiagram reports false.
					Diagram = ((IServiceFactory)App.Container).Create<DiagramViewModel>();
					Diagram.FileItem = this;
					Diagram.IsFastLoad = !Showing;
					if (!Diagram.ImportFromFile(ThisPath.FullName, false))
					{
						Diagram = null;
					}
					// A pending NeedSave flag is handed to the diagram as a forced save and then
					// cleared.
					if (Diagram != null && NeedSave)
					{
						Diagram.SaveForced = true;
						NeedSave = false;
					}
				}
			}
			catch
			{
				Diagram = null;
			}
		}

		#endregion Functions

		// DisplayName, Rename, ShortDisplayName, SetFileType, RenameFolder
		#region Functions

		public string DisplayName
		{
			get => _displayName;
			set
			{
				string Value = value;
				// Only a real change triggers a rename. When Rename hands back the previous name,
				// SetProperty sees no change. Any failure while notifying the project is ignored.
				if (_displayName != Value)
				{
					Value = Rename(Value, _displayName);
					SetProperty(ref _displayName, Value);
					try
					{
						App.MainModel.Project?.OnChangeInstance();
					}
					catch
					{

					}
				}
			}
		}
		/// <summary>
		/// Returns the name actually in effect: the new, possibly uniquified name on success, or
		/// lastName when the name is empty, the file is outside the project, the target exists or
		/// any step throws. The file is moved within its current directory, and then SetData
		/// re-points the item. For diagrams, the main model is given the old and new names without
		/// their extensions.
		/// </summary>
		private string Rename(string newName, string lastName)
		{
			try
			{
				if (newName.IsEmpty()) return lastName;
				if (IsNotInProject) return lastName;

				newName = App.MainModel.Project.CheckUniqueDiagramName(newName);

				string pathOld = ThisPath.FullName;
				string pathNew = Path.Combine(ThisPath.Directory.FullName, newName);
				if (pathOld == pathNew) return newName;

				// A rename that only changes letter case skips the move and the item takes the new
				// path; an existing target file is not overwritten and the old name is kept.
				if (pathOld.ToLower() != pathNew.ToLower())
				{
					if (!File.Exists(pathNew))
					{
						File.Move(pathOld, pathNew);
					}
					else return lastName;
				}

				SetData(Folder, pathNew);
				if (IsDiagram)
				{
					App.MainModel.RenameDiagram(lastName.GetNameWithoutExtension(), newName.GetNameWithoutExtension());
				}

				return newName;
			}
			catch
			{

			}

			return lastName;
		}

		public string ShortDisplayName { get { return Path.GetFileNameWithoutExtension(ThisPath.Name); } }

		/// <summary>
		/// Every flag is cleared first so a renamed file never keeps a flag from its old extension.
		/// For example, Report.XLSX then sets IsFileExcel.
		/// </summary>
		private void SetFileType()
		{
			IsFileDiagram = false;
			IsFileExcel = false;
			IsFileWord = false;
			IsFileArchive = false;
			IsFileAudio = false;
			IsFileImage = false;
			IsFilePdf = false;
			IsFilePowerpoint = false;

			if (ThisPath == null) return;
			var ext = ThisPath.Extension.ToLower();

			IsFileDiagram = (ext == "." + Variables.DiagramExtension);
			IsFileExcel = (ext == ".xls" || ext == ".xlsx" || ext == ".xlsm");
			IsFileWord = (ext == ".doc" || ext == ".docx");
			IsFilePowerpoint = (ext == ".ppt" || ext == ".pptx");
			IsFileArchive = (ext == ".zip" || ext == ".rar" || ext == ".7z" || ext == ".tar" || ext == ".bz2" || ext == ".gz" || ext == ".lz");
			IsFileAudio = (ext == ".wav" || ext == ".mp3" || ext == ".ogg" || ext == ".flac");
			IsFileImage = (ext == ".png" || ext == ".bmp" || ext == ".jpeg" || ext == ".jpg");
			IsFilePdf = ext == ".pdf";
		}

		/// <summary>
		/// Used when an enclosing folder is renamed. The path is rewritten with RenamePath from the
		/// old and new folder paths and applied through SetData; no file is moved here.
		/// </summary>
		internal void RenameFolder(string lastFullName, string newFullName)
		{
			var ipath = _thisPath.FullName.RenamePath(lastFullName, newFullName);
			SetData(Folder, ipath);
		}

		#endregion Functions

		// CanDrag, CanDrop, Drop, CanDropFiles, DropFiles
		#region Functions

		public bool CanDrag { get { return _Folder != null; } }

		/// <summary>
		/// File items never accept drops of tree items or external files.
		/// </summary>
		public bool CanDrop(IDragDrop draggedObject) { return false; }

		public bool Drop(IDragDrop draggedObject) { return false; }

		public bool CanDropFiles(StringCollection draggedList) { return false; }

		public bool DropFiles(StringCollection draggedList) { return false; }

		#endregion Functions

		/// <summary>
		/// Repairs a stale path. If the stored file is gone, it looks for the same file name
		/// directly in the folder's current directory and adopts it; for example, C:\old\a.txt with
		/// folder C:\new tries C:\new\a.txt. If neither file exists, or the lookup throws, the path
		/// stays as it is.
		/// </summary>
		internal void Correct()
		{
			try
			{
				string ipathFull = ThisPath.FullName;
				if (File.Exists(ipathFull)) return;

				ipathFull = Path.Combine(Folder.ThisPath.FullName, ThisPath.Name);
				if (File.Exists(ipathFull))
				{
					SetData(Folder, ipathFull);
					return;
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Empty string when no path is set.
		/// </summary>
		public override string ToString()
		{
			return ThisPath?.FullName ?? "";
		}
	}
}
