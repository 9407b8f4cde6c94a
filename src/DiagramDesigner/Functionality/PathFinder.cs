using System;
using System.Collections.Generic;
using System.Windows;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// Routes a link between two connectors as a line of horizontal and vertical segments.
    /// </summary>
    internal static class PathFinder
    {
        /// <summary>
        /// The distance a route leaves a connector, in its direction, before it turns.
        /// </summary>
        private const double Margin = 20;

        /// <summary>
        /// Returns the route from source to sink, both ends included (the sink end only when
        /// showLastLine is set). isCheckSinkPosition is true for the plain four-point route of a
        /// link that runs straight down or straight right, whose middle points the caller may snap
        /// into line. Example: a Bottom source at (100,100) and a Top sink at (103,200) give
        /// (100,100), (100,150), (103,150), (103,200).
        /// </summary>
        internal static List<Point> GetConnectionLine(ConnectorInfo source, ConnectorInfo sink, bool showLastLine, out bool isCheckSinkPosition)
        {
            isCheckSinkPosition = false;
            List<Point> points = new List<Point>();
            Point s0 = source.Position;
            Point t0 = sink.Position;
            points.Add(s0);

            if (source.Orientation == ConnectorOrientation.Bottom && sink.Orientation == ConnectorOrientation.Top && t0.Y > s0.Y + Margin)
            {
                double midY = (s0.Y + t0.Y) / 2;
                points.Add(new Point(s0.X, midY));
                points.Add(new Point(t0.X, midY));
                isCheckSinkPosition = true;
            }
            else if (source.Orientation == ConnectorOrientation.Right && sink.Orientation == ConnectorOrientation.Left && t0.X > s0.X + Margin)
            {
                double midX = (s0.X + t0.X) / 2;
                points.Add(new Point(midX, s0.Y));
                points.Add(new Point(midX, t0.Y));
                isCheckSinkPosition = true;
            }
            else if (source.Orientation == ConnectorOrientation.Bottom && sink.Orientation == ConnectorOrientation.Left && t0.X > s0.X && t0.Y > s0.Y)
            {
                points.Add(new Point(s0.X, t0.Y));
            }
            else if (source.Orientation == ConnectorOrientation.Right && sink.Orientation == ConnectorOrientation.Top && t0.X > s0.X && t0.Y > s0.Y)
            {
                points.Add(new Point(t0.X, s0.Y));
            }
            else if (source.Orientation != ConnectorOrientation.None && sink.Orientation != ConnectorOrientation.None)
            {
                Point s1 = Step(s0, source.Orientation);
                Point t1 = Step(t0, sink.Orientation);
                points.Add(s1);
                bool sourceVertical = IsVertical(source.Orientation);
                if (sourceVertical == IsVertical(sink.Orientation))
                {
                    if (sourceVertical)
                    {
                        // The detour passes beside both blocks when they overlap horizontally.
                        double x = Overlap(source.DesignerItemLeft, source.DesignerItemSize.Width, sink.DesignerItemLeft, sink.DesignerItemSize.Width)
                            ? Math.Max(source.DesignerItemLeft + source.DesignerItemSize.Width, sink.DesignerItemLeft + sink.DesignerItemSize.Width) + Margin
                            : (s1.X + t1.X) / 2;
                        points.Add(new Point(x, s1.Y));
                        points.Add(new Point(x, t1.Y));
                    }
                    else
                    {
                        double y = Overlap(source.DesignerItemTop, source.DesignerItemSize.Height, sink.DesignerItemTop, sink.DesignerItemSize.Height)
                            ? Math.Max(source.DesignerItemTop + source.DesignerItemSize.Height, sink.DesignerItemTop + sink.DesignerItemSize.Height) + Margin
                            : (s1.Y + t1.Y) / 2;
                        points.Add(new Point(s1.X, y));
                        points.Add(new Point(t1.X, y));
                    }
                }
                else if (sourceVertical)
                {
                    points.Add(new Point(s1.X, t1.Y));
                }
                else
                {
                    points.Add(new Point(t1.X, s1.Y));
                }
                points.Add(t1);
            }

            if (showLastLine) points.Add(t0);
            return RemoveRepeats(points);
        }

        private static bool IsVertical(ConnectorOrientation orientation)
        {
            return orientation == ConnectorOrientation.Top || orientation == ConnectorOrientation.Bottom;
        }

        private static bool Overlap(double start1, double length1, double start2, double length2)
        {
            return start1 < start2 + length2 && start2 < start1 + length1;
        }

        private static Point Step(Point point, ConnectorOrientation orientation)
        {
            switch (orientation)
            {
                case ConnectorOrientation.Left: return new Point(point.X - Margin, point.Y);
                case ConnectorOrientation.Top: return new Point(point.X, point.Y - Margin);
                case ConnectorOrientation.Right: return new Point(point.X + Margin, point.Y);
                case ConnectorOrientation.Bottom: return new Point(point.X, point.Y + Margin);
                default: return point;
            }
        }

        /// <summary>
        /// Drops points equal to the one before them, but keeps the four points of a snappable
        /// route so the caller can still align them.
        /// </summary>
        private static List<Point> RemoveRepeats(List<Point> points)
        {
            List<Point> result = new List<Point>();
            foreach (Point point in points)
            {
                if (result.Count == 0 || result[result.Count - 1] != point || points.Count == 4) result.Add(point);
            }
            return result;
        }
    }
}
