// Test-side stand-ins for the two WPF value types that Infrastructure/Settings.cs stores
// (System.Windows.Rect and System.Windows.WindowState): WPF does not load on net10.0 here.
namespace System.Windows
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public static Rect Empty => new Rect(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
        public bool IsEmpty => Width < 0;
    }

    public enum WindowState
    {
        Normal,
        Minimized,
        Maximized
    }
}
