using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Eine Benutzersteuerelement, dass die Diagramm-Toolbar-Implementiert
    /// </summary>
    public partial class ApplicationToolbarTab1View : UserControl
    {
        /// <summary>
        /// Initialisierung
        /// </summary>
        public ApplicationToolbarTab1View()
        {
            // The toolbar groups (file, navigation, capture, debug, additionally, help) are all
            // declared in XAML; this class adds no behaviour of its own.
            InitializeComponent();
        }
    }
}
