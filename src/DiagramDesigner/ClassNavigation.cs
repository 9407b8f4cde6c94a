/*
 * Keeps a back-and-forward history of diagram tab headers, with IndexDiagram pointing at the
 * current entry. Add records a newly shown tab, unless it is the welcome tab or a navigation move
 * or project opening is in progress. It first drops any forward entries and then moves the cursor
 * to the end. MoveBack and MoveForward shift the cursor by one and return the header there, or
 * null at either end.
 */
using System.Collections.Generic;
using System.Linq;

namespace DiagramDesigner
{
    // Diagram navigation
    public class ClassNavigation
    {
        List<string> ListDiagrams = new List<string>();
        /// <summary>
        /// -1 means no current entry; otherwise it is the position of the current diagram in
        /// ListDiagrams.
        /// </summary>
        int IndexDiagram = -1;


        internal void Add(DiagramDesigner.Models.TabItem curTab)
        {
            try
            {
                if (curTab.IsWelcome) return;
                if (App.MainModel.IsNavigationMove) return;
                if (App.MainModel.IsOpenProject) return;

                string name = curTab.Content.InnerHeader;

                try
                {
                    if (IndexDiagram +1 < ListDiagrams.Count)
                    {
                        // Example: [A, B, C] with the cursor at 0 after two moves back; adding D
                        // removes B and C, giving [A, D] with the cursor at 1.
                        int o = IndexDiagram + 1;
                        ListDiagrams.RemoveRange(o, ListDiagrams.Count - o);
                    }
                }
                catch { }
                

                // Consecutive duplicates are not added, so showing the current diagram again keeps
                // a single entry.
                if(ListDiagrams.LastOrDefault() != name)
                {
                    ListDiagrams.Add(name);                   
                } 

                 IndexDiagram = ListDiagrams.Count - 1;
            }
            catch { }
        }

        internal bool CanBack()
        {
            if (ListDiagrams.Count == 0) return false;
            int newIndex = IndexDiagram - 1;
            // Back is possible only when the cursor is above 0, so at index 0 or -1 it returns
            // false.
            if (newIndex >= 0 && newIndex < ListDiagrams.Count) return true;
            return false;
        }

        internal bool CanForward()
        {
            if (ListDiagrams.Count == 0) return false;
            int newIndex = IndexDiagram + 1;
            if (newIndex >= 0 && newIndex < ListDiagrams.Count) return true;
            return false;
        }

        internal void Clear()
        {
            IndexDiagram = -1;
            ListDiagrams.Clear();
        }

        internal string MoveBack()
        {
            if (ListDiagrams.Count == 0) return null;

            int newIndex = IndexDiagram - 1;
            if(newIndex >= 0 && newIndex < ListDiagrams.Count)
            {
                IndexDiagram = newIndex;
                return ListDiagrams[IndexDiagram];
            }
            return null;
        }

        internal string MoveForward()
        {
            if (ListDiagrams.Count == 0) return null;

            int newIndex = IndexDiagram + 1;
            if (newIndex >= 0 && newIndex < ListDiagrams.Count)
            {
                IndexDiagram = newIndex;
                return ListDiagrams[IndexDiagram];
            }
            return null;
        }


    }
}
