using System.Windows.Forms;

namespace AdvancedControl
{
    /// <summary>
    /// The tab control of the log item viewer (FormViewLogItem): a Windows Forms tab control,
    /// used through its pages and selected tab.
    /// </summary>
    public class CTabControl : TabControl
    {
    }
}
