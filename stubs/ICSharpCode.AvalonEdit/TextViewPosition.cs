// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// A place in the text, as the caret gives it and the text view locates it on screen.
    /// </summary>
    public struct TextViewPosition
    {
        internal TextViewPosition(int offset)
        {
            Offset = offset;
        }

        internal int Offset { get; }
    }
}
