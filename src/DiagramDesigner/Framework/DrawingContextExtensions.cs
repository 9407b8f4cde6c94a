using System.Windows;
using System.Windows.Media;

namespace DiagramDesigner.Framework
{
    public static class DrawingContextExtensions
    {
        /// <summary>
        /// Fills the area from the origin to size with the brush, so what was drawn before is
        /// covered.
        /// </summary>
        public static void Clear(this DrawingContext drawingContext, Brush brush, Size size)
        {
            drawingContext.DrawRectangle(brush, null, new Rect(size));
        }
    }
}
