// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// The code editor: a <see cref="TextArea"/> (a plain WPF text box that holds the text, the caret
    /// and the selection) with a line-number margin on its left.
    /// </summary>
    public class TextEditor : ContentControl
    {
        public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
            nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor),
            new FrameworkPropertyMetadata(false, (d, e) =>
                ((TextEditor)d).lineNumbers.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        readonly LineNumberMargin lineNumbers;

        public TextEditor()
        {
            Focusable = false;
            IsTabStop = false;
            TextArea = new TextArea();
            TextArea.TextChanged += (s, e) => TextChanged?.Invoke(this, EventArgs.Empty);
            // The menu set on the editor is the text box's menu, so it replaces the box's own one.
            TextArea.SetBinding(ContextMenuProperty, new Binding(nameof(ContextMenu)) { Source = this });
            lineNumbers = new LineNumberMargin(TextArea) { Visibility = Visibility.Collapsed };

            // The text area comes first, so it is laid out before the margin reads its lines.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(TextArea, 1);
            grid.Children.Add(TextArea);
            grid.Children.Add(lineNumbers);
            Content = grid;
        }

        public TextArea TextArea { get; }

        public TextDocument Document => TextArea.Document;

        public TextEditorOptions Options { get; } = new TextEditorOptions();

        /// <summary>
        /// The highlighting chosen for the text. The text box draws all text in one colour.
        /// </summary>
        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        public bool ShowLineNumbers
        {
            get => (bool)GetValue(ShowLineNumbersProperty);
            set => SetValue(ShowLineNumbersProperty, value);
        }

        public event EventHandler TextChanged;

        public string Text
        {
            get => TextArea.Text;
            set => TextArea.Text = value;
        }

        public int CaretOffset => TextArea.CaretIndex;

        public string SelectedText => TextArea.SelectedText;

        public void Copy() => TextArea.Copy();

        public void Cut() => TextArea.Cut();

        public void Paste() => TextArea.Paste();

        public void SelectAll() => TextArea.SelectAll();

        public void Clear() => TextArea.Clear();
    }

    /// <summary>
    /// Options of the editor. The text box shows links as plain text whatever they say.
    /// </summary>
    public class TextEditorOptions
    {
        public bool EnableHyperlinks { get; set; } = true;

        public bool EnableEmailHyperlinks { get; set; } = true;
    }

    /// <summary>
    /// Draws the number of each visible line of the text area, level with that line.
    /// </summary>
    internal sealed class LineNumberMargin : FrameworkElement
    {
        readonly TextArea textArea;

        public LineNumberMargin(TextArea textArea)
        {
            this.textArea = textArea;
            ClipToBounds = true;
            textArea.TextChanged += (s, e) =>
            {
                InvalidateMeasure();
                InvalidateVisual();
            };
            textArea.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => InvalidateVisual()));
        }

        FormattedText Format(string text)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(textArea.FontFamily, textArea.FontStyle, textArea.FontWeight, textArea.FontStretch),
                textArea.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            int digits = Math.Max(2, textArea.LineCount.ToString(CultureInfo.InvariantCulture).Length);
            return new Size(Format(new string('9', digits)).Width + 8, 0);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            int first = textArea.GetFirstVisibleLineIndex();
            int last = textArea.GetLastVisibleLineIndex();
            if (first < 0) return;
            for (int line = first; line <= last; line++)
            {
                Rect rect = textArea.GetRectFromCharacterIndex(textArea.GetCharacterIndexFromLineIndex(line));
                if (rect.IsEmpty) continue;
                FormattedText number = Format((line + 1).ToString(CultureInfo.InvariantCulture));
                drawingContext.DrawText(number, new Point(ActualWidth - 4 - number.Width, rect.Top));
            }
        }
    }
}
