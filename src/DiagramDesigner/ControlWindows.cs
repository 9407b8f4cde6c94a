using System;
using System.Collections.Generic;
using System.Windows;

namespace DiagramDesigner
{
    /// <summary>
    /// Keeps the open editor windows by the id of the property they edit, so that a second click
    /// on the same property activates its window instead of opening another. A window leaves the
    /// list when it closes.
    /// </summary>
    public class ControlWindows<TWindow> where TWindow : Window
    {
        private readonly Dictionary<string, TWindow> windows = new Dictionary<string, TWindow>();

        public TWindow Get(string id)
        {
            return windows.TryGetValue(id, out TWindow win) ? win : null;
        }

        public void Set(string id, TWindow win)
        {
            windows[id] = win;
            win.Closed += (sender, e) =>
            {
                if (windows.TryGetValue(id, out TWindow current) && current == win) windows.Remove(id);
            };
        }
    }
}
