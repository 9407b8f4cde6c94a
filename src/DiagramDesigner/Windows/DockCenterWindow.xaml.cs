namespace DiagramDesigner.Windows
{
    /// <summary>
    /// The centre document of the dock manager: the designers' tabs, one per open diagram and the
    /// welcome page, bound to the main model's tab list and selection.
    /// </summary>
    public partial class DockCenterWindow : DockingLibrary.DockableContent
    {
        public DockCenterWindow()
        {
            InitializeComponent();

            DataContext = App.MainModel;
            App.DesignersTabControl = this.DesignersTabControl;
        }
    }
}
