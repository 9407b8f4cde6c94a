/*
 * Code-behind for a console panel that binds once to the ConsoleViewModel in its DataContext,
 * registers itself with that model and keeps the output list scrolled to the bottom whenever the
 * model's Items collection changes. The command text box runs the model's command on Return (or
 * only on Ctrl+Return when in multiline mode), steps through the model's ListConsoleTexts with Up
 * and Down, and asks the model for completions with Ctrl+Space. SetIntellisense turns a list of
 * lines into entries in a popup at the caret, and choosing an entry with Return or a double-click
 * inserts its text at the caret. The box switches between single-line and multiline behaviour
 * according to its height.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// Eine Benutzersteuerelement,
    /// das die Konsole implementiert
    /// </summary>
    public partial class ConsoleView : UserControl
    {
        /// <summary>
        /// Initialisierung
        /// </summary>
        public ConsoleView()
        {
            InitializeComponent();

            // Loaded can be raised more than once for the same control, so the handler guards its
            // one-time setup with IsInternalLoaded.
            this.Loaded += ConsoleView_Loaded;
        }
        /// <summary>
        /// Letzter Eintrag ob geladen wurde
        /// </summary>
        bool IsInternalLoaded = false;
        /// <summary>
        /// Dateneigenschaft als Hauptklasse
        /// </summary>
        ViewModels.ConsoleViewModel ThisModel = null;
        /// <summary>
        /// Zeilenweises laden
        /// </summary>
        private void ConsoleView_Loaded(object sender, RoutedEventArgs e)
        {
            // Without this guard every repeated Loaded would add another CollectionChanged
            // handler, and the list would scroll once for each handler on every change.
            if (IsInternalLoaded)
                return;
            IsInternalLoaded = true;
            try
            {
                // If DataContext is not a ConsoleViewModel, ThisModel is null and the next line
                // throws; the empty catch swallows it, and because IsInternalLoaded is already
                // true no later Loaded retries the binding.
                ThisModel = DataContext as ViewModels.ConsoleViewModel;
                ThisModel.ThisView = this;
                ThisModel.Items.CollectionChanged += Items_CollectionChanged;
            }
            catch { }
        }
        /// <summary>
        /// Liste wurde verändert
        /// </summary>
        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset scrolls to the end, so the newest output line stays
            // visible.
            ListBoxScroll(ListItems, true);
        }
        /// <summary>
        /// Nach hinten bzw. nach vorn scrollen
        /// </summary>
        /// <param name="listItems"></param>
        /// <param name="isBottom"></param>
        private void ListBoxScroll(ListBox listItems, bool isBottom)
        {
            try
            {
                // Reaches into the ListBox template: it expects the first visual child to be a
                // Border whose first child is a ScrollViewer. Before the template is applied the
                // child count is 0 and nothing happens, and a different template makes a cast
                // throw, which the catch ignores.
                if (VisualTreeHelper.GetChildrenCount(listItems) > 0)
                {
                    Border borders = (Border)VisualTreeHelper.GetChild(listItems, 0);
                    ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(borders, 0);
                    if (isBottom)
                        scrollViewer.ScrollToBottom();
                    else scrollViewer.ScrollToTop();
                }
            }
            catch { }
        }

        //**************************************************************

        /// <summary>
        /// Back to textbox
        /// </summary>
        internal void TextCommandFocus()
        {
            try
            {
                // Posted at Render priority so caret and focus are set after the current event and
                // pending layout are handled, rather than in the middle of them.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    textCommand.CaretIndex = textCommand.Text.Length;
                    textCommand.Focus();
                }), DispatcherPriority.Render);
            }
            catch { }
        }
        /// <summary>
        /// Setzt eine IntelliSense-Tabelle
        /// </summary>
        /// <param name="e">Datensatz (Tabulatorgetrennt)</param>
        internal void SetIntellisense(string[] e)
        {
            try
            {
                // This parse only checks that there is something to show; the list is parsed again
                // below for the ItemsSource.
                List<IntellisenseItem> IntellisenseItems = ToIntellisenseItems(e);
                if (IntellisenseItems.Count == 0)
                    return;
                // The popup is anchored to the caret's rectangle; an empty rectangle aborts before
                // the popup opens.
                Rect r = textCommand.GetRectFromCharacterIndex(textCommand.CaretIndex, true);
                if (r.IsEmpty)
                    return;

                popupLinqMethods.PlacementTarget = textCommand;
                popupLinqMethods.PlacementRectangle = r;
                popupLinqMethods.IsOpen = true;

                lstMethodsSelection.ItemsSource = ToIntellisenseItems(e);
                lstMethodsSelection.SelectedIndex = 0;
                lstMethodsSelection.Focus();

                // The container can still be null if the generator has not created it yet, in
                // which case only the ListBox itself keeps focus.
                ListBoxItem itemSelected = lstMethodsSelection.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                if (itemSelected != null)
                {
                    itemSelected.Focus();
                }

                // The list is scrolled back to the top only when the command text differs from the
                // one at the previous popup; a repeated request for the same text skips this
                // scroll.
                if (LastTextIntellisense != textCommand.Text)
                {
                    LastTextIntellisense = textCommand.Text;
                    ListBoxScroll(lstMethodsSelection, false);
                }
            }
            catch { }
        }
        /// <summary>
        /// Letzter Intellisense-Text
        /// </summary>
        string LastTextIntellisense = "";
        /// <summary>
        /// Wandelt Tabulatorgetrennten Datensatz
        /// in IntellisenseItem-Elemente 
        /// </summary>
        /// <param name="e">Datansatz</param>
        /// <returns></returns>
        private List<IntellisenseItem> ToIntellisenseItems(string[] e)
        {
            // Lines before any marker get the property image, "---" switches to the method image
            // and "{{Classes}}" to the class image for the lines after it. Example: {"Count|Number
            // of items", "---", "Add|Adds"} gives Count with the property image and its
            // description, then Add with the method image. Empty fields are dropped, so "|x"
            // yields Text "x", a line of only pipes is skipped, and fields after the second are
            // ignored.
            List<IntellisenseItem> o = new List<IntellisenseItem>();
            try
            {
                string img = App.cThemeManager.ImgProperty;
                foreach (string a in e)
                {
                    if (a == "---")
                    {
                        img = App.cThemeManager.ImgMethod;
                        continue;
                    }
                    else if (a == "{{Classes}}")
                    {
                        img = App.cThemeManager.ImgClass;
                        continue;
                    }
                    string[] k = a.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    if (k.Length == 0)
                        continue;
                    IntellisenseItem r = new IntellisenseItem() { Text = k[0], Image = img };
                    if (k.Length >= 2)
                        r.Description = k[1];
                    o.Add(r);
                }
            }
            catch { }
            // If an exception occurs, the entries parsed before it are still returned.
            return o;
        }

        //***************************************************************

        /// <summary>
        /// Intellisense-Tabelle
        /// </summary>
        public class IntellisenseItem
        {
            /// <summary>
            /// Text
            /// </summary>
            public string Text { get; set; }
            /// <summary>
            /// Beschreibung
            /// </summary>
            public string Description { get; set; } = "";
            /// <summary>
            /// Icon
            /// </summary>
            public string Image { get; set; }
            /// <summary>
            /// Daten
            /// </summary>
            public override string ToString()
            {
                // PopupSelectionCompleted inserts SelectedItem.ToString(), so Text is exactly what
                // gets inserted into the command box.
                return Text;
            }
        }
        /// <summary>
        /// Taste wurde gedrückt
        /// </summary>
        private void lstMethodsSelection_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    // Return commits the selection; Escape only closes the popup and leaves the
                    // command text unchanged.
                    case Key.Return:
                        PopupSelectionCompleted();
                        break;
                    case Key.Escape:
                        popupLinqMethods.IsOpen = false;
                        break;
                    default:
                        break;
                }
            }
            catch { }
        }
        /// <summary>
        /// Intellisense-Box
        /// </summary>
        private void PopupSelectionCompleted()
        {
            try
            {
                popupLinqMethods.IsOpen = false;
                // With no selected item this line throws, and the catch leaves the popup closed
                // and the text untouched.
                string s = lstMethodsSelection.SelectedItem.ToString();
                int i = textCommand.CaretIndex;
                // The choice is inserted at the caret without replacing anything typed before it:
                // with Text "abc", caret 3 and choice "Count" the result is "abcCount" with the
                // caret at 8.
                textCommand.Text = textCommand.Text.Insert(i, s);
                textCommand.CaretIndex = i + s.Length;
                textCommand.Focus();
            }
            catch { }
        }
        /// <summary>
        /// Doppelklick auf Element
        /// </summary>
        private void lstMethodsSelection_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PopupSelectionCompleted();
        }
        /// <summary>
        /// Größe wurde verändert
        /// </summary>
        private void textCommand_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // With a MinHeight of 20, any height above 40 turns on multiline mode; the
                // AcceptsReturn value set here is what textCommand_KeyDown uses to pick its key
                // handling.
                if (textCommand.ActualHeight > textCommand.MinHeight * 2)
                {
                    textCommand.VerticalContentAlignment = VerticalAlignment.Top;
                    textCommand.AcceptsReturn = true;
                    textCommand.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    textCommand.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                    textCommand.BorderBrush = Brushes.Black;
                }
                else
                {
                    textCommand.VerticalContentAlignment = VerticalAlignment.Center;
                    textCommand.AcceptsReturn = false;
                    textCommand.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    textCommand.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    textCommand.BorderBrush = Brushes.LightGray;
                }
            }
            catch { }
        }
        /// <summary>
        /// Taste rutner
        /// </summary>
        private void textCommand_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // In multiline mode plain Return is left to the box to insert a newline, and Up,
                // Down and Ctrl+Space are not intercepted, so they act on the text as usual.
                if (textCommand.AcceptsReturn)
                {
                    if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        textCommand.UpdateTextProperty();
                        ThisModel.OnButExecuteCommand();
                        e.Handled = true;
                    }
                }
                else
                {
                    if (e.Key == Key.Return)
                    {
                        textCommand.UpdateTextProperty();
                        ThisModel.OnButExecuteCommand();
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Up)
                    {
                        // When GetUp returns null the text stays as it is, but the key is still
                        // marked handled so the caret does not move.
                        string t = ThisModel.ListConsoleTexts.GetUp();
                        if (t != null)
                        {
                            textCommand.Text = t;
                            textCommand.CaretIndex = textCommand.Text.Length;
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Down)
                    {
                        string t = ThisModel.ListConsoleTexts.GetDown();
                        if (t != null)
                        {
                            textCommand.Text = t;
                            textCommand.CaretIndex = textCommand.Text.Length;
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        // The same command-text handling as for Return runs before completions are
                        // requested from the model.
                        textCommand.UpdateTextProperty();
                        ThisModel.GetIntellisense();
                        e.Handled = true;
                    }
                }
            }
            catch { }
        }
    }
}
