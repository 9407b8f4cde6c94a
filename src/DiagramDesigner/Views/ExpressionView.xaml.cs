/*
 * Hosts a WPF PowerShell expression editor built on AvalonEdit and drives it through events
 * exchanged with an ExpressionViewModel. On the first Loaded event it subscribes to the view
 * model's get, set and insert text requests, its IntelliSense list, its font size changes and its
 * refresh and escaped-paste requests, and it installs a text marker service for error underlines.
 * Each edit clears the markers and restarts a two-second timer. When the timer fires, the text is
 * rewritten by ClassRefactoringExpression, tokenized with PSParser, and any errors are underlined
 * and shown in a tooltip. Typing "." or ":", or pressing Ctrl+Space, saves the text and asks the
 * view model for suggestions, which ViewModel_OnSetIntellisense shows in a CompletionWindow. The
 * remaining handlers serve category filtering, clipboard menu items, file and folder pickers,
 * variable insertion and an OpenAI request box, and most of them swallow every exception.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.ViewModels;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.AddIn;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.SharpDevelop.Editor;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace DiagramDesigner.Views
{
    /// <summary>
    /// |ru|Представление для выражений|ru||en|View for expressions|en|
    /// </summary>
    public partial class ExpressionView : UserControl
    {
        /// <summary>
        /// Guards the one-time setup in ExpressionView_Loaded, because WPF can raise Loaded again,
        /// for example when the control is re-added to the visual tree.
        /// </summary>
        bool IsInternalLoaded = false;
        /// <summary>
        /// Taken from DataContext during the first Loaded, so it stays null until then; the
        /// handlers that may run earlier use ViewModel?.
        /// </summary>
        ExpressionViewModel ViewModel = null;

        /// <summary>
        /// Cached average character width in pixels for the completion list; 0 means it has not
        /// been measured yet, and it is measured once by CalculateWidth.
        /// </summary>
        double WidthOneSymbol = 0;
        /// <summary>
        /// The completion window currently open, or null; ExpressionText_TextArea_TextEntering uses
        /// a non-null value to know that a typed separator should commit the selected item.
        /// </summary>
        CompletionWindow completionWindow = null;

        /// <summary>
        /// Debounce timer for syntax checking; ClearTextMarkerService restarts it on every edit,
        /// and its handler stops it so it fires once per restart.
        /// </summary>
        System.Timers.Timer TimerPSParserValidate = null;
        ITextMarkerService TextMarkerService;
        /// <summary>
        /// The editor text for which error markers and the tooltip were last shown, so repeated
        /// validation of unchanged text does not stack duplicate markers; it is reset to "" on
        /// every edit.
        /// </summary>
        String OldTextTextMarker = "";
        ToolTip TextMarkerToolTip = null;
        /// <summary>
        /// Rewrites the expression before PSParser sees it and maps parser offsets back to the
        /// editor text through ConvertStart.
        /// </summary>
        ClassRefactoringExpression cRefactoringExpression = null;

        public ExpressionView()
        {
            // Only subscribes to Loaded here; the view model is read from DataContext later, in
            // ExpressionView_Loaded.
            InitializeComponent();
            Loaded += ExpressionView_Loaded;
        }

        /// <summary>
        /// Делаем внутреннюю инициализацию
        /// </summary>
        private void ExpressionView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Set before any other work, so a failure later in this block is not retried on
                // the next Loaded.
                if (IsInternalLoaded) return;
                IsInternalLoaded = true;

                // If DataContext is not an ExpressionViewModel, the next line throws into the
                // empty catch and none of the following setup runs.
                ViewModel = DataContext as ExpressionViewModel;
                ViewModel.NeedUpdate += ExpressionView_NeedUpdate;
                ViewModel.NeedClickPasteWithEscaping += ViewModel_NeedClickPasteWithEscaping;
                ViewModel.OnGetText += ViewModel_OnGetText;
                ViewModel.OnSetText += ViewModel_OnSetText;
                ViewModel.OnInsertText += ViewModel_OnInsertText;
                ViewModel.OnSetIntellisense += ViewModel_OnSetIntellisense;
                ViewModel.ExpressionFontSizeChanged += ViewModel_ExpressionFontSizeChanged;

                // Created at most once and reused by every validation pass; PSParserValidate calls
                // Reset on it before each use.
                if (cRefactoringExpression == null) cRefactoringExpression = new ClassRefactoringExpression();

                //Подсветка синтаксиса
                if (Infrastructure.Settings.Instance.IsDarkTheme)
                    ExpressionText.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PowerShellDark");
                else ExpressionText.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PowerShell");

                // TextEntering runs before the typed character reaches the document and
                // TextEntered runs after it, so the first can commit a completion and the second
                // can open one.
                ExpressionText.TextArea.TextEntering += ExpressionText_TextArea_TextEntering;
                ExpressionText.TextArea.TextEntered += ExpressionText_TextArea_TextEntered;
                ExpressionText.TextChanged += ExpressionText_TextChanged;

                // Link detection is turned off so that URLs and mail addresses inside script text
                // are shown as plain code.
                ExpressionText.Options.EnableEmailHyperlinks = false;
                ExpressionText.Options.EnableHyperlinks = false;

                // Calls the handler directly to apply the initial font size; the handler ignores
                // its arguments.
                ViewModel_ExpressionFontSizeChanged(null, null);

                //Подгружаем само выражение
                ViewModel_OnSetText(null, null);

                //подчеркивание для ошибок          
                var renderer = new TextMarkerService(ExpressionText.Document);
                // The same TextMarkerService object draws the squiggles as a background renderer
                // and also acts as a line transformer, so it must be added to both collections.
                ExpressionText.TextArea.TextView.BackgroundRenderers.Add(renderer);
                ExpressionText.TextArea.TextView.LineTransformers.Add(renderer);
                // It is also registered in the document's service container when one exists, so
                // other code can find it through ITextMarkerService; the field below keeps a
                // direct reference either way.
                var services = (IServiceContainer)ExpressionText.Document.ServiceProvider.GetService(typeof(IServiceContainer));
                if (services != null)
                    services.AddService(typeof(ITextMarkerService), renderer);
                TextMarkerService = renderer;

                // PlacementMode.Relative makes the tooltip offsets, which PSParserValidate sets
                // from the caret rectangle, count from the editor's top-left corner.
                TextMarkerToolTip = new ToolTip()
                {
                    Placement = PlacementMode.Relative,
                    PlacementTarget = ExpressionText
                };
                // Keeps the error tooltip open for up to 60000 ms, one minute.
                ToolTipService.SetShowDuration(TextMarkerToolTip, 60000);

                // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
                // TimerPSParserValidate_Elapsed marshals its work to the dispatcher.
                TimerPSParserValidate = new System.Timers.Timer();
                TimerPSParserValidate.Interval = 2000;
                TimerPSParserValidate.Elapsed += TimerPSParserValidate_Elapsed;
                // Starting now means the loaded expression is first checked about 2000 ms after
                // the view appears.
                TimerPSParserValidate.Start();
            }
            catch { }
        }

        /// <summary>
        /// Маркируем текст для проверки, что текст изменился, что бы перепроверить код
        /// </summary>
        private void ExpressionText_TextChanged(object sender, EventArgs e)
        {
            // Runs for programmatic changes too (OnSetText, inserts, Clear); until the tooltip and
            // timer exist, the resulting null reference is swallowed inside
            // ClearTextMarkerService.
            ClearTextMarkerService();
        }




        /// <summary>
        /// Нажали на символы ". :"
        /// </summary>
        private void ExpressionText_TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Only the member-access characters trigger it; for example, typing "." after
                // "$file" requests suggestions for "$file.".
                if (e.Text == "." || e.Text == ":")
                {
                    // The same setting also switches PSParserValidate on and off.
                    if (!Infrastructure.Settings.Instance.ExpressionIntelliSense) return;
                    GetIntellisense(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Событие, которое улавливает нажатие символов. Пишем свое событие, что бы иметь возможность
        /// закрывать окно при встрече не ASCII символов
        /// </summary>
        private void ExpressionText_TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // With no completion window open, typing passes through untouched.
                if (e.Text.Length > 0 && completionWindow != null)
                {
                    // A letter or digit keeps narrowing the list, while a space, "(" or another
                    // non-alphanumeric character first inserts the selected item and then itself.
                    if (!char.IsLetterOrDigit(e.Text[0]))
                    {
                        // Whenever a non-letter is typed while the completion window is open,
                        // insert the currently selected element.
                        completionWindow.CompletionList.RequestInsertion(e);
                    }
                }
            }
            catch { }
        }



        /// <summary>
        /// Уведомление об изменении размера шрифта
        /// </summary>
        private void ViewModel_ExpressionFontSizeChanged(object sender, EventArgs e)
        {
            try
            {
                // If ToInt32 fails, the exception is swallowed and the editor keeps its previous
                // font size.
                ExpressionText.FontSize = ViewModel.ExpressionFontSize.ToInt32();
            }
            catch { }
        }





        /// <summary>
        /// Отображения списка Intellisense
        /// </summary>
        /// <param name="e">Строки для отображения</param>
        private void ViewModel_OnSetIntellisense(object sender, string[] e)
        {
            try
            {
                // Parsing comes first; an empty result opens no window at all.
                List<MyCompletionData> list = ToCompletionData(e);
                if (list.Count == 0) return;

                // A new window is created on each call, bound to the editor's text area so that
                // AvalonEdit places it and inserts into it.
                completionWindow = new CompletionWindow(ExpressionText.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                // Items are copied in the order ToCompletionData produced them, which matches
                // their ascending _priority values.
                foreach (MyCompletionData item in list)
                {
                    data.Add(item);
                }

                //Корректируем размер окна
                completionWindow.Width = CalculateWidth(ref list);

                // The width has already been set from CalculateWidth, so the window opens at a
                // size wide enough for the longest entry.
                completionWindow.Show();
                // Clearing the field on close is what lets ExpressionText_TextArea_TextEntering
                // stop committing items once the window is gone.
                completionWindow.Closed += (object a, EventArgs b) =>
                {
                    completionWindow = null;
                };
            }
            catch { }
        }

        /// <summary>
        /// Ширина окна для списка intellisense
        /// </summary>
        private double CalculateWidth(ref List<MyCompletionData> list)
        {
            // 175 px is the minimum width; entries only ever widen the window beyond it.
            double startWidth = 175;
            // MeasureString reads completionWindow's font, so this relies on being called after
            // OnSetIntellisense has created the window.
            if (WidthOneSymbol == 0)
            {
                Size size = MeasureString("ДЩЙQjщf");
                // The seven-character sample mixes wide and narrow letters, so dividing by 7 gives
                // an average width; for example, a 56 px sample gives 8 px per character.
                WidthOneSymbol = size.Width / 7;
            }

            //Определяем самую длинную строчку
            //Большие буквы: Д Щ Й Q 
            //Маленькие: ф j щ еще f
            foreach (MyCompletionData item in list)
            {
                // Each entry's length counts the name, a space and the type; with 8 px per
                // character, "Length int" (10 chars) gives 80 px and the window stays at 175,
                // while a 30-character line gives 240 px.
                string line = string.Format("{0} {1}", item.Text, item.StringType);
                double newWidth = WidthOneSymbol * line.Length;
                if (newWidth > startWidth) startWidth = newWidth;
            }

            return startWidth;
        }

        /// <summary>
        /// Размер символа в строке. У каждого шрифта и размера шрифта он свой
        /// </summary>
        /// <param name="candidate">Строка</param>
        private Size MeasureString(string candidate)
        {
            // The text is measured with the completion window's own typeface, size and DPI scale,
            // so the estimate follows that window's font rather than the editor's.
            var formattedText = new FormattedText(
                candidate,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(completionWindow.FontFamily, completionWindow.FontStyle, completionWindow.FontWeight,
                    completionWindow.FontStretch),
                completionWindow.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                VisualTreeHelper.GetDpi(completionWindow).PixelsPerDip);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Скроллинг, что бы увидеть все элементы, а не их часть
        /// </summary>
        /// <param name="isBottom">Куда скроллить: вверх или вниз</param>
        private void ListBoxScroll(ListBox listItems, bool isBottom)
        {
            try
            {
                // Assumes the ListBox template's first child is a Border whose first child is the
                // ScrollViewer; any other structure throws a cast exception, which the catch
                // swallows.
                if (VisualTreeHelper.GetChildrenCount(listItems) > 0)
                {
                    Border border = (Border)VisualTreeHelper.GetChild(listItems, 0);
                    ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);

                    if (isBottom) scrollViewer.ScrollToBottom();
                    else scrollViewer.ScrollToTop();
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Выяснение координат положения каретки в окне
        /// </summary>
        private Rect GetRectFromCharacterIndex()
        {
            try
            {
                ICSharpCode.AvalonEdit.TextViewPosition textPosition = ExpressionText.TextArea.Caret.Position;
                ICSharpCode.AvalonEdit.Rendering.TextView textView = ExpressionText.TextArea.TextView;

                // LineBottom gives the point just below the caret's line, in TextView coordinates.
                var position = textView.GetVisualPosition(textPosition, ICSharpCode.AvalonEdit.Rendering.VisualYPosition.LineBottom);
                // A fixed 10x10 box at that point; only its position carries information.
                Rect rect = new Rect(position.X, position.Y, 10, 10);
                return rect;
            }
            catch { }

            // Rect.Empty is the failure result, for example when the caret position cannot be
            // mapped to a visual position.
            return Rect.Empty;
        }




        /// <summary>
        /// Формирование строк для Intellisense
        /// </summary>
        /// <param name="e">Строки вида Имя|Тип|Описание</param>
        private List<MyCompletionData> ToCompletionData(string[] e)
        {
            List<MyCompletionData> result = new List<MyCompletionData>();
            try
            {
                // Priority grows by one per real entry, so suggestions keep the order the view
                // model sent.
                int priority = 0;
                // Entries start with the property icon; the "---" marker switches later entries to
                // the method icon and "{{Classes}}" switches them to the class icon, and the
                // markers themselves are neither added nor counted.
                BitmapImage image = App.ImageProperty;
                foreach (var item in e)
                {
                    // For example, ["Length|int|Size", "---", "Substring|string"] yields Length
                    // with the property icon and priority 0, then Substring with the method icon
                    // and priority 1.
                    if (item == "---")
                    {
                        image = App.ImageMethod;
                        continue;
                    }
                    if (item == "{{Classes}}")
                    {
                        image = App.ImageClass;
                        continue;
                    }
                    // Empty segments are dropped, so "Name||Desc" splits into two parts and "Desc"
                    // becomes the type, not the description.
                    var parts = item.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    // An empty line, or one made only of "|", adds no entry.
                    if (parts.Length == 0) continue;

                    MyCompletionData mcd = new MyCompletionData(parts[0], image, App.cThemeManager.ForegroundBrush)
                    {
                        _priority = priority
                    };

                    if (parts.Length >= 2) mcd.SetStringType(parts[1]);
                    if (parts.Length >= 3) mcd.SetDescription(parts[2]);
                    result.Add(mcd);
                    priority += 1;
                }
            }
            catch { }

            return result;
        }




        /// <summary>
        /// Вставка текста в выражение
        /// </summary>
        private void ViewModel_OnInsertText(object sender, string e)
        {
            try
            {
                // Inserts at the caret and replaces no selection.
                int offset = ExpressionText.CaretOffset;
                ExpressionText.Document.Insert(offset, e);

                // Pushes the whole edited text to the view model at once, so its value matches the
                // editor without waiting for OnGetText.
                ViewModel.SetValue(ExpressionText.Text);

                // Queued at Render priority so that it runs after the current button, menu or
                // dialog handling and hands keyboard focus back to the editor.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render,
                    new Action(() =>
                    {
                        ExpressionText.TextArea.Focusable = true;
                        Keyboard.Focus(ExpressionText.TextArea);
                    }));
            }
            catch { }
        }


        /// <summary>
        /// Предоставляем выражение
        /// </summary>
        private void ViewModel_OnSetText(object sender, EventArgs e)
        {
            try
            {
                // Replaces the whole document, which raises TextChanged and so clears the markers
                // and restarts validation.
                ExpressionText.Text = ViewModel.GetValue();
            }
            catch { }
        }


        /// <summary>
        /// Запрошено получение текста из окна редактирования
        /// </summary>
        private void ViewModel_OnGetText(object sender, EventArgs e)
        {
            try
            {
                // Called before IntelliSense requests as well, so the view model always sees the
                // current editor text.
                ViewModel.SetValue(ExpressionText.Text);
            }
            catch { }
        }


        /// <summary>
        /// Вставка экранированного текста из буфера обмена в выражение
        /// </summary>
        private void ViewModel_NeedClickPasteWithEscaping(object sender, EventArgs e)
        {
            // Shares the code path of the context menu item, so the view model and the menu escape
            // text the same way.
            ClickPasteWithEscaping(sender, new RoutedEventArgs());
        }




        /// <summary>
        /// Нажата комбинация Ctrl + Enter или Ctrl + Space
        /// </summary>
        private void ExpressionText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // PreviewKeyDown sees the key before AvalonEdit does; marking it handled keeps
                // Ctrl+Enter from inserting a newline.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Return)
                {
                    // The text is written to Expression.Value directly and not through SetValue,
                    // before OnOk closes the dialog.
                    ViewModel.Expression.Value = ExpressionText.Text;
                    e.Handled = true;

                    // OnOk is deferred so that this key event finishes first; it receives the
                    // window that hosts this view.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render,
                        new Action(() =>
                        {
                            ViewModel.OnOk(Infrastructure.Extensions.FindParent<Window>(this));
                        }));
                    return;
                }

                // Ctrl+Space passes true so that class suggestions are requested, unlike the "."
                // and ":" trigger.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Space)
                {
                    GetIntellisense(true);
                    e.Handled = true;
                    return;
                }
            }
            catch { }
        }




        /// <summary>
        /// Очищаем все маркеры для подсветки также, как закрываем всплывающее окно с подсказкой
        /// </summary>
        private void ClearTextMarkerService()
        {
            try
            {
                if (TextMarkerToolTip.IsOpen) TextMarkerToolTip.IsOpen = false;
                TextMarkerToolTip.Content = "";
                OldTextTextMarker = "";
                // The predicate that always returns true removes every marker.
                TextMarkerService.RemoveAll(m => true);

                // Stop followed by Start restarts the 2000 ms interval; with edits at 0 s, 1 s and
                // 1.5 s, validation runs once at about 3.5 s.
                TimerPSParserValidate.Stop();
                TimerPSParserValidate.Start();
            }
            catch { }
        }


        /// <summary>
        /// Запуск задачи для проверки PowerShell кода из окна редактирования. Задача должна сработать через
        /// несколько секунд. Если до этого будет еще обновление текста то задача стартует заново
        /// </summary>
        private void TimerPSParserValidate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped first so that one burst of edits causes a single validation; the next edit
            // starts it again.
            TimerPSParserValidate.Stop();
            // The editor may only be touched on the UI thread, and the text is read inside the
            // queued action, so it is the text as of when the action runs.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                PSParserValidate(ExpressionText.Text);
            }));
        }


        /// <summary>
        /// Стандартная проверка
        /// </summary>
        /// <param name="text">Код для проверки</param>
        private void PSParserValidate(string text)
        {
            try
            {
                // When the setting is off, no markers or tooltip are ever created.
                if (!Infrastructure.Settings.Instance.ExpressionIntelliSense) return;

                // Reset must come before Refactoring, because ConvertStart below depends on the
                // mapping built for this text.
                cRefactoringExpression.Reset();
                string tempText = cRefactoringExpression.Refactoring(text);

                Collection<System.Management.Automation.PSToken> tokens;
                Collection<PSParseError> errors;
                // PSParser.Tokenize from System.Management.Automation reports syntax errors
                // without running the code; only the errors are used.
                tokens = PSParser.Tokenize(tempText, out errors);
                // No errors means nothing to draw, because ClearTextMarkerService already removed
                // the old markers when the text changed.
                if (errors.Count == 0) return;

                // Markers for a given text are created only once; any edit resets
                // OldTextTextMarker, so the new text is marked again.
                if (OldTextTextMarker != text)
                {
                    OldTextTextMarker = text;
                    String errMes = "";
                    foreach (PSParseError item in errors)
                    {
                        int start = item.Token.Start;
                        // The parser offset refers to the refactored text, so it is mapped back to
                        // a position in the editor text.
                        start = cRefactoringExpression.ConvertStart(start);
                        int length = item.Token.Length;
                        // Zero-length error tokens, such as at the end of input, are widened to
                        // one character so that the underline is visible.
                        if (length == 0) length = 1;

                        // Keeps the marker inside the document; with text length 10, start 9 and
                        // length 3, start becomes 7 and the marker covers offsets 7 to 9.
                        if (start + length >= text.Length)
                        {
                            start = text.Length - length;
                        }

                        // Every error is underlined, but only the first message goes into the
                        // tooltip.
                        if (errMes.IsEmpty()) errMes = item.Message;
                        var marker = TextMarkerService.Create(start, length);
                        marker.MarkerTypes = TextMarkerTypes.SquigglyUnderline;
                        marker.MarkerColor = Colors.Red;
                    }

                    // The tooltip opens at the caret's lower-right corner, relative to the editor,
                    // not at the error position.
                    Rect rect = ExpressionText.TextArea.Caret.CalculateCaretRectangle();
                    TextMarkerToolTip.HorizontalOffset = rect.Right;
                    TextMarkerToolTip.VerticalOffset = rect.Bottom;
                    TextMarkerToolTip.Content = errMes;
                    TextMarkerToolTip.IsOpen = true;
                }
            }
            catch { }
        }


        /// <summary>
        /// Запрос подсказок у модели представления для открытия окна с интеллисенсом
        /// </summary>
        /// <param name="classEnable">Если истина, то будет открыт список подсказок по классам</param>
        private void GetIntellisense(bool classEnable)
        {
            try
            {
                //Сначала сохраняем текст из окна
                ViewModel_OnGetText(null, null);

                //Затем получаем тот часть текста, который перед курсором
                string text = ExpressionText.Text.Substring(0, ExpressionText.CaretOffset).Trim();
                // Whitespace before the caret, or a caret at offset 0, sends no request.
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                // Only the text up to the caret is sent; for "$a.b" with the caret after the dot,
                // that is "$a.".
                ViewModel.GetIntellisense(text, classEnable);
            }
            catch { }
        }



        /// <summary>
        /// Реакция на вызов обновления ViewModel
        /// </summary>
        private void ExpressionView_NeedUpdate(object sender, EventArgs e)
        {
            // Moving to -1 and back forces SelectionChanged, because setting the same index again
            // would raise no event, so the current category is filtered again.
            int index = Categories.SelectedIndex;
            Categories.SelectedIndex = -1;
            Categories.SelectedIndex = index;
        }

        /// <summary>
        /// Смена категории для отображения групп команд/переменных/и т.д
        /// </summary>
        private void Categories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Set while the filter box is cleared, so that FilterCategories_TextChanged does not
            // filter a second time with the same arguments.
            blockFilterCategories = true;
            try
            {
                FilterCategories.Text = "";

                // ViewModel may still be null if the selection changes before the first Loaded.
                ViewModel?.FilterCurrentElements(Categories.SelectedItem, FilterCategories.Text);
            }
            catch { }
            finally
            {
                // Reset in finally so that filter typing works again even after an exception.
                blockFilterCategories = false;
            }
        }

        bool blockFilterCategories = false;
        /// <summary>
        /// Фильтр поиска
        /// </summary>
        private void FilterCategories_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the event caused by Categories_SelectionChanged clearing the box, which has
            // already filtered itself.
            if (blockFilterCategories) return;
            ViewModel?.FilterCurrentElements(Categories.SelectedItem, FilterCategories.Text);
        }



        #region Контекстное меню
        /// <summary>
        /// Открытие контекстного меню
        /// </summary>
        private void CxmOpened(object sender, RoutedEventArgs e)
        {
            // Cut and Copy are offered only when some text is selected.
            if (ExpressionText.SelectedText == "")
                cxmItemCut.IsEnabled = cxmItemCopy.IsEnabled = false;
            else
                cxmItemCut.IsEnabled = cxmItemCopy.IsEnabled = true;

            // Both paste items depend on plain text being on the clipboard.
            if (Clipboard.ContainsText())
            {
                cxmItemPaste.IsEnabled = true;
                cxmItemPasteWithEscaping.IsEnabled = true;
            }
            else
            {
                cxmItemPaste.IsEnabled = false;
                cxmItemPasteWithEscaping.IsEnabled = false;
            }
        }

        /// <summary>
        /// Вставить
        /// </summary>
        private void ClickPaste(object sender, RoutedEventArgs args)
        {
            ExpressionText.Paste();
        }

        /// <summary>
        /// Скопировать
        /// </summary>
        private void ClickCopy(object sender, RoutedEventArgs args)
        {
            ExpressionText.Copy();
        }

        /// <summary>
        /// Вырезать
        /// </summary>
        private void ClickCut(object sender, RoutedEventArgs args)
        {
            ExpressionText.Cut();
        }

        /// <summary>
        /// Выбрать все
        /// </summary>
        private void ClickSelectAll(object sender, RoutedEventArgs args)
        {
            ExpressionText.SelectAll();
        }

        /// <summary>
        /// Очистить
        /// </summary>
        private void ClickClear(object sender, RoutedEventArgs args)
        {
            ExpressionText.Clear();
        }

        /// <summary>
        /// Выбрать папку
        /// </summary>
        private void ClickSelectFolder(object sender, RoutedEventArgs args)
        {
            try
            {
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;

                try
                {
                    // A missing or invalid stored directory is ignored, and the dialog opens at
                    // its default location.
                    dialog.InitialDirectory = Infrastructure.Settings.Instance.PreviousDirectory;
                }
                catch { }

                if (dialog.ShowDialog(Infrastructure.Extensions.FindParent<Window>(this)) == CommonFileDialogResult.Ok)
                {
                    // For a folder path, GetDirectoryName stores the chosen folder's parent;
                    // picking C:\a\b saves C:\a.
                    Infrastructure.Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
                    // The path is wrapped in double quotes as a PowerShell string literal but is
                    // not escaped.
                    ViewModel_OnInsertText(null, "\"" + dialog.FileName + "\"");
                }
            }
            catch { }
        }

        /// <summary>
        /// Выбрать файл
        /// </summary>
        private void ClickSelectFile(object sender, RoutedEventArgs args)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                // A single "all files" filter, with its label taken from localized resources.
                openFileDialog.Filter = Languages.Properties.Resources.AllFiles + " (*.*)|*.*";

                try
                {
                    openFileDialog.InitialDirectory = Infrastructure.Settings.Instance.PreviousDirectory;
                }
                catch { }

                // Call the ShowDialog method to show the dialog box.
                bool? userClickedOK = openFileDialog.ShowDialog(Infrastructure.Extensions.FindParent<Window>(this));

                // Процесс открытия файла выполняется при нажатии кнопки ОК.
                if (userClickedOK == true)
                {
                    // The full path is inserted in quotes, and then the file's directory is
                    // remembered for the next dialog.
                    ViewModel_OnInsertText(null, "\"" + openFileDialog.FileName + "\"");
                    Infrastructure.Settings.Instance.PreviousDirectory = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                }
            }
            catch { }
        }


        /// <summary>
        /// Вставить скопированный текст, но предварительно экранированный
        /// </summary>
        private void ClickPasteWithEscaping(object sender, RoutedEventArgs args)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    text = EscapeText(text);
                    ViewModel_OnInsertText(null, text);
                }
            }
            catch { }
        }

        /// <summary>
        /// Выполняет экранирование опасных символов в тексте
        /// </summary>
        /// <param name="text">Текст</param>
        private string EscapeText(string text)
        {
            // Empty text is returned unchanged.
            if (text.IsEmpty()) return text;
            else
            {
                // The backtick is PowerShell's escape character; double quotes are escaped first,
                // then dollar signs, so pasted text cannot end a string or expand variables.
                text = EscapeSymbol(text, '\"', '`');
                text = EscapeSymbol(text, '$', '`');
                return text;
            }
        }

        /// <summary>
        /// Выполняет экранирование опасных символов в тексте
        /// </summary>
        /// <param name="text">Текст</param>
        private string EscapeSymbol(string text, char v1, char v2)
        {
            // The loop scans for v1 and moves indx past each occurrence it has handled; IndexOf
            // may start at text.Length and then returns -1, which ends the loop.
            for (int indx = text.IndexOf(v1); indx >= 0 && indx < text.Length; indx = text.IndexOf(v1, indx))
            {
                // For example, escaping '"' in say "hi" inserts a backtick at offset 4 and then at
                // 8, giving say `"hi`".
                if (indx == 0)
                {
                    text = text.Insert(0, v2.ToString());
                    indx += 2;
                }
                else
                {
                    // A v1 that already follows a backtick is left alone and skipped, so "`$x" is
                    // not escaped twice.
                    if (text[indx - 1] != v2)
                    {
                        text = text.Insert(indx, v2.ToString());
                        indx += 2;
                    }
                    else indx += 1;
                }
            }
            return text;
        }

        #endregion


        private void editOpenAI_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter sends the request; RequestOpenAI reads editOpenAI.Text before its first
                // await, so clearing the box right after the call does not lose the question.
                if (e.Key == Key.Return)
                {
                    RequestOpenAI();
                    editOpenAI.Text = "";
                    e.Handled = true;
                }
            }
            catch { }
        }

        private async void RequestOpenAI()
        {
            try
            {
                string textRequest = editOpenAI.Text.Trim();
                if (textRequest.IsEmpty()) return;

                // The question is echoed first as a Command line prefixed with "> ", and the
                // answer is added later as Info.
                ViewModel.AddOpenAIItem("> " + textRequest, AddConsoleType.Command);

                // The loading image stays visible until the finally block, including while the
                // awaited request runs.
                imgLoadingOpenAI.Visibility = Visibility.Visible;
                string result = await App.cOpenAI.SendExpressionRequest(textRequest, 240);

                // An empty reply is replaced with a fixed English message, so every question still
                // gets an answer line.
                if (result.IsEmpty()) result = "The answer to the question has not been received";
                ViewModel.AddOpenAIItem(result, AddConsoleType.Info);
            }
            catch { }
            finally
            {
                // Runs on every exit path, including the early return for an empty request and any
                // swallowed exception.
                imgLoadingOpenAI.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Кнопка отправки запроса в OpenAI ChatGPT
        /// </summary>
        private void butSendOpenAI_Click(object sender, RoutedEventArgs e)
        {
            // Same behaviour as pressing Enter in the request box.
            RequestOpenAI();
            editOpenAI.Text = "";
        }

        /// <summary>
        /// Текст для фильтра переменных
        /// </summary>
        private void textFilterVariables_TextChanged(object sender, TextChangedEventArgs e)
        {
            // ViewModel is null until the first Loaded.
            ViewModel?.FilterVariables(textFilterVariables.Text);
        }

        /// <summary>
        /// Выбрали переменную и щелкнули дважды, что бы вставить её в выражение
        /// </summary>
        private void dataFilterVariables_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Anything other than a VariableItem, including no selection, is ignored.
                VariableItem variable = dataFilterVariables.SelectedItem as VariableItem;
                if (variable == null) return;
                // The variable is inserted as "$" plus its name, at the caret.
                ViewModel_OnInsertText(this, "$" + variable.Name);

            }
            catch { }
        }

        /// <summary>
        /// Кнопка вызова диалога выбора файла
        /// Вставляем путь к файлам в выражение как в одну переменную так и в массив
        /// </summary>
        private void tool_select_file_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                // Several files may be picked, and a checkbox in the dialog chooses between full
                // paths and paths relative to the project.
                dialog.Multiselect = true;

                var cb = new CommonFileDialogCheckBox("checkFullPath", Languages.Properties.Resources.UseFullPath, false);
                dialog.Controls.Add(cb);

                // The dialog is owned by the native handle of the window hosting this view.
                if (dialog.ShowDialog(new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle)
                    == CommonFileDialogResult.Ok)
                {
                    // Read after the dialog closes, so it reflects the user's final choice.
                    bool useFullPath = cb.IsChecked;

                    List<string> files = dialog.FileNames.ToList();
                    if (files.Count == 0) return;

                    // One file becomes a quoted string; several become a PowerShell array, for
                    // example @("a.txt";"sub\b.txt").
                    if (files.Count == 1)
                    {
                        // For a single selection, dialog.FileName is the same file as files[0].
                        string text = "\"" + GetRelativePath(dialog.FileName, useFullPath) + "\"";
                        ViewModel_OnInsertText(null, text);
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (string file in files)
                        {
                            if (sb.Length > 0) sb.Append(";");
                            sb.Append("\"" + GetRelativePath(file, useFullPath) + "\"");
                        }

                        ViewModel_OnInsertText(null, string.Format("@({0})", sb));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Кнопка вызова диалога выбора папки
        /// Вставляем путь к папке в выражение
        /// </summary>
        private void tool_select_folder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;

                // Same full-path checkbox as the file picker; the chosen folder is inserted as one
                // quoted string.
                var cb = new CommonFileDialogCheckBox("checkFullPath", Languages.Properties.Resources.UseFullPath, false);
                dialog.Controls.Add(cb);

                if (dialog.ShowDialog(new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle)
                    == CommonFileDialogResult.Ok)
                {
                    bool useFullPath = cb.IsChecked;

                    string text = "\"" + GetRelativePath(dialog.FileName, useFullPath) + "\"";
                    ViewModel_OnInsertText(null, text);
                }
            }
            catch { }
        }

        /// <summary>
        /// Возвращаем имя файла в полном или сокрашенном формате
        /// </summary>
        private string GetRelativePath(string fileName, bool useFullPath)
        {
            try
            {
                // With full paths requested, the name is returned untouched.
                if (useFullPath) return fileName;

                //Сокращенный вариант предполагает, что указана переменная $ThisPath 
                string currentProjectPath = App.MainModel.Project.Instance.ThisPath.FullName;
                // Trailing backslashes are trimmed so that "C:\Proj" and "C:\Proj\" strip the same
                // prefix.
                currentProjectPath = currentProjectPath.TrimEnd(new char[] { '\\' });

                // A case-insensitive match that counts only at offset 0; C:\Proj with
                // c:\proj\data\x.csv gives "data\x.csv".
                int index = fileName.IndexOf(currentProjectPath, StringComparison.InvariantCultureIgnoreCase);
                if (index == 0)
                {
                    fileName = fileName.Substring(currentProjectPath.Length);
                    fileName = fileName.TrimStart(new char[] { '\\' });
                }

                // Paths outside the project folder come back unchanged.
                return fileName;
            }
            catch { return fileName; }
        }

        /// <summary>
        /// Вставить скопированный текст, но предварительно экранированный
        /// </summary>
        private void tool_PasteWithEscaping_Click(object sender, RoutedEventArgs e)
        {
            // Toolbar twin of the context menu's escaped paste.
            ClickPasteWithEscaping(sender, new RoutedEventArgs());
        }
    }
}
