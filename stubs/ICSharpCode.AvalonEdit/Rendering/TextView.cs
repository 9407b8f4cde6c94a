// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering
{
    /// <summary>
    /// The view of a <see cref="TextArea"/>: a layer over the text box that locates text on screen
    /// and lets the background renderers draw over the visible text.
    /// </summary>
    public class TextView : Adorner
    {
        readonly TextArea textArea;

        internal TextView(TextArea textArea) : base(textArea)
        {
            this.textArea = textArea;
            IsHitTestVisible = false;
            textArea.Loaded += (s, e) =>
            {
                if (VisualParent == null) AdornerLayer.GetAdornerLayer(textArea)?.Add(this);
            };
            textArea.Unloaded += (s, e) => (VisualParent as AdornerLayer)?.Remove(this);
            textArea.TextChanged += (s, e) => InvalidateVisual();
            textArea.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => InvalidateVisual()));
            textArea.Document.RedrawRequested += (s, e) => InvalidateVisual();
        }

        public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

        /// <summary>
        /// Kept for the add-ins that colour text; the text box draws all text in one colour.
        /// </summary>
        public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();

        /// <summary>
        /// Where a position of the text is drawn, relative to the text area.
        /// </summary>
        public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
        {
            Rect rect = textArea.GetRectFromCharacterIndex(position.Offset);
            return new Point(rect.Left, rect.Bottom);
        }

        /// <summary>
        /// The rectangles that a segment covers, one for each line it lies on, relative to the text area.
        /// </summary>
        internal IEnumerable<Rect> GetRectsForSegment(ISegment segment)
        {
            string text = textArea.Text;
            int end = Math.Min(segment.Offset + segment.Length, text.Length);
            Rect line = Rect.Empty;
            for (int i = Math.Max(0, segment.Offset); i < end; i++)
            {
                if (text[i] == '\r' || text[i] == '\n') continue;
                Rect leading = textArea.GetRectFromCharacterIndex(i);
                Rect trailing = textArea.GetRectFromCharacterIndex(i, true);
                if (leading.IsEmpty || trailing.IsEmpty) continue;
                var glyph = new Rect(new Point(leading.Left, leading.Top), new Point(trailing.Right, leading.Bottom));
                if (!line.IsEmpty && Math.Abs(line.Top - glyph.Top) > 0.5)
                {
                    yield return line;
                    line = Rect.Empty;
                }
                line.Union(glyph);
            }
            if (!line.IsEmpty) yield return line;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Drawing stays inside the text box's viewport, off its border and scroll bars.
            bool clipped = false;
            if (textArea.Template?.FindName("PART_ContentHost", textArea) is ScrollViewer host && host.IsDescendantOf(textArea))
            {
                Rect viewport = host.TransformToAncestor(textArea).TransformBounds(new Rect(0, 0, host.ViewportWidth, host.ViewportHeight));
                drawingContext.PushClip(new RectangleGeometry(viewport));
                clipped = true;
            }
            foreach (IBackgroundRenderer renderer in BackgroundRenderers)
                renderer.Draw(this, drawingContext);
            if (clipped) drawingContext.Pop();
        }
    }

    /// <summary>
    /// Draws over the text of a <see cref="TextView"/>.
    /// </summary>
    public interface IBackgroundRenderer
    {
        void Draw(TextView textView, DrawingContext drawingContext);
    }

    /// <summary>
    /// Changes how the text of lines is drawn.
    /// </summary>
    public interface IVisualLineTransformer
    {
    }

    /// <summary>
    /// Which height of a line <see cref="TextView.GetVisualPosition"/> gives.
    /// </summary>
    public enum VisualYPosition
    {
        LineBottom,
    }
}
