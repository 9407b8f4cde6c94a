/*
 * Lets the user edit a project's properties in a WPF dialog that binds to itself: robot name and
 * version, description, input and output parameters, settings, debug values, Python modules and
 * model choice. The caller sets Properties, ProjectFullName and optionally IndexTab before showing
 * the window. Window_Loaded fills the fixed choice lists and calls LoadData, which copies
 * everything from Properties into observable collections and notifying fields. The OK button calls
 * SaveData, which copies the edits back and writes the debug values separately. CorrectDebugParams
 * keeps the debug rows in step with the input parameters, and the nested classes serve as row
 * models for the grids.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для ProjectPropertiesWindow.xaml
    /// </summary>
    public partial class ProjectPropertiesWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through OnPropertyChanged whenever SetProperty stores a new value, so bindings to
        /// the scalar properties below refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so setters can call
        /// SetProperty without passing a string.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        //============================================================================
        protected virtual bool SetProperty<T>(ref T item, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the default equality comparer, so assigning an equal value raises nothing and
            // returns false. For example, LoadData assigning an unchanged RobotName leaves
            // bindings alone.
            if (EqualityComparer<T>.Default.Equals(item, value)) return false;
            item = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        //============================================================================
        public ObservableCollection<ParamItem> InParams { get; set; } = new ObservableCollection<ParamItem>();
        /// <summary>
        /// These grid collections are copies of Properties' lists, rebuilt in LoadData and copied
        /// back only in SaveData. Cancel therefore leaves Properties unchanged.
        /// </summary>
        public ObservableCollection<ParamItem> OutParams { get; set; } = new ObservableCollection<ParamItem>();
        public ObservableCollection<SettingItem> Settings { get; set; } = new ObservableCollection<SettingItem>();
        /// <summary>
        /// After CorrectDebugParams or a refresh, the names in this list match the names in
        /// InParams.
        /// </summary>
        public ObservableCollection<DebugItem> DebugParams { get; set; } = new ObservableCollection<DebugItem>();
        /// <summary>
        /// Holds only the variables flagged IsGlobal, taken from App.MainModel. SaveData never
        /// writes this list back.
        /// </summary>
        public ObservableCollection<VariableItem> ListGlobalVariables { get; set; } = new ObservableCollection<VariableItem>();


        public ObservableCollection<string> ListType { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> ListTypeField { get; set; } = new ObservableCollection<string>();

        //============================================================================
        private string _description = string.Empty;
        /// <summary>
        /// Each scalar property below stores through SetProperty, so the binding is notified only
        /// when the value actually changes.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { SetProperty(ref _description, value); }
        }

        private string _robotName = string.Empty;
        public string RobotName
        {
            get { return _robotName; }
            set { SetProperty(ref _robotName, value); }
        }

        private string _robotVersion = string.Empty;
        public string RobotVersion
        {
            get { return _robotVersion; }
            set { SetProperty(ref _robotVersion, value); }
        }

        private string _pythonModules = string.Empty;
        public string PythonModules
        {
            get { return _pythonModules; }
            set { SetProperty(ref _pythonModules, value); }
        }

        /// <summary>
        /// Copied from and back to Properties unchanged; the window applies no rules of its own to
        /// this flag or to the two visibility flags below.
        /// </summary>
        private bool _AllowedRunWithoutConfirm = false;
        public bool AllowedRunWithoutConfirm
        {
            get { return _AllowedRunWithoutConfirm; }
            set { SetProperty(ref _AllowedRunWithoutConfirm, value); }
        }

        //============================================================================
        private bool _DisableVisibleInParams = false;
        public bool DisableVisibleInParams
        {
            get { return _DisableVisibleInParams; }
            set { SetProperty(ref _DisableVisibleInParams, value); }
        }

        //============================================================================
        private bool _DisableVisibleOutParams = false;
        public bool DisableVisibleOutParams
        {
            get { return _DisableVisibleOutParams; }
            set { SetProperty(ref _DisableVisibleOutParams, value); }
        }

        //============================================================================
        private int _TotalBlockExecutionDelay = 0;
        /// <summary>
        /// Copied as a plain int in both directions; this window performs no range check.
        /// </summary>
        public int TotalBlockExecutionDelay
        {
            get { return _TotalBlockExecutionDelay; }
            set { SetProperty(ref _TotalBlockExecutionDelay, value); }
        }

        //============================================================================
        public ObservableCollection<string> ModelAutoDesigner { get; set; } = new ObservableCollection<string>();

        //============================================================================
        private string _CurrentModelAutoDesigner = string.Empty;
        /// <summary>
        /// Bound to the model combo box. LoadData and comboModels_SelectionChanged compare it with
        /// the second entry added in Window_Loaded to show or hide the server panel.
        /// </summary>
        public string CurrentModelAutoDesigner
        {
            get { return _CurrentModelAutoDesigner; }
            set { SetProperty(ref _CurrentModelAutoDesigner, value); }
        }

        private string _ModelAIServer = string.Empty;
        /// <summary>
        /// Loaded and saved whatever model is selected, even while its panel is collapsed.
        /// </summary>
        public string ModelAIServer
        {
            get { return _ModelAIServer; }
            set { SetProperty(ref _ModelAIServer, value); }
        }
        //============================================================================
        internal PropertiesObject Properties = null;
        /// <summary>
        /// Passed to ReadDebugParams and WriteDebugParams, so debug values are stored per project
        /// path and not inside the other properties.
        /// </summary>
        internal string ProjectFullName = null;
        /// <summary>
        /// Set in OnClosed, so code that keeps a reference to this instance can tell that the
        /// window has already closed.
        /// </summary>
        public bool IsClosed { get; private set; } = false;
        /// <summary>
        /// Tab to select after loading. The default of -1 leaves the tab control's own selection in
        /// place.
        /// </summary>
        internal int IndexTab = -1;

        public ProjectPropertiesWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the choice lists before calling LoadData, so the values LoadData assigns to bound
        /// selections are already among the items, and selects the tab last. An exception anywhere
        /// stops the remaining steps without any message.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // If the caller did not supply a Properties object, a new default one is used.
            // SaveData then writes into that new object.
            if (Properties == null) Properties = new PropertiesObject();
            DataContext = this;

            try
            {
                ListType.Add("Text");
                ListType.Add("Credentials");

                ListTypeField.Add("ShortText");
                ListTypeField.Add("LongText");
                ListTypeField.Add("MultipleLineText");
                ListTypeField.Add("FileField");
                ListTypeField.Add("DateTimeField");
                ListTypeField.Add("CheckBoxField");

                // model autodesigner
                ModelAutoDesigner.Clear();
                // The list is cleared first so it holds exactly these two entries. Choosing the
                // second entry makes the AI server panel visible.
                ModelAutoDesigner.Add("gpt-4o-mini");
                ModelAutoDesigner.Add("Sherpa AI Server");

                LoadData();

                // Checked only against -1; a value larger than the number of tabs goes straight to
                // SelectedIndex.
                if (IndexTab >= 0)
                {
                    maintab.SelectedIndex = IndexTab;
                }
            }
            catch { }
        }

        /// <summary>
        /// base.OnClosed runs first, then the flag is set.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        /// <summary>
        /// SaveData catches its own exceptions, so DialogResult becomes true and closes the modal
        /// dialog even if copying stopped partway.
        /// </summary>
        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            SaveData();
            DialogResult = true;
        }

        /// <summary>
        /// Nothing is written, because all edits live only in the window's own collections and
        /// fields.
        /// </summary>
        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Copies Properties into the window. It clears each collection before refilling it, so
        /// calling it again does not duplicate rows. Any exception stops the copy at that point and
        /// is ignored.
        /// </summary>
        private void LoadData()
        {
            try
            {
                ListGlobalVariables.Clear();
                // Only global variables are kept for the globals grid; the argument passed to
                // GetAllVariables is left as given.
                VariableItemCollection allvariables = App.MainModel.GetAllVariables(true);
                foreach (VariableItem itemvar in allvariables)
                {
                    if (itemvar.IsGlobal) ListGlobalVariables.Add(itemvar);
                }

                RobotName = Properties.RobotName;
                RobotVersion = Properties.RobotVersion;
                Description = Properties.Description;
                AllowedRunWithoutConfirm = Properties.AllowedRunWithoutConfirm;
                DisableVisibleInParams = Properties.DisableVisibleInParams;
                DisableVisibleOutParams = Properties.DisableVisibleOutParams;
                TotalBlockExecutionDelay = Properties.TotalBlockExecutionDelay;

                InParams.Clear();
                OutParams.Clear();
                Settings.Clear();
                DebugParams.Clear();

                // Input parameters copy all six fields. Output parameters and settings below copy
                // only name, type and description.
                foreach (ParamObject item in Properties.InParams)
                {
                    InParams.Add(new ParamItem()
                    {
                        Name = item.Name,
                        Type = item.Type,
                        TypeField = item.TypeField,
                        Title = item.Title,
                        Description = item.Description,
                        Required = item.Required,
                    });
                }
                foreach (ParamObject item in Properties.OutParams)
                {
                    OutParams.Add(new ParamItem() { Name = item.Name, Type = item.Type, Description = item.Description });
                }
                foreach (SettingObject item in Properties.Settings)
                {
                    Settings.Add(new SettingItem() { Name = item.Name, Type = item.Type, Description = item.Description });
                }

                // debug parameters
                List<DebugObject> debugParams = Properties.ReadDebugParams(ProjectFullName);
                // When ReadDebugParams returns null, the debug grid stays empty and no correction
                // runs.
                if (debugParams != null)
                {
                    // создаём отсутствующие параметры и управляем лишними
                    CorrectDebugParams(ref debugParams, DebugParams);

                    // DebugParams was cleared above, so the correction had no existing rows to
                    // take values from. Any input parameter missing from the file therefore
                    // arrives here with an empty value.
                    foreach (DebugObject item in debugParams)
                    {
                        DebugParams.Add(new DebugItem()
                        {
                            Name = item.Name,
                            Type = item.Type,
                            Value = item.Value,
                        });
                    }
                }

                PythonModules = Properties.PythonModules;

                // model autodesigner
                CurrentModelAutoDesigner = Properties.ModelAutoDesigner;
                // After this, the server panel's visibility is set from the loaded model name,
                // using the same test as comboModels_SelectionChanged.
                ModelAIServer = Properties.ModelAIServer;

                // управление панелью свойств Sherpa AI server
                panelModelAIServer.Visibility = CurrentModelAutoDesigner == "Sherpa AI Server" ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Makes debugParams hold one entry per input parameter name. The first pass appends an
        /// entry for each input name not already present, taking its value from curlist if a row
        /// with that name exists, otherwise "". The second pass removes entries whose name matches
        /// no input. Example: InParams [a, b], debugParams [b, c] becomes [b, a]. Existing entries
        /// keep their position and new ones go at the end. Names are compared with ordinal,
        /// case-sensitive ==. A name repeated in InParams is added only once, because the first
        /// added entry is found on the next check.
        /// </summary>
        private void CorrectDebugParams(ref List<DebugObject> debugParams, ObservableCollection<DebugItem> curlist)
        {
            try
            {
                // проверка наличия всех имён входных параметров
                // добавляем отсутствующие
                foreach (ParamItem paramInItem in InParams)
                {
                    bool found = false;
                    foreach (DebugObject item in debugParams)
                    {
                        if (item.Name == paramInItem.Name)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // ищем имя параметра в инициализирующем списке
                        DebugItem curitem = null;
                        // Reusing the value from the current rows is what lets a refresh keep the
                        // values the user already typed.
                        foreach (DebugItem item in curlist)
                        {
                            if (item.Name == paramInItem.Name)
                            {
                                curitem = item;
                                break;
                            }
                        }

                        // The type comes from the input parameter, not from any matching row in
                        // curlist.
                        debugParams.Add(new DebugObject()
                        {
                            Name = paramInItem.Name,
                            Type = paramInItem.Type,
                            Value = curitem?.Value ?? "",
                        });
                    }
                }

                // проверка наличия всех имён параметров debugReader
                // удаляем несоответствующие              
                for (int i = 0; i < debugParams.Count; i++)
                {
                    // After RemoveAt, the index steps back with i-- so the element that moves into
                    // slot i is also checked. Without this, every second entry in a run of
                    // unmatched entries would be skipped.
                    bool found = false;
                    foreach (ParamItem paramInItem in InParams)
                    {
                        if (debugParams[i].Name == paramInItem.Name)
                        {
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        debugParams.RemoveAt(i);
                        i--;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces Properties' lists entirely with copies of the grid rows, then writes debug
        /// values to the project-path storage. Exceptions are ignored, so a failure leaves whatever
        /// was assigned before it.
        /// </summary>
        private void SaveData()
        {
            try
            {
                Properties.RobotName = RobotName;
                Properties.RobotVersion = RobotVersion;
                Properties.Description = Description;
                Properties.AllowedRunWithoutConfirm = AllowedRunWithoutConfirm;
                Properties.DisableVisibleInParams = DisableVisibleInParams;
                Properties.DisableVisibleOutParams = DisableVisibleOutParams;
                Properties.TotalBlockExecutionDelay = TotalBlockExecutionDelay;

                // Clearing before refilling means rows deleted in the grid also disappear from
                // Properties.
                Properties.InParams.Clear();
                Properties.OutParams.Clear();
                Properties.Settings.Clear();

                foreach (ParamItem item in InParams)
                {
                    Properties.InParams.Add(new ParamObject()
                    {
                        Name = item.Name,
                        Type = item.Type,
                        TypeField = item.TypeField,
                        Title = item.Title,
                        Description = item.Description,
                        Required = item.Required,
                    });
                }
                foreach (ParamItem item in OutParams)
                {
                    Properties.OutParams.Add(new ParamObject() { Name = item.Name, Type = item.Type, Description = item.Description });
                }
                foreach (SettingItem item in Settings)
                {
                    Properties.Settings.Add(new SettingObject() { Name = item.Name, Type = item.Type, Description = item.Description });
                }

                // debug parameters
                List<DebugObject> debugParams = new List<DebugObject>();
                // Only rows whose Value passes IsNotEmpty are written. Cleared rows are therefore
                // dropped from storage, and CorrectDebugParams recreates them with "" on the next
                // load.
                foreach (DebugItem item in DebugParams)
                {
                    if (item.Value.IsNotEmpty())
                    {
                        debugParams.Add(new DebugObject()
                        {
                            Name = item.Name,
                            Type = item.Type,
                            Value = item.Value,
                        });
                    }
                }
                // Debug values go through WriteDebugParams with ProjectFullName rather than
                // through a field of Properties.
                Properties.WriteDebugParams(debugParams, ProjectFullName);

                Properties.PythonModules = PythonModules;

                // model autodesigner
                Properties.ModelAutoDesigner = CurrentModelAutoDesigner;
                Properties.ModelAIServer = ModelAIServer;
            }
            catch { }
        }

        /// <summary>
        /// The new row starts with an empty name and type and TypeField "ShortText", as set in
        /// ParamItem's initializers.
        /// </summary>
        private void butAddInParam_Click(object sender, RoutedEventArgs e)
        {
            ParamItem newitem = new ParamItem();
            InParams.Add(newitem);
        }

        /// <summary>
        /// Uses the row of the first selected cell only, so each click removes at most one
        /// parameter.
        /// </summary>
        private void butDeleteInParam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataInParam.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = dataInParam.SelectedCells[0];
                ParamItem item = selectedcell.Item as ParamItem;

                if (item != null) InParams.Remove(item);
            }
            catch { }
        }

        private void butAddOutParam_Click(object sender, RoutedEventArgs e)
        {
            ParamItem newitem = new ParamItem();
            OutParams.Add(newitem);
        }

        private void butDeleteOutParam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataOutParam.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = dataOutParam.SelectedCells[0];
                ParamItem item = selectedcell.Item as ParamItem;

                if (item != null) OutParams.Remove(item);
            }
            catch { }
        }

        /// <summary>
        /// Asks for a file path, then writes a JSON array of RobotArgument objects: all input
        /// parameters first, marked "In", then all output parameters, marked "Out", each with an
        /// empty Value. Output entries do not set Required, so it keeps RobotArgument's default.
        /// The file is written as UTF-8 and a help message follows.
        /// </summary>
        private void but_createfileargs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Filter = "File json (.json)|*.json";
                saveFileDialog.DefaultExt = "json";
                saveFileDialog.InitialDirectory = DiagramDesigner.Infrastructure.Settings.Instance.PreviousDirectory;
                saveFileDialog.FileName = "arguments.json";

                // ShowDialog returns bool?, so both false and null end the method without writing
                // anything.
                if (saveFileDialog.ShowDialog() != true) return;

                // The arguments come from the grid collections, so unsaved edits are included.
                List<DiagramDesigner.Models.RobotArgument> collection = new List<DiagramDesigner.Models.RobotArgument>();

                foreach (ParamItem item in InParams)
                {
                    collection.Add(new DiagramDesigner.Models.RobotArgument()
                    { 
                        Name = item.Name,
                        Type = item.Type,
                        Direction = "In",
                        Value = "",
                        Required = item.Required,
                    });
                }
                foreach (ParamItem item in OutParams)
                {
                    collection.Add(new DiagramDesigner.Models.RobotArgument()
                    { 
                        Name = item.Name,
                        Type = item.Type,
                        Direction = "Out",
                        Value = "" 
                    });
                }

                // write dictionary as json to file
                string output = JsonConvert.SerializeObject(collection.ToArray());
                File.WriteAllText(saveFileDialog.FileName, output, Encoding.UTF8);
                ClassSystem.MessageInfo(this, Languages.Properties.Resources.FileArgsHelp);
            }
            catch { }
        }

        private void butAddSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // New settings start with type "Text", the first entry of ListType.
                SettingItem newitem = new SettingItem() { Type = "Text" };
                Settings.Add(newitem);
            }
            catch { }
        }

        private void butDeleteSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (settingsDataGrid.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = settingsDataGrid.SelectedCells[0];
                SettingItem item = selectedcell.Item as SettingItem;

                if (item != null) Settings.Remove(item);
            }
            catch { }
        }

        /// <summary>
        /// Moves the row above the selection down one place. Example: the selected row is at index
        /// 3, so currentindex becomes 2 and Move(2, 3) swaps them, leaving the selection at 2. For
        /// the first row, currentindex becomes -1 and nothing moves.
        /// </summary>
        private void butMoveUpInParam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataInParam.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = dataInParam.SelectedCells[0];
                ParamItem item = selectedcell.Item as ParamItem;
                if (item == null) return;

                int currentindex = InParams.IndexOf(item);
                currentindex--;
                if (currentindex < 0) return;

                InParams.Move(currentindex, currentindex + 1);
            }
            catch { }
        }

        /// <summary>
        /// Moves the selected row down one place. Example: index 3 with Count 5 gives currentindex
        /// 4 and Move(3, 4). For the last row, 5 &gt;= 5 returns without moving.
        /// </summary>
        private void butMoveDownInParam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataInParam.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = dataInParam.SelectedCells[0];
                ParamItem item = selectedcell.Item as ParamItem;
                if (item == null) return;

                int currentindex = InParams.IndexOf(item);
                currentindex++;
                if (currentindex >= InParams.Count) return;

                InParams.Move(currentindex - 1, currentindex);
            }
            catch { }
        }

        /// <summary>
        /// Same swap as for input parameters, applied to OutParams.
        /// </summary>
        private void butMoveUpOutParam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataOutParam.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = dataOutParam.SelectedCells[0];
                ParamItem item = selectedcell.Item as ParamItem;
                if (item == null) return;

                int currentindex = OutParams.IndexOf(item);
                currentindex--;
                if (currentindex < 0) return;

                OutParams.Move(currentindex, currentindex + 1);
            }
            catch { }
        }

        /// <summary>
        /// Same downward move as for input parameters; the last row stays put.
        /// </summary>
        private void butMoveDownOutParam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataOutParam.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = dataOutParam.SelectedCells[0];
                ParamItem item = selectedcell.Item as ParamItem;
                if (item == null) return;

                int currentindex = OutParams.IndexOf(item);
                currentindex++;
                if (currentindex >= OutParams.Count) return;

                OutParams.Move(currentindex - 1, currentindex);
            }
            catch { }
        }

        /// <summary>
        /// Same upward swap, applied to the settings grid.
        /// </summary>
        private void butMoveUpSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (settingsDataGrid.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = settingsDataGrid.SelectedCells[0];
                SettingItem item = selectedcell.Item as SettingItem;
                if (item == null) return;

                int currentindex = Settings.IndexOf(item);
                currentindex--;
                if (currentindex < 0) return;

                Settings.Move(currentindex, currentindex + 1);
            }
            catch { }
        }

        /// <summary>
        /// Same downward move, applied to the settings grid.
        /// </summary>
        private void butMoveDownSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (settingsDataGrid.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = settingsDataGrid.SelectedCells[0];
                SettingItem item = selectedcell.Item as SettingItem;
                if (item == null) return;

                int currentindex = Settings.IndexOf(item);
                currentindex++;
                if (currentindex >= Settings.Count) return;

                Settings.Move(currentindex - 1, currentindex);
            }
            catch { }
        }

        /// <summary>
        /// Value is a plain auto-property, so the change is announced by hand for the grid to
        /// redraw it. The cleared values reach storage only on OK, where SaveData drops them.
        /// </summary>
        private void butClearDebugParams_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (DebugItem item in DebugParams)
                {
                    item.Value = "";
                    item.OnPropertyChanged("Value");
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the debug rows from the current InParams, including edits not yet saved.
        /// Starting from an empty list makes CorrectDebugParams add every input name, copying
        /// values by name from the existing rows. Rows for removed parameters vanish, and the order
        /// follows InParams.
        /// </summary>
        private void butRefreshDebugParams_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<DebugObject> debugParams = new List<DebugObject>();

                // корректируем отсутствующие/лишние параметры
                CorrectDebugParams(ref debugParams, DebugParams);

                // список только используемых параметров
                DebugParams.Clear();
                foreach (DebugObject item in debugParams)
                {
                    // New DebugItem objects replace the old ones, so any reference to a previous
                    // row no longer reflects the grid.
                    DebugParams.Add(new DebugItem()
                    {
                        Name = item.Name,
                        Type = item.Type,
                        Value = item.Value,
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the picker as a modal child. A row is added only if it returns a non-empty name,
        /// and its Description stays "".
        /// </summary>
        private void butAddFromLocalSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowAddFromLocalSetting wnd = new WindowAddFromLocalSetting();
                wnd.Owner = this;

                wnd.ShowDialog();

                if (wnd.LocalSettingName.IsNotEmpty())
                {
                    SettingItem newitem = new SettingItem()
                    {
                        Name = wnd.LocalSettingName,
                        Type = wnd.LocalSettingType,
                    };
                    Settings.Add(newitem);
                }
            }
            catch { }
        }

        /// <summary>
        /// After the user confirms, builds a ClassSettingsProject.SettingItem with only Name and
        /// Type from the selected row and passes it to SaveSetting. The grid row itself is not
        /// changed.
        /// </summary>
        private void butResetValueSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (settingsDataGrid.SelectedCells.Count == 0) return;

                DataGridCellInfo selectedcell = settingsDataGrid.SelectedCells[0];
                SettingItem item = selectedcell.Item as SettingItem;
                if (item == null) return;

                string mes = string.Format(Languages.Properties.Resources.ResetValueSettingQuestion, item.Name);
                MessageBoxResult mesresult = ClassSystem.MessageQuestion(this, mes);
                if (mesresult != MessageBoxResult.Yes) return;

                try
                {
                    // The finally block restores the cursor even if SaveSetting throws; the outer
                    // catch then ignores the exception.
                    this.UseWaitCursor(true);

                    ClassSettingsProject.SettingItem setting = new ClassSettingsProject.SettingItem();
                    setting.Name = item.Name;
                    setting.Type = item.Type;

                    ClassSettingsProject sett = new ClassSettingsProject();
                    sett.SaveSetting(setting);
                }
                finally
                {
                    this.UseWaitCursor(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the same visibility test as LoadData, based on the bound
        /// CurrentModelAutoDesigner.
        /// </summary>
        private void comboModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // панель Sherpa AI server
            panelModelAIServer.Visibility = CurrentModelAutoDesigner == "Sherpa AI Server" ? Visibility.Visible : Visibility.Collapsed;
        }

        //=======================================================================
        public class ParamItem : INotifyPropertyChanged
        {
            //============================================================================
            public event PropertyChangedEventHandler PropertyChanged;

            //============================================================================
            public void OnPropertyChanged(string name)
            {
                // Public so callers such as butClearDebugParams_Click can raise it. The plain
                // auto-properties below never raise it themselves.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            //============================================================================
            [JsonIgnoreAttribute]
            public VariableItem VarItem
            {
                get
                {
                    // Each read builds a new VariableItem from Name and Type, passing "" and false
                    // for the other arguments. Changing the returned object does not affect this
                    // row.
                    return new VariableItem(Name, Type, "", false);
                }
                set
                {
                    // Copies name and type from the chosen variable, then raises change notices
                    // for both so their grid cells refresh.
                    Name = value.Name;
                    Type = value.Type;
                    OnPropertyChanged("Name");
                    OnPropertyChanged("Type");
                }
            }

            //============================================================================
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            /// <summary>
            /// The default matches "ShortText", the first entry of ListTypeField.
            /// </summary>
            public string TypeField { get; set; } = "ShortText";
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            /// <summary>
            /// Saved into Properties and also copied into the Required field of "In" entries in the
            /// arguments file.
            /// </summary>
            public bool Required { get; set; } = false;
        }

        //=======================================================================
        public class SettingItem : INotifyPropertyChanged
        {
            //============================================================================
            public event PropertyChangedEventHandler PropertyChanged;

            //============================================================================
            public void OnPropertyChanged(string name)
            {
                // Same manual notification as ParamItem; the three properties below do not raise
                // it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            //============================================================================
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string Description { get; set; } = "";
        }


        //============================================================================
        public class DebugItem : INotifyPropertyChanged
        {
            //============================================================================
            public event PropertyChangedEventHandler PropertyChanged;

            //============================================================================
            public void OnPropertyChanged(string name)
            {
                // Raised by hand after code changes Value, because the properties here are plain
                // auto-properties.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            //============================================================================
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            /// <summary>
            /// SaveData writes only non-empty values of this property to the debug storage.
            /// </summary>
            public string Value { get; set; } = "";
        }
    }
}
