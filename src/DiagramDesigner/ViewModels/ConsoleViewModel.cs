/*
 * Runs a PowerShell console panel. A typed command goes into a capped, persisted history, is
 * echoed into Items, is rewritten by one of two expression refactorers and is then run through
 * App.cPowerShellControl on the local or the remote target. Output comes back through the
 * control's info and error events, which keep only console-originated output and marshal it onto
 * the UI thread before AddConsole styles it. GetIntellisense fills an embedded script template and
 * runs it, and any output carrying the {{GetIntellisense}} marker goes to the view's completion
 * list instead of Items. Initialize must run once to wire these events, and changes of run mode
 * switch between the local and remote targets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using LightInject;
using MVVM_Framework;
using DiagramDesigner.Views;
using System.Windows.Controls;
using EditMyBlocks;
using DiagramDesigner.Windows;
using System.Windows.Threading;

namespace DiagramDesigner.ViewModels
{
    public class ConsoleViewModel : ViewModelBase
    {
        /// <summary>
        /// Output lines shown in the console, styled by AddConsole. The event handlers marshal onto
        /// the UI thread before adding to it.
        /// </summary>
        public ObservableCollection<ConsoleItem> Items { get; set; } = new ObservableCollection<ConsoleItem>();

        /// <summary>
        /// Command history, oldest first and newest last. OnButExecuteCommand keeps at most 15
        /// entries and writes them to Settings after every run.
        /// </summary>
        public LastConsoleTextCollection ListConsoleTexts { get; set; } = new LastConsoleTextCollection();
        public ICommand ButExecuteCommand { get; }
        private string _textcommand = "";
        public string TextCommand
        {
            get
            {
                return _textcommand;
            }
            set
            {
                SetProperty(ref _textcommand, value, nameof(TextCommand));
            }
        }
        /// <summary>
        /// IsLocal and IsRemote stay opposite: each setter flips the other only when SetProperty
        /// reports a change, so the inner call stops once the values agree.
        /// </summary>
        private bool _islocal = true;
        public bool IsLocal
        {
            get
            {
                return _islocal;
            }
            set
            {
                if (SetProperty(ref _islocal, value, nameof(IsLocal)))
                {
                    IsRemote = !IsLocal;
                }
            }
        }
        private bool _isremote = false;
        public bool IsRemote
        {
            get
            {
                return _isremote;
            }
            set
            {
                if (SetProperty(ref _isremote, value, nameof(IsRemote)))
                {
                    IsLocal = !IsRemote;
                }
            }
        }
        /// <summary>
        /// Set true only by Variables_PropertyChanged, when the run mode is a pause mode.
        /// </summary>
        private bool _canremote = false;
        public bool CanRemote
        {
            get
            {
                return _canremote;
            }
            set
            {
                SetProperty(ref _canremote, value, nameof(CanRemote));
            }
        }
        /// <summary>
        /// Script template read from the embedded resource on the first intellisense request and
        /// cached after that; it stays null until then.
        /// </summary>
        private string GetIntellisenseCode = null;


        /// <summary>
        /// Rewriters applied to both executed commands and intellisense requests. The 125 one is
        /// used only for version 125 projects running remotely, and the 100 one otherwise.
        /// </summary>
        private ClassRefactoringExpression100 cRefactoringExpression100 = new ClassRefactoringExpression100();
        private ClassRefactoringExpression125 cRefactoringExpression125 = new ClassRefactoringExpression125();


        /// <summary>
        /// View that receives completion lines in SetIntellisense. It is assigned from outside;
        /// while it is null, completion output is lost in a swallowed exception.
        /// </summary>
        public ConsoleView ThisView { get; set; } = null;

        public ConsoleViewModel()
        {
            ButExecuteCommand = new DelegateCommand(OnButExecuteCommand);
            // Restores the persisted command history into ListConsoleTexts.
            LoadSetting();
        }

        public void OnButPanelViewClear()
        {
            Items.Clear();
        }

        /// <summary>
        /// Subscribes to the PowerShell control's output events and to run-mode changes. Each call
        /// adds another subscription, so a second call would add every output line twice.
        /// </summary>
        internal void Initialize()
        {
            try
            {
                App.cPowerShellControl.AddConsoleItemError += CPowerShellControl_AddConsoleItemError;
                App.cPowerShellControl.AddConsoleItemInfo += CPowerShellControl_AddConsoleItemInfo;
                Variables.PropertyChanged += Variables_PropertyChanged;
            }
            catch { }
        }

        private void Variables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            // Only run-mode changes matter here. A pause mode switches to the remote target and
            // allows it; any other mode forces local and disallows remote.
            if (e.PropertyName == nameof(Variables.CurrentRunMode))
            {
                if (Variables.IsCurrentModeInPauseModes)
                {
                    // Both flags are set even though either setter flips the other; the second
                    // assignment then finds no change.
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
        }

        private void CPowerShellControl_AddConsoleItemInfo(ClassPowerShellControl.CommandFrom from, string e)
        {
            // Output from other sources, such as the remote console window, is ignored. Invoke
            // runs AddConsole synchronously on the UI thread, where Items is bound.
            if (from != ClassPowerShellControl.CommandFrom.Console) return;
            Application.Current.Dispatcher.Invoke(() => AddConsole(e, AddConsoleType.Info));
        }
        private void CPowerShellControl_AddConsoleItemError(ClassPowerShellControl.CommandFrom from, string e)
        {
            if (from != ClassPowerShellControl.CommandFrom.Console) return;
            Application.Current.Dispatcher.Invoke(() => AddConsole(e, AddConsoleType.Error));
        }
        private void LoadSetting()
        {
            try
            {
                // A missing stored list becomes an empty array, so Add(string[]) has something to
                // iterate.
                if (Settings.Instance.ListConsoleTexts == null) Settings.Instance.ListConsoleTexts = new string[] { };
                // Clearing first keeps a reload from appending a second copy. Stored entries are
                // added as they are, without the duplicate check of Add(string).
                ListConsoleTexts.Clear();
                ListConsoleTexts.Add(Settings.Instance.ListConsoleTexts);
            }
            catch { }
        }
        internal void SaveSetting()
        {
            try
            {
                // Only the text is copied; the Flag browse position is not persisted.
                List<string> list = new List<string>();
                foreach (var item in ListConsoleTexts) list.Add(item.Text);
                Settings.Instance.ListConsoleTexts = list.ToArray();
            }
            catch { }
        }
        public void OnButExecuteCommand()
        {
            try
            {
                // An empty command is neither recorded nor run.
                if (TextCommand.Length == 0) return;
                // Add moves a repeated command to the end instead of duplicating it. The loop then
                // drops the oldest entries from the front, so a 16th distinct command removes
                // index 0.
                ListConsoleTexts.Add(TextCommand);
                while (ListConsoleTexts.Count>15)
                {
                    ListConsoleTexts.RemoveAt(0);
                }
                SaveSetting();

                // ExecuteCommand is async void, so TextCommand may be cleared before the command
                // has finished running.
                ExecuteCommand(TextCommand);
                TextCommand = "";
            }
            catch { }
        }

        public void OnButPanelViewReloadLocalConsole()
        {
            try
            {
                // Any answer other than Yes leaves the console untouched.
                MessageBoxResult msgResult = MessageBox.Show(Languages.Properties.Resources.ReloadLocalConsolePromt, "Sherpa Designer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (msgResult != MessageBoxResult.Yes) return;

                OnButPanelViewClear();

                // Re-runs the control's Initialize after the output lines are cleared.
                App.cPowerShellControl.Initialize();

            }
            catch { }
        }

        private async void ExecuteCommand(string textCommand)
        {
            try
            {
                // Echoes the command as typed, before any rewriting, as a bold Command line.
                AddConsole("> " + textCommand, AddConsoleType.Command);


                // This choice of rewriter matches the one in GetIntellisense, so completions see
                // the expression in the same form that execution does.
                if (App.MainModel.IsProjectVersion125 && IsRemote)
                {
                    textCommand = cRefactoringExpression125.Processed(textCommand);
                }
                else
                {
                    textCommand = cRefactoringExpression100.Processed(textCommand);
                }


                // IsLocal selects the local or the remote target. Errors are swallowed, and
                // results come back through the output events.
                await App.cPowerShellControl.ExecuteCommand(ClassPowerShellControl.CommandFrom.Console, textCommand, IsLocal);
            }
            catch { }
        }
        internal async void GetIntellisense()
        {
            try
            {
                bool isPublic = false;
                bool isStatic = false;
                bool isClass = false;

                // Trimming means a trailing space after '.' or '::' does not stop detection.
                string textCommand = TextCommand.Trim();
                if (textCommand.Length == 0) return;

                if (App.MainModel.IsProjectVersion125 && IsRemote)
                {
                    textCommand = cRefactoringExpression125.Processed(textCommand);
                }
                else
                {
                    textCommand = cRefactoringExpression100.Processed(textCommand);
                }


                // A trailing '.' asks for instance members, so '$a.' becomes '$a' with isPublic
                // set. If the text before the dot is a bracketed type name, such as '[System.IO.',
                // the request becomes a class lookup on 'System.IO' instead.
                if (textCommand.EndsWith("."))
                {
                    isPublic = true;
                    // Trim removes dots from both ends, then whitespace.
                    textCommand = textCommand.Trim(new char[] { '.' }).Trim();
                    int classIndex = CheckIsClass(textCommand);
                    if (classIndex >= 0)
                    {
                        isPublic = false;
                        isClass = true;
                        textCommand = textCommand.Substring(classIndex);
                    }
                }
                // A trailing ':' asks for static members, so '[Math]::' becomes '[Math]' with
                // isStatic set; Trim removes both colons.
                if (textCommand.EndsWith(":"))
                {
                    isStatic = true;
                    textCommand = textCommand.Trim(new char[] { ':' }).Trim();
                }
                if (isPublic || isStatic || isClass)
                {
                    // Loads the template only once. A missing resource gives a null stream, the
                    // StreamReader constructor then throws, and the outer catch swallows it.
                    if (GetIntellisenseCode == null)
                    {
                        var assembly = Assembly.GetExecutingAssembly();
                        var resourceName = "DiagramDesigner.Resources.GetIntellisenseLocal.ps1";

                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            GetIntellisenseCode = reader.ReadToEnd();
                        }
                    }


                    // Narrows the text to the innermost open expression first, then to the last
                    // space- or comma-separated term; for example, 'Write-Host $a' becomes '$a'.
                    textCommand = CheckBrackets(textCommand);
                    textCommand = CheckFullExpression(textCommand);


                    // Class names are passed as a quoted string, such as 'System.IO', rather than
                    // as an expression.
                    if (isClass) textCommand = "'"+textCommand+"'";


                    // The flags are inserted through bool.ToString, giving True or False.
                    string code = GetIntellisenseCode.Replace("{{TYPE}}", textCommand);
                    code = code.Replace("{{ISPUBLIC}}", isPublic.ToString());
                    code = code.Replace("{{ISSTATIC}}", isStatic.ToString());
                    code = code.Replace("{{ISCLASS}}", isClass.ToString());
                    // Sent as CommandFrom.Console, so its output passes the source filter in the
                    // output handlers and reaches AddConsole.
                    await App.cPowerShellControl.ExecuteCommand(ClassPowerShellControl.CommandFrom.Console, code, IsLocal);

                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the index just after a '[' when the text ends in a run of letters, digits and
        /// dots opened by that bracket, and -1 otherwise. For example, 'x [System.IO' returns 3,
        /// the index of 'S', while '$a' returns -1 because '$' is reached first.
        /// </summary>
        public int CheckIsClass(string command)
        {
            try
            {
                for (int i = command.Length - 1; i >= 0; i--)
                {
                    char ch = command[i];
                    if (ch == '.') continue;
                    if (Char.IsLetterOrDigit(ch)) continue;

                    if (ch == '[') return i+1;

                    return -1;
                }

                return -1;
            }
            catch { return -1; }
        }
        /// <summary>
        /// Walks back to the start of the last top-level term, which ends at the first space or
        /// comma outside quotes and outside any closed bracket pair. For example, 'Write-Host
        /// $a.f(1, 2)' gives '$a.f(1, 2)', because the comma and space inside the parentheses are
        /// passed at depth -1.
        /// </summary>
        private string CheckFullExpression(string command)
        {
            try
            {
                Boolean skip = false;
                int brackets = 0;

                for (int i = command.Length - 1; i >= 0; i--)
                {
                    char ch = command[i];
                    // Single and double quotes toggle the same flag, so a quote of one kind also
                    // ends text opened by the other.
                    if (ch == '\'' || ch == '"')
                    {
                        skip = !skip;
                        continue;
                    }

                    // Closers decrement because the walk runs backwards. Quotes do not pause the
                    // count, so brackets inside strings still change the depth.
                    if (ch == '}' || ch == ']' || ch == ')')
                    {
                        brackets--;
                        continue;
                    }
                    if (ch == '{' || ch == '[' || ch == '(')
                    {
                        brackets++;
                        continue;
                    }

                    if (ch == ' ' || ch == ',')
                    {
                        if (!skip && brackets == 0)
                        {
                            return command.Substring(i+1);
                        }

                        continue;
                    }

                }
            }
            catch { }
            // When there is no top-level separator, the whole text is the term.
            return command;
        }
        /// <summary>
        /// Walking back, an unmatched '{' or '(' returns what follows it. A balanced pair that is
        /// closed returns the text from the opener on, for example "a (b)" gives "(b)", unless
        /// the opener follows a name, as in the method call "$a.f(b)".
        /// </summary>
        private string CheckBrackets(string command)
        {
            try
            {
                // Only '{' and '(' are tracked here; square brackets are left to
                // CheckFullExpression.
                int brackets = 0;
                for (int i = command.Length - 1; i >= 0; i--)
                {
                    char ch = command[i];

                    if (ch == '}' || ch == ')')
                    {
                        brackets--;
                        continue;
                    }
                    if (ch == '{' || ch == '(')
                    {
                        brackets++;
                        if (brackets > 0)
                        {
                            return command.Substring(i + 1);
                        }
                        if (brackets == 0 && (i == 0 || !char.IsLetterOrDigit(command[i - 1])))
                        {
                            return command.Substring(i);
                        }
                        continue;
                    }
                }
            }
            catch { }
            return command;
        }

        /// <summary>
        /// Removes the marker and splits on each newline character, dropping empty entries so a CR
        /// LF pair yields no blank line. Each remaining line goes to the view as one completion
        /// entry.
        /// </summary>
        private void SetIntellisense(string text)
        {
            try
            {
                
                text = text.Replace("{{GetIntellisense}}","");
                var lines = text.Split(System.Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                ThisView.SetIntellisense(lines);


            }
            catch { }
        }
        private void AddConsole(string text, AddConsoleType type)
        {
            try
            {
                // Output carrying the marker is completion data, not console text, so it bypasses
                // Items.
                if (text.Contains("{{GetIntellisense}}"))
                {
                    SetIntellisense(text);
                    return;
                }

                // Commands are bold navy, info is plain black, errors are plain red and critical
                // errors are bold red, each colour passed through the theme manager. Any other
                // type adds nothing.
                if (type == AddConsoleType.Command)
                {
                    Items.Add(new ConsoleItem() { Text = text, IsBold = true, ForegroundColor = App.cThemeManager.Apply(Colors.Navy) });
                }
                else if (type == AddConsoleType.Info)
                {
                    Items.Add(new ConsoleItem() { Text = text, IsBold = false, ForegroundColor = App.cThemeManager.Apply(Colors.Black) });
                }
                else if(type == AddConsoleType.Error)
                {
                    Items.Add(new ConsoleItem() { Text = text, IsBold = false, ForegroundColor = App.cThemeManager.Apply(Colors.Red) });
                }
                else if (type == AddConsoleType.CriticalError)
                {
                    Items.Add(new ConsoleItem() { Text = text, IsBold = true, ForegroundColor = App.cThemeManager.Apply(Colors.Red) });
                }
            }
            catch { }
        }
        /// <summary>
        /// If the last remote execution came from a remote console window that is still open, the
        /// text goes to that window and brings it forward. Otherwise it is appended to the command
        /// line.
        /// </summary>
        internal void AddText(string text)
        {
            try
            {
                if (App.cPowerShellControl.ExecuteCommandRemoteFrom == ClassPowerShellControl.CommandFrom.RemoteConsoleWindow
                    && App.MainModel.RemoteConsoleWnd != null && !App.MainModel.RemoteConsoleWnd.IsClosed)
                {
                    // BeginInvoke at Background priority queues the update without waiting for it.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        App.MainModel.RemoteConsoleWnd.AddConsoleText(text);
                        App.MainModel.RemoteConsoleWnd.Activate();
                        App.MainModel.RemoteConsoleWnd.Focus();
                    }), DispatcherPriority.Background);
                }
                else
                {
                    TextCommand += text;
                }
            }
            catch { }
        }
        /// <summary>
        /// Routes a result the same way AddText does. Value is passed through
        /// ClassSystem.FromBase64, and only the Error and Info types are shown, although the remote
        /// window is activated for any type.
        /// </summary>
        internal void AddPSResult(BlockPSResult result)
        {
            try
            {
                if (App.cPowerShellControl.ExecuteCommandRemoteFrom == ClassPowerShellControl.CommandFrom.RemoteConsoleWindow
                    && App.MainModel.RemoteConsoleWnd != null && !App.MainModel.RemoteConsoleWnd.IsClosed)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (result.IsType == "Error")
                        {
                            App.MainModel.RemoteConsoleWnd.AddConsole(ClassSystem.FromBase64(result.Value), AddConsoleType.Error);
                        }
                        else if (result.IsType == "Info")
                        {
                            App.MainModel.RemoteConsoleWnd.AddConsole(ClassSystem.FromBase64(result.Value), AddConsoleType.Info);
                        }
                        App.MainModel.RemoteConsoleWnd.Activate();
                        App.MainModel.RemoteConsoleWnd.Focus();
                    }), DispatcherPriority.Background);
                }
                else
                {
                    // In this branch AddConsole runs on the caller's thread, with no dispatcher
                    // call.
                    if (result.IsType == "Error")
                    {
                        AddConsole(ClassSystem.FromBase64(result.Value), AddConsoleType.Error);
                    }
                    else if (result.IsType == "Info")
                    {
                        AddConsole(ClassSystem.FromBase64(result.Value), AddConsoleType.Info);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Fills in '$' plus MessageBlock only when the command line is empty, but always passes
        /// MessageBlock and RawObject to the PowerShell control's AddVariable.
        /// </summary>
        internal void AddVariable(LogItem item)
        {
            try
            {
                if (TextCommand.Length == 0)
                {
                    TextCommand = "$" + item.MessageBlock;
                }
                App.cPowerShellControl.AddVariable(item.MessageBlock, item.RawObject);
            }
            catch { }
        }
    }


    /// <summary>
    /// One output line. The brush properties are read-only and are rebuilt on every colour
    /// assignment; by default the text is black on a transparent background.
    /// </summary>
    public class ConsoleItem
    {
        private string _text = "";
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
            }
        }
        public bool IsBold { get; set; } = false;

        private Color _foregroundcolor = Colors.Black;
        Brush _foregroundBrush = Brushes.Black;
        public Color ForegroundColor
        {
            get
            {
                return _foregroundcolor;
            }
            set
            {
                _foregroundcolor = value;
                _foregroundBrush = new SolidColorBrush(_foregroundcolor);
            }
        }
        public Brush ForegroundBrush
        {
            get
            {
                return _foregroundBrush;
            }
        }

        private Color _backgroundcolor = Colors.Transparent;
        /// <summary>
        /// Kept in step with _backgroundcolor by the BackgroundColor setter, which creates a new
        /// brush on every assignment.
        /// </summary>
        Brush _backgroundBrush = Brushes.Transparent;
        public Color BackgroundColor
        {
            get
            {
                return _backgroundcolor;
            }
            set
            {
                _backgroundcolor = value;
                _backgroundBrush = new SolidColorBrush(_backgroundcolor);
            }
        }
        public Brush BackgroundBrush
        {
            get
            {
                return _backgroundBrush;
            }
        }

        public ConsoleItem() 
        { 
        }
    }

    /// <summary>
    /// History list in which at most one entry has Flag set, marking the browse position for GetUp
    /// and GetDown. With no flag set, browsing starts just past the newest entry.
    /// </summary>
    public class LastConsoleTextCollection : List<LastConsoleText>
    {
        /// <summary>
        /// Clears the browse position, then moves an existing equal text to the end instead of
        /// adding a duplicate. The inner Add calls are List.Add, not this method.
        /// </summary>
        internal void Add(string text)
        {
            try
            {
                ResetFlag();

                for (int i = 0; i < this.Count; i++)
                {
                    if (this[i].Text == text)
                    {
                        this.RemoveAt(i);
                        Add(new LastConsoleText(text));
                        return;
                    }
                }
                Add(new LastConsoleText(text));
            }
            catch { }
        }
        /// <summary>
        /// Appends every text without the duplicate check, then clears the browse position.
        /// </summary>
        internal void Add(string[] listTexts)
        {
            try
            {
                foreach (var item in listTexts)
                {
                    this.Add(new LastConsoleText(item));
                }
                ResetFlag();
            }
            catch { }
        }
        /// <summary>
        /// Steps toward older entries. With no flag the starting index is Count, so the first call
        /// returns the newest entry: with 3 items it returns index 2, then 1, then 0. A further
        /// call returns null and leaves the flag on index 0.
        /// </summary>
        internal string GetUp()
        {
            try
            {
                int index = GetFlag();
                index--;
                if (index < 0 || index >= Count) return null;
                ResetFlag();
                this[index].Flag = true;
                return this[index].Text;
            }
            catch { return null; }
        }
        /// <summary>
        /// Steps toward newer entries. From the newest entry, or with no flag set, the index leaves
        /// the range, so null is returned and the flag is left as it was.
        /// </summary>
        internal string GetDown()
        {
            try
            {
                int index = GetFlag();
                index++;
                if (index < 0 || index >= Count) return null;
                ResetFlag();
                this[index].Flag = true;
                return this[index].Text;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the flagged index, or Count when no entry is flagged.
        /// </summary>
        private int GetFlag()
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Flag)
                {
                    return i;
                }
            }
            return Count;
        }
        private void ResetFlag()
        {
            try
            {

                foreach (var item in this)
                {
                    item.Flag = false;
                }
            }
            catch { }
        }
    }
    public class LastConsoleText
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Set on the entry currently shown while browsing the history.
        /// </summary>
        public bool Flag { get; set; } = false;
        public LastConsoleText(string text)
        {
            Text = text;
        }
    }
}
