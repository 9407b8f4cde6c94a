// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.ComponentModel.Design;
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// The text of an editor. It edits the editor's text box, so each change is one undo step
    /// there and the caret keeps its place in the text around the change.
    /// </summary>
    public sealed class TextDocument
    {
        readonly TextBox owner;

        internal TextDocument(TextBox owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Services that add-ins share for this document; it answers for IServiceContainer itself.
        /// </summary>
        public IServiceProvider ServiceProvider { get; } = new ServiceContainer();

        internal int TextLength => owner.Text.Length;

        /// <summary>
        /// Raised when what is drawn over the text (such as markers) has changed.
        /// </summary>
        internal event EventHandler RedrawRequested;

        internal void RequestRedraw() => RedrawRequested?.Invoke(this, EventArgs.Empty);

        public void Insert(int offset, string text)
        {
            Replace(offset, 0, text);
        }

        public void Replace(ISegment segment, string text)
        {
            if (segment == null) throw new ArgumentNullException(nameof(segment));
            Replace(segment.Offset, segment.Length, text);
        }

        void Replace(int offset, int length, string text)
        {
            if (offset < 0 || length < 0 || offset + length > TextLength)
                throw new ArgumentOutOfRangeException(nameof(offset), "The segment lies outside the document.");
            text = text ?? "";

            // A caret at or after the replaced text moves with the text after it; one inside it
            // ends up after the new text.
            int caret = owner.CaretIndex;
            if (caret >= offset + length) caret += text.Length - length;
            else if (caret > offset) caret = offset + text.Length;

            owner.Select(offset, length);
            owner.SelectedText = text;
            owner.Select(caret, 0);
        }
    }
}
