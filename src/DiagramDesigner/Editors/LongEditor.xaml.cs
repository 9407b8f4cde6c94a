/*
 * Nullable long editor that wires its up-down grid and text block into the base inline editing,
 * committing through the long? up-down Value property.
 */
namespace DiagramDesigner.Editors
{
    /// <summary>
    /// Interaction logic for LongEditor.xaml
    /// </summary>
    public partial class LongEditor : NullableEditor<long>
    {
        public LongEditor()
        {
            InitializeComponent();
            DataContext = Value;
            EditableControl = LongUpDownGrid;
            TextBlockElement = TextBlock;
            BindingValueProperty = Xceed.Wpf.Toolkit.Primitives.UpDownBase<long?>.ValueProperty;
        }
    }
}
