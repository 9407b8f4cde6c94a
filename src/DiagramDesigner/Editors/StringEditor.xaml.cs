/*
 * String property editor that wires a text box grid and text block into the base inline editing,
 * committing through the TextBox Text property.
 */
using System.Windows;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for StringEditor.xaml
    /// </summary>
    public partial class StringEditor : EditorBase<string>
    {
        public StringEditor()
        {
            InitializeComponent();

            // Here the editable control is the surrounding grid, so the base Return and Escape
            // pushes look for a binding on the grid itself.
            EditableControl = TextBoxGrid;
            TextBlockElement = TextBlock;

            DataContext = Value;
            BindingValueProperty = System.Windows.Controls.TextBox.TextProperty;
        }
    }
}
