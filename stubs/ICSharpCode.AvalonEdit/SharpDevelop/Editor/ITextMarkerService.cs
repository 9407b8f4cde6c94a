// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.Collections.Generic;

namespace ICSharpCode.SharpDevelop.Editor
{
  public interface ITextMarkerService
  {
    ITextMarker Create(int startOffset, int length);
    IEnumerable<ITextMarker> TextMarkers { get; }
    void Remove(ITextMarker marker);
    void RemoveAll(Predicate<ITextMarker> predicate);
    IEnumerable<ITextMarker> GetMarkersAtOffset(int offset);
  }

  /// <summary>
  /// Underline styles use bits 0-2 and scroll-bar marks bits 8 and 10-12, so both kinds can be
  /// OR-ed together.
  /// </summary>
  [Flags]
  public enum TextMarkerTypes
  {
    None = 0,
    SquigglyUnderline = 1,
    NormalUnderline = 2,
    DottedUnderline = 4,
    LineInScrollBar = 256,
    ScrollBarRightTriangle = 1024,
    ScrollBarLeftTriangle = 2048,
    CircleInScrollBar = 4096,
  }
}
