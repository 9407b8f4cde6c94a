namespace DiagramDesigner.Windows
{
    /// <summary>
    /// The centre document of the dock manager: the designers' tabs, one per open diagram and the
    /// welcome page, bound to the main model's tab list and selection; below them the panel of
    /// the log (0), the variables (1) and the console (2).
    /// </summary>
    public partial class DockCenterWindow : DockingLibrary.DockableContent
    {
        public DockCenterWindow()
        {
            InitializeComponent();

            DataContext = App.MainModel;
            App.DesignersTabControl = this.DesignersTabControl;
            App.MainModel.SelectCenterDownPanel += (sender, index) => CenterDownTabControl.SelectedIndex = index;
        }

        /// <summary>
        /// The panel buttons act on the panel shown; selection changes of the lists inside the
        /// panel bubble up here too and are passed over.
        /// </summary>
        private void CenterDownTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == CenterDownTabControl) App.MainModel.PanelViewIndex = CenterDownTabControl.SelectedIndex;
        }
    }
}
