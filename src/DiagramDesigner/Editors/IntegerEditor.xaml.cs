/*
 * Nullable int editor that wires its up-down grid and text block into the base inline editing,
 * committing through the int? up-down Value property.
 */
namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for IntegerEditor.xaml
    /// </summary>
    public partial class IntegerEditor : NullableEditor<int>
    {
        public IntegerEditor()
        {
            InitializeComponent();
            DataContext = Value;
            EditableControl = LongUpDownGrid;
            TextBlockElement = TextBlock;
            BindingValueProperty = Xceed.Wpf.Toolkit.Primitives.UpDownBase<int?>.ValueProperty;
        }
    }
}
