/*
 * Tree node grouping the project's references under a localized title. It seeds a fixed set of
 * framework assembly names on construction. ReferencesItemCollection keeps the items unique by
 * value and sorted by display name. It also offers lookups and a newline-joined list of the
 * values.
 */
using DiagramDesigner.Models;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Data;

namespace DiagramDesigner.ViewModels
{
	internal class ReferencesFolder : TreeViewItem
	{
		private string _displayName = Languages.Properties.Resources.NameReferences;
		public string DisplayName { get { return _displayName; } }

		public ReferencesFolder()
		{
			AddDefaultReferences();
		}

		public ReferencesItemCollection Items { get; set; } = new ReferencesItemCollection();

		/// <summary>
		/// None of these names contains a backslash, so each one is created as a non-external
		/// reference.
		/// </summary>
		public void AddDefaultReferences()
		{
			try
			{
				Items.Add(new ReferencesItem("Microsoft.CSharp"));
				Items.Add(new ReferencesItem("System"));
				Items.Add(new ReferencesItem("System.Core"));
				Items.Add(new ReferencesItem("System.Data"));
				Items.Add(new ReferencesItem("System.Data.DataSetExtensions"));
				Items.Add(new ReferencesItem("System.Deployment"));
				Items.Add(new ReferencesItem("System.IO"));
				Items.Add(new ReferencesItem("System.Linq"));
				Items.Add(new ReferencesItem("System.Net.Http"));
				Items.Add(new ReferencesItem("System.Text.Encoding"));
				Items.Add(new ReferencesItem("System.Windows.Forms"));
				Items.Add(new ReferencesItem("System.Web"));
				Items.Add(new ReferencesItem("System.Xml"));
			}
			catch
			{

			}
		}
		/// <summary>
		/// First item with an exactly matching value, or null.
		/// </summary>
		public ReferencesItem GetItem(string itemValue)
		{
			foreach (var item in Items)
			{
				if (item.ItemValue == itemValue) return item;
			}
			return null;
		}
		public ReferencesItem GetItem2DisplayName(string displayName)
		{
			foreach (var item in Items)
			{
				if (item.DisplayName == displayName) return item;
			}
			return null;
		}

		/// <summary>
		/// One ItemValue per line in display-name order, each followed by a line break; empty when
		/// there are no items.
		/// </summary>
		internal string GetCompiledList()
		{
			StringBuilder refs = new StringBuilder();
			foreach (var item in Items)
			{
				refs.AppendLine(item.ItemValue);
			}
			return refs.ToString();
		}

		/// <summary>
		/// A new CompositeCollection wrapping Items is built on every read, for tree binding.
		/// </summary>
		public IList Children
		{
			get
			{
				return new CompositeCollection()
				{
					new CollectionContainer{Collection = this.Items}
				};
			}
		}

		public override string ToString()
		{
			return "ReferencesFolder";
		}
	}
}
