// Stand-in for the MahApps.Metro library: only the members this program uses.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// The styled window of the library; here a plain WPF window.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
