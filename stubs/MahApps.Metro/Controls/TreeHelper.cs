// Stand-in for the MahApps.Metro library: only the members this program uses.
using System.Windows;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Visual-tree search: the first descendant of type T whose Name is childName (any name when
    /// childName is null).
    /// </summary>
    public static class TreeHelper
    {
        public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;
            (parent as FrameworkElement)?.ApplyTemplate();
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found && (childName == null || (child as FrameworkElement)?.Name == childName))
                    return found;
                var inner = FindChild<T>(child, childName);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
