/*
 * Builds the docking layout of the home view. On load it reads the saved widths and states of the
 * left and right dock panes from the settings singleton and clamps them to usable values, then
 * shows those two panes and a centre pane in mainDockManager. SaveSetting writes the panes'
 * current width and state back, so it reports real values only after the load handler has run. The
 * first instance constructed registers itself in App.HomeView.
 */
using System.Windows;
using System.Windows.Controls;
using DiagramDesigner.Windows;
using DockingLibrary;

namespace DiagramDesigner.Views
{
    public partial class HomeView : UserControl
    {

        /// <summary>
        /// The left and right panes are created with the view and kept in fields, so SaveSetting
        /// can read their current width and state later.
        /// </summary>
        public DockLeftWindow dockLeftWindow = new DockLeftWindow();
        public DockRightWindow dockRightWindow = new DockRightWindow();

        public HomeView()
        {
            InitializeComponent();
            // Only the first instance is stored; a later HomeView leaves the existing App.HomeView
            // reference in place.
            if (App.HomeView == null)
                App.HomeView = this;
        }
        private void DiagramDesignerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            mainDockManager.ParentWindow = null;
            mainDockManager.IsDarkTheme = Infrastructure.Settings.Instance.IsDarkTheme;

            double dockLeftWindowWidth = Infrastructure.Settings.Instance.DockLeftWindowWidth;
            PaneState dockLeftWindowState = (PaneState)Infrastructure.Settings.Instance.DockLeftWindowState;
            // Widths below 320 are treated as unusable and replaced with 328; for example, a
            // stored 0 opens at 328, while a stored 320 is kept.
            if (dockLeftWindowWidth < 320)
                dockLeftWindowWidth = 328;
            // Any stored state other than AutoHide or DockableSecond falls back to DockableSecond,
            // so only these two states are ever restored.
            if (dockLeftWindowState != PaneState.AutoHide && dockLeftWindowState != PaneState.DockableSecond)
                dockLeftWindowState = PaneState.DockableSecond;

            double dockRightWindowWidth = Infrastructure.Settings.Instance.DockRightWindowWidth;
            PaneState dockRightWindowState = (PaneState)Infrastructure.Settings.Instance.DockRightWindowState;
            if (dockRightWindowWidth < 305)
                dockRightWindowWidth = 310;
            if (dockRightWindowState != PaneState.AutoHide && dockRightWindowState != PaneState.DockableSecond)
                dockRightWindowState = PaneState.DockableSecond;

            dockLeftWindow.DockManager = mainDockManager;
            dockLeftWindow.DockStyle = Dock.Left;
            dockLeftWindow.InitialWidth = dockLeftWindowWidth;
            dockLeftWindow.Title = Languages.Properties.Resources.TitleDockLeftWindow;
            // The pane is docked first, and AutoHide is applied afterwards only when that was the
            // saved state.
            dockLeftWindow.Show();
            if (dockLeftWindowState == PaneState.AutoHide)
                dockLeftWindow.AutoHide();

            dockRightWindow.DockManager = mainDockManager;
            dockRightWindow.DockStyle = Dock.Right;
            dockRightWindow.InitialWidth = dockRightWindowWidth;
            dockRightWindow.Title = Languages.Properties.Resources.TitleDockRightWindow;
            dockRightWindow.Show();
            if (dockRightWindowState == PaneState.AutoHide)
                dockRightWindow.AutoHide();

            // The centre pane is not kept in a field, so its layout is never saved.
            DockCenterWindow dockCenter = new DockCenterWindow();
            dockCenter.DockManager = mainDockManager;
            dockCenter.Title = "";
            dockCenter.Show();

        }

        internal void CanOpenDock(bool canOpen)
        {
            mainDockManager.CanOpenDockWindow = canOpen;
        }

        public void SaveSetting()
        {
            try
            {
                // States are stored as ints, matching the cast used when they are read back on
                // load. An exception ends the save silently: values already written stay, and the
                // rest keep their earlier settings.
                Infrastructure.Settings.Instance.DockLeftWindowWidth = dockLeftWindow.CurrentWidth;
                Infrastructure.Settings.Instance.DockLeftWindowState = (int)dockLeftWindow.CurrentState;

                Infrastructure.Settings.Instance.DockRightWindowWidth = dockRightWindow.CurrentWidth;
                Infrastructure.Settings.Instance.DockRightWindowState = (int)dockRightWindow.CurrentState;
            }
            catch
            {
            }
        }

    }
}
