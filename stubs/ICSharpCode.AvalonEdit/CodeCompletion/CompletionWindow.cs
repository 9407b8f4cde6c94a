// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>
    /// A borderless window under the caret with a <see cref="CompletionList"/>. The keyboard stays
    /// in the text area: typing filters the list, Up and Down move in it, Enter or Tab (or a
    /// double click) puts the selected entry in place of the text typed since the window opened,
    /// and Escape, moving the caret before that place or leaving the editor closes it.
    /// </summary>
    public class CompletionWindow : Window
    {
        readonly TextArea textArea;
        readonly int startOffset;
        bool closed;

        public CompletionWindow(TextArea textArea)
        {
            this.textArea = textArea ?? throw new ArgumentNullException(nameof(textArea));
            startOffset = textArea.CaretIndex;
            CompletionList = new CompletionList();
            Content = CompletionList;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.Height;
            Width = 175;
            MaxHeight = 300;
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1);
            Owner = GetWindow(textArea);

            WindowStartupLocation = WindowStartupLocation.Manual;
            Rect caret = textArea.GetRectFromCharacterIndex(startOffset);
            Point position = textArea.PointToScreen(caret.IsEmpty ? new Point() : caret.BottomLeft);
            PresentationSource source = PresentationSource.FromVisual(textArea);
            if (source?.CompositionTarget != null) position = source.CompositionTarget.TransformFromDevice.Transform(position);
            Left = position.X;
            Top = position.Y;

            CompletionList.InsertionRequested += CompletionList_InsertionRequested;
            textArea.PreviewKeyDown += TextArea_PreviewKeyDown;
            textArea.SelectionChanged += TextArea_Changed;
            textArea.TextChanged += TextArea_Changed;
            textArea.LostKeyboardFocus += TextArea_LostFocus;
            Deactivated += TextArea_LostFocus;
        }

        public CompletionList CompletionList { get; }

        void CompletionList_InsertionRequested(object sender, EventArgs e)
        {
            if (closed) return;
            if (CompletionList.SelectedItem is ICompletionData item)
            {
                int end = Math.Max(startOffset, textArea.CaretIndex);
                item.Complete(textArea, new Segment(startOffset, end - startOffset), e);
            }
            Close();
        }

        void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    CompletionList.MoveSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    CompletionList.MoveSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                case Key.Tab:
                    if (CompletionList.SelectedItem == null)
                    {
                        Close();
                        break;
                    }
                    CompletionList.RequestInsertion(e);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        void TextArea_Changed(object sender, RoutedEventArgs e)
        {
            if (closed) return;
            int caret = textArea.CaretIndex;
            if (caret < startOffset || startOffset > textArea.Text.Length)
            {
                Close();
                return;
            }
            CompletionList.SelectItem(textArea.Text.Substring(startOffset, caret - startOffset));
        }

        void TextArea_LostFocus(object sender, EventArgs e)
        {
            // Checked once focus has settled: a click in this window keeps it open.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!closed && !textArea.IsKeyboardFocused && !IsActive) Close();
            }));
        }

        protected override void OnClosed(EventArgs e)
        {
            closed = true;
            textArea.PreviewKeyDown -= TextArea_PreviewKeyDown;
            textArea.SelectionChanged -= TextArea_Changed;
            textArea.TextChanged -= TextArea_Changed;
            textArea.LostKeyboardFocus -= TextArea_LostFocus;
            base.OnClosed(e);
            textArea.Focus();
        }
    }
}
