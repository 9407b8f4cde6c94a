using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// The selection of one canvas: blocks and links, in the order they were selected. A block
    /// that belongs to a group is selected together with its whole group.
    /// </summary>
    public class SelectionService
    {
        private readonly DesignerCanvas designerCanvas;

        public SelectionService(DesignerCanvas canvas)
        {
            designerCanvas = canvas;
        }

        public List<ISelectable> CurrentSelection { get; } = new List<ISelectable>();

        /// <summary>
        /// Set by a block or link that has just selected itself on mouse-down, so the canvas does
        /// not clear that selection or start a rubber band for the same press. The canvas resets
        /// it when the press ends.
        /// </summary>
        public bool SelectedBlocking { get; set; }

        internal void SelectItem(ISelectable item)
        {
            ClearSelection();
            AddToSelection(item);
        }

        internal void AddToSelection(ISelectable item)
        {
            if (item is IGroupable groupable)
            {
                foreach (ISelectable member in GetGroupMembers(groupable).OfType<ISelectable>())
                {
                    member.IsSelected = true;
                    if (!CurrentSelection.Contains(member)) CurrentSelection.Add(member);
                }
            }
            else if (item != null)
            {
                item.IsSelected = true;
                if (!CurrentSelection.Contains(item)) CurrentSelection.Add(item);
            }
            DesignerCanvas.ShowSelectionInPropertyGrid();
        }

        internal void RemoveFromSelection(ISelectable item)
        {
            if (item is IGroupable groupable)
            {
                foreach (ISelectable member in GetGroupMembers(groupable).OfType<ISelectable>())
                {
                    member.IsSelected = false;
                    CurrentSelection.Remove(member);
                }
            }
            else if (item != null)
            {
                item.IsSelected = false;
                CurrentSelection.Remove(item);
            }
            DesignerCanvas.ShowSelectionInPropertyGrid();
        }

        internal void ClearSelection()
        {
            foreach (ISelectable item in CurrentSelection) item.IsSelected = false;
            CurrentSelection.Clear();
            DesignerCanvas.ShowSelectionInPropertyGrid();
        }

        /// <summary>
        /// Selects every block and link that is shown; blocks hidden inside a collapsed container
        /// stay unselected.
        /// </summary>
        internal void SelectAll()
        {
            SelectAll(true);
        }

        /// <summary>
        /// Selects every block and link, hidden ones included, so a template copies the whole
        /// diagram.
        /// </summary>
        internal void SelectAllForTemplate()
        {
            SelectAll(false);
        }

        private void SelectAll(bool onlyVisible)
        {
            ClearSelection();
            foreach (UIElement element in designerCanvas.Children)
            {
                if (!(element is ISelectable selectable)) continue;
                if (onlyVisible && element.Visibility != Visibility.Visible) continue;
                selectable.IsSelected = true;
                CurrentSelection.Add(selectable);
            }
            DesignerCanvas.ShowSelectionInPropertyGrid();
        }

        internal bool Contains(ISelectable item)
        {
            return CurrentSelection.Contains(item);
        }

        /// <summary>
        /// The single selected block, or null when the selection is empty, holds more than one
        /// element, or is a link.
        /// </summary>
        internal DesignerItem GetSelectedDesignItem()
        {
            if (CurrentSelection.Count != 1) return null;
            return CurrentSelection[0] as DesignerItem;
        }

        internal Connection GetSelectedConnection()
        {
            if (CurrentSelection.Count != 1) return null;
            return CurrentSelection[0] as Connection;
        }

        /// <summary>
        /// The item's whole group: its topmost group item and every item below that one, the item
        /// itself included. An ungrouped item is its own group.
        /// </summary>
        internal List<IGroupable> GetGroupMembers(IGroupable item)
        {
            List<IGroupable> list = designerCanvas.Children.OfType<IGroupable>().ToList();
            IGroupable root = GetRoot(list, item);
            return GetGroupMembers(list, root);
        }

        private static IGroupable GetRoot(List<IGroupable> list, IGroupable node)
        {
            HashSet<Guid> visited = new HashSet<Guid>();
            while (node.ParentID != Guid.Empty && visited.Add(node.ID))
            {
                IGroupable parent = list.FirstOrDefault(i => i.ID == node.ParentID);
                if (parent == null) break;
                node = parent;
            }
            return node;
        }

        private static List<IGroupable> GetGroupMembers(List<IGroupable> list, IGroupable parent)
        {
            List<IGroupable> groupMembers = new List<IGroupable> { parent };
            for (int i = 0; i < groupMembers.Count; i++)
            {
                Guid id = groupMembers[i].ID;
                foreach (IGroupable child in list.Where(node => node.ParentID == id))
                {
                    if (!groupMembers.Contains(child)) groupMembers.Add(child);
                }
            }
            return groupMembers;
        }
    }
}
