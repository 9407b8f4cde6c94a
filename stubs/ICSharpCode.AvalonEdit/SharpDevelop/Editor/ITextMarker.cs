// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System.Windows.Media;

namespace ICSharpCode.SharpDevelop.Editor
{
  /// <summary>
  /// A stretch of text that an <see cref="ITextMarkerService"/> marks, and how it is drawn.
  /// </summary>
  public interface ITextMarker
  {
    TextMarkerTypes MarkerTypes { get; set; }
    Color MarkerColor { get; set; }
  }
}
