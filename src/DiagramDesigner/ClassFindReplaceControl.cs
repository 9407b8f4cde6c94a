/*
 * Finds text across diagrams and replaces it one match at a time. CalculateItems scans the current
 * diagram or all project diagrams and sorts every hit into six collections, one per search area:
 * block names, variables, block text properties, default values, selectors and captions. FindNext
 * rescans only when the search parameters change, then hands out the first unused record from the
 * enabled areas, resetting and restarting once when they run out. Each record's Replace finds its
 * diagram or block again by header or ID, pushes one undo snapshot per diagram, and marks itself
 * replaced so ClearReplaced can drop it.
 */
using DiagramDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ViewModels = DiagramDesigner.ViewModels;

namespace DiagramDesigner
{
	public class ClassFindReplaceControl
	{
		/// <summary>
		/// Supplies search text, options and area flags; records also call it to compute
		/// replacement text.
		/// </summary>
		internal ViewModels.FindReplaceViewModel ThisModel = null;
		/// <summary>
		/// Parameter key of the last scan. When it matches, CalculateItems keeps the lists and
		/// their used marks.
		/// </summary>
		private string LastParams = "";

		/// <summary>
		/// True when any list holds a match, even in an area that is switched off. FindNext applies
		/// the area filter afterwards.
		/// </summary>
		public bool CanOnFindNext { get { return ListFindAreaBlockName.Count > 0 || ListFindAreaVariable.Count > 0 || ListFindAreaBlockProperty.Count > 0 || ListFindAreaValueDefault.Count > 0 || ListFindAreaSelector.Count > 0 || ListFindAreaDisplayName.Count > 0; } }

		private FindReplaceCollection ListFindAreaBlockName = new FindReplaceCollection();
		private FindReplaceCollection ListFindAreaVariable = new FindReplaceCollection();
		private FindReplaceCollection ListFindAreaBlockProperty = new FindReplaceCollection();
		private FindReplaceCollection ListFindAreaValueDefault = new FindReplaceCollection();
		private FindReplaceCollection ListFindAreaSelector = new FindReplaceCollection();
		private FindReplaceCollection ListFindAreaDisplayName = new FindReplaceCollection();
		/// <summary>
		/// Headers of diagrams already snapshotted for undo since the last rescan, so many
		/// replacements in one diagram make a single undo step.
		/// </summary>
		private List<string> ListPushToUndo = new List<string>();

		public ClassFindReplaceControl(FindReplaceViewModel model)
		{
			ThisModel = model;
		}

		/// <summary>
		/// The key joins find text, scope and match options but not the area flags, because all
		/// areas are always collected; toggling an area reuses the lists, while editing the text
		/// rescans. A non-None InitialShow forces a rescan even with an equal key and is reset here
		/// so later calls can use the cache.
		/// </summary>
		private void CalculateItems()
		{
			try
			{
				try
				{
					string curParams = string.Format("{0}:{1}:{2}:{3}:{4}", ThisModel.FindText, ThisModel.FindWhoCurrent, ThisModel.FindWhoAll, ThisModel.FindMatchCase, ThisModel.FindMatchWholeWord);
					if (ThisModel.InitialShow == FindReplaceViewModel.InitialShowEnum.None)
						if (LastParams == curParams)
							return;

					ThisModel.InitialShow = FindReplaceViewModel.InitialShowEnum.None;

					LastParams = curParams;

					ListPushToUndo.Clear();

					ListFindAreaBlockName.Clear();
					ListFindAreaVariable.Clear();
					ListFindAreaBlockProperty.Clear();
					ListFindAreaValueDefault.Clear();
					ListFindAreaSelector.Clear();
					ListFindAreaDisplayName.Clear();

					// Current scope wins if both flags are set; with neither set, the lists stay
					// empty.
					if (ThisModel.FindWhoCurrent)
					{
						CalculateFindWhoCurrent();
					}
					else if (ThisModel.FindWhoAll)
					{
						CalculateFindWhoAll();
					}
				}
				catch { }
			}
			finally { }
		}

		/// <summary>
		/// Scans only the active tab's diagram; the welcome tab has none.
		/// </summary>
		private void CalculateFindWhoCurrent()
		{
			try
			{
				Models.TabItem tabItem = App.MainModel.CurrentTabItem;
				if (tabItem == null)
					return;
				if (tabItem.IsWelcome)
					return;

				CalculateDiagram(tabItem.Content);
			}
			catch { }
		}

		/// <summary>
		/// Scans the active diagram first, so its hits lead every list, then each project diagram
		/// with a different ShortDisplayName. Example: with "Main" open and project diagrams "Main"
		/// and "Sub", only "Sub" is scanned after "Main". An exception ends the whole scan.
		/// </summary>
		private void CalculateFindWhoAll()
		{
			try
			{
				string showDiagramHeader = "";

				Models.TabItem tabItem = App.MainModel.CurrentTabItem;
				if (tabItem != null)
					if (!tabItem.IsWelcome)
					{
						showDiagramHeader = tabItem.Content.ShortDisplayName;
						CalculateDiagram(tabItem.Content);
					}

				foreach (ProjectFileItem projectFileItem in App.MainModel.Project.Diagrams)
				{
					if (projectFileItem.Diagram.ShortDisplayName == showDiagramHeader)
						continue;

					CalculateDiagram(projectFileItem.Diagram);
				}
			}
			catch { }
		}

		/// <summary>
		/// Diagram properties yield records with an empty BlockID, which
		/// FindAreaVariableItem.Replace uses to pick its diagram branch. For blocks, a hit on
		/// display name, ID or description gives a block-name record, and a caption hit gives a
		/// caption record. Properties are routed by lowercased Type: "variable"; "string" or
		/// "expression"; "selector". Other types are not searched.
		/// </summary>
		private void CalculateDiagram(ViewModels.DiagramViewModel diagram)
		{
			try
			{
				foreach (Models.DiagramProperty item in diagram.Properties)
				{
					if (IsVerified(item.TextDefaultValue))
					{
						ListFindAreaValueDefault.Add(new FindAreaValueDefaultItem(this)
						{
							DiagramHeader = diagram.ShortDisplayName,
							BlockID = "",
							BlockName = "",
							Name = item.Name,
						});
					}

					// A property whose default value and name both match is listed in both areas.
					if (IsVerified(item.Name))
					{
						ListFindAreaVariable.Add(new FindAreaVariableItem(this)
						{
							DiagramHeader = diagram.ShortDisplayName,
							BlockID = "",
							BlockName = "",
							Name = item.Name,
						});
					}
				}

				foreach (DiagramDesigner.Functionality.DesignerItem designerItem in diagram.Blocks)
				{
					ToolboxDesigner.Core.ToolboxItemSettings settings = designerItem.Content as ToolboxDesigner.Core.ToolboxItemSettings;
					if (settings != null)
					{
						if (IsVerified(settings.DisplayName) || IsVerifiedID(designerItem.ID.ToString()) || IsVerified(designerItem.Description))
						{
							ListFindAreaBlockName.Add(new FindAreaBlockNameItem(this)
							{
								DiagramHeader = diagram.ShortDisplayName,
								BlockID = designerItem.ID.ToString(),
								BlockName = settings.DisplayName,
							});
						}

						if (settings.DynamicProperties != null)
						{
							if (IsVerified(settings.DynamicProperties.Caption))
							{
								ListFindAreaDisplayName.Add(new FindAreaDisplayNameItem(this)
								{
									DiagramHeader = diagram.ShortDisplayName,
									BlockID = designerItem.ID.ToString(),
									BlockName = settings.DisplayName,
								});
							}
						}

						foreach (ToolboxDesigner.Core.Property property in settings.Properties)
						{
							string type = property.Type.ToLower();

							bool isVariable = false;
							bool isBlockProperty = false;
							bool isSelector = false;

							if (type == "variable")
							{
								isVariable = true;
							}
							if (type == "string" || type == "expression")
							{
								isBlockProperty = true;
							}
							if (type == "selector")
							{
								isSelector = true;
							}

							if (isVariable)
							{
								// A null value is searched as empty and so never matches.
								if (IsVerified(property.Value ?? ""))
								{
									ListFindAreaVariable.Add(new FindAreaVariableItem(this)
									{
										DiagramHeader = diagram.ShortDisplayName,
										BlockID = designerItem.ID.ToString(),
										BlockName = settings.DisplayName,
										Name = property.CaptionName,
									});
								}
							}

							if (isBlockProperty)
							{
								if (IsVerified(property.Value ?? ""))
								{
									ListFindAreaBlockProperty.Add(new FindAreaBlockPropertyItem(this)
									{
										DiagramHeader = diagram.ShortDisplayName,
										BlockID = designerItem.ID.ToString(),
										BlockName = settings.DisplayName,
										Name = property.CaptionName,
									});
								}
							}

							if (isSelector)
							{
								if (IsVerified(property.Value ?? ""))
								{
									ListFindAreaSelector.Add(new FindAreaSelectorItem(this)
									{
										DiagramHeader = diagram.ShortDisplayName,
										BlockID = designerItem.ID.ToString(),
										BlockName = settings.DisplayName,
										Name = property.CaptionName,
									});
								}
							}
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// True if any value contains the search text after both pass through CorrectText. Empty
		/// values are skipped, and an exception gives false. Whole word uses IsMatchWholeWord,
		/// which ignores case; otherwise string.Contains compares ordinally.
		/// </summary>
		private bool IsVerified(params string[] values)
		{
			try
			{
				if (ThisModel == null)
					return false;

				string findText = ThisModel.CorrectText(ThisModel.FindText);

				foreach (string value in values)
				{
					string correctedValue = ThisModel.CorrectText(value);

					if (correctedValue.Length == 0)
					{
						continue;
					}

					if (ThisModel.FindMatchWholeWord)
					{
						if (IsMatchWholeWord(correctedValue, findText))
							return true;
					}
					else
					{
						if (correctedValue.Contains(findText))
							return true;
					}
				}
			}
			catch { }

			return false;
		}

		/// <summary>
		/// Same test for a block ID. Both sides first go through ClassSystem.ToGUID, so they are
		/// compared in one form.
		/// </summary>
		private bool IsVerifiedID(string value)
		{
			try
			{
				if (ThisModel == null)
					return false;

				string findText = ThisModel.CorrectText(ThisModel.FindText);
				string correctedValue = ThisModel.CorrectText(value);

				if (correctedValue.Length == 0)
					return false;

				correctedValue = ClassSystem.ToGUID(correctedValue);
				findText = ClassSystem.ToGUID(findText);

				if (ThisModel.FindMatchWholeWord)
				{
					if (IsMatchWholeWord(correctedValue, findText))
						return true;
				}
				else
				{
					if (correctedValue.Contains(findText))
						return true;
				}
			}
			catch { }

			return false;
		}

		/// <summary>
		/// True if str2 occurs in str1, ignoring case, with no letter, digit or '_' directly on
		/// either side. A rejected hit restarts the search one character later. Example: searching
		/// "count" in "my_count count" rejects the hit at 3, which follows '_', and accepts the one
		/// at 9, which follows a space and ends the string.
		/// </summary>
		private bool IsMatchWholeWord(string str1, string str2)
		{
			try
			{
				int index = -1;
				while (true)
				{
					index = str1.IndexOf(str2, index + 1, StringComparison.InvariantCultureIgnoreCase);
					if (index == -1)
						break;


					int indexBefore = index - 1;
					int indexAfter = index + str2.Length;

					if (indexBefore >= 0)
					{
						char charBefore = str1[indexBefore];
						if (charBefore == '_' || Char.IsLetterOrDigit(charBefore))
						{
							continue;
						}
					}

					if (indexAfter < str1.Length)
					{
						char charAfter = str1[indexAfter];
						if (charAfter == '_' || Char.IsLetterOrDigit(charAfter))
						{
							continue;
						}
					}

					return true;
				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Clears the used marks in all six lists. It returns true if any record had been used,
		/// which FindNext reads as a sign that restarting can yield something.
		/// </summary>
		internal bool ResetItems()
		{
			try
			{
				bool result = false;

				if (ListFindAreaBlockName.Reset()) result = true;
				if (ListFindAreaVariable.Reset()) result = true;
				if (ListFindAreaBlockProperty.Reset()) result = true;
				if (ListFindAreaValueDefault.Reset()) result = true;
				if (ListFindAreaSelector.Reset()) result = true;
				if (ListFindAreaDisplayName.Reset()) result = true;

				return result;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Areas are taken in a fixed order: block names, variables, block properties, default
		/// values, selectors, captions. When the enabled areas run out and something had been used,
		/// it logs a notice and calls itself once with research true. That flag prevents further
		/// restarts, so null comes back if the second pass is empty too.
		/// </summary>
		internal FindReplaceItem FindNext(bool research = false)
		{
			CalculateItems();

			if (!CanOnFindNext)
				return null;

			if (ThisModel.FindAreaBlockName)
			{
				FindReplaceItem item = ListFindAreaBlockName.GetItem();
				if (item != null)
					return item;
			}

			if (ThisModel.FindAreaVariable)
			{
				FindReplaceItem item = ListFindAreaVariable.GetItem();
				if (item != null)
					return item;
			}

			if (ThisModel.FindAreaBlockProperty)
			{
				FindReplaceItem item = ListFindAreaBlockProperty.GetItem();
				if (item != null)
					return item;
			}

			if (ThisModel.FindAreaValueDefault)
			{
				FindReplaceItem item = ListFindAreaValueDefault.GetItem();
				if (item != null)
					return item;
			}

			if (ThisModel.FindAreaSelector)
			{
				FindReplaceItem item = ListFindAreaSelector.GetItem();
				if (item != null)
					return item;
			}

			if (ThisModel.FindAreaDisplayName)
			{
				FindReplaceItem item = ListFindAreaDisplayName.GetItem();
				if (item != null)
					return item;
			}

			if (ResetItems())
			{
				if (!research)
				{
					Models.LogItem item = new Models.LogItem();
					item.Text = Languages.Properties.Resources.FindResearch;
					item.ForegroundColor = Colors.Gray;
					App.MainModel.AddLogMessage(item);

					return FindNext(true);
				}
			}

			return null;
		}

		/// <summary>
		/// Drops replaced records so later FindNext calls skip them; the cache key is unchanged, so
		/// the lists survive.
		/// </summary>
		internal void ClearReplaced()
		{
			try
			{
				ListFindAreaBlockName.ClearReplaced();
				ListFindAreaVariable.ClearReplaced();
				ListFindAreaBlockProperty.ClearReplaced();
				ListFindAreaValueDefault.ClearReplaced();
				ListFindAreaSelector.ClearReplaced();
				ListFindAreaDisplayName.ClearReplaced();
			}
			catch { }
		}

		/// <summary>
		/// Works as a cursor: GetItem returns the first unused record and marks it, so repeated
		/// calls walk the list in order without a stored index.
		/// </summary>
		public class FindReplaceCollection : List<FindReplaceItem>
		{
			internal FindReplaceItem GetItem()
			{
				foreach (FindReplaceItem item in this)
				{
					if (!item.IsUsed)
					{
						item.IsUsed = true;
						return item;
					}
				}

				return null;
			}

			internal bool Reset()
			{
				bool result = false;

				foreach (FindReplaceItem item in this)
				{
					if (item.IsUsed)
					{
						item.IsUsed = false;
						result = true;
					}
				}

				return result;
			}

			internal void ClearReplaced()
			{
				for (int i = 0; i < this.Count; i++)
				{
					if (this[i].IsReplaced)
					{
						this.RemoveAt(i);
						// RemoveAt shifts the next record into slot i, so the index steps back to
						// check it too.
						i--;
					}
				}
			}
		}

		/// <summary>
		/// One match, located by diagram header and, for block matches, block ID; Name holds the
		/// property name or caption. IsUsed means FindNext has returned it; IsReplaced means
		/// Replace has run.
		/// </summary>
		public abstract class FindReplaceItem
		{
			internal ClassFindReplaceControl Control = null;

			public bool IsUsed = false;
			public bool IsReplaced = false;

			public string DiagramHeader = "";
			public string BlockID = "";
			public string BlockName = "";
			public string Name = "";

			public FindReplaceItem(ClassFindReplaceControl control)
			{
				Control = control;
			}

			public abstract void Replace();

			/// <summary>
			/// Snapshots the diagram before its first change since the last rescan, keyed by
			/// ShortDisplayName in the owner's ListPushToUndo.
			/// </summary>
			internal void PushToUndo(ProjectFileItem diagram)
			{
				try
				{
					string key = diagram.Diagram.ShortDisplayName;
					if (Control.ListPushToUndo.Contains(key))
						return;
					Control.ListPushToUndo.Add(key);

					diagram.Diagram.PushToUndoList();
				}
				catch { }
			}
		}

		/// <summary>
		/// Match on a block's display name, ID or description. Only DisplayName is rewritten.
		/// </summary>
		public class FindAreaBlockNameItem : FindReplaceItem
		{
			public FindAreaBlockNameItem(ClassFindReplaceControl control) : base(control)
			{ }

			/// <summary>
			/// The finally block sets IsReplaced even when no block is found or an exception
			/// occurs, so ClearReplaced drops the record either way.
			/// </summary>
			public override void Replace()
			{
				try
				{
					ProjectFileItem item;
					DiagramDesigner.Functionality.DesignerItem design;
					// The block is looked up again by its ID string; if none is found, nothing
					// changes.
					App.MainModel.FindBlock(BlockID, false, out item, out design);
					if (item == null || design == null)
						return;

					ToolboxDesigner.Core.ToolboxItemSettings settings = design.Content as ToolboxDesigner.Core.ToolboxItemSettings;
					if (settings == null)
						return;

					this.PushToUndo(item);

					settings.DisplayName = Control.ThisModel.GetReplaceText(settings.DisplayName);
					settings.Update();

					item.Diagram.SelectionService.ClearSelection();
				}
				catch { }
				finally { IsReplaced = true; }
			}
		}

		/// <summary>
		/// Match on a block's DynamicProperties.Caption.
		/// </summary>
		public class FindAreaDisplayNameItem : FindReplaceItem
		{
			public FindAreaDisplayNameItem(ClassFindReplaceControl control) : base(control)
			{ }

			public override void Replace()
			{
				try
				{
				}
				catch { }
				finally { IsReplaced = true; }
			}
		}

		/// <summary>
		/// Variable match. With a BlockID it targets block properties of type "variable"; with an
		/// empty one it targets a diagram property's name.
		/// </summary>
		public class FindAreaVariableItem : FindReplaceItem
		{
			public FindAreaVariableItem(ClassFindReplaceControl control) : base(control)
			{ }

			public override void Replace()
			{
				try
				{
					if (BlockID.Length > 0)
					{
						ProjectFileItem item;
						DiagramDesigner.Functionality.DesignerItem design;
						App.MainModel.FindBlock(BlockID, false, out item, out design);
						if (item == null || design == null)
							return;

						ToolboxDesigner.Core.ToolboxItemSettings bit = design.Content as ToolboxDesigner.Core.ToolboxItemSettings;
						if (bit == null)
							return;

						this.PushToUndo(item);

						foreach (ToolboxDesigner.Core.Property property in bit.Properties)
						{
							// Every property whose caption equals Name is rewritten, so properties
							// sharing a caption all change.
							if (property.CaptionName == this.Name)
							{
								property.Value = Control.ThisModel.GetReplaceText(property.Value);
							}
						}

						bit.Update();

						item.Diagram.SelectionService.ClearSelection();
					}
					else
					{
						// Diagram-level case: the diagram is found by header and the property's
						// own Name is rewritten.
						ProjectFileItem item;
						App.MainModel.FindDiagram(this.DiagramHeader, false, out item);
						if (item == null)
							return;

						this.PushToUndo(item);

						foreach (DiagramDesigner.Models.DiagramProperty property in item.Diagram.Properties)
						{
							if (property.Name == this.Name)
							{
								property.Name = Control.ThisModel.GetReplaceText(property.Name);
							}
						}

						item.Diagram.SelectionService.ClearSelection();
					}
				}
				catch { }
				finally { IsReplaced = true; }
			}
		}

		/// <summary>
		/// Match in a block property of type "string" or "expression", replaced through the same
		/// caption lookup as block variables.
		/// </summary>
		public class FindAreaBlockPropertyItem : FindReplaceItem
		{
			public FindAreaBlockPropertyItem(ClassFindReplaceControl control) : base(control)
			{ }

			public override void Replace()
			{
				try
				{
					ProjectFileItem item;
					DiagramDesigner.Functionality.DesignerItem design;
					App.MainModel.FindBlock(BlockID, false, out item, out design);
					if (item == null || design == null)
						return;

					ToolboxDesigner.Core.ToolboxItemSettings bit = design.Content as ToolboxDesigner.Core.ToolboxItemSettings;
					if (bit == null)
						return;

					this.PushToUndo(item);

					foreach (ToolboxDesigner.Core.Property property in bit.Properties)
					{
						if (property.CaptionName == this.Name)
						{
							property.Value = Control.ThisModel.GetReplaceText(property.Value);
						}
					}

					bit.Update();

					item.Diagram.SelectionService.ClearSelection();
				}
				catch { }
				finally { IsReplaced = true; }
			}
		}

		/// <summary>
		/// Match in a diagram property's default value. The diagram is found by header and the
		/// property by name.
		/// </summary>
		public class FindAreaValueDefaultItem : FindReplaceItem
		{
			public FindAreaValueDefaultItem(ClassFindReplaceControl control) : base(control)
			{ }

			public override void Replace()
			{
				try
				{
					ProjectFileItem item;
					App.MainModel.FindDiagram(this.DiagramHeader, false, out item);
					if (item == null)
						return;

					this.PushToUndo(item);

					foreach (DiagramDesigner.Models.DiagramProperty property in item.Diagram.Properties)
					{
						if (property.Name == this.Name)
						{
							property.TextDefaultValue = Control.ThisModel.GetReplaceText(property.TextDefaultValue);
						}
					}

					item.Diagram.SelectionService.ClearSelection();
				}
				catch { }
				finally { IsReplaced = true; }
			}
		}

		/// <summary>
		/// Match in a block property of type "selector".
		/// </summary>
		public class FindAreaSelectorItem : FindReplaceItem
		{
			public FindAreaSelectorItem(ClassFindReplaceControl control) : base(control)
			{ }

			public override void Replace()
			{
				try
				{
					ProjectFileItem item;
					DiagramDesigner.Functionality.DesignerItem design;
					App.MainModel.FindBlock(BlockID, false, out item, out design);
					if (item == null || design == null)
						return;

					ToolboxDesigner.Core.ToolboxItemSettings bit = design.Content as ToolboxDesigner.Core.ToolboxItemSettings;
					if (bit == null)
						return;

					this.PushToUndo(item);

					foreach (ToolboxDesigner.Core.Property property in bit.Properties)
					{
						if (property.CaptionName == this.Name)
						{
							property.Value = Control.ThisModel.GetReplaceText(property.Value);
						}
					}

					bit.Update();

					item.Diagram.SelectionService.ClearSelection();
				}
				catch { }
				finally { IsReplaced = true; }
			}
		}
	}
}
