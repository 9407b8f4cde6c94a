/*
 * Nullable float editor that plugs its XAML up-down control and text block into the base
 * inline-edit behaviour, committing through the float? up-down Value property.
 */
namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for FloatEditor.xaml
    /// </summary>
    public partial class FloatEditor : NullableEditor<float>
    {
        public FloatEditor()
        {
            // InitializeComponent must run first so the named controls exist.
            InitializeComponent();

            DataContext = Value;
            EditableControl = InputControl;
            TextBlockElement = TextBlock;
            BindingValueProperty = Xceed.Wpf.Toolkit.Primitives.UpDownBase<float?>.ValueProperty;
        }
    }
}
