// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>
    /// The list of a <see cref="CompletionWindow"/>: each entry's icon and content, filtered by
    /// what the user has typed.
    /// </summary>
    public class CompletionList : ListBox
    {
        public CompletionList()
        {
            // The keyboard stays in the text area; the window passes the list keys on.
            Focusable = false;
            ItemsSource = CompletionData;

            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding(nameof(ICompletionData.Image)));
            image.SetValue(WidthProperty, 16.0);
            image.SetValue(HeightProperty, 16.0);
            image.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            panel.AppendChild(image);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ICompletionData.Content)));
            panel.AppendChild(content);
            ItemTemplate = new DataTemplate { VisualTree = panel };

            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(FocusableProperty, false));
            itemStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(ICompletionData.Description))));
            ItemContainerStyle = itemStyle;

            MouseDoubleClick += (s, e) => RequestInsertion(e);
        }

        public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();

        /// <summary>
        /// Raised when the selected entry is to go into the text.
        /// </summary>
        internal event EventHandler<EventArgs> InsertionRequested;

        /// <summary>
        /// Puts the selected entry into the text and closes the window.
        /// </summary>
        public void RequestInsertion(EventArgs e)
        {
            InsertionRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Shows the entries that contain the typed text and selects the first that starts with
        /// it (else the first that contains it). Nothing is selected until something is typed.
        /// </summary>
        internal void SelectItem(string typed)
        {
            if (typed.Length == 0)
            {
                Items.Filter = null;
                SelectedItem = null;
                return;
            }
            Items.Filter = item => ((ICompletionData)item).Text.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0;
            ICompletionData best = Items.Cast<ICompletionData>()
                .FirstOrDefault(item => item.Text.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                ?? Items.Cast<ICompletionData>().FirstOrDefault();
            SelectedItem = best;
            if (best != null) ScrollIntoView(best);
        }

        /// <summary>
        /// Moves the selection by that many entries, within the list.
        /// </summary>
        internal void MoveSelection(int delta)
        {
            if (Items.Count == 0) return;
            SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + delta));
            ScrollIntoView(SelectedItem);
        }
    }
}
