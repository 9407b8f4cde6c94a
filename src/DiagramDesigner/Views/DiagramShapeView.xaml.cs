using System.Windows.Controls;
using DiagramDesigner.Infrastructure;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Zeichnkt ein Block der Diagrammhilfe
    /// </summary>
    public partial class DiagramShapeView : UserControl
    {
        /// <summary>
        /// Initialisierung
        /// </summary>
        public DiagramShapeView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Speichert einen Text beim Verlasen
        /// vom Editor
        /// </summary>
        string text;

        /// <summary>
        /// Sichtbarkeit des Textes wurde verändert
        /// </summary>
        private void Box_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // The text is taken when the editor becomes visible and compared when it hides, so the
            // canvas is told of a change only when the edit altered the text.
            if (Box.Visibility == System.Windows.Visibility.Visible)
            {
                Box.CaretIndex = Box.Text.Length;
                text = Box.Text;
            }
            else if (text != Box.Text)
            {
                // Assumes the block sits inside a DesignerCanvas; otherwise FindParent's result is
                // used with no check and this handler throws.
                Functionality.DesignerCanvas designer = this.FindParent<Functionality.DesignerCanvas>();
                designer.OnChildrenChanged(this, null);
            }
        }
        /// <summary>
        /// Taste wurde gedrückt
        /// </summary>
        private void Box_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }
    }
}
