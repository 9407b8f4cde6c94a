/*
 * Expression property editor that keeps the base inline editing and adds a button that opens an
 * ExpressionWindow bound two-way to Value. When the editor's DataContext is a PropertyItem whose
 * instance is a DynamicProperties object, windows are cached in App.cExpressionWindow under the
 * object's ID plus the property's display name, so each property has at most one open window.
 * Otherwise each click opens a new uncached window.
 */
using System.Windows;
using Xceed.Wpf.Toolkit.PropertyGrid;
using System.Windows.Controls;
using System.Windows.Data;
using ToolboxDesigner.Windows;
using ToolboxDesigner;
using ToolboxDesigner.Core;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for ExpressionEditor.xaml
    /// </summary>
    public partial class ExpressionEditor : EditorBase<ToolboxDesigner.Core.Expression>
    {
        public ExpressionEditor()
        {
            InitializeComponent();

            // These assignments supply the controls the base class shows, hides and commits
            // through.
            EditableControl = InputControl;
            TextBlockElement = TextBlock;
            BindingValueProperty = TextBox.TextProperty;
        }

        /// <summary>
        /// If the keyed path cannot resolve a PropertyItem and instance, or throws, control falls
        /// through to the uncached path. A failure after partial work can therefore still open a
        /// second window.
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
                        // For example, ID "7" and display name "Condition" give the key
                        // "7Condition".
                        string id = scrObj.ID + scrItem.DisplayName;
                        ExpressionWindow win = App.cExpressionWindow.Get(id);
                        if (win == null)
                        {
                            win = new ExpressionWindow(Value);
                            win.Title = scrItem.DisplayName + " - " + Languages.Properties.Resources.EditExpression;
                            if (Settings.Instance.ExpressionWindowUseOwner)
                            {
                                win.Owner = App.Current.MainWindow;
                            }

                            Binding binding = new Binding("Value");
                            binding.Source = this;
                            binding.Mode = BindingMode.TwoWay;
                            // Two-way binding sends edits made in the window to this editor's
                            // Value, which then passes them through the base binding to the
                            // PropertyItem.
                            BindingOperations.SetBinding(win, ExpressionWindow.ValueProperty, binding);

                            // The window is registered before Show, so a repeated click finds it
                            // and activates it instead of creating another.
                            App.cExpressionWindow.Set(id, win);
                            win.Show();
                        }
                        else
                        {
                            win.Activate();
                        }
                        return;
                    }
                }

            } catch
            {
                /* ignore */
            }

            // Zeige 1 Fenster pro Fenster für altes Editierverhalten
            try
            {
                // Fallback window with no cache key and a generic title.
                ExpressionWindow win = new ExpressionWindow(Value);
                win.Title = Languages.Properties.Resources.EditExpression;
                if (Settings.Instance.ExpressionWindowUseOwner)
                {
                    win.Owner = App.Current.MainWindow;
                }

                Binding binding = new Binding("Value");
                binding.Source = this;
                binding.Mode = BindingMode.TwoWay;
                BindingOperations.SetBinding(win, ExpressionWindow.ValueProperty, binding);
                win.Show();
            } catch
            {
                /* ignore */
            }
        }
    }
}
