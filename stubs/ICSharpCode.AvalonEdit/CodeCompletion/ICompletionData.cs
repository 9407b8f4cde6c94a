// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>
    /// One entry of a <see cref="CompletionList"/>.
    /// </summary>
    public interface ICompletionData
    {
        /// <summary>
        /// The icon shown before the entry.
        /// </summary>
        ImageSource Image { get; }

        /// <summary>
        /// The text that the list filters by what the user types.
        /// </summary>
        string Text { get; }

        /// <summary>
        /// What the list shows for the entry.
        /// </summary>
        object Content { get; }

        /// <summary>
        /// The entry's tool tip.
        /// </summary>
        object Description { get; }

        /// <summary>
        /// Puts the entry into the text in place of the segment that the user has typed.
        /// </summary>
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }
}
