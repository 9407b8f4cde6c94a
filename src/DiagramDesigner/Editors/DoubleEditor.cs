/*
 * Nullable double editor: after loading its markup, it hands its input control, its text block and
 * the toolkit's double up-down value property to the editor base.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Editors
{
    public partial class DoubleEditor : NullableEditor<double>
    {

        public DoubleEditor()
        {
            InitializeComponent();

            this.EditableControl = this.InputControl;
            this.TextBlockElement = this.TextBlock;
            this.BindingValueProperty = Xceed.Wpf.Toolkit.PropertyGrid.Editors.PropertyGridEditorDoubleUpDown.ValueProperty;
        }


    }
}
