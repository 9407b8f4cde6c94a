/*
 * Selector property editor with inline editing. Its button opens an OldSelectorWindow whose
 * DataContext is the current Value and which receives the property name. When the editor's
 * DataContext is a PropertyItem on a DynamicProperties object, windows are cached in
 * App.cOldSelectorWindow under object ID plus display name, so a repeat click activates the open
 * window. Otherwise each click opens an untitled, uncached window. The window's ValueProperty is
 * bound two-way to this editor's Value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid;
using ToolboxDesigner.Windows;
using ToolboxDesigner;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for SelectorEditor.xaml
    /// </summary>
    public partial class SelectorEditor : EditorBase<ToolboxDesigner.Core.Selector>
    {
        public SelectorEditor()
        {
            InitializeComponent();

            EditableControl = InputControl;
            TextBlockElement = TextBlock;
            BindingValueProperty = TextBox.TextProperty;
        }

        /// <summary>
        /// If the keyed path throws or cannot resolve its objects, the uncached path below runs
        /// instead.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Nur 1x Öffnen erlauben
            try
            {
                var scrItem = DataContext as PropertyItem;
                if (scrItem != null)
                {
                    var scrObj = scrItem.Instance as ToolboxDesigner.DynamicProperties<string, object>;
                    if (scrObj != null)
                    {
                        // The key is the instance ID concatenated with the display name, for
                        // example "7" and "Target" give "7Target".
                        string id = scrObj.ID + scrItem.DisplayName;
                        OldSelectorWindow win = App.cOldSelectorWindow.Get(id);
                        if (win == null)
                        {
                            win = new OldSelectorWindow();
                            win.Title = scrItem.DisplayName + " - " + Languages.Properties.Resources.EditSelector;
                            win.Owner = App.Current.MainWindow;
                            // The window gets the Value object at open time. Later changes reach
                            // it only through the ValueProperty binding, not through DataContext.
                            win.DataContext = Value;
                            win.PropertyName = GetPropertyName();

                            Binding binding = new Binding("Value");
                            binding.Source = this;
                            binding.Mode = BindingMode.TwoWay;
                            BindingOperations.SetBinding(win, OldSelectorWindow.ValueProperty, binding);

                            // The window is registered before Show, so repeated clicks reuse it.
                            App.cOldSelectorWindow.Set(id, win);
                            win.Show();
                        }
                        else
                        {
                            win.Activate();
                        }
                        return;
                    }
                }

            }
            catch
            {
                /* ignore */
            }

            // Zeige 1 Fenster pro Fenster für altes Editierverhalten
            try
            {
                // Fallback path: no title is set and the window is not cached.
                OldSelectorWindow win = new OldSelectorWindow();
                win.Owner = App.Current.MainWindow;
                win.DataContext = Value;
                win.PropertyName = GetPropertyName();

                Binding binding = new Binding("Value");
                binding.Source = this;
                binding.Mode = BindingMode.TwoWay;
                BindingOperations.SetBinding(win, OldSelectorWindow.ValueProperty, binding);
                win.Show();
            } catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Reads the PropertyItem from the DataContext of the root Grid, not from this control's
        /// own DataContext, and returns an empty string if either is not present.
        /// </summary>
        private string GetPropertyName()
        {
            if (Content is Grid grid && grid.DataContext is PropertyItem propertyItem)
            {
                return propertyItem.PropertyName;
            }

            return "";
        }
    }
}
