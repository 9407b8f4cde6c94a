/*
 * Serializable records for project files and links, plus list types that keep project tree items
 * ordered by display name on every Add. These Add methods hide List.Add with new, so the ordering
 * and the reference de-duplication apply only when called through these types. Adding through a
 * List<T> reference, Insert or AddRange skips them.
 */
using System;
using System.Collections.Generic;

namespace DiagramDesigner.ViewModels
{
	/// <summary>
	/// Persisted state of a ProjectFileItem, using the same names for the main flag and the tab
	/// state.
	/// </summary>
	internal class ProjectFileObject
    {
        public string RelativePath { get; set; } = "";
        public bool Main { get; set; } = false;
        public bool Showing { get; set; } = false;
        public bool Pinned { get; set; } = false;
        public int TabIndexOrder { get; set; } = 0;
    }

    /// <summary>
    /// Persisted state of a ProjectLinkItem; its path is absolute rather than relative.
    /// </summary>
    internal class ProjectLinkObject
    {
        public string AbsolutePath { get; set; } = "";
        public string UrlLink { get; set; } = "";
        public bool UrlLinkUpdateOpenProject { get; set; } = false;
        public bool UrlLinkUpdatePublish { get; set; } = false;
        public bool Showing { get; set; } = false;
        public bool Pinned { get; set; } = false;
        public int TabIndexOrder { get; set; } = 0;
    }

    internal class ReferencesItemCollection : List<ReferencesItem>
    {
        /// <summary>
        /// An item whose ItemValue is already present is ignored. Otherwise the list is re-sorted
        /// by DisplayName, with null items first.
        /// </summary>
        public new void Add(ReferencesItem item)
        {
            for (int i = 0; i < Count; i++) if (this[i].ItemValue == item.ItemValue) return;
            base.Add(item);
            Sort(SortItems);
        }
        private int SortItems(ReferencesItem x, ReferencesItem y)
        {
            if (x == null) return -1;
            else if (y == null) return 1;
            else return x.DisplayName.CompareTo(y.DisplayName);
        }
    }
    internal class ProjectFolderItemCollection : List<ProjectFolderItem>
    {
        public new void Add(ProjectFolderItem item)
        {
            base.Add(item);
            SortInternal();
        }
        /// <summary>
        /// Swaps out-of-order neighbours with Reverse(i, 2) and sets i to -1 so the loop restarts
        /// from index 0. It returns once a full pass finds no pair out of order. Example: c, a, b
        /// becomes a, c, b, restarts, then becomes a, b, c.
        /// </summary>
        private void SortInternal()
        {
            for (int i = 0; i < Count; i++)
            {
                if (i + 1 >= Count) return;
                if (this[i].DisplayName.CompareTo(this[i + 1].DisplayName) > 0)
                {
                    Reverse(i, 2);
                    i = -1;
                }
            }
        }
    }
    internal class ProjectFileItemCollection : List<ProjectFileItem>
    {
        public new void Add(ProjectFileItem item)
        {
            base.Add(item);
            SortInternal();
        }
        /// <summary>
        /// Same adjacent-swap ordering by DisplayName as ProjectFolderItemCollection.
        /// </summary>
        private void SortInternal()
        {
            for (int i = 0; i < Count; i++)
            {
                if (i + 1 >= Count) return;
                if (this[i].DisplayName.CompareTo(this[i + 1].DisplayName) > 0)
                {
                    Reverse(i, 2);
                    i = -1;
                }
            }
        }
    }
    internal class ProjectLinkItemCollection : List<ProjectLinkItem>
    {
        public new void Add(ProjectLinkItem item)
        {
            base.Add(item);
            SortInternal();
        }
        /// <summary>
        /// Same adjacent-swap ordering by DisplayName as ProjectFolderItemCollection.
        /// </summary>
        private void SortInternal()
        {
            for (int i = 0; i < Count; i++)
            {
                if (i + 1 >= Count) return;
                if (this[i].DisplayName.CompareTo(this[i + 1].DisplayName) > 0)
                {
                    Reverse(i, 2);
                    i = -1;
                }
            }
        }
    }
}
