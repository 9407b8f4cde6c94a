/*
 * Limits the scroll viewer around this stack panel so it shows at most a set number of items.
 * After each arrange, the panel adds up the sizes and margins of the first realized children that
 * are not placed before its origin. It applies that sum as the ScrollOwner's maximum along the
 * stacking direction and leaves the other direction unbounded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner
{
    public class VirtualizingStackPanelEx : VirtualizingStackPanel
    {
        /// <summary>
        /// Defaults to 1, and zero or a negative value means every child counts. AffectsArrange
        /// makes a change re-run arrange and so resize the viewer.
        /// </summary>
        public int ViewCountLimit
        {
            get { return (int)GetValue(ViewCountLimitProperty); }
            set { SetValue(ViewCountLimitProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ViewCountLimit.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ViewCountLimitProperty =
            DependencyProperty.Register("ViewCountLimit", typeof(int), typeof(VirtualizingStackPanelEx), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsArrange));


        protected override Size ArrangeOverride(Size arrangeSize)
        {
            var res = base.ArrangeOverride(arrangeSize);

            ArrangeScrollViewer();

            return res;
        }

        private void ArrangeScrollViewer()
        {
            if (ScrollOwner == null) return;
            int count = 0;
            double point = 0;

            int lim = Math.Max(ViewCountLimit, 0);
            if (lim == 0) lim = Children.Count;


            // Example: vertical, limit 3, each child 20 high with margins of 2 above and 2 below.
            // The first three children at or below the top give 3 × 24 = 72 as MaxHeight. A child
            // at a negative offset is skipped without counting, and non-FrameworkElement children
            // are ignored.
            for (int i = 0; i < Children.Count && count < lim; i++)
            {
                FrameworkElement el = Children[i] as FrameworkElement;
                if (el != null)
                {
                    Point p = el.TranslatePoint(new Point(0, 0), this);
                    if (Orientation == Orientation.Vertical)
                    {
                        if (p.Y >= 0)
                        {
                            point += el.ActualHeight + el.Margin.Top + el.Margin.Bottom;
                            count++;
                        }
                    }
                    else
                    {
                        if (p.X >= 0)
                        {
                            point += el.ActualWidth + el.Margin.Left + el.Margin.Right;
                            count++;
                        }
                    }
                }
            }
            if (Orientation == Orientation.Vertical)
            {
                ScrollOwner.MaxHeight = point;
                ScrollOwner.MaxWidth = double.PositiveInfinity;
            }
            else
            {
                ScrollOwner.MaxHeight = double.PositiveInfinity;
                ScrollOwner.MaxWidth = point;
            }
        }
    }
}
