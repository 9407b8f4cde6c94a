using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Anzeige der Diagrammbilder
    /// </summary>
    public partial class DiagramView : UserControl
    {
        /// <summary>
        /// Initalisierung
        /// </summary>
        public DiagramView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Selects the block that was to be selected once the diagram is shown.
        /// </summary>
        private void diagram_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                (DataContext as ViewModels.DiagramViewModel)?.OnViewLoadedCommand.Execute(null);
            }
            catch { }
        }
        /// <summary>
        /// Nur zum Rechts-Klickmenü
        /// höhlt er die aktuelle Koordinate
        /// (aktuelle Mausposition)
        /// </summary>
        private void diagram_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // The cursor position is stored before the menu shows, so menu commands can place
                // new items where the right-click happened; the coordinates are relative to this
                // control.
                App.MainModel.ContextMenuLocation = new Point(e.CursorLeft, e.CursorTop);
            }
            catch { }
        }
    }
}
