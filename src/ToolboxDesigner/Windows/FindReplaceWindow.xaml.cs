/*
 * Find-and-replace dialog with a starting size of 500 by 450. When it closes, it saves the
 * find/replace settings, clears the application's reference to this window and the main model's
 * current find block, and activates the main window. Errors in those steps are swallowed, so
 * base.OnClosed still runs.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;

namespace ToolboxDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для FindReplaceWindow.xaml
    /// </summary>
    public partial class FindReplaceWindow : MetroWindow
    {
        public FindReplaceWindow()
        {
            InitializeComponent();

            Width = 500;
            Height = 450;
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                DiagramDesigner.App.modelFindReplace.SaveSetting();
                DiagramDesigner.App.windowFindReplace = null;
                DiagramDesigner.App.MainModel.ClearCurrentFindBlock();                
                Application.Current.MainWindow.Activate();
            }
            catch { }

            base.OnClosed(e);
        }
    }
}
