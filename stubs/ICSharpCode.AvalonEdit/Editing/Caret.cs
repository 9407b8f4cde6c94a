// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System.Windows;

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>
    /// The caret of a <see cref="TextArea"/>.
    /// </summary>
    public class Caret
    {
        readonly TextArea textArea;

        internal Caret(TextArea textArea)
        {
            this.textArea = textArea;
        }

        public TextViewPosition Position => new TextViewPosition(textArea.CaretIndex);

        /// <summary>
        /// The caret's rectangle, relative to the text area.
        /// </summary>
        public Rect CalculateCaretRectangle()
        {
            return textArea.GetRectFromCharacterIndex(textArea.CaretIndex);
        }
    }
}
