/*
 * A console window in which the user types PowerShell commands that run through the shared
 * App.cPowerShellControl, either locally or remotely, and whose output appears as colored items in
 * Items. A typed command goes through OnButExecuteCommand into a history of at most 15 entries
 * kept in Settings. ExecuteCommand then rewrites it with one of the two refactoring-expression
 * objects before sending it. Ctrl+Space makes GetIntellisense fill an embedded PowerShell script
 * and send it; any output text containing the {{GetIntellisense}} marker is diverted by AddConsole
 * into a completion popup. Window_Loaded subscribes to run-mode and PowerShell events and
 * Window_Closing removes them, while SetPosition and the move and resize handlers keep the window
 * bounds in Settings.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Views;
using DiagramDesigner.ViewModels;
using MVVM_Framework;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Logica di interazione per RemoteConsoleWindow.xaml
    /// </summary>
    public partial class RemoteConsoleWindow : Window, INotifyPropertyChanged
    {

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged; the IsLocal and IsRemote
        /// setters rely on that false result to stop bouncing between each other.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T item, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(item, value)) return false;
            item = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion



        #region > Properties <

        public ICommand ButExecuteCommand { get; }

        /// <summary>
        /// Every change to this collection, Clear included, scrolls the console list to the bottom
        /// through Items_CollectionChanged, which Window_Loaded subscribes.
        /// </summary>
        public ObservableCollection<ConsoleItem> Items { get; set; } = new ObservableCollection<ConsoleItem>();

        /// <summary>
        /// Command history, trimmed to the 15 newest entries in OnButExecuteCommand, persisted
        /// through SaveSetting, and browsed with the Up and Down keys.
        /// </summary>
        public LastConsoleTextCollection ListConsoleTexts { get; set; } = new LastConsoleTextCollection();

        /// <summary>
        /// Set only in OnClosed, so code holding this instance can tell whether the window has
        /// already closed.
        /// </summary>
        public bool IsClosed { get; private set; } = false;


        string _textcommand = "";
        public string TextCommand
        {
            get => _textcommand;
            set => SetProperty(ref _textcommand, value);
        }

        bool _islocal = true;
        /// <summary>
        /// IsLocal and IsRemote are kept as opposites. For example, with IsLocal true, setting it
        /// to false stores false and sets IsRemote to true. That setter then tries to set IsLocal
        /// to false again, SetProperty finds it unchanged and returns false, and the chain stops
        /// after one bounce.
        /// </summary>
        public bool IsLocal
        {
            get => _islocal;
            set
            {
                if (SetProperty(ref _islocal, value))
                {
                    IsRemote = !IsLocal;
                }
            }
        }

        bool _isremote = false;
        public bool IsRemote
        {
            get => _isremote;
            set
            {
                if (SetProperty(ref _isremote, value))
                {
                    IsLocal = !IsRemote;
                }
            }
        }

        bool _canremote = false;
        /// <summary>
        /// Set to true only when Variables.IsCurrentModeInPauseModes holds, in
        /// OnChangedCurrentRunMode.
        /// </summary>
        public bool CanRemote
        {
            get => _canremote;
            set => SetProperty(ref _canremote, value);
        }

        #endregion


        #region > Props <

        /// <summary>
        /// ExecuteCommand uses this rewriter whenever the 125 rule below does not apply, whether
        /// the run is local or remote.
        /// </summary>
        private ClassRefactoringExpression100 cRefactoringExpression100 = new ClassRefactoringExpression100();

        /// <summary>
        /// Used only when App.MainModel.IsProjectVersion125 and IsRemote are both true, both for
        /// executed commands and for completion requests.
        /// </summary>
        private ClassRefactoringExpression125 cRefactoringExpression125 = new ClassRefactoringExpression125();

        /// <summary>
        /// Command text for which the completion list was last scrolled to the top; the list is
        /// reset to the top only when the text differs from it.
        /// </summary>
        string LastTextIntellisense = "";

        /// <summary>
        /// Guards Window_Loaded so its event subscriptions and DataContext setup run only once,
        /// even if Loaded is raised again.
        /// </summary>
        bool IsInternalLoaded = false;
        /// <summary>
        /// Script text read from the embedded resource the first time GetIntellisense needs it,
        /// then reused; null means it has not been loaded yet.
        /// </summary>
        private string GetIntellisenseCode = null;

        #endregion


        /// <summary>
        /// True only while SetPosition assigns size and location, so the move and resize handlers
        /// skip those intermediate values instead of writing them to Settings.
        /// </summary>
        private bool IsSetPosition = false;


        #region > Constructors <

        public RemoteConsoleWindow()
        {
            InitializeComponent();

            // Exposes OnButExecuteCommand as a command object.
            ButExecuteCommand = new DelegateCommand(OnButExecuteCommand);

            // History is loaded in the constructor, but DataContext is set only in Window_Loaded.
            LoadSetting();
        }
        #endregion


        #region > Metodi disponibili <

        public void OnButExecuteCommand()
        {
            try
            {
                // An empty command is ignored and leaves the history untouched; whitespace-only
                // text still passes this check.
                if (TextCommand.Length == 0) return;

                ListConsoleTexts.Add(TextCommand);
                // Drops the oldest entries from the front until 15 remain; with 16 entries, index
                // 0 is removed once.
                while (ListConsoleTexts.Count > 15)
                {
                    ListConsoleTexts.RemoveAt(0);
                }

                // History is written to Settings on every run, before the command is sent.
                SaveSetting();

                // ExecuteCommand is async void, so control returns here at its first await and
                // TextCommand is cleared while the command may still be running; the text was
                // already passed in as an argument.
                ExecuteCommand(TextCommand);

                TextCommand = "";
            }
            catch { }
        }

        /// <summary>
        /// Carica le impostazioni
        /// </summary>
        private void LoadSetting()
        {
            try
            {
                // A null saved history becomes an empty array, so the Add below always receives an
                // array.
                if (Settings.Instance.ListConsoleTexts == null) Settings.Instance.ListConsoleTexts = new string[0];
                ListConsoleTexts.Clear();
                ListConsoleTexts.Add(Settings.Instance.ListConsoleTexts);
            }
            catch { }
        }

        /// <summary>
        /// Salva le impostazioni
        /// </summary>
        internal void SaveSetting()
        {
            try
            {
                List<string> list = new List<string>();
                // Copies the Text of each history entry in order, oldest first, so LoadSetting
                // restores the same order.
                foreach (LastConsoleText lct in ListConsoleTexts) list.Add(lct.Text);
                Settings.Instance.ListConsoleTexts = list.ToArray();
            }
            catch { }
        }

        /// <summary>
        /// Evento caricamento finestra
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsInternalLoaded) return;
            IsInternalLoaded = true;

            // DataContext is set only here, so bindings to this window's properties resolve once
            // it has loaded.
            this.DataContext = this;

            // Window_Closing removes these three handlers; the PowerShell control is shared
            // through App, so while they stay attached it keeps calling this window.
            Variables.PropertyChanged += Variables_PropertyChanged;
            App.cPowerShellControl.AddConsoleItemError += CPowerShellControl_AddConsoleItemError;
            App.cPowerShellControl.AddConsoleItemInfo += CPowerShellControl_AddConsoleItemInfo;

            try
            {
                // The catch keeps a failing settings read from aborting the remaining setup.
                butSettingTopMainWindow.IsChecked = Settings.Instance.RemoteConsoleWindowTopMainWindow;
            }
            catch { }

            Items.CollectionChanged += Items_CollectionChanged;

            // Focus is deferred through the dispatcher because the text box may not yet be ready
            // to take focus.
            TextCommandFocus();

            // Applies the current run mode straight away, because no CurrentRunMode change event
            // has fired for this window yet.
            OnChangedCurrentRunMode();
        }

        private void Variables_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of CurrentRunMode affects this window; all other property changes are
            // ignored.
            if (e.PropertyName == "CurrentRunMode")
            {
                OnChangedCurrentRunMode();
            }
        }

        private void OnChangedCurrentRunMode()
        {
            try
            {
                // In the modes reported by IsCurrentModeInPauseModes, remote is selected and
                // allowed; otherwise local is forced and remote is disabled. The first assignment
                // already flips the other flag through the pairing, so the second one is a no-op.
                if (Variables.IsCurrentModeInPauseModes)
                {
                    IsLocal = false;
                    IsRemote = true;
                    CanRemote = true;
                }
                else
                {
                    IsLocal = true;
                    IsRemote = false;
                    CanRemote = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Collezione aggiornata dati
        /// </summary>
        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any change, including removal or Clear, scrolls to the bottom so the newest output
            // stays visible.
            ListBoxScroll(ListItems, true);
        }

        /// <summary>
        /// Scroll su/giu mediante il metodo interno al ListBox
        /// </summary>
        private void ListBoxScroll(ListBox listItems, bool isBottom)
        {
            try
            {
                // Expects the list box's first visual child to be a Border whose first child is a
                // ScrollViewer; if the template differs, the cast throws and the catch skips
                // scrolling.
                if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(listItems) > 0)
                {
                    Border border = (Border)System.Windows.Media.VisualTreeHelper.GetChild(listItems, 0);
                    ScrollViewer scrollViewer = (ScrollViewer)System.Windows.Media.VisualTreeHelper.GetChild(border, 0);

                    if (isBottom) scrollViewer.ScrollToBottom();
                    else scrollViewer.ScrollToTop();
                }
            }
            catch { }
        }

        /// <summary>
        /// Porta il fuoco sul campo di testo e seleziona il testo
        /// </summary>
        internal void TextCommandFocus()
        {
            try
            {
                // BeginInvoke at Render priority queues the caret move and focus behind pending
                // layout work instead of running them immediately.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    textCommand.CaretIndex = textCommand.Text.Length;
                    textCommand.Focus();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            catch { }
        }

        /// <summary>
        /// Imposta l'elenco degli elementi del risultato della richiesta
        /// </summary>
        /// <param name="e"></param>
        internal void SetIntellisense(string[] e)
        {
            try
            {
                // With no usable entries the popup is not opened at all.
                List<IntellisenseItem> items = ToIntellisenseItems(e);
                if (items.Count == 0) return;

                // Gets the caret's rectangle in the text box; when it is empty, for example before
                // layout, no popup is shown.
                Rect rect = textCommand.GetRectFromCharacterIndex(textCommand.CaretIndex, true);
                if (rect.IsEmpty) return;

                // Anchors the popup at the caret position inside textCommand.
                popupLinqMethods.PlacementTarget = textCommand;
                popupLinqMethods.PlacementRectangle = rect;
                popupLinqMethods.IsOpen = true;

                lstMethodsSelection.ItemsSource = ToIntellisenseItems(e);
                // Selects the first suggestion and gives keyboard focus to its container, so Enter
                // and Escape reach lstMethodsSelection_KeyDown. The container can still be null if
                // it has not been generated yet.
                lstMethodsSelection.SelectedIndex = 0;
                lstMethodsSelection.Focus();

                ListBoxItem lbi = lstMethodsSelection.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                if (lbi != null)
                {
                    lbi.Focus();
                }

                // Scrolling to the top happens only for new command text, so a repeated request
                // for the same text keeps the list's scroll position.
                if(LastTextIntellisense != textCommand.Text)
                {
                    LastTextIntellisense = textCommand.Text;
                    ListBoxScroll(lstMethodsSelection, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Converto l'array in una collezione
        /// </summary>
        private List<IntellisenseItem> ToIntellisenseItems(string[] e)
        {
            List<IntellisenseItem> result = new List<IntellisenseItem>();

            try
            {
                // Entries start with the property image. The marker "---" switches to the method
                // image and "{{Classes}}" to the class image, and the markers themselves are not
                // added. For example, ["Length|int", "---", "ToString|string ToString()"] gives
                // Length with the property image and description "int", and ToString with the
                // method image.
                string img = App.cThemeManager.ImgProperty;

                foreach (string item in e)
                {
                    if (item == "---")
                    {
                        img = App.cThemeManager.ImgMethod;
                        continue;
                    }

                    if (item == "{{Classes}}")
                    {
                        img = App.cThemeManager.ImgClass;
                        continue;
                    }

                    // '|' separates name and description. RemoveEmptyEntries means "|x" yields the
                    // name "x", and any parts beyond the second are ignored.
                    string[] sitem = item.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    if (sitem.Length == 0) continue;

                    IntellisenseItem i = new IntellisenseItem()
                    {
                        Text = sitem[0],
                        Image = img
                    };
                    if (sitem.Length >= 2) i.Description = sitem[1];

                    result.Add(i);
                }
            }
            catch { }

            // If parsing throws, the items built so far are still returned.
            return result;
        }

        /// <summary>
        /// Elenco metodi CHIAVI
        /// </summary>
        private void lstMethodsSelection_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    // Enter inserts the selected suggestion; Escape closes the popup and inserts
                    // nothing.
                    case Key.Return:
                        PopupSelectionCompleted();
                        break;
                    case Key.Escape:
                        popupLinqMethods.IsOpen = false;
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Completamento testo
        /// </summary>
        private void PopupSelectionCompleted()
        {
            try
            {
                popupLinqMethods.IsOpen = false;
                // SelectedItem is an IntellisenseItem whose ToString returns Text. With no
                // selection this throws, the catch swallows it, and the popup has already been
                // closed.
                string contain = lstMethodsSelection.SelectedItem.ToString();

                int index = textCommand.CaretIndex;
                // Inserts at the caret without replacing any partially typed word. For example,
                // text "$a." with the caret at 3 and "Length" selected gives "$a.Length" with the
                // caret at 9.
                textCommand.Text = textCommand.Text.Insert(index, contain);
                textCommand.CaretIndex = index + contain.Length;
                textCommand.Focus();
            }
            catch { }
        }

        /// <summary>
        /// Elenco metodi DOPPIO CLICK
        /// </summary>
        private void lstMethodsSelection_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PopupSelectionCompleted();
        }





        /// <summary>
        /// Evento dimensioni campo inserimento testo
        /// </summary>
        private void textCommand_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // Once the box is taller than twice its MinHeight it switches to multi-line mode.
                // Because AcceptsReturn then becomes true, textCommand_KeyDown runs commands only
                // on Ctrl+Enter and turns off history and completion keys.
                if (textCommand.ActualHeight > textCommand.MinHeight * 2)
                {
                    textCommand.VerticalContentAlignment = VerticalAlignment.Top;
                    textCommand.AcceptsReturn = true;
                    textCommand.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    textCommand.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                    textCommand.BorderBrush = System.Windows.Media.Brushes.Black;
                }
                else
                {
                    textCommand.VerticalContentAlignment = VerticalAlignment.Center;
                    textCommand.AcceptsReturn = false;
                    textCommand.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    textCommand.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    textCommand.BorderBrush = System.Windows.Media.Brushes.LightGray;
                }
            }
            catch { }
        }

        /// <summary>
        /// Elenco comandi CHIAVI
        /// </summary>
        private void textCommand_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // In multi-line mode plain Enter is left to the text box for a new line, and only
                // Ctrl+Enter runs the command.
                if(textCommand.AcceptsReturn)
                {
                    if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        // Called before OnButExecuteCommand, which reads TextCommand rather than
                        // the box text.
                        textCommand.UpdateTextProperty();
                        OnButExecuteCommand(); 
                        e.Handled = true;
                    }
                }
                else
                {
                    if (e.Key == Key.Return)
                    {
                        textCommand.UpdateTextProperty();
                        OnButExecuteCommand();
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Up)
                    {
                        // Up and Down browse the history; a null result leaves the text unchanged.
                        // The key is always marked handled, so the caret does not move inside the
                        // box.
                        string text = ListConsoleTexts.GetUp();
                        if (text != null)
                        {
                            textCommand.Text = text;
                            textCommand.CaretIndex = textCommand.Text.Length;
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Down)
                    {
                        string text = ListConsoleTexts.GetDown();
                        if (text != null)
                        {
                            textCommand.Text = text;
                            textCommand.CaretIndex = textCommand.Text.Length;
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        // Ctrl+Space runs the completion request on the current text.
                        textCommand.UpdateTextProperty();
                        GetIntellisense();
                        e.Handled = true;
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Evento finestra chiusa
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Stores the final bounds on close, in addition to the updates made while moving
                // and resizing.
                Settings.Instance.RemoteConsoleWindowPosition = new Rect(Left, Top, this.ActualWidth, this.ActualHeight);

                Variables.PropertyChanged -= Variables_PropertyChanged;
                App.cPowerShellControl.AddConsoleItemError -= CPowerShellControl_AddConsoleItemError;
                App.cPowerShellControl.AddConsoleItemInfo -= CPowerShellControl_AddConsoleItemInfo;
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Set after base.OnClosed has run.
            IsClosed = true;
        }

        /// <summary>
        /// Imposta il punto di avvio così che corrisponda al punto centrale della finestra principale
        /// </summary>
        /// <param name="MainLeft"></param>
        /// <param name="MainTop"></param>
        /// <param name="MainWidth"></param>
        /// <param name="MainHeight"></param>
        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            // With no stored bounds, the window is centered on the main window at half its width
            // (MainWidth / 3 * 1.5) and a height of 600. For example, main bounds 100, 50, 1200 x
            // 900 give a 600 x 600 window at X = 100 + (600 - 300) = 400 and Y = 50 + (450 - 300)
            // = 200. Otherwise the stored Settings rectangle is used.
            try
            {
                //Imposto la posizione che serve per non settare nuovamente l'altezza
                IsSetPosition = true;

                System.Drawing.Point pos = System.Drawing.Point.Empty;
                double width = MinWidth;
                double height = MinHeight;

                try
                {
                    if (Settings.Instance.RemoteConsoleWindowPosition.IsEmpty)
                    {
                        width = MainWidth / 3 * 1.5;
                        height = 600;
                        pos.X = (int)(MainLeft + (MainWidth / 2 - width / 2));
                        pos.Y = (int)(MainTop + (MainHeight / 2 - height / 2));
                    }
                    else
                    {
                        width = Settings.Instance.RemoteConsoleWindowPosition.Width;
                        height = Settings.Instance.RemoteConsoleWindowPosition.Height;
                        pos.X = (int)Settings.Instance.RemoteConsoleWindowPosition.X;
                        pos.Y = (int)Settings.Instance.RemoteConsoleWindowPosition.Y;
                    }
                }
                catch { }

                // Sizes below the window's minimums, from settings or from a small main window,
                // are raised to those minimums.
                if (width < this.MinWidth) width = this.MinWidth;
                if (height < this.MinHeight) height = this.MinHeight;

                // The position, together with the final size, goes through
                // ClassSystem.AdjustScreenPosition, and its result is what gets applied.
                pos = ClassSystem.AdjustScreenPosition(pos, (int)width, (int)height);

                this.Width = width;
                this.Height = height;
                Left = pos.X;
                Top = pos.Y;

            }
            catch { }
            finally
            {
                // The finally block clears the flag even if an assignment throws, so later moves
                // and resizes are saved again.
                IsSetPosition = false;
            }
        }

        /// <summary>
        /// Evento spostamento
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Skips the positioning done by SetPosition; any other move stores the current bounds.
            if (IsSetPosition) return;

            try
            {
                Settings.Instance.RemoteConsoleWindowPosition = new Rect(Left, Top, this.ActualWidth, this.ActualHeight);
            }
            catch { }
        }

        /// <summary>
        /// Evento ridimensionamento
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Same rule as the move handler: every resize outside SetPosition updates the stored
            // bounds.
            if (IsSetPosition) return;

            try
            {
                Settings.Instance.RemoteConsoleWindowPosition = new Rect(Left, Top, this.ActualWidth, this.ActualHeight);
            }
            catch { }
        }



        /// <summary>
        /// Elimina tutti gli elementi
        /// </summary>
        private void butDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            // Clearing also raises CollectionChanged, which scrolls the now empty list.
            Items.Clear();
        }

        /// <summary>
        /// Comando impostazione menu finestra in primo piano
        /// </summary>
        private void butSettingTopMainWindow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The click handler flips the check state itself and stores the new value in
                // Settings.
                butSettingTopMainWindow.IsChecked = !butSettingTopMainWindow.IsChecked;
                Settings.Instance.RemoteConsoleWindowTopMainWindow = butSettingTopMainWindow.IsChecked;
            }
            catch { }
        }




        /// <summary>
        /// Esegue il comando per mezzo di PowerShell
        /// </summary>
        /// <param name="textCommand"></param>
        private async void ExecuteCommand(string textCommand)
        {
            try
            {
                // The command is echoed with a "> " prefix before any rewriting, so the console
                // shows the text as the user typed it.
                AddConsole("> " + textCommand, AddConsoleType.Command);

                // The 125 rewriter is used only for a version 125 project running remotely; every
                // other case goes through the 100 rewriter.
                if (App.MainModel.IsProjectVersion125 && IsRemote)
                {
                    textCommand = cRefactoringExpression125.Processed(textCommand);
                }
                else
                {
                    textCommand = cRefactoringExpression100.Processed(textCommand);
                }

                // IsLocal is passed along with the rewritten text. Since this method is async
                // void, exceptions from the awaited call end in the empty catch.
                await App.cPowerShellControl.ExecuteCommand(ClassPowerShellControl.CommandFrom.RemoteConsoleWindow, textCommand, IsLocal);
            }
            catch { }
        }


        /// <summary>
        /// Esegue il reperimento dell'intellisense mediante PowerShell
        /// </summary>
        internal async void GetIntellisense()
        {
            try
            {
                bool isPublic = false;
                bool isStatic = false;
                bool isClass = false;

                // Trimmed so trailing spaces don't hide the "." or ":" trigger checked below.
                string textCommand = TextCommand.Trim();
                if (textCommand.Length == 0) return;

                // Unlike ExecuteCommand, completion text is rewritten only in the 125 remote case;
                // otherwise it is sent unchanged.
                if (App.MainModel.IsProjectVersion125 && IsRemote)
                {
                    textCommand = cRefactoringExpression125.Processed(textCommand);
                }

                //Verifica delle condizioni dalla più forte alla più debole
                if (textCommand.EndsWith("."))
                {
                    // A trailing dot asks for instance members. Trim removes every leading and
                    // trailing dot, so "$x." becomes "$x".
                    isPublic = true;

                    //Elimino i caratteri finali
                    textCommand = textCommand.Trim(new char[] { '.' }).Trim();

                    //Verifico se si tratta di intellisense per classi
                    if (CheckIsClass(textCommand) >= 0)
                    {
                        // Text still inside an unclosed type bracket asks for classes. For
                        // example, "[System.IO." trims to "[System.IO", and CheckIsClass returns
                        // 1, whereas "[System.IO]." gives -1 and stays a member request.
                        isPublic = false;
                        isClass = true;
                    }
                }

                if (textCommand.EndsWith(":"))
                {
                    // A trailing colon asks for static members; "[Math]::" becomes "[Math]" after
                    // the colons are trimmed.
                    isStatic = true;

                    //Elimino i caratteri finali
                    textCommand = textCommand.Trim(new char[] { ':' }).Trim();
                }

                // Text ending in neither "." nor ":" sends nothing.
                if (!isPublic && !isStatic && !isClass) return;


                //Se non è già stato letto il file in memoria lo leggo da risorsa
                if (GetIntellisenseCode == null)
                {
                    // If the named resource is absent, GetManifestResourceStream returns null and
                    // constructing the StreamReader throws, which the outer catch swallows.
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    string resourceName = "DiagramDesigner.Resources.GetIntellisenseLocal.ps1";

                    using (global::System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        using (global::System.IO.StreamReader reader = new global::System.IO.StreamReader(stream))
                        {
                            GetIntellisenseCode = reader.ReadToEnd();
                        }
                    }
                }


                //Parsing della parte di testo
                textCommand = CheckBrackets(textCommand);
                // CheckBrackets first drops text before an unclosed opening bracket, then
                // CheckFullExpression keeps only the last term separated by a space or comma.
                textCommand = CheckFullExpression(textCommand);
                // Class requests pass the partial type name as a quoted string.
                if (isClass) textCommand = "'" + textCommand + "'";

                //Creo il codice da passare a Powershell
                string code = GetIntellisenseCode.Replace("{{TYPE}}", textCommand);
                // The bool flags become "True" or "False" through ToString.
                code = code.Replace("{{ISPUBLIC}}", isPublic.ToString());
                code = code.Replace("{{ISSTATIC}}", isStatic.ToString());
                code = code.Replace("{{ISCLASS}}", isClass.ToString());

                // The request's result does not come back here; it arrives later as console output
                // through the info and error events, where AddConsole recognizes the marker.
                await App.cPowerShellControl.ExecuteCommand(ClassPowerShellControl.CommandFrom.RemoteConsoleWindow, code, IsLocal);
            }
            catch { }
        }


        /// <summary>
        /// Aggiunge un testo
        /// </summary>
        internal void AddConsoleText(string text)
        {
            // Appends to the current command instead of replacing it.
            TextCommand += text;
        }


        /// <summary>
        /// Evento informativo
        /// </summary>
        private void CPowerShellControl_AddConsoleItemInfo(ClassPowerShellControl.CommandFrom from, string e)
        {
            // The PowerShell control is shared, so output tagged for another source is ignored.
            // Invoke runs AddConsole on the application dispatcher and waits for it to finish,
            // because AddConsole changes Items and controls.
            if (from != ClassPowerShellControl.CommandFrom.RemoteConsoleWindow) return;

            Application.Current.Dispatcher.Invoke(() => AddConsole(e, AddConsoleType.Info));
        }

        /// <summary>
        /// Evento errore
        /// </summary>
        private void CPowerShellControl_AddConsoleItemError(ClassPowerShellControl.CommandFrom from, string e)
        {
            // Same filtering and dispatch as the info handler, with output shown as an error.
            if (from != ClassPowerShellControl.CommandFrom.RemoteConsoleWindow) return;

            Application.Current.Dispatcher.Invoke(() => AddConsole(e, AddConsoleType.Error));
        }



        /// <summary>
        /// Verifica se si tratta di una classe e restituisce la posizione del suo nome
        /// </summary>
        /// <param name="command"></param>
        public int CheckIsClass(string command)
        {
            try
            {
                // Scans backwards over letters, digits and dots. Reaching '[' returns the index
                // just after it; any other character, or the start of the text, returns -1, so an
                // empty string gives -1.
                for (int f = command.Length - 1; f >= 0; f--)
                {
                    char c = command[f];
                    if (c == '.' || char.IsLetterOrDigit(c)) continue;

                    if (c == '[') return f + 1;

                    return -1;
                }

                return -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Verifica se l'espressione viene trovata completa
        /// </summary>
        private string CheckFullExpression(string command)
        {
            // Walks backwards and returns the text after the last space or comma that lies outside
            // quotes and brackets. For example, "Get-Item $a, $b.Name" gives "$b.Name". In
            // "$l.Where({ $_ -gt 1 })" the spaces fall inside the brackets and the whole text is
            // returned.
            try
            {
                bool stringformatter = false;

                int brackets = 0;
                for (int f = command.Length - 1; f >= 0; f--)
                {
                    char c = command[f];

                    //Solo per i StringFormatter
                    if (c == '\'' || c == '\"')
                    {
                        // Single and double quotes toggle the same flag, so one kind of quote can
                        // close the other.
                        stringformatter = !stringformatter;
                        continue;
                    }

                    //Parentesi
                    if (c == '}' || c == ']' || c == ')')
                    {
                        // Scanning backwards, closing brackets count down and opening ones count
                        // up, so the counter is zero again once a bracket pair is complete.
                        brackets--;
                        continue;
                    }
                    if (c == '{' || c == '[' || c == '(')
                    {
                        brackets++;
                        continue;
                    }

                    //Spazio
                    if (c != ' ' && c != ',') continue;

                    //Se si tratta di un formattatore o attualmente sono presenti delle parentesi e si tratta di un spazio non rientra
                    if (stringformatter || brackets != 0) continue;

                    return command.Substring(f + 1);
                }
            }
            catch { }

            // With no separator outside quotes and brackets, the whole text is returned.
            return command;
        }

        /// <summary>
        /// Verifica che le parentesi di apertura ci siano
        /// </summary>
        private string CheckBrackets(string command)
        {
            // Walks backwards counting only round and curly brackets; square brackets are not
            // counted.
            try
            {
                //Imposto la prima parentesi da cercare
                int brackets = 0;

                //Ciclo a ritroso
                for (int f = command.Length - 1; f >= 0; f--)
                {
                    char c = command[f];

                    //Condizione SE perfezionamento parentesi
                    if (c == '}' || c == ')')
                    {
                        brackets--;
                        continue;
                    }

                    //Condizione SE finali le parentesi
                    if (c == '{' || c == '(')
                    {
                        // An unmatched opening bracket cuts everything up to and including it:
                        // "Write-Host ($a.b" gives "$a.b". An opening bracket that balances the
                        // count keeps the group: "foo ($a).b" gives "($a).b". While the count is
                        // still negative the scan goes on.
                        brackets++;
                        if (brackets > 0)
                        {
                            return command.Substring(f + 1);
                        }
                        else if (brackets == 0)
                        {
                            return command.Substring(f);
                        }
                    }
                }
            }
            catch { }

            // Without a qualifying opening bracket the text is returned unchanged.
            return command;
        }



        /// <summary>
        /// Imposta l'elenco di intellisense mediante un testo formattato
        /// </summary>
        private void SetIntellisense(string text)
        {
            try
            {
                // Splits on both CR and LF and drops empty entries, so CRLF line ends produce no
                // blank suggestions.
                text = text.Replace("{{GetIntellisense}}", "");
                string[] items = text.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                SetIntellisense(items);
            }
            catch { }
        }

        /// <summary>
        /// Aggiunge un'informazione alla console
        /// </summary>
        public void AddConsole(string text, AddConsoleType type)
        {
            try
            {
                //Eventi vari
                if (text.Contains("{{GetIntellisense}}"))
                {
                    // Any text carrying the marker is completion output: it opens the popup
                    // instead of being added to Items, whatever its type.
                    SetIntellisense(text);
                    return;
                }

                //Testo standard console
                if (type == AddConsoleType.Command)
                {
                    // Commands are bold navy, info black, errors red and critical errors bold red,
                    // each color passed through App.cThemeManager.Apply; any other type adds
                    // nothing.
                    Items.Add(new ConsoleItem() { Text = text, IsBold = true, ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Navy) });
                }
                else if (type == AddConsoleType.Info)
                {
                    Items.Add(new ConsoleItem() { Text = text, IsBold = false, ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Black) });
                }
                else if (type == AddConsoleType.Error)
                {
                    Items.Add(new ConsoleItem() { Text = text, IsBold = false, ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Red) });
                }
                else if (type == AddConsoleType.CriticalError)
                {
                    Items.Add(new ConsoleItem() { Text = text, IsBold = true, ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Red) });
                }
            }
            catch { }
        }

        /// <summary>
        /// Aggiunge un risultato ricevuto dall'esecuzione di una operazione sul blocco
        /// </summary>
        internal void AddPSResult(BlockPSResult result)
        {
            try
            {
                // The value is Base64 text decoded by ClassSystem.FromBase64; results whose IsType
                // is neither "Error" nor "Info" are ignored.
                if (result.IsType == "Error")
                {
                    AddConsole(ClassSystem.FromBase64(result.Value), AddConsoleType.Error);
                }
                else if (result.IsType == "Info")
                {
                    AddConsole(ClassSystem.FromBase64(result.Value), AddConsoleType.Info);
                }
            }
            catch { }
        }

        /// <summary>
        /// Aggiunge una variabile
        /// </summary>
        internal void AddVariable(LogItem item)
        {
            try
            {
                // Fills in "$" plus the block name only when the command box is empty, but always
                // registers the object with the PowerShell control.
                if (TextCommand.Length == 0)
                {
                    TextCommand = "$" + item.MessageBlock;
                }

                App.cPowerShellControl.AddVariable(item.MessageBlock, item.RawObject);
            }
            catch { }
        }


        /// <summary>
        /// Elemento intellisense
        /// </summary>
        public class IntellisenseItem
        {
            public string Text { get; set; }
            public string Image { get; set; }

            /// <summary>
            /// PopupSelectionCompleted inserts this Text, taken from SelectedItem through ToString,
            /// into the command.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }

            public string Description { get; set; } = "";
        }
        #endregion

    }

}
