/*
 * Represents a linked file in the project tree, optionally backed by a URL it can be refreshed
 * from. Each link wraps a ProjectFileItem created with this link as its parent, and forwards the
 * path, folder and diagram to that item. Showing lives here, and the file item reads it from here.
 * URL links carry no file type flags, and UpdateUrlLink downloads the URL into the linked path.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using System;
using System.Collections.Specialized;
using System.IO;
using static DiagramDesigner.Models.Globals;

namespace DiagramDesigner.ViewModels
{
	class ProjectLinkItem : TreeViewItem, IDragDrop
	{
		#region Fileds

		private bool _showing = false;
		private bool _pinned = false;
		private int _tabIndexOrder = 0;
		private string _displayName = Languages.Properties.Resources.NoName;
		private string _urlLink = null;
		/// <summary>
		/// Replaced on every SetData call. ThisPath, Diagram, IsDiagram and Folder read through it
		/// without a null check.
		/// </summary>
		public ProjectFileItem FileItem = null;

		#endregion Fileds

		// Properies
		#region Properies
		public FileInfo ThisPath { get { return FileItem.ThisPath; } }
		public bool UrlLinkUpdateOpenProject { get; set; } = false;
		public bool UrlLinkUpdatePublish { get; set; } = false;
		public DiagramViewModel Diagram { get { return FileItem.Diagram; } }
		public bool IsDiagram { get { return FileItem.IsDiagram; } }
		public ProjectFolderItem Folder { get { return FileItem.Folder; } }
		public bool Showing { get => _showing; set => SetProperty(ref _showing, value); }
		public bool Pinned { get => _pinned; set => SetProperty(ref _pinned, value); }
		public int TabIndexOrder { get => _tabIndexOrder; set => SetProperty(ref _tabIndexOrder, value); }
		/// <summary>
		/// A link counts as a URL link whenever a non-empty URL was given. UrlLink returns an empty
		/// string instead of null.
		/// </summary>
		public bool IsUrlLink { get { return _urlLink.IsNotEmpty(); } }
		public string UrlLink { get { return _urlLink ?? ""; } }
		public bool IsFileDiagram { get; set; } = false;
		public bool IsFileExcel { get; set; } = false;
		public bool IsFileWord { get; set; } = false;
		public bool IsFileArchive { get; set; } = false;
		public bool IsFileAudio { get; set; } = false;
		public bool IsFileImage { get; set; } = false;
		public bool IsFilePdf { get; set; } = false;
		public bool IsFilePowerpoint { get; set; } = false;

		#endregion Properies

		// Contructors
		#region Contructors

		public ProjectLinkItem(ProjectFolderItem parent, string filename, string UrlLink, bool showing)
		{
			// Showing is set first because SetData passes it to the new file item, which loads its
			// diagram in fast mode when not showing.
			Showing = showing;
			SetData(parent, filename, UrlLink);
		}

		#endregion Contructors

		// Functions
		#region Functions

		internal void SetData(ProjectFolderItem toFolder, string fileName, string UrlLink)
		{
			// Builds a fresh file item on each call, so the file is reclassified and any diagram
			// is loaded again. The URL must be stored before SetFileType, which skips
			// classification for URL links.
			FileItem = new ProjectFileItem(this, toFolder, fileName, Showing);
			_urlLink = UrlLink;
			_displayName = ThisPath.Name;
			OnChandeDisplayName();
			SetFileType();
			Diagram?.OnChangedHeader();
		}
		private void OnChandeDisplayName()
		{
			OnPropertyChanged("DisplayName");
		}

		#endregion Functions

		// DisplayName, Rename, ShortDisplayName, FullPath, SetFileType
		#region Functions

		public string DisplayName
		{
			get => _displayName;
			set
			{
				string Value = _displayName;
				SetProperty(ref _displayName, Value);
			}
		}
		public string ShortDisplayName { get { return Path.GetFileNameWithoutExtension(ThisPath.Name); } }
		/// <summary>
		/// Unlike ThisPath, returns an empty string when there is no file item.
		/// </summary>
		public string FullPath { get { return FileItem?.ThisPath.FullName ?? ""; } }

		/// <summary>
		/// All flags end false for URL links or a missing path; otherwise the same extension rules
		/// as ProjectFileItem apply.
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
			if (IsUrlLink) return;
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

		#endregion Functions

		// CanDrag, CanDrop, Drop, CanDropFiles, DropFiles
		#region Functions

		public bool CanDrag { get { return FileItem != null && FileItem.Folder != null; } }

		/// <summary>
		/// Links never accept drops.
		/// </summary>
		public bool CanDrop(IDragDrop draggedObject) { return false; }

		public bool Drop(IDragDrop draggedObject) { return false; }

		public bool CanDropFiles(StringCollection draggedList) { return false; }

		public bool DropFiles(StringCollection draggedList) { return false; }

		#endregion Functions

		/// <summary>
		/// Downloads UrlLink to the linked file path; non-URL links return at once. Client errors
		/// are logged with their status code and message, and exceptions are swallowed, so the
		/// caller gets no result either way.
		/// </summary>
		internal void UpdateUrlLink()
		{
			try
			{
				if (!IsUrlLink) return;
				using (var client = PSHelpers.ClassWebClient.Create())
				{
					client.MyDownloadFile(UrlLink, ThisPath.FullName);
					if (client.IsError)
					{
						App.cLog.Error($"{client.StatusCode} : {client.ErrorString}");
					}
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Full path of the linked file.
		/// </summary>
		public override string ToString()
		{
			return ThisPath?.FullName ?? "";
		}
	}
}
