/*
 * Extension helpers read and write a WPF element's Canvas.Left, Canvas.Top and Panel.ZIndex
 * attached properties, and derive centres, centre deltas and padded rectangles from them. They
 * also collect Connector elements from the visual tree. All position writes go through SetLeft and
 * SetTop, which round to whole pixels, clamp values at or below zero to 0 and, when grid snapping
 * is enabled in Settings.Instance, snap to the grid step. AddToLeft and AddToTop read through the
 * NaN-safe GetLeft and GetTop before writing. The setters return the element so calls can be
 * chained.
 */
using DiagramDesigner.Functionality;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiagramDesigner.Infrastructure
{
    public static class DesignerItemExtension
    {
        public static int GetZIndex(this FrameworkElement item) => Panel.GetZIndex(item);

        /// <summary>
        /// Uses Width and Height, the declared size, unlike the two methods below, which use the
        /// rendered ActualWidth and ActualHeight. In WPF, Width stays NaN unless it was set
        /// explicitly, and Canvas.GetLeft/GetTop give NaN when unset, so this point can contain
        /// NaN.
        /// </summary>
        public static Point GetCenter(this FrameworkElement item) => new Point((Canvas.GetLeft(item) + (item.Width / 2)), (Canvas.GetTop(item) + (item.Height / 2)));
        public static double GetTopCenter(this FrameworkElement item) => Canvas.GetTop(item) + (item.ActualHeight / 2);
        public static double GetLeftCenter(this FrameworkElement item) => Canvas.GetLeft(item) + (item.ActualWidth / 2);

        /// <summary>
        /// Positive when item's centre is lower than item2's. For example, centres at 120 and 80
        /// give 40.
        /// </summary>
        public static double GetTopDelta(this FrameworkElement item, FrameworkElement item2) => GetTopCenter(item) - GetTopCenter(item2);
        public static double GetLeftDelta(this FrameworkElement item, FrameworkElement item2) => GetLeftCenter(item) - GetLeftCenter(item2);

        /// <summary>
        /// Pads every side by extension. For example, left 10, top 20, size 100x50 and extension 5
        /// give Rect(5, 15, 110, 60).
        /// </summary>
        public static Rect GetRect(this FrameworkElement item, int extension = 0) => new Rect(Canvas.GetLeft(item) - extension, Canvas.GetTop(item) - extension, item.ActualWidth + extension * 2, item.ActualHeight + extension * 2);

        public static double GetTop(this FrameworkElement item)
        {
            // Canvas.GetTop returns NaN when the attached property was never set. Mapping that to
            // 0 keeps AddToTop's arithmetic from producing NaN.
            var val = Canvas.GetTop(item);

            if (double.IsNaN(val))
                val = 0;

            return val;
        }

        public static double GetLeft(this FrameworkElement item)
        {
            var val = Canvas.GetLeft(item);

            if (double.IsNaN(val))
                val = 0;

            return val;
        }

        public static FrameworkElement SetLeft(this FrameworkElement item, double val)
        {
            // Rounds first, so the sign check sees a whole number. For example, 0.4 becomes 0 and
            // is written as 0.
            val = Math.Round(val);

            if (val > 0)
            {
                // округление
                if (Settings.Instance.SettingEnableGrid)
                {
                    // Snapping only happens for positive values. For example, 12.6 rounds to 13,
                    // then snaps to 15 with a step of 5. A value of 2 snaps down to 0 and is still
                    // written.
                    val = val.RoundTo(Settings.Instance.SettingGridValue);
                }

                Canvas.SetLeft(item, val);
            }
            else
                Canvas.SetLeft(item, 0);

            return item;
        }

        public static FrameworkElement SetTop(this FrameworkElement item, double val)
        {
            // Same pipeline as SetLeft. Negative input such as -3 is written as 0, so elements
            // never get a negative Canvas.Top through this method.
            val = Math.Round(val);

            if (val > 0)
            {
                // округление
                if (Settings.Instance.SettingEnableGrid)
                {
                    val = val.RoundTo(Settings.Instance.SettingGridValue);
                }

                Canvas.SetTop(item, val);
            }
            else
                Canvas.SetTop(item, 0);

            return item;
        }

        public static double RoundTo(this double num, int numround)
        {
            // A step of zero or less falls back to 5. Math.Round uses banker's rounding here: 13/5
            // = 2.6 gives 15, but 12.5/5 = 2.5 rounds to 2 and gives 10.
            if (numround <= 0) numround = 5;
            return Math.Round(num / numround) * numround;
        }

        public static FrameworkElement AddToLeft(this FrameworkElement item, double delta)
        {
            // Returning early on zero leaves the current value untouched, so it is not re-rounded
            // or re-snapped to the grid.
            if (delta == 0) return item;

            var val = item.GetLeft();
            return item.SetLeft((val + delta));
        }

        public static FrameworkElement AddToTop(this FrameworkElement item, double delta)
        {
            if (delta == 0) return item;

            var val = item.GetTop();
            return item.SetTop((val + delta));
        }

        public static FrameworkElement SetZIndex(this FrameworkElement item, int value)
        {
            Panel.SetZIndex(item, value);
            return item;
        }

        public static Point Center(this Rect rect) => new(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

        // Дочерние коннекторы
        public static void GetConnectors(this DependencyObject parent, List<Connector> connectors)
        {
            // Depth-first walk that appends to the caller's list without clearing it. It does not
            // descend into a Connector, so connectors nested inside another Connector are not
            // collected.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is Connector)
                {
                    connectors.Add(child as Connector);
                }
                else
                    GetConnectors(child, connectors);
            }
        }
    }
}
