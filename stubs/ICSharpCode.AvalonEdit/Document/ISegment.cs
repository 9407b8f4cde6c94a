// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// A stretch of the text: where it starts and how many characters it spans.
    /// </summary>
    public interface ISegment
    {
        int Offset { get; }

        int Length { get; }
    }

    internal sealed class Segment : ISegment
    {
        public Segment(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }

        public int Length { get; }
    }
}
