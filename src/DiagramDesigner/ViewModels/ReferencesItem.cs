/*
 * One assembly reference: a bare name, or a file path when the value contains a backslash. An
 * external path whose file is missing is re-pointed to a file of the same name beside the project
 * file, if one exists there.
 */
using DiagramDesigner.Models;
using PSHelpers;
using System;
using System.IO;

namespace DiagramDesigner.ViewModels
{
	internal class ReferencesItem : TreeViewItem
	{
		private string _itemValue;

		private string _displayName = Languages.Properties.Resources.NoName;
		private bool _isexternal = false;


		public string DisplayName { get { return _displayName; } }
		public string ItemValue { get { return _itemValue; } }
		public bool IsExternal { get { return _isexternal; } }

		public ReferencesItem(string refItem)
		{
			SetData(refItem);
			if (IsExternal) CheckPath();
		}

		/// <summary>
		/// Example: C:\libs\X.dll is external and shown as X.dll, while System.Xml is shown as it
		/// is.
		/// </summary>
		private void SetData(string refItem)
		{
			_itemValue = refItem;
			if (refItem.Contains("\\"))
			{
				_isexternal = true;
				_displayName = Path.GetFileName(refItem);
			}
			else
			{
				_isexternal = false;
				_displayName = refItem;
			}
		}
		/// <summary>
		/// Any exception leaves the value unchanged.
		/// </summary>
		private void CheckPath()
		{
			try
			{
				if (File.Exists(_itemValue)) return;

				string iname = Path.GetFileName(_itemValue);

				string ipath = Path.Combine(App.MainModel.Project.ProjectFile.DirectoryName, iname);
				if (!File.Exists(ipath)) return;

				SetData(ipath);
			}
			catch { }
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
