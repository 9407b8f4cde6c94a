/*
 * Fills a submenu with one entry per external toolbox listed by the main model each time the
 * control loads. A click queues a block update for that toolbox on the dispatcher. Each entry
 * carries its toolbox settings object in Tag, so the click handler needs no lookup.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Views
{
    public partial class ApplicationToolbarTab2View
    {
        public ApplicationToolbarTab2View()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clearing first keeps repeated Loaded events from stacking duplicate entries.
                MenuUpdateThisCategory.Items.Clear();
                foreach (var item in App.MainModel.Toolbox.ExternalToolboxList)
                {
                    Fluent.MenuItem menu = new Fluent.MenuItem
                    {
                        Header = item.Label,
                        Tag = item
                    };
                    menu.Click += Newmenu_Click;
                    MenuUpdateThisCategory.Items.Add(menu);
                }
            }
            catch
            {
            }
        }

        private void Newmenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Fluent.MenuItem menu = (Fluent.MenuItem)sender;
                // Queued at Background priority, so the update runs after the click handler
                // returns and after higher-priority dispatcher work such as input and rendering.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ToolboxDesigner.Core.ToolboxSettings item = (ToolboxDesigner.Core.ToolboxSettings)menu.Tag;
                    App.MainModel.UpdateBlocks(item.Name, item.FileName);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch
            {
            }
        }
    }
}
