// Stand-in for the MahApps.Metro library: only the members this program uses.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// The styled progress bar of the library; here a plain WPF progress bar.
    /// </summary>
    public class MetroProgressBar : ProgressBar
    {
    }
}
