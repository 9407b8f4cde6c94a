// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>
    /// The editing surface of a <see cref="TextEditor"/>: a plain WPF text box with the editor's
    /// document, caret and text view.
    /// </summary>
    public class TextArea : TextBox
    {
        TextCompositionEventArgs cancelledInput;

        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            FontFamily = new FontFamily("Consolas");
            Document = new TextDocument(this);
            Caret = new Caret(this);
            TextView = new TextView(this);
            // Handled events too: the text box marks the input handled once it has inserted it.
            AddHandler(TextInputEvent, new TextCompositionEventHandler((s, e) =>
            {
                if (e != cancelledInput) TextEntered?.Invoke(this, e);
            }), true);
        }

        public TextDocument Document { get; }

        public Caret Caret { get; }

        public TextView TextView { get; }

        /// <summary>
        /// Raised before typed text is inserted; a handler that sets Handled keeps it out.
        /// </summary>
        public event TextCompositionEventHandler TextEntering;

        /// <summary>
        /// Raised after typed text has been inserted.
        /// </summary>
        public event TextCompositionEventHandler TextEntered;

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            TextEntering?.Invoke(this, e);
            if (e.Handled) cancelledInput = e;
            else base.OnPreviewTextInput(e);
        }
    }
}
