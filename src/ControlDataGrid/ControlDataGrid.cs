using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlDataGrid
{
    /// <summary>
    /// A read-only grid that draws only the rows in view, so it keeps up with logs of many
    /// thousands of rows. It shows Rows under a header of its Columns; RowsOriginal, when its
    /// owner fills it, is the full data that UpdateData filters into Rows. One row is selected at
    /// a time, by mouse or keys; the scroll bars are ones its owner places beside it.
    /// </summary>
    public partial class ControlDataGrid : FrameworkElement
    {
        private const double CellPadding = 4;

        private readonly Dictionary<(string, float, System.Drawing.FontStyle), (Typeface, double)> faces =
            new Dictionary<(string, float, System.Drawing.FontStyle), (Typeface, double)>();
        private readonly Dictionary<int, Brush> rowBrushes = new Dictionary<int, Brush>();
        private ScrollBar verticalBar;
        private ScrollBar horizontalBar;
        private bool updatingBars;
        private int firstRow;
        private double offsetX;
        private DataRow selectedRow;
        private DataCell toolTipCell;
        private Brush background, foreground, headerBackground, selectionBrush, linkBrush, emptyBrush;
        private Pen linePen;

        public ControlDataGrid()
        {
            Focusable = true;
            FocusVisualStyle = null;
            ClipToBounds = true;
            Initialize(false);
        }

        /// <summary>A double click on a row; the row is selected first.</summary>
        public event EventHandler<DataGridViewCellEventArgs> CellDoubleClick;

        /// <summary>A click on the text of a cell; the row is selected first.</summary>
        public event EventHandler<NamedDataGridViewCellEventArgs> CellContentClick;

        public List<DataColumn> Columns { get; } = new List<DataColumn>();

        /// <summary>The rows shown.</summary>
        public DataRowCollection Rows { get; } = new DataRowCollection();

        /// <summary>All rows, when the owner keeps them here; UpdateData shows those that pass the filters.</summary>
        public DataRowCollection RowsOriginal { get; } = new DataRowCollection();

        /// <summary>Makes the next UpdateData size the columns to all rows; otherwise they only widen to the rows drawn.</summary>
        public bool ReCalculateWidth { get; set; }

        /// <summary>Shown in the middle while there are no rows.</summary>
        public string EmptyStatus { get; set; } = "";

        public System.Drawing.Font DefaultFont { get; } = new System.Drawing.Font("Segoe UI", 9f);

        public int ColumnCount => Columns.Count;

        public int RowCount => Rows.Count;

        /// <summary>The selected row while it is among Rows, else null.</summary>
        public DataRow SelectedRow => selectedRow != null && Rows.Contains(selectedRow) ? selectedRow : null;

        /// <summary>The cell in this column of the row at this index of Rows.</summary>
        public DataCell this[int column, int row] => Rows[row][column];

        public ScrollBar vScrollBar
        {
            get => verticalBar;
            set => AttachScrollBar(ref verticalBar, value);
        }

        public ScrollBar hScrollBar
        {
            get => horizontalBar;
            set => AttachScrollBar(ref horizontalBar, value);
        }

        /// <summary>Takes the colours of the dark or the light theme.</summary>
        public void Initialize(bool isDarkTheme)
        {
            background = Freeze(isDarkTheme ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
            foreground = Freeze(isDarkTheme ? Color.FromRgb(0xDC, 0xDC, 0xDC) : Color.FromRgb(0x1E, 0x1E, 0x1E));
            headerBackground = Freeze(isDarkTheme ? Color.FromRgb(0x2D, 0x2D, 0x30) : Color.FromRgb(0xF0, 0xF0, 0xF0));
            selectionBrush = Freeze(isDarkTheme ? Color.FromRgb(0x26, 0x4F, 0x78) : Color.FromRgb(0xCC, 0xE8, 0xFF));
            linkBrush = Freeze(isDarkTheme ? Color.FromRgb(0x56, 0x9C, 0xD6) : Color.FromRgb(0x00, 0x66, 0xCC));
            emptyBrush = Freeze(Color.FromRgb(0x80, 0x80, 0x80));
            linePen = new Pen(Freeze(isDarkTheme ? Color.FromRgb(0x3F, 0x3F, 0x46) : Color.FromRgb(0xD5, 0xD5, 0xD5)), 1);
            linePen.Freeze();
            InvalidateVisual();
        }

        /// <summary>
        /// Shows the rows as they now are: refills Rows from RowsOriginal through the column
        /// filters (when RowsOriginal holds rows or a filter is set), sizes the columns when
        /// ReCalculateWidth asks, and redraws.
        /// </summary>
        public void UpdateData()
        {
            if (RowsOriginal.Count > 0 || Columns.Any(c => c.Filter != null && !string.IsNullOrEmpty(c.Filter.Text)))
            {
                Rows.Clear();
                Rows.AddRange(RowsOriginal.Where(PassesFilters));
            }

            if (ReCalculateWidth)
            {
                double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                foreach (DataColumn column in Columns)
                    column.Width = 0;
                FitHeaders(pixelsPerDip);
                foreach (DataRow row in Rows)
                    FitRow(row, pixelsPerDip);
            }

            if (selectedRow != null && !Rows.Contains(selectedRow))
                selectedRow = null;
            ClampScroll();
            UpdateScrollBars();
            InvalidateVisual();
        }

        /// <summary>Scrolls to the last row, or, with keepPosition, keeps the rows in view and only updates the scroll bars.</summary>
        public void ScrollBottom(bool keepPosition)
        {
            if (!keepPosition)
                firstRow = Math.Max(0, Rows.Count - VisibleRowCount);
            ClampScroll();
            UpdateScrollBars();
            InvalidateVisual();
        }

        private bool PassesFilters(DataRow row)
        {
            for (int i = 0; i < Columns.Count && i < row.Cells.Count; i++)
            {
                ColumnFilter filter = Columns[i].Filter;
                if (filter != null && !filter.Matches(Columns[i].Format(row.Cells[i].Value)))
                    return false;
            }
            return true;
        }

        #region Metrics

        private double RowHeight
        {
            get
            {
                (Typeface typeface, double size) = Face(DefaultFont);
                return Math.Ceiling(typeface.FontFamily.LineSpacing * size) + CellPadding;
            }
        }

        private double HeaderHeight => RowHeight + 2;

        /// <summary>Rows that fit whole below the header.</summary>
        private int VisibleRowCount => Math.Max(0, (int)((ActualHeight - HeaderHeight) / RowHeight));

        private double TotalWidth => Columns.Where(c => c.Visible).Sum(c => c.Width);

        private (Typeface, double) Face(System.Drawing.Font font)
        {
            font = font ?? DefaultFont;
            var key = (font.FontFamily.Name, font.SizeInPoints, font.Style);
            if (!faces.TryGetValue(key, out (Typeface, double) face))
            {
                face = (new Typeface(new FontFamily(font.FontFamily.Name),
                    font.Italic ? FontStyles.Italic : FontStyles.Normal,
                    font.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal), font.SizeInPoints * 96.0 / 72.0);
                faces[key] = face;
            }
            return face;
        }

        private FormattedText Text(string text, System.Drawing.Font font, Brush brush, double pixelsPerDip)
        {
            (Typeface typeface, double size) = Face(font);
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, pixelsPerDip);
        }

        private FormattedText CellText(DataRow row, int column, double pixelsPerDip)
        {
            if (column >= row.Cells.Count)
                return null;
            DataCell cell = row.Cells[column];
            FormattedText text = Text(Columns[column].Format(cell.Value), cell.Font, CellBrush(row, column), pixelsPerDip);
            if (Columns[column].Type == DataColumnType.LogHyperLink)
                text.SetTextDecorations(TextDecorations.Underline);
            return text;
        }

        private Brush CellBrush(DataRow row, int column)
        {
            if (Columns[column].Type == DataColumnType.LogHyperLink)
                return linkBrush;
            if (row.ForeColor.IsEmpty)
                return foreground;
            int argb = row.ForeColor.ToArgb();
            if (!rowBrushes.TryGetValue(argb, out Brush brush))
            {
                brush = Freeze(Color.FromArgb(row.ForeColor.A, row.ForeColor.R, row.ForeColor.G, row.ForeColor.B));
                rowBrushes[argb] = brush;
            }
            return brush;
        }

        /// <summary>Widens each column to its header; true when one grew.</summary>
        private bool FitHeaders(double pixelsPerDip)
        {
            bool widened = false;
            foreach (DataColumn column in Columns)
                widened |= Widen(column, Text(column.HeaderText, DefaultFont, foreground, pixelsPerDip));
            return widened;
        }

        /// <summary>Widens the columns to a row's values; true when one grew.</summary>
        private bool FitRow(DataRow row, double pixelsPerDip)
        {
            bool widened = false;
            for (int i = 0; i < Columns.Count; i++)
            {
                if (Columns[i].Visible)
                    widened |= Widen(Columns[i], CellText(row, i, pixelsPerDip));
            }
            return widened;
        }

        private static bool Widen(DataColumn column, FormattedText text)
        {
            if (text == null)
                return false;
            double width = Math.Ceiling(text.WidthIncludingTrailingWhitespace) + 2 * CellPadding;
            if (width <= column.Width)
                return false;
            column.Width = width;
            return true;
        }

        /// <summary>
        /// Where each column is drawn, scrolled by offsetX: hidden columns take no room, and the
        /// FitWidth columns share what the others leave of the width.
        /// </summary>
        private (double left, double width)[] ColumnBounds()
        {
            var bounds = new (double left, double width)[Columns.Count];
            List<DataColumn> fitColumns = Columns.Where(c => c.Visible && c.FitWidth).ToList();
            double extra = fitColumns.Count == 0 ? 0 : Math.Max(0, ActualWidth - TotalWidth) / fitColumns.Count;
            double left = -offsetX;
            for (int i = 0; i < Columns.Count; i++)
            {
                DataColumn column = Columns[i];
                double width = column.Visible ? column.Width + (column.FitWidth ? extra : 0) : 0;
                bounds[i] = (left, width);
                left += width;
            }
            return bounds;
        }

        private int RowAt(double y)
        {
            if (y < HeaderHeight)
                return -1;
            int row = firstRow + (int)((y - HeaderHeight) / RowHeight);
            return row < Rows.Count ? row : -1;
        }

        private int ColumnAt(double x)
        {
            var bounds = ColumnBounds();
            for (int i = 0; i < bounds.Length; i++)
            {
                if (bounds[i].width > 0 && x >= bounds[i].left && x < bounds[i].left + bounds[i].width)
                    return i;
            }
            return -1;
        }

        /// <summary>Whether x is over the text of the cell rather than the space after it.</summary>
        private bool IsOnContent(int row, int column, double x)
        {
            FormattedText text = CellText(Rows[row], column, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            if (text == null || text.Text.Length == 0)
                return false;
            double left = ColumnBounds()[column].left + CellPadding;
            return x >= left && x <= left + text.WidthIncludingTrailingWhitespace;
        }

        #endregion

        #region Scrolling

        private void ClampScroll()
        {
            firstRow = Math.Max(0, Math.Min(firstRow, Rows.Count - VisibleRowCount));
            offsetX = Math.Max(0, Math.Min(offsetX, TotalWidth - ActualWidth));
        }

        /// <summary>Gives the owner's scroll bars the range of the rows and columns; a bar with nothing to scroll is collapsed.</summary>
        private void UpdateScrollBars()
        {
            updatingBars = true;
            try
            {
                int visible = VisibleRowCount;
                if (verticalBar != null)
                {
                    verticalBar.Minimum = 0;
                    verticalBar.Maximum = Math.Max(0, Rows.Count - visible);
                    verticalBar.ViewportSize = visible;
                    verticalBar.LargeChange = Math.Max(1, visible);
                    verticalBar.SmallChange = 1;
                    verticalBar.Value = firstRow;
                    verticalBar.Visibility = verticalBar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                if (horizontalBar != null)
                {
                    horizontalBar.Minimum = 0;
                    horizontalBar.Maximum = Math.Max(0, TotalWidth - ActualWidth);
                    horizontalBar.ViewportSize = ActualWidth;
                    horizontalBar.LargeChange = Math.Max(1, ActualWidth);
                    horizontalBar.SmallChange = 20;
                    horizontalBar.Value = offsetX;
                    horizontalBar.Visibility = horizontalBar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            finally
            {
                updatingBars = false;
            }
        }

        private void AttachScrollBar(ref ScrollBar field, ScrollBar bar)
        {
            if (field != null)
                field.ValueChanged -= ScrollBar_ValueChanged;
            field = bar;
            if (field != null)
                field.ValueChanged += ScrollBar_ValueChanged;
            UpdateScrollBars();
        }

        private void ScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (updatingBars)
                return;
            if (sender == verticalBar)
                firstRow = (int)Math.Round(e.NewValue);
            else
                offsetX = e.NewValue;
            ClampScroll();
            InvalidateVisual();
        }

        private void EnsureVisible(int row)
        {
            int visible = Math.Max(1, VisibleRowCount);
            if (row < firstRow)
                firstRow = row;
            else if (row >= firstRow + visible)
                firstRow = row - visible + 1;
            ClampScroll();
            UpdateScrollBars();
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            ClampScroll();
            UpdateScrollBars();
        }

        #endregion

        #region Input

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            Point point = e.GetPosition(this);
            int row = RowAt(point.Y);
            if (row < 0)
                return;
            int column = ColumnAt(point.X);
            selectedRow = Rows[row];
            InvalidateVisual();
            e.Handled = true;

            if (e.ClickCount == 2)
                CellDoubleClick?.Invoke(this, new DataGridViewCellEventArgs(column, row));
            else if (column >= 0 && IsOnContent(row, column, point.X))
                CellContentClick?.Invoke(this, new NamedDataGridViewCellEventArgs(column, row, Columns[column].HeaderText));
        }

        /// <summary>The hand over a link's text, and the cell's tooltip over a cell that has one.</summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point point = e.GetPosition(this);
            int row = RowAt(point.Y);
            int column = row < 0 ? -1 : ColumnAt(point.X);
            DataCell cell = column >= 0 && column < Rows[row].Cells.Count ? Rows[row][column] : null;

            bool onLink = cell != null && Columns[column].Type == DataColumnType.LogHyperLink && IsOnContent(row, column, point.X);
            Cursor = onLink ? Cursors.Hand : null;
            if (cell != toolTipCell)
            {
                toolTipCell = cell;
                ToolTip = string.IsNullOrEmpty(cell?.ToolTip) ? null : cell.ToolTip;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            firstRow -= Math.Sign(e.Delta) * 3;
            ClampScroll();
            UpdateScrollBars();
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>Up, Down, PageUp, PageDown, Home and End move the selection, and are marked handled.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Rows.Count == 0)
                return;
            int page = Math.Max(1, VisibleRowCount);
            int index = SelectedRow == null ? -1 : Rows.IndexOf(selectedRow);
            switch (e.Key)
            {
                case Key.Up: index--; break;
                case Key.Down: index++; break;
                case Key.PageUp: index -= page; break;
                case Key.PageDown: index += page; break;
                case Key.Home: index = 0; break;
                case Key.End: index = Rows.Count - 1; break;
                default: return;
            }
            index = Math.Max(0, Math.Min(index, Rows.Count - 1));
            selectedRow = Rows[index];
            EnsureVisible(index);
            e.Handled = true;
        }

        #endregion

        protected override void OnRender(DrawingContext dc)
        {
            Size size = RenderSize;
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double rowHeight = RowHeight;
            double headerHeight = HeaderHeight;
            dc.DrawRectangle(background, null, new Rect(size));

            // The rows in view are measured before drawing, so the columns widen to what they show.
            int last = Math.Min(Rows.Count, firstRow + VisibleRowCount + 1);
            FormattedText[,] texts = new FormattedText[Math.Max(0, last - firstRow), Columns.Count];
            bool widened = FitHeaders(pixelsPerDip);
            for (int row = firstRow; row < last; row++)
            {
                for (int column = 0; column < Columns.Count; column++)
                {
                    if (!Columns[column].Visible)
                        continue;
                    texts[row - firstRow, column] = CellText(Rows[row], column, pixelsPerDip);
                    widened |= Widen(Columns[column], texts[row - firstRow, column]);
                }
            }
            if (widened)
                UpdateScrollBars();

            var bounds = ColumnBounds();
            dc.DrawRectangle(headerBackground, null, new Rect(0, 0, size.Width, headerHeight));
            for (int column = 0; column < Columns.Count; column++)
            {
                if (bounds[column].width <= 0)
                    continue;
                Rect cell = new Rect(bounds[column].left, 0, bounds[column].width, headerHeight);
                FormattedText header = Text(Columns[column].HeaderText, DefaultFont, foreground, pixelsPerDip);
                DrawClipped(dc, header, cell);
                dc.DrawLine(linePen, new Point(cell.Right - 0.5, 0), new Point(cell.Right - 0.5, headerHeight));
            }
            dc.DrawLine(linePen, new Point(0, headerHeight - 0.5), new Point(size.Width, headerHeight - 0.5));

            for (int row = firstRow; row < last; row++)
            {
                double top = headerHeight + (row - firstRow) * rowHeight;
                if (Rows[row] == selectedRow)
                    dc.DrawRectangle(selectionBrush, null, new Rect(0, top, size.Width, rowHeight));
                for (int column = 0; column < Columns.Count; column++)
                {
                    FormattedText text = texts[row - firstRow, column];
                    if (text != null && bounds[column].width > 0)
                        DrawClipped(dc, text, new Rect(bounds[column].left, top, bounds[column].width, rowHeight));
                }
            }

            if (Rows.Count == 0 && !string.IsNullOrEmpty(EmptyStatus))
            {
                FormattedText empty = Text(EmptyStatus, DefaultFont, emptyBrush, pixelsPerDip);
                dc.DrawText(empty, new Point(Math.Max(0, (size.Width - empty.Width) / 2), headerHeight + Math.Max(0, (size.Height - headerHeight - empty.Height) / 2)));
            }
        }

        private static void DrawClipped(DrawingContext dc, FormattedText text, Rect cell)
        {
            dc.PushClip(new RectangleGeometry(cell));
            dc.DrawText(text, new Point(cell.Left + CellPadding, cell.Top + (cell.Height - text.Height) / 2));
            dc.Pop();
        }

        private static Brush Freeze(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
