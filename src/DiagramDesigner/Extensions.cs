using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DiagramDesigner
{
    /// <summary>
    /// Extension methods that the program calls on strings and bitmaps. (ToInt32, ToBase64,
    /// FromBase64, Decrypt and GetNameWithoutExtension are ClassSystem's own helpers.)
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Shows the wait cursor over the whole window while it works (true) and the normal one
        /// again after (false), as a Windows Forms form's UseWaitCursor does.
        /// </summary>
        public static void UseWaitCursor(this System.Windows.Window window, bool value)
        {
            window.Cursor = value ? System.Windows.Input.Cursors.Wait : null;
            window.ForceCursor = value;
        }

        /// <summary>
        /// The window that holds the element, as the owner of a dialog opened from it.
        /// </summary>
        public static System.Windows.Window GetWindow(this System.Windows.DependencyObject element) => System.Windows.Window.GetWindow(element);

        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);

        /// <summary>
        /// Cuts the text to at most maxLength characters.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// The lines of the text, whatever its line ends (CR LF, LF or CR).
        /// </summary>
        public static IEnumerable<string> GetLines(this string text)
        {
            if (text == null)
                yield break;

            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    yield return line;
            }
        }

        /// <summary>
        /// The address part of an end point text: "10.0.0.5:50123" gives "10.0.0.5",
        /// "[::1]:50123" gives "::1".
        /// </summary>
        public static string GetIP(this string endPoint)
        {
            if (endPoint.IsEmpty())
                return endPoint;

            if (endPoint.StartsWith("["))
            {
                int close = endPoint.IndexOf(']');
                return close > 0 ? endPoint.Substring(1, close - 1) : endPoint;
            }

            int colon = endPoint.LastIndexOf(':');
            // More than one colon without brackets is a bare IPv6 address with no port.
            if (colon < 0 || endPoint.IndexOf(':') != colon)
                return endPoint;
            return endPoint.Substring(0, colon);
        }

        /// <summary>
        /// The error as one line of text after "Error: ": its message, then the messages of its
        /// inner errors, e.g. "Error: Access denied : The file is in use".
        /// </summary>
        public static string toString(this Exception ex)
        {
            var text = new System.Text.StringBuilder("Error: ").Append(ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                text.Append(" : ").Append(inner.Message);
            return text.ToString();
        }

        /// <summary>
        /// The bitmap as a frozen WPF image, through its PNG bytes.
        /// </summary>
        public static ImageSource ToImageSource(this Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
