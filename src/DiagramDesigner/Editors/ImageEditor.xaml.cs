/*
 * Image property editor with inline editing. Its button opens an ImageWindow bound two-way to
 * Value.
 */
using System.Windows;
using Xceed.Wpf.Toolkit.PropertyGrid;
using System.Windows.Controls;
using System.Windows.Data;
using ToolboxDesigner.Windows;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for ImageEditor.xaml
    /// </summary>
    public partial class ImageEditor : EditorBase<ToolboxDesigner.Core.ImageType>
    {
        public ImageEditor()
        {
            InitializeComponent();

            EditableControl = InputControl;
            TextBlockElement = TextBlock;
            BindingValueProperty = TextBox.TextProperty;
        }

        /// <summary>
        /// Unlike the expression and selector editors, this opens a new uncached window on every
        /// click, always owned by the main window. Any exception is swallowed, so a failure opens
        /// no window.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ImageWindow win = new ImageWindow(Value);
                win.Owner = App.Current.MainWindow;

                Binding binding = new Binding("Value");
                binding.Source = this;
                binding.Mode = BindingMode.TwoWay;
                // Edits in the window flow back to Value and then through the base binding to the
                // property.
                BindingOperations.SetBinding(win, ImageWindow.ValueProperty, binding);
                win.Show();
            } catch
            {
                /* ignore */
            }
        }
    }
}
