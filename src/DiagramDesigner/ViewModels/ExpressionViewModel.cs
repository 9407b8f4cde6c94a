/*
 * Backs an expression editor dialog: it edits a copy of an Expression and, on OK, writes the text
 * back into the original held in OldValue. The constructor fills Categories with insertable
 * snippets: variables, project settings, diagram names and categories read from a per-language
 * JSON file. Each helper inserts at index 0, so Variables ends up first. The view exchanges text
 * through the OnGetText, OnSetText and OnInsertText events. Member completion runs a PowerShell
 * script built from an embedded template through App.cPowerShellControl; its output comes back
 * through console events, is marshalled to the UI thread and is raised as OnSetIntellisense.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MVVM_Framework;
using System.Windows.Input;
using System.Windows;
using ToolboxDesigner.Windows;
using ToolboxDesigner.Core;
using Expression = ToolboxDesigner.Core.Expression;
using System.Collections.ObjectModel;
using DiagramDesigner.Models;
using DiagramDesigner.Infrastructure;
using ICSharpCode.AvalonEdit.CodeCompletion;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Document;
using System.Reflection;
using Newtonsoft.Json;
using System.IO;
using System.Windows.Threading;

namespace DiagramDesigner.ViewModels
{
    public class ExpressionViewModel : BindableBase
    {
        /// <summary>
        /// Tokenizer used by SplitDot, which calls Reset with the new text before each scan.
        /// </summary>
        private ExpressionParser expParser = new ExpressionParser();

        /// <summary>
        /// Filtered items from FullVariables shown in the variables panel; FilterVariables rebuilds
        /// it on each call.
        /// </summary>
        public ObservableCollection<VariableItem> Variables { get; set; } = new ObservableCollection<VariableItem>();

        /// <summary>
        /// The Expression passed to the constructor; within this class only OnOk writes to it, so
        /// Cancel leaves the caller's value unchanged.
        /// </summary>
        public Expression OldValue { get; private set; }

        /// <summary>
        /// Returns the collection held by App, so items added through AddOpenAIItem land there
        /// rather than in state owned by this view model.
        /// </summary>
        public ObservableCollection<OpenAIItem> ItemsOpenAI {
            get
            {
                return App.ItemsOpenAI;
            }
        }

        /// <summary>
        /// The working copy edited in the dialog. The getter raises OnGetText before returning, so
        /// a handler can refresh the value first, for example through SetValue, which bypasses this
        /// property and does not re-raise. The setter raises OnSetText after storing the new
        /// object, so the view can load its text.
        /// </summary>
        public Expression Expression
        {
            get
            {
                OnGetText?.Invoke(this, EventArgs.Empty);
                return _expression;
            }
            set
            {
                SetProperty(ref _expression, value);

                OnSetText?.Invoke(this, EventArgs.Empty);
            }
        }
        private Expression _expression;

        public event EventHandler ExpressionFontSizeChanged;

        /// <summary>
        /// Choices for the font size box; the constructor fills it with 10, 12, ... 30.
        /// </summary>
        public ObservableCollection<string> ListExpressionFontSize { get; } = new ObservableCollection<string>();
        public string ExpressionFontSize
        {
            set
            {
                // SetProperty returns false for an equal value, so re-selecting the current size
                // neither writes Settings nor raises ExpressionFontSizeChanged.
                if (SetProperty(ref _expressionFontSize, value))
                {
                    Settings.Instance.ExpressionFontSize = value;
                    ExpressionFontSizeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            get
            {
                return _expressionFontSize;
            }
        }
        private string _expressionFontSize = "12";

        public ObservableCollection<string> ListExpressionIntelliSense { get; } = new ObservableCollection<string>();
        public string ExpressionIntelliSense
        {
            set
            {
                if (SetProperty(ref _expressionIntelliSense, value))
                {
                    // Settings stores a bool: the selection counts as on only when it equals the
                    // localized On string, so any other value, including Off, turns completion
                    // off.
                    Settings.Instance.ExpressionIntelliSense = _expressionIntelliSense == Languages.Properties.Resources.On;
                }
            }
            get
            {
                return _expressionIntelliSense;
            }
        }
        /// <summary>
        /// The constructor overwrites this from Settings, so the initializer only holds until then.
        /// </summary>
        private string _expressionIntelliSense = Languages.Properties.Resources.On;
        /// <summary>
        /// Scope flag for the quick-insert variables; it is passed to GetAllVariables on the first
        /// load, and ReAddQuickInsertVariables sets it to false.
        /// </summary>
        public bool IsOnlyCurrentDiagram { get; set; } = true;
        public ObservableCollection<Category> Categories { get; set; } = new ObservableCollection<Category>();
        /// <summary>
        /// Elements of the selected category that pass the current filter; FilterCurrentElements
        /// rebuilds it.
        /// </summary>
        public ObservableCollection<Element> CurrentElements { get; set; } = new ObservableCollection<Element>();

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public ICommand AddElementToExpressionCommand { get; }
        public ICommand ConvertToPSCommand { get;  }

        public ExpressionViewModel(Expression value)
        {
            // Any exception in the steps below is swallowed and stops the rest of them, so
            // commands and subscriptions that come after the failing step stay unset.
            try
            {
                string cultureName = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                // The file name carries the UI culture's two-letter code: for an English culture
                // it is expressions-en.json in the settings folder.
                string fileName = Path.Combine(Infrastructure.Settings.PathSettingsConst, "expressions-" + cultureName + ".json");
                var fileInfo = new FileInfo(fileName);
                try
                {
                    // A missing file just means no predefined categories; a read or parse failure
                    // is swallowed.
                    if (fileInfo.Exists)
                    {
                        string fromSettings = File.ReadAllText(fileInfo.FullName);
                        var root = JsonConvert.DeserializeObject<ExpressionModelRoot>(fromSettings);
                        foreach (var cat in root.Categories)
                            Categories.Add(cat);
                    }
                }
                catch { }

                ListExpressionFontSize.Clear();
                // Eleven even sizes from 10 to 30 inclusive.
                for (int i = 10; i <= 30; i += 2) ListExpressionFontSize.Add(i.ToString());
                // Assigning the backing fields, not the properties, keeps construction from
                // writing Settings back or raising ExpressionFontSizeChanged.
                _expressionFontSize = Settings.Instance.ExpressionFontSize;

                ListExpressionIntelliSense.Add(Languages.Properties.Resources.On);
                ListExpressionIntelliSense.Add(Languages.Properties.Resources.Off);
                _expressionIntelliSense = Settings.Instance.ExpressionIntelliSense ? Languages.Properties.Resources.On : Languages.Properties.Resources.Off;

                // Edits happen on a fresh Expression built from the text, which leaves the
                // caller's object untouched until OK. No handler can be attached yet, so the
                // OnSetText raised here reaches nobody.
                Expression = new Expression(value.Value);
                OldValue = value;
                OkCommand = new DelegateCommand<Window>(OnOk);
                CancelCommand = new DelegateCommand<Window>(OnCancel);
                ConvertToPSCommand = new DelegateCommand(OnConvertToPS);
                AddElementToExpressionCommand = new DelegateCommand<string>(AddElementToExpression);
                ClickPasteWithEscapingCommand = new DelegateCommand(OnClickPasteWithEscaping);
                // Order matters: each helper inserts at index 0, so the final list is Variables,
                // '-', diagram names, '-', project settings, then the JSON categories. The project
                // settings and the '-' above them are left out when there are no settings.
                AddSettingsProjectItems();
                AddDiagrams();
                AddQuickInsertVariables();


                // Shows the first category, which after the inserts above is Variables, and then
                // fills the variables panel unfiltered.
                if (Categories.Count > 0)
                    FilterCurrentElements(Categories[0], "");

                FilterVariables("");


                // Output of the shared PowerShell control comes back through these events; the
                // handlers ignore anything not tagged as coming from the expression editor.
                App.cPowerShellControl.AddConsoleItemError += CPowerShellControl_AddConsoleItemError;
                App.cPowerShellControl.AddConsoleItemInfo += CPowerShellControl_AddConsoleItemInfo;
            }
            catch { }
        }

        /// <summary>
        /// Adds a category listing every diagram name wrapped in double quotes, so a diagram named
        /// Main becomes the element "Main", with a '-' entry that has null Elements placed above
        /// it.
        /// </summary>
        private void AddDiagrams()
        {
            var diagrams = App.MainModel.GetAllDiagrams();
            var elements = diagrams.Select(p => new Element()
            {
                Name = "\"" + p + "\"", // не меняем на string.Format
                Description = Languages.Properties.Resources.DoubleClickToAddDiagramVariableToExpression
            });

            Categories.Insert(0, new Category()
            {
                Name = Languages.Properties.Resources.Diagrams,
                Elements = elements.ToArray()
            });

            Categories.Insert(0, new Category()
            {
                Name = "-",
                Elements = null
            });

        }

        /// <summary>
        /// Builds elements from the project's settings: a setting of type Text gives one reference,
        /// and any other type gives a .login and a .password reference. Example: a non-Text setting
        /// Db yields $ProjectSettings["Db"].login and $ProjectSettings["Db"].password.
        /// </summary>
        private void AddSettingsProjectItems()
        {
            try
            {
                List<Element> list = new List<Element>();
                foreach (var setting in App.MainModel.Project.Properties.Settings)
                {
                    if (setting.Type == "Text")
                    {
                        list.Add(new Element()
                        {
                            Name = "$ProjectSettings[\"" + setting.Name + "\"]",
                            Description = setting.Description + Environment.NewLine + Environment.NewLine +
                                          Languages.Properties.Resources.DoubleClickToAddDiagramVariableToExpression
                        });
                    }
                    else
                    {
                        list.Add(new Element()
                        {
                            Name = "$ProjectSettings[\"" + setting.Name + "\"].login",
                            Description = setting.Description + Environment.NewLine + Environment.NewLine +
                                          Languages.Properties.Resources.DoubleClickToAddDiagramVariableToExpression
                        });
                        list.Add(new Element()
                        {
                            Name = "$ProjectSettings[\"" + setting.Name + "\"].password",
                            Description = setting.Description + Environment.NewLine + Environment.NewLine +
                                          Languages.Properties.Resources.DoubleClickToAddDiagramVariableToExpression
                        });
                    }
                }

                // With no settings, neither the category nor its '-' entry is added.
                if (list.Count == 0) return;

                Categories.Insert(0, new Category()
                {
                    Name = Languages.Properties.Resources.SettingsProject,
                    Elements = list.ToArray()
                });

                Categories.Insert(0, new Category()
                {
                    Name = "-",
                    Elements = null
                });

            }
            catch { }

        }

        private void CPowerShellControl_AddConsoleItemInfo(ClassPowerShellControl.CommandFrom from, string e)
        {
            if (from != ClassPowerShellControl.CommandFrom.Expression) return;

            // Invoke runs AddConsole on the UI thread and waits for it, so collections bound to
            // the view are touched only there.
            App.Current.Dispatcher.Invoke(() => AddConsole(e, AddConsoleType.Info));
        }

        private void CPowerShellControl_AddConsoleItemError(ClassPowerShellControl.CommandFrom from, string e)
        {
            if (from != ClassPowerShellControl.CommandFrom.Expression) return;

            // Error output takes the same path as info output and ends in the same marker check.
            App.Current.Dispatcher.Invoke(() => AddConsole(e, AddConsoleType.Error));
        }

        /// <summary>
        /// Only output carrying the {{GetIntellisense}} marker is used; it goes to SetIntellisense
        /// whatever the type, and all other text is dropped.
        /// </summary>
        private void AddConsole(string text, AddConsoleType type)
        {
            try
            {
                // Trim strips leading and trailing CR and LF characters one by one, not whole
                // newline sequences.
                text = (text ?? "").Trim(Environment.NewLine.ToArray<char>());
                if (text.Contains("{{GetIntellisense}}"))
                {
                    SetIntellisense(text);
                }
            }
            catch
            {

            }
        }

        private void SetIntellisense(string text)
        {
            try
            {
                text = text.Replace("{{GetIntellisense}}", "");
                // Splitting on both CR and LF with RemoveEmptyEntries leaves one entry per
                // non-empty line: "{{GetIntellisense}}", CRLF, "Length", CRLF, "Substring" becomes
                // ["Length", "Substring"].
                var array = text.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                OnSetIntellisense?.Invoke(this, array);
            }
            catch { }
        }

        /// <summary>
        /// Raised after the quick-insert variables are reloaded, so the view can rebind.
        /// </summary>
        public event EventHandler NeedUpdate;
        /// <summary>
        /// The command only raises this event; any escaping and pasting happen in whatever handles
        /// it.
        /// </summary>
        public event EventHandler NeedClickPasteWithEscaping;

        public ICommand ClickPasteWithEscapingCommand { get; } 
        private void OnClickPasteWithEscaping()
        {
            NeedClickPasteWithEscaping?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the selected category's elements whose Name contains filterText, ignoring case; an
        /// empty filter shows them all. A non-Category argument leaves the list empty. The '-'
        /// entries have null Elements, so iterating one throws, the catch absorbs it and the list
        /// stays empty.
        /// </summary>
        internal void FilterCurrentElements(object selectedItem, string filterText)
        {
            try
            {
                CurrentElements.Clear();
                filterText = filterText.ToLower();

                var selected = selectedItem as Category;
                if (selected == null) return;

                foreach (var el in selected.Elements)
                {
                    if (filterText.Length > 0)
                    {
                        if (!el.Name.ToLower().Contains(filterText))
                        {
                            continue;
                        }
                    }
                    CurrentElements.Add(el);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Cached variables for quick insert, type lookup and conversion; setting it to null forces
        /// a reload. The scope flag it is loaded with depends on which method fills it first.
        /// </summary>
        VariableItemCollection AllVariables = null;
        /// <summary>
        /// Cache for the variables panel, loaded once with flag false and never reset in this
        /// class.
        /// </summary>
        VariableItemCollection FullVariables = null;

        /// <summary>
        /// Turns each cached variable into an element named $ followed by the variable's text; a
        /// variable that prints as count becomes $count. An existing Variables category is found by
        /// its localized name and has its Elements replaced in place. Otherwise a new one is
        /// inserted at index 0.
        /// </summary>
        private void AddQuickInsertVariables()
        {
            try
            {
                if (AllVariables == null)
                    AllVariables = App.MainModel.GetAllVariables(IsOnlyCurrentDiagram);

                var variables = AllVariables
                    .Select(p => new Element()
                    {
                        Name = string.Format("${0}", p),
                        Description = Languages.Properties.Resources.DoubleClickToAddDiagramVariableToExpression
                    }).ToList();

                Category c = null;

                if (Categories.Count > 0)
                {
                    foreach (var cat in Categories)
                    {
                        if (cat.Name == Languages.Properties.Resources.Variables)
                        {
                            c = cat;
                            break;
                        }
                    }
                }

                // On version-100 projects, while the scope is the current diagram, a pseudo-entry
                // is appended; AddElementToExpression recognizes it by its text and widens the
                // scope instead of inserting it.
                if (App.MainModel.IsProjectVersion100)
                {
                    if (IsOnlyCurrentDiagram)
                    {
                        variables.Add(new Element()
                        {
                            Name = Languages.Properties.Resources.ShowAllVariables,
                            Description = Languages.Properties.Resources.ShowAllVariablesDescription
                        });
                    }
                }

                if (c == null)
                {
                    c = new Category()
                    {
                        Name = Languages.Properties.Resources.Variables,
                        Elements = variables.ToArray()
                    };
                    Categories.Insert(0, c);
                }

                // This also runs for a category found above, which is how
                // ReAddQuickInsertVariables refreshes the list without adding a second Variables
                // category.
                c.Elements = variables.ToArray();
            }
            catch { }

        }

        /// <summary>
        /// Asks for source code in a dialog, converts it with the app-wide converter and hands the
        /// result to the view through OnInsertText.
        /// </summary>
        private void OnConvertToPS()
        {
            FormConvertToPS form = new FormConvertToPS();
            if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            string text = form.ExpressionText;

            // The check is a case-insensitive substring test, so any text containing .where or
            // .any, even inside a string, is refused with a warning.
            if (text.ToLower().Contains(".where") || text.ToLower().Contains(".any") )
            {
                MessageBox.Show("Импорт выражений Linq в текущей версии не реализован", "DiagramDesigner", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Variable names are passed to the converter; the cache is loaded with flag true if
            // nothing has loaded it yet.
            if (AllVariables == null)
                AllVariables = App.MainModel.GetAllVariables(true);

            // The converter is created once and kept on App, so later dialogs reuse it with
            // IsConvertInOut already set.
            if (App.ConvertToPS == null)
            {
                App.ConvertToPS = new ConvertToPS.ClassMain();
                App.ConvertToPS.IsConvertInOut = true;
            }
            string code = "";
            // Settings pick the source dialect: the Blue Prism path takes priority over the C# and
            // VB flags.
            if (Infrastructure.Settings.Instance.ConvertFromBluePrism)
            {
                code = App.ConvertToPS.ConvertBP(text, AllVariables.ToStrings());
            }
            else
            {
                code = App.ConvertToPS.Convert(text, AllVariables.ToStrings(), Infrastructure.Settings.Instance.ConvertFromSharp, Infrastructure.Settings.Instance.ConvertFromVB);
            }
            OnInsertText?.Invoke(this, code);
        }

        public event EventHandler<string> OnInsertText;
        public event EventHandler OnGetText;
        public event EventHandler OnSetText;

        /// <summary>
        /// Called with an element's text. The show-all pseudo-entry is never inserted as text; it
        /// is deferred with BeginInvoke so the reload runs after the current command handler
        /// returns.
        /// </summary>
        private void AddElementToExpression(string element)
        {
            if (App.MainModel.IsProjectVersion100)
            {
                if (element == Languages.Properties.Resources.ShowAllVariables)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { ReAddQuickInsertVariables(); }));
                    return;
                }
            }

            OnInsertText?.Invoke(this, element);
        }

        /// <summary>
        /// Widens the scope to all diagrams and rebuilds the Variables elements; with the flag now
        /// false, the show-all entry is not appended again. The PropertyChanged for Categories is
        /// needed because the collection object is unchanged while an element array inside it was
        /// replaced.
        /// </summary>
        private void ReAddQuickInsertVariables()
        {
            IsOnlyCurrentDiagram = false;
            AllVariables = null;
            AddQuickInsertVariables();
            OnPropertyChanged(nameof(Categories));
            NeedUpdate?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies the edited text into the caller's Expression, then closes. IsDialogResult is set
        /// only for an ExpressionWindow; any other Window just closes. With a null window the text
        /// is still copied, and the failing Close is swallowed.
        /// </summary>
        internal void OnOk(Window window)
        {
            try
            {
                OldValue.Value = Expression.Value;
                var win = window as ExpressionWindow;
                if (win != null)
                {
                    win.IsDialogResult = true;
                }
                window.Close();
            }
            catch { }
        }

        /// <summary>
        /// Closes without touching OldValue, so the caller's text stays as it was.
        /// </summary>
        internal void OnCancel(Window window)
        {
            try
            {
                var win = window as ExpressionWindow;
                if (win != null)
                {
                    win.IsDialogResult = false;
                }
                window.Close();
            }
            catch { }
        }

        /// <summary>
        /// Reads the backing field directly, bypassing the Expression getter, so OnGetText is not
        /// raised; it returns an empty string if that read fails, as when no Expression was set.
        /// </summary>
        internal string GetValue()
        {
            try
            {
                return _expression.Value;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Writes into the current Expression object without raising OnSetText, so the view's
        /// handlers can call it without looping.
        /// </summary>
        internal void SetValue(string text)
        {
            try
            {
                _expression.Value = text;
            }
            catch { } 
        }

        public event EventHandler<string[]> OnSetIntellisense;
        /// <summary>
        /// Template text of the embedded PowerShell script, read on the first request and reused
        /// afterwards.
        /// </summary>
        string GetIntellisenseCode = null;

        /// <summary>
        /// Starts member completion when the text ends with '.' (instance or type members) or '::'
        /// (static members); other text returns at once. The text is narrowed to its last
        /// expression, turned into a type and member chain, substituted into the template and run
        /// through the shared PowerShell control. Results arrive later through the console events,
        /// not as a return value.
        /// </summary>
        internal async void GetIntellisense(string text, bool classEnable)
        {
            try
            {
                bool isPublic = false;
                bool isStatic = false;
                bool isClass = false;
                string textCommand = text.Trim();
                if (textCommand.Length == 0) return;

                // Trim('.') removes dots at both ends. Example: '[System.IO.Path.' becomes
                // '[System.IO.Path'; CheckIsClass returns 1 for it, so it is treated as a type
                // name.
                if (textCommand.EndsWith("."))
                {
                    isPublic = true;
                    textCommand = textCommand.Trim('.').Trim();
                    if (CheckIsClass(textCommand) >= 0)
                    {
                        isClass = true;
                    }
                }

                // Example: '[Math]::' becomes '[Math]' with isStatic set. This test also runs
                // after the dot branch, on the already trimmed text.
                if (textCommand.EndsWith("::"))
                {
                    isStatic = true;
                    textCommand = textCommand.TrimEnd(':').Trim();
                }

                if (!isPublic && !isStatic && !isClass) return;
                // Type-name completion runs only when the caller passes classEnable.
                if (isClass && !classEnable) return;

                // CheckBrackets first drops the text before an unmatched opening bracket;
                // CheckFullExpression then keeps only the last top-level token.
                textCommand = CheckBrackets(textCommand);

                textCommand = CheckFullExpression(textCommand);

                // A token that starts as a string literal gets no lookup.
                if (textCommand.StartsWith(@"""")) return;
                if (textCommand.StartsWith("'")) return;

                // GetManifestResourceStream gives null for a name that does not match an embedded
                // resource; the StreamReader then throws, the catch swallows it and no completion
                // appears.
                if (GetIntellisenseCode == null)
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    string resourceName = "DiagramDesigner.Resources.GetIntellisenseLocalExpression.ps1";
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        GetIntellisenseCode = reader.ReadToEnd();
                    }
                }

                // The default MEMBERS value is an empty PowerShell string literal.
                string members = "\"\"";
                if (isClass)
                {
                    // Type names are passed as a single-quoted PowerShell string, with any
                    // embedded single quote doubled.
                    textCommand = "'" + textCommand.Replace("'", "''") + "'";
                }
                else if (textCommand.StartsWith("$"))
                {
                    // For a variable chain, the first item becomes TYPE and the rest are joined
                    // with ';'. Example: ['[T]', 'Items', 'Count'] gives TYPE [T] and MEMBERS
                    // 'Items;Count'.
                    var tmp = GetMembers(textCommand);
                    if (tmp == null || tmp.Count == 0) return;
                    textCommand = tmp[0];
                    tmp.RemoveAt(0);
                    members = "'" + string.Join(";", tmp).Replace("'", "''") + "'";
                }
                var code = GetIntellisenseCode.Replace("{{TYPE}}", textCommand);
                code = code.Replace("{{MEMBERS}}", members);

                // bool.ToString yields True or False, which the script receives as text.
                code = code.Replace("{{ISSTATIC}}", isStatic.ToString());
                code = code.Replace("{{ISCLASS}}", isClass.ToString());

                if (Environment.MachineName == "BELVILIX")
                {
                    File.WriteAllText(@"e:\code3.ps1", code);
                }

                // Tagging the call as Expression is what lets the console-event handlers pick up
                // its output.
                await App.cPowerShellControl.ExecuteCommand(ClassPowerShellControl.CommandFrom.Expression, code, true);
            }
            catch { }
        }

        /// <summary>
        /// Converts '$name.member...' into a list. Its first item is '[' + full type + ']' when
        /// name matches a known variable; otherwise the bare name stays. The rest of the list are
        /// member names. Call arguments are cut from each piece, and an index becomes the Get and
        /// Item steps. Returns null when there are no pieces, because reading list[0] throws.
        /// </summary>
        private List<string> GetMembers(string textCommand)
        {
            try
            {
                textCommand = textCommand.TrimStart('$');

                var list_source = SplitDot(textCommand);
                var list = new List<string>(list_source);
                
                if (AllVariables == null)
                    AllVariables = App.MainModel.GetAllVariables(true);

                for (int i = 0; i < list.Count; i++)
                {
                    // The first '(...)' in a piece is removed, so Substring(1) becomes Substring.
                    // Because ind must be above 0, a piece that starts with '(' is left alone. A
                    // piece that would become empty is kept unchanged and skips the index check.
                    var ind = list[i].IndexOf('(');
                    if (ind > 0)
                    {
                        var indend = list[i].IndexOf(")", ind);
                        if (indend > 0)
                        {
                            var value = list[i].Remove(ind, indend - ind + 1).Trim();
                            if (value.Length == 0) continue;
                            list[i] = value;
                        }
                    }

                    // An index is replaced by explicit steps: Items[0] becomes Items, Get, Item,
                    // and i moves past the two inserted names so they are not scanned again.
                    ind = list[i].IndexOf('[');
                    if (ind > 0)
                    {
                        var indend = list[i].IndexOf("]", ind);
                        if (indend > 0)
                        {
                            var value = list[i].Remove(ind, indend - ind + 1).Trim();
                            if (value.Length == 0) continue;
                            list[i] = value;
                            list.Insert(i + 1, "Item");
                            list.Insert(i + 1, "Get");
                            i += 2;
                        }
                    }
                }

                // Only the first item is looked up; after a match it holds the bracketed type, so
                // later variables cannot match again.
                foreach (var v in AllVariables)
                {
                    if (v.Name == list[0])
                    {
                        list[0] = "[" + v.GetFullType() + "]";
                    }
                }

                return list;
            }
            catch { }

            return null;

        }

        /// <summary>
        /// Collects the pieces expParser yields for the text and drops those that begin with a
        /// double or single quote. A failure mid-scan is swallowed, and the pieces gathered so far
        /// are returned.
        /// </summary>
        private string[] SplitDot(string textCommand)
        {
            var list = new List<string>();
            try
            {
                expParser.Reset(textCommand);
                while (expParser.NextExpression(out string exp))
                {
                    if (exp.StartsWith(@""""))
                    {
                        continue;
                    }
                    if (exp.StartsWith("'"))
                    {
                        continue;
                    }

                    list.Add(exp);
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Scans back over letters, digits and dots. If that run is preceded by '[', returns the
        /// index just after it; any other character, or reaching the start, gives -1. Examples:
        /// '[System.IO.Path' gives 1, '$a.b' gives -1 and 'Path' gives -1.
        /// </summary>
        public int CheckIsClass(string command)
        {
            try
            {
                for (int i = command.Length - 1; i >= 0; i--)
                {
                    var ch = command[i];
                    if (ch == '.' || char.IsLetterOrDigit(ch))
                    {
                        continue;
                    }
                    else if (ch == '[')
                    {
                        return i + 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
                return -1;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Scans backward to the start of the last top-level token. The token starts after a space
        /// or comma that is outside quotes and outside brackets, or at a '[' that brings the
        /// bracket level back to 0 or leaves it open.
        /// </summary>
        private string CheckFullExpression(string command)
        {
            try
            {
                bool lit = false;
                int level = 0;
                // Example: 'Write-Host $x.Name' has its last top-level, unquoted space at index
                // 10, so '$x.Name' is returned. Spaces inside quotes are skipped because lit is
                // set; spaces inside closed brackets are skipped because level is negative. If no
                // boundary is found, the whole command comes back.
                for (int i = command.Length - 1; i >= 0; i--)
                {
                    var ch = command[i];
                    if (ch == '\'' || ch == '"')
                    {
                        lit = !lit;
                    }
                    else if (ch == '}' || ch == ']' || ch == ')')
                    {
                        level--;
                        continue;
                    }
                    else if (ch == '{' || ch == '(')
                    {
                        level++;
                        continue;
                    }
                    else if (ch == '[')
                    {
                        level++;
                        // Closing brackets lower level during the backward scan, so a '[' that
                        // brings it back to 0 starts an index or type literal such as [0] or
                        // [Math]. A '[' with no closer after it makes level positive.
                        if (level >= 0)
                        {
                            return command.Substring(i);
                        }
                    }
                    else if (ch == ' ' || ch == ',')
                    {
                        if (lit == false && level == 0)
                        {
                            return command.Substring(i + 1);
                        }
                    }
                }
            }
            catch { }
            return command;
        }

        /// <summary>
        /// Scans backward. An unmatched '(' or '{' returns the text after it. A balanced open brace
        /// returns from that brace onward, unless it follows a name, as in a method call. Example:
        /// "f(a.b" gives "a.b".
        /// </summary>
        private string CheckBrackets(string command)
        {
            try
            {
                // Example: 'x = ($a)' returns '($a)' because the balanced '(' at index 4 follows a
                // space, while 'f($a)' comes back whole because its '(' follows a letter. Square
                // brackets are not counted here.
                var level = 0;
                for (int i = command.Length - 1; i >= 0; i--)
                {
                    var ch = command[i];
                    if (ch == '}' || ch == ')')
                    {
                        level--;
                    }
                    else if (ch == '{' || ch == '(')
                    {
                        level++;
                        if (level > 0)
                        {
                            return command.Substring(i + 1);
                        }
                        else if (level == 0 && (i == 0 || !char.IsLetterOrDigit(command[i - 1])))
                        {
                            return command.Substring(i);
                        }

                    }
                }
            }
            catch { }
            return command;
        }

        /// <summary>
        /// Adds a line to the app-wide OpenAI list, styled by type: Command is bold navy, Info
        /// black, Error red and CriticalError bold red. The colors go through the theme manager's
        /// Apply, and any other type adds nothing.
        /// </summary>
        internal void AddOpenAIItem(string text, AddConsoleType type)
        {
            try
            {
                text = (text ?? "").Trim(Environment.NewLine.ToArray<char>());
                if (type == AddConsoleType.Command)
                {
                    ItemsOpenAI.Add(new OpenAIItem()
                    {
                        Text = text,
                        IsBold = true,
                        ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Navy),
                    });
                }

                else if (type == AddConsoleType.Info)
                {
                    ItemsOpenAI.Add(new OpenAIItem()
                    {
                        Text = text,
                        IsBold = false,
                        ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Black),
                    });
                }

                else if (type == AddConsoleType.Error)
                {
                    ItemsOpenAI.Add(new OpenAIItem()
                    {
                        Text = text,
                        IsBold = false,
                        ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Red),
                    });
                }

                else if (type == AddConsoleType.CriticalError)
                {
                    ItemsOpenAI.Add(new OpenAIItem()
                    {
                        Text = text,
                        IsBold = true,
                        ForegroundColor = App.cThemeManager.Apply(System.Windows.Media.Colors.Red),
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds Variables from FullVariables, keeping items whose Name, Type or DiagramName
        /// contains the filter, ignoring case. A null filter counts as empty and shows everything.
        /// Example: 'str' keeps a variable of type String.
        /// </summary>
        public void FilterVariables(string filter)
        {
            try
            {
                Variables.Clear();
                if (FullVariables == null)
                    FullVariables = App.MainModel.GetAllVariables(false);
                filter = (filter ?? "").ToLower();
                foreach (var item in FullVariables)
                {
                    bool isAdd = (filter.Length == 0);
                    if (filter.Length > 0)
                    {
                        if (item.Name.ToLower().Contains(filter))
                        {
                            isAdd = true;
                        }
                        if (item.Type.ToLower().Contains(filter))
                        {
                            isAdd = true;
                        }
                        if (item.DiagramName.ToLower().Contains(filter))
                        {
                            isAdd = true;
                        }
                    }
                    if (isAdd)
                    {
                        Variables.Add(item.Clone());
                    }
                }

            }
            catch { }
        }
    }

    /// <summary>
    /// Completion entry for the AvalonEdit editor; Complete replaces the typed segment with Text.
    /// The description and type label are set after construction through SetDescription and
    /// SetStringType.
    /// </summary>
    public class MyCompletionData : ICompletionData
    {
        private Brush _foreground;
        /// <summary>
        /// Returned by Priority; being internal, it can be set by other code in the assembly after
        /// construction.
        /// </summary>
        internal double _priority = 0;
        readonly string _text;
        string _description;
        string _stringtype;
        ImageSource _image;

        public MyCompletionData(string text, BitmapImage image, Brush foreground)
        {
            _text = text;
            _image = image;
            _foreground = foreground;
        }

        public ImageSource Image { get { return _image; } }
        public Brush Foreground { get { return _foreground; } }
        public string Text { get { return _text; } }
        public object Description { get { return _description; } }
        public object Content { get { return this.Text; } }
        /// <summary>
        /// Type label in brackets: String gives [String], and before SetStringType it is [].
        /// </summary>
        public object StringType { get { return "[" + _stringtype + "]"; } }
        public double Priority { get => _priority; }

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            textArea.Document.Replace(completionSegment, this.Text);
        }

        internal void SetDescription(string v)
        {
            _description = v;
        }

        internal void SetStringType(string v)
        {
            _stringtype = v;
        }
    }

    /// <summary>
    /// Display item for the OpenAI list with no change notification. Setting either color rebuilds
    /// its brush, so the brush properties match the last color set; the defaults are black text on
    /// a transparent background.
    /// </summary>
    public class OpenAIItem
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

        private Brush _foregroundBrush = Brushes.Black;
        public Brush ForegroundBrush
        {
            get 
            {
                return _foregroundBrush;
            }
        }

        private Color _backgroundcolor = Colors.Transparent;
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

        private Brush _backgroundBrush = Brushes.Transparent;
        public Brush BackgroundBrush
        {
            get
            {
                return _backgroundBrush;
            }
        }
    }
}
