/*
 * Shows a watch list of named values in a grid. The grid is backed by the observable Items
 * collection and by the saved name list Settings.Instance.WatchWindowNames. On first load it adds
 * a blank row for each saved name, then overwrites matching rows with the current items from the
 * main model's variable view. Later, AddItem and SetItem replace a row with the same MessageBlock
 * or append a new one and record its name. Size and position are restored by SetPosition and
 * written back to settings on move, resize and closing; IsSetPosition stops those writes while
 * SetPosition itself moves the window.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Logique d'interaction pour WatchWindow.xaml
    /// </summary>
    public partial class WatchWindow : Window
    {
        /// <summary>
        /// Rows shown in the grid. Rows are matched by their MessageBlock string, which is also the
        /// name stored in the settings list.
        /// </summary>
        public ObservableCollection<LogItem> Items { get; set; } = new ObservableCollection<LogItem>();

        /// <summary>
        /// Becomes true in OnClosed and is never reset here, so code holding a reference can tell
        /// this instance has closed.
        /// </summary>
        public bool IsClosed { get; private set; } = false;

        /// <summary>
        /// True only while SetPosition applies a size and location, so the LocationChanged and
        /// SizeChanged handlers do not save those intermediate values.
        /// </summary>
        bool IsSetPosition = false;

        public WatchWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Guards Window_Loaded so the rows are filled only once, even if Loaded fires again.
        /// </summary>
        bool IsLoaded = false;
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsLoaded) return;
            IsLoaded = true;

            // Binding the window to itself lets the XAML bindings resolve against this window's
            // own properties, such as Items.
            this.DataContext = this;

            try
            {
                butSettingDeleteAll.IsChecked = Settings.Instance.WatchWindowDeleteAll;
                butSettingTopMainWindow.IsChecked = Settings.Instance.WatchWindowTopMainWindow;
                FillData();
            }
            catch { }
        }

        /// <summary>
        /// Builds the initial rows in two passes. First it adds placeholders for saved names, then
        /// SetItem overwrites the placeholders that share a MessageBlock with a live item. Live
        /// items with no saved name are dropped, because SetItem never appends.
        /// </summary>
        private void FillData()
        {
            // Read settings 
            try
            {
                Settings s = Settings.Instance;
                // A null name list is replaced by an empty one, so this loop and later Add calls
                // always have a list to work on.
                if (s.WatchWindowNames == null) { s.WatchWindowNames = new List<string>(); }
                foreach (var name in Settings.Instance.WatchWindowNames)
                {
                    // Placeholder rows carry only the name; the text stays empty until a matching
                    // value arrives.
                    Items.Add(new LogItem() { MessageBlock = name, Text = "", MessageType = "",RawObject = null });
                }
            }
            catch { }

            // Get local variables from App.MainModel.VariableViewModel
            try
            {
                var items = App.MainModel.VariableViewModel.GetCurrentItems();
                if(items != null)
                {
                    foreach (var item in items)
                    {
                        // Example: saved names "a" and "b" with current items "b" and "c" give a
                        // blank row "a" and a live row "b". Item "c" is not shown.
                        SetItem(item);
                    }
                }
            }
            catch { }
        }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Saves the rendered ActualWidth and ActualHeight rather than the requested Width
                // and Height.
                Settings.Instance.WatchWindowPosition = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
        }

        /// <summary>
        /// Takes the main window's bounds. With no saved rectangle it uses half the main width and
        /// a height of 600, centred over the main window. Example: main window at 0,0 sized
        /// 1200x900 gives 600x600 at X = 0 + 600 - 300 = 300 and Y = 450 - 300 = 150. Otherwise it
        /// uses the saved rectangle. The finally block clears IsSetPosition even if a step throws.
        /// </summary>
        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            try
            {
                IsSetPosition = true;
                // A System.Drawing.Point holds integers, so both computed and saved coordinates
                // are truncated toward zero.
                System.Drawing.Point position = System.Drawing.Point.Empty;
                double width = this.MinWidth;
                double height = this.MinHeight;
                try
                {
                    if(Settings.Instance.WatchWindowPosition.IsEmpty)
                    {
                        width = MainWidth / 3.0 * 1.5;
                        height = 600;
                        position.X = (int)(MainLeft + (MainWidth / 2.0 - width / 2.0));
                        position.Y = (int)(MainTop + (MainHeight / 2.0 - height / 2.0));
                    }
                    else
                    {
                        width = Settings.Instance.WatchWindowPosition.Width;
                        height = Settings.Instance.WatchWindowPosition.Height;
                        position.X = (int)Settings.Instance.WatchWindowPosition.X;
                        position.Y = (int)Settings.Instance.WatchWindowPosition.Y;
                    }
                }
                catch { }

                // Applied after either branch, so neither a saved size nor a computed size can go
                // below the window's minimum.
                if (width < this.MinWidth) width = this.MinWidth;
                if (height < this.MinHeight) height = this.MinHeight;
                position = ClassSystem.AdjustScreenPosition(position, (int)width, (int)height, 0, 0);

                this.Width = width;
                this.Height = height;
                this.Left = (double)position.X;
                this.Top = (double)position.Y;
            }
            catch { }
            finally { IsSetPosition = false; }
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Skips saving while SetPosition is the one moving the window.
            if (IsSetPosition) return;
            try
            {
                Settings.Instance.WatchWindowPosition = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
            }
            catch { }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsSetPosition) return;
            try
            {
                Settings.Instance.WatchWindowPosition = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
            }
            catch { }
        }

        /// <summary>
        /// Replaces an existing row with the same MessageBlock. Only a new name is appended and
        /// added to the saved name list, which skips duplicates. The grid is refreshed in finally
        /// whether or not anything changed.
        /// </summary>
        internal void AddItem(LogItem logVar)
        {
            try
            {
                if( SetItem(logVar) ) return;

                Items.Add(logVar); // Insert only new items

                // Add to settings list
                Settings s = Settings.Instance;
                if (s.WatchWindowNames == null) { s.WatchWindowNames = new List<string>(); }
                if( !Settings.Instance.WatchWindowNames.Contains( logVar.MessageBlock) )
                {
                    Settings.Instance.WatchWindowNames.Add(logVar.MessageBlock);
                }               
            }
            catch { }
            finally
            {
                varDataGrid.Items.Refresh();
            }
        }

        /// <summary>
        /// Searches linearly for the first row whose MessageBlock equals the new one and replaces
        /// it by index. Returns true on a replacement, and false when no row matches or the search
        /// throws.
        /// </summary>
        internal bool SetItem(LogItem logVar)
        {
            try
            {
                for (int cnt=0;cnt<Items.Count; cnt++)
                { 
                    if( Items[cnt].MessageBlock == logVar.MessageBlock)
                    {
                        Items[cnt] = logVar;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Opens a FormViewLogItem for the row of the first selected cell. The viewer is placed
        /// from this window's bounds and takes on this window's Topmost setting.
        /// </summary>
        private void varDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (varDataGrid.SelectedCells.Count == 0) return;
                var cell = varDataGrid.SelectedCells[0];

                var logVar = cell.Item as LogItem;

                var availableSize = new System.Drawing.Rectangle((int)this.Left, (int)this.Top, (int)this.Width, (int)this.Height);

                var formViewer = new FormViewLogItem();
                formViewer.TopMost = this.Topmost;
                formViewer.SetPosition(availableSize.Left, availableSize.Top, availableSize.Width, availableSize.Height);
                formViewer.Show(logVar);
            }
            catch { }
        }

        // Delete the selected item from the list and from the settings
        private void varDataGrid_PreviewKeyDown(object sender, KeyEventArgs e) 
        {
            try
            {
                // Acts only when the key event targets a DataGridCell, checked by its type name.
                if (e.Device.Target.GetType().Name == "DataGridCell" )
                {
                    if ( e.Key == System.Windows.Input.Key.Delete)
                    {
                        try
                        {
                            if (varDataGrid.SelectedCells.Count == 0) return;
                            var cell = varDataGrid.SelectedCells[0];

                            var logVar = cell.Item as LogItem;
                            if (Settings.Instance.WatchWindowNames.Contains(logVar.MessageBlock))
                            {
                                Settings.Instance.WatchWindowNames.Remove(logVar.MessageBlock);
                            }

                            // Removes the rows whose MessageBlock matches the selected row.
                            for (int cnt = 0; cnt < Items.Count; cnt++)
                            {
                                if (Items[cnt].MessageBlock == logVar.MessageBlock)
                                {
                                    Items.RemoveAt(cnt);
                                }
                            }                                                        
                        }
                        catch { }
                        finally
                        {
                            varDataGrid.Items.Refresh();
                        }
                    }
                }
            }
            catch { }
        }

        private void butDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            DeleteAll();
        }

        private void butSettingDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Flips the checked state in code, then stores it, so the saved setting follows
                // the button.
                butSettingDeleteAll.IsChecked = !butSettingDeleteAll.IsChecked;
                Settings.Instance.WatchWindowDeleteAll = butSettingDeleteAll.IsChecked;
            }
            catch { }
        }

        private void butSettingTopMainWindow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                butSettingTopMainWindow.IsChecked = !butSettingTopMainWindow.IsChecked;
                Settings.Instance.WatchWindowTopMainWindow = butSettingTopMainWindow.IsChecked;
            }
            catch { }
        }

        /// <summary>
        /// Clears the saved names and the rows together, so the settings list and the grid stay in
        /// step.
        /// </summary>
        private void DeleteAll()
        {
            try
            {
                Settings.Instance.WatchWindowNames.Clear();
                Items.Clear();
                varDataGrid.Items.Refresh();
            }
            catch { }
        }
    }
}
