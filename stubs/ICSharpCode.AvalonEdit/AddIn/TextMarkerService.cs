// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.SharpDevelop.Editor;

namespace ICSharpCode.AvalonEdit.AddIn
{
    /// <summary>
    /// Holds the markers of a document and, as a background renderer of its text view, draws
    /// their underlines under the marked text.
    /// </summary>
    public sealed class TextMarkerService : IBackgroundRenderer, IVisualLineTransformer, ITextMarkerService
    {
        const TextMarkerTypes Underlines = TextMarkerTypes.SquigglyUnderline | TextMarkerTypes.NormalUnderline | TextMarkerTypes.DottedUnderline;

        readonly TextDocument document;
        readonly List<TextMarker> markers = new List<TextMarker>();

        public TextMarkerService(TextDocument document)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public IEnumerable<ITextMarker> TextMarkers => markers;

        public ITextMarker Create(int startOffset, int length)
        {
            if (startOffset < 0 || length < 0 || startOffset + length > document.TextLength)
                throw new ArgumentOutOfRangeException(nameof(startOffset), "The marker lies outside the document.");
            var marker = new TextMarker(document, startOffset, length);
            markers.Add(marker);
            document.RequestRedraw();
            return marker;
        }

        public void Remove(ITextMarker marker)
        {
            if (marker is TextMarker textMarker && markers.Remove(textMarker)) document.RequestRedraw();
        }

        public void RemoveAll(Predicate<ITextMarker> predicate)
        {
            if (markers.RemoveAll(marker => predicate(marker)) > 0) document.RequestRedraw();
        }

        public IEnumerable<ITextMarker> GetMarkersAtOffset(int offset)
        {
            return markers.Where(marker => marker.Offset <= offset && offset <= marker.Offset + marker.Length).ToList();
        }

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            foreach (TextMarker marker in markers)
            {
                if ((marker.MarkerTypes & Underlines) == 0) continue;
                var pen = new Pen(new SolidColorBrush(marker.MarkerColor), 1);
                if ((marker.MarkerTypes & TextMarkerTypes.DottedUnderline) != 0) pen.DashStyle = DashStyles.Dot;
                pen.Freeze();
                foreach (Rect rect in textView.GetRectsForSegment(marker))
                {
                    if ((marker.MarkerTypes & TextMarkerTypes.SquigglyUnderline) != 0)
                        drawingContext.DrawGeometry(null, pen, Squiggle(rect));
                    else
                        drawingContext.DrawLine(pen, rect.BottomLeft, rect.BottomRight);
                }
            }
        }

        /// <summary>
        /// A zigzag along the bottom of the rectangle, 2 pixels high with 2-pixel steps.
        /// </summary>
        static StreamGeometry Squiggle(Rect rect)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                double bottom = rect.Bottom, top = rect.Bottom - 2;
                context.BeginFigure(new Point(rect.Left, bottom), false, false);
                int step = 0;
                for (double x = rect.Left + 2; x <= rect.Right + 1; x += 2, step++)
                    context.LineTo(new Point(x, step % 2 == 0 ? top : bottom), true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        sealed class TextMarker : ITextMarker, ISegment
        {
            readonly TextDocument document;
            TextMarkerTypes markerTypes;
            Color markerColor;

            public TextMarker(TextDocument document, int offset, int length)
            {
                this.document = document;
                Offset = offset;
                Length = length;
            }

            public int Offset { get; }

            public int Length { get; }

            public TextMarkerTypes MarkerTypes
            {
                get => markerTypes;
                set
                {
                    markerTypes = value;
                    document.RequestRedraw();
                }
            }

            public Color MarkerColor
            {
                get => markerColor;
                set
                {
                    markerColor = value;
                    document.RequestRedraw();
                }
            }
        }
    }
}
