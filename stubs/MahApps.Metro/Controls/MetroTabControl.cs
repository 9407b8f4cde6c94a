// Stand-in for the MahApps.Metro library: only the members this program uses.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// The styled tab control of the library; here a plain WPF tab control.
    /// </summary>
    public class MetroTabControl : TabControl
    {
    }

    /// <summary>
    /// A tab of <see cref="MetroTabControl"/>; here a plain WPF tab item.
    /// </summary>
    public class MetroTabItem : TabItem
    {
    }
}
