/*
 * Edits a UI element selector as a table with one row per element level, where column 0 holds the
 * element type, and returns it through the two-way Value property when OK is pressed. Setting
 * Value rebuilds the editable Table with ToDataTable, and OK turns Table back into a Selector with
 * ToSelector. Grid buttons change the first selected cell, add rows and columns, or replace the
 * table with base64 templates through SetSelector. Capture, highlight and verify buttons send a
 * Command built from the selected block's id, internal name and type. Depending on the
 * remote-debug setting, these go to the debug control or to a local or remote TCP selector server.
 * A named pipe opened on Load sends "|||"-separated messages and accepts a SetSelector message
 * that replaces the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DiagramDesigner;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using Server;
using Languages.Properties;
using ToolboxDesigner.Core;
using Selector = ToolboxDesigner.Core.Selector;
using Settings = DiagramDesigner.Infrastructure.Settings;
using System.Diagnostics;
using System.Windows.Media;

namespace ToolboxDesigner.Windows
{
    public partial class OldSelectorWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Gives the rendered width of the Capture element, which stays 0 until layout has run.
        /// </summary>
        public double CaptureWidth => Capture.ActualWidth;
        /// <summary>
        /// Holds the block that was selected in the current tab when the window was built. Its
        /// settings supply the internal name, the internal type, the AlternateMethod suffix and the
        /// thumbnail id.
        /// </summary>
        private DesignerItem selectedBlock;
        /// <summary>
        /// These base64 selector templates are decoded and parsed by SetSelector. The desktop and
        /// internet ones seed an empty table in CreateDefaultSelector, the variable one replaces
        /// the table in SetVariableType_Click, and the cursor one starts SetCursorType_Click.
        /// </summary>
        private string DefaultSelectorDesktop = "PFNlbGVjdG9yPjxQcm9jZXNzIE5hbWU9Ik15IEFwcGxpY2F0aW9uIiAvPjxVSUVsZW1lbnQgTmFtZT0iTXkgbmFtZSIgQ2xhc3NOYW1lPSJNeSBjbGFzcyIgQ29udHJvbFR5cGU9Ik15IGNvbnRyb2wiIC8+PC9TZWxlY3Rvcj4=";
        private string DefaultSelectorInternet = "PFNlbGVjdG9yPjxQcm9jZXNzIE5hbWU9ImNocm9tZSIgLz48Q1NTRWxlbWVudCBDU1M9Ik15IENTUyIgLz48L1NlbGVjdG9yPg==";
        private string DefaultSelectorVariable = "PFNlbGVjdG9yPjxWYXJpYWJsZSBWYWx1ZT0iSW5zZXJ0IHRoZSB2YXJpYWJsZSBoZXJlIiAvPjwvU2VsZWN0b3I+";
        private string DefaultSelectorCursor = "PFNlbGVjdG9yPjxDdXJzb3IgLz48L1NlbGVjdG9yPg==";
        /// <summary>
        /// Becomes true only as the last step of OnClosed, so holders of this window can tell a
        /// closed instance from an open one.
        /// </summary>
        public bool IsClosed { get; private set; } = false;

        /// <summary>
        /// Stays null until Loaded calls ConnectPipeServer. OnClosed detaches its message handler
        /// and stops it.
        /// </summary>
        NamedPipeWrapper.NamedPipeClient<string> InstancePipeClient = null;

        public OldSelectorWindow()
        {
            InitializeComponent();
            // If any step throws, the remaining steps are skipped silently, including setting
            // DataContext and filling the variable menu, and ID may stay null.
            try
            {
                // The block is read once at construction, so selecting another block later does
                // not change this window.
                selectedBlock = App.MainModel.CurrentTabItem.Content.SelectedBlock;
                ID = selectedBlock.ID.ToString();
                // Null when the block content is not ToolboxItemSettings. The capture handlers
                // then log an error and send nothing.
                internalName = (selectedBlock?.Content as ToolboxItemSettings)?.InternalName;
                ThumbImageID = selectedBlock.ThumbImageID;
                // Pointing DataContext at the window lets the XAML bindings reach its dependency
                // properties directly.
                DataContext = this;
                AddVariables();
            }
            catch { }
        }

        /// <summary>
        /// The block id as text, fixed at construction and sent as BlockID in every command.
        /// </summary>
        public string ID { get; }

        /// <summary>
        /// The property name sent in capture commands. Capture_Click, CaptureCV_Click and the
        /// remote capture append the block's AlternateMethod value to it, while the default and
        /// MSAA captures send it unchanged.
        /// </summary>
        public string PropertyName { get; set; } = "";

        private string internalName = null;
        /// <summary>
        /// Filled lazily from the block's "InternalType" property the first time a command is
        /// built, then reused. If the property is missing it stays null and is looked up again on
        /// the next command.
        /// </summary>
        private string internalType = null;

        /// <summary>
        /// The thumbnail id shown by the window. UpdateDataSync clears and resets it to force
        /// bindings to refresh.
        /// </summary>
        public Guid ThumbImageID
        {
            get { return (Guid)GetValue(ThumbImageIDProperty); }
            set { SetValue(ThumbImageIDProperty, value); }
        }
        public static readonly DependencyProperty ThumbImageIDProperty =
          DependencyProperty.Register("ThumbImageID", typeof(Guid), typeof(OldSelectorWindow));

        /// <summary>
        /// The selector being edited. Because the property binds two-way by default, a binding on
        /// Value writes back to its source, and this is how OK and Delete All return their result.
        /// Each non-null new value rebuilds Table.
        /// </summary>
        public Selector Value
        {
            get => (Selector)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(Selector), typeof(OldSelectorWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCurrentReadingChanged));

        /// <summary>
        /// Runs on every Value change. A null new value is ignored, so Table keeps its previous
        /// rows. Otherwise the table is rebuilt from the selector and a thumbnail refresh is
        /// queued. Because Ok_Click sets Value, this also fires just before the window closes.
        /// </summary>
        private static void OnCurrentReadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newSelector = e.NewValue as Selector;
            if (newSelector != null && d is OldSelectorWindow control)
            {
                control.Table = newSelector.ToDataTable();
                control.UpdateData();
            }
        }

        /// <summary>
        /// The main window is activated first so focus returns to it. The pipe client is then
        /// detached and stopped so no later server message reaches this closed window. IsClosed is
        /// set last, after the base handler has run.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            Application.Current.MainWindow.Activate();

            if (InstancePipeClient != null)
            {
                InstancePipeClient.ServerMessage -= InstancePipeClient_ServerMessage;
                InstancePipeClient.Stop();
            }

            base.OnClosed(e);

            IsClosed = true;
        }

        /// <summary>
        /// The editable rows shown in SelectorDataGrid: column 0 holds the element type, such as
        /// "UIElement", "CSSElement" or "Cursor", and the later columns hold its attributes. Paste,
        /// the converter, the templates and pipe messages replace the table wholesale, and its
        /// contents reach Value only on OK or Delete All.
        /// </summary>
        public DataTable Table
        {
            get => (DataTable)GetValue(TableProperty);
            set => SetValue(TableProperty, value);
        }

        public static readonly DependencyProperty TableProperty =
               DependencyProperty.Register("Table", typeof(DataTable), typeof(OldSelectorWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? SelectorVerifyResult
        {
            get => (bool?)GetValue(SelectorVerifyResultProperty);
            set => SetValue(SelectorVerifyResultProperty, value);
        }

        public static readonly DependencyProperty SelectorVerifyResultProperty =
               DependencyProperty.Register("SelectorVerifyResult", typeof(bool?), typeof(OldSelectorWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? InsertWildcardEnabled
        {
            get => (bool?)GetValue(InsertWildcardEnabledProperty);
            set => SetValue(InsertWildcardEnabledProperty, value);
        }

        public static readonly DependencyProperty InsertWildcardEnabledProperty =
               DependencyProperty.Register("InsertWildcardEnabled", typeof(bool?), typeof(OldSelectorWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? InsertVariableEnabled
        {
            get => (bool?)GetValue(InsertVariableEnabledProperty);
            set => SetValue(InsertVariableEnabledProperty, value);
        }

        public static readonly DependencyProperty InsertVariableEnabledProperty =
               DependencyProperty.Register("InsertVariableEnabled", typeof(bool?), typeof(OldSelectorWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? DeleteRowEnabled
        {
            get => (bool?)GetValue(DeleteRowEnabledProperty);
            set => SetValue(DeleteRowEnabledProperty, value);
        }

        public static readonly DependencyProperty DeleteRowEnabledProperty =
               DependencyProperty.Register("DeleteRowEnabled", typeof(bool?), typeof(OldSelectorWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));



        /// <summary>
        /// Converts the current table, including any edits not yet returned, into a new Selector.
        /// It assigns that to Value before closing so the two-way binding receives it.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Value = Table.ToSelector();
            Close();
        }

        /// <summary>
        /// Closes without touching Value, so the bound selector keeps its original value.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Acts only on the row of the first selected cell. DataRow.Delete removes a row added
        /// since the last AcceptChanges outright and marks an older row as Deleted, which the
        /// default DataView hides.
        /// </summary>
        private void butDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (SelectorDataGrid.SelectedCells.Count == 0)
                return;

            if (!(SelectorDataGrid.SelectedCells[0].Item is DataRowView row))
                return;

            row.Delete();
        }

        /// <summary>
        /// Shows a WinForms converter dialog and, on OK, turns its text into a Selector with
        /// ClassSelectorConverter. A null conversion result or any exception leaves Table
        /// unchanged, and Value is not touched until OK.
        /// </summary>
        private void butSelectorConverter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FormSelectorConverter selectorConverter = new FormSelectorConverter();
                System.Windows.Forms.DialogResult result = selectorConverter.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK)
                    return;
                ClassSelectorConverter selectorJSConverter = new ClassSelectorConverter();
                Selector selector = selectorJSConverter.Convert(selectorConverter.SelectorText);
                if (selector != null)
                {
                    Table = selector.ToDataTable();
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes sure the debug client is running, minimizes the main window and sends the current
        /// table as a fast highlight command. If Start(false) reports failure, nothing is sent.
        /// </summary>
        private void Highlight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ModeDebugControl.ActiveClient)
                {
                    bool isOk = ModeDebugControl.Start(false);
                    if (!isOk)
                        return;
                }

                App.MinimizedMainWindow();

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p=>p.Name == "InternalType")?.Value;

                // Table.ToSelector() sends what is in the grid now rather than Value, so edits
                // that have not been confirmed with OK are highlighted too.
                Command command = new Command
                {
                    CurrentRunMode = CurrentRunMode.CR_HIGHLIGHTSELECTORFAST.ToInt(),
                    BlockID = ID,
                    BlockInternalType = internalType,
                    Selector = Table.ToSelector()
                };
                ModeDebugControl.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// Follows the same steps as Highlight_Click, but sends the CR_HIGHLIGHTSELECTOR run mode
        /// instead of the fast variant.
        /// </summary>
        private void HighlightPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ModeDebugControl.ActiveClient)
                {
                    bool isOk = ModeDebugControl.Start(false);
                    if (!isOk)
                        return;
                }

                App.MinimizedMainWindow();

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "InternalType")?.Value;

                Command command = new Command
                {
                    CurrentRunMode = CurrentRunMode.CR_HIGHLIGHTSELECTOR.ToInt(),
                    BlockID = ID,
                    BlockInternalType = internalType,
                    Selector = Table.ToSelector()
                };
                ModeDebugControl.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// Follows the same steps as the highlight handlers, sending the grid's selector with the
        /// CR_VERIFYSELECTOR run mode.
        /// </summary>
        private void Verify_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ModeDebugControl.ActiveClient)
                {
                    bool isOk = ModeDebugControl.Start(false);
                    if (!isOk)
                        return;
                }

                App.MinimizedMainWindow();

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "InternalType")?.Value;

                Command command = new Command
                {
                    CurrentRunMode = CurrentRunMode.CR_VERIFYSELECTOR.ToInt(),
                    BlockID = ID,
                    BlockInternalType = internalType,
                    Selector = Table.ToSelector()
                };
                ModeDebugControl.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// Starts a capture in the mode last chosen in Settings. In order, it makes sure there is a
        /// project file or that publishing succeeds, hands remote mode to OnCaptureRemoteDebug, and
        /// starts the local TCP selector server. It then checks ID and internalName, maps the mode,
        /// minimizes the main window and sends the command. The block checks run only after the
        /// server start has succeeded.
        /// </summary>
        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the project has no file yet, the handler continues only if
                // IsProjectPublished returns true. The project directory is later sent as
                // CommandString.
                if (App.MainModel.Project.ProjectFile == null)
                {
                    if (!App.MainModel.IsProjectPublished(false, Settings.Instance.ModeDebugRemote))
                        return;
                }

                // In remote mode the remote handler does its own checks and sends the command
                // itself, so this handler returns without touching the local server.
                if (Settings.Instance.ModeDebugRemote)
                {
                    OnCaptureRemoteDebug(sender, e);
                    return;
                }

                if (!TcpServerSelector.Instance.Start())
                    return;

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "InternalType")?.Value;

                // This value is appended to PropertyName. A missing property yields null, and
                // concatenating null leaves the name unchanged: "Value" + null gives "Value",
                // while "Value" + "2" gives "Value2".
                string switchProp = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "AlternateMethod")?.Value;

                // Both the block id and its internal name are required. When either is missing,
                // both current values are logged and nothing is sent.
                if (string.IsNullOrEmpty(ID) || string.IsNullOrEmpty(internalName))
                {
                    App.MainModel.AddLogError($"Error capture block: {ID} : {internalName}");
                    return;
                }

                // Maps the saved localized mode name to the value sent in Mode. The default entry
                // stays null, the MSAA and CV entries become "MSAA" and "CV", and any other saved
                // text also leaves it null.
                string captureMode = null;

                if (Settings.Instance.LastCaptureMode == Languages.Properties.Resources.CaptureDefault)
                {
                }
                else if (Settings.Instance.LastCaptureMode == Languages.Properties.Resources.CaptureMSAA)
                {
                    captureMode = "MSAA";
                }
                else if (Settings.Instance.LastCaptureMode == Languages.Properties.Resources.CaptureCV)
                {
                    captureMode = "CV";
                }
                
                App.MinimizedMainWindow();

                // The command carries the project directory in CommandString, the mapped mode in
                // Mode, and PropertyName with the AlternateMethod suffix.
                Command command = new Command
                {
                    CurrentRunMode = (int)CurrentRunMode.CR_STARTCAPTURE,
                    BlockID = ID,
                    BlockInternalName = internalName,
                    BlockInternalType = internalType,
                    CommandString = App.MainModel.Project.ProjectFile.DirectoryName,
                    PropertyName = this.PropertyName + switchProp,
                    Mode = captureMode
                };

                TcpServerSelector.Instance.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// Records the default mode as the last capture mode, saves the settings, updates
        /// CaptureLastName and captures with Mode null. In remote mode it stores the mode first and
        /// hands over to OnCaptureRemoteDebug, which reads it back and so also sends null. Unlike
        /// Capture_Click, PropertyName is sent here without the AlternateMethod suffix.
        /// </summary>
        private void CaptureDefault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.MainModel.Project.ProjectFile == null)
                {
                    if (!App.MainModel.IsProjectPublished(false, Settings.Instance.ModeDebugRemote))
                        return;
                }

                if (Settings.Instance.ModeDebugRemote)
                {
                    Settings.Instance.LastCaptureMode = Languages.Properties.Resources.CaptureDefault;
                    Settings.Instance.Save();
                    CaptureLastName.Text = Settings.Instance.LastCaptureMode;
                    OnCaptureRemoteDebug(sender, e);
                    return;
                }

                if (!TcpServerSelector.Instance.Start())
                    return;

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "InternalType")?.Value;

                if (string.IsNullOrEmpty(ID) || string.IsNullOrEmpty(internalName))
                {
                    App.MainModel.AddLogError($"Error capture block: {ID} : {internalName}");
                    return;
                }

                // In local mode the setting is saved only after the server starts and the block
                // checks pass, so a failed attempt keeps the previous last mode.
                Settings.Instance.LastCaptureMode = Languages.Properties.Resources.CaptureDefault;
                Settings.Instance.Save();

                CaptureLastName.Text = Settings.Instance.LastCaptureMode;

                App.MinimizedMainWindow();

                Command command = new Command
                {
                    CurrentRunMode = (int)CurrentRunMode.CR_STARTCAPTURE,
                    BlockID = ID,
                    BlockInternalName = internalName,
                    BlockInternalType = internalType,
                    CommandString = App.MainModel.Project.ProjectFile.DirectoryName,
                    PropertyName = this.PropertyName,
                    Mode = null
                };

                TcpServerSelector.Instance.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// Because it is async void, the caller does not wait for it, and the local try also
        /// catches exceptions raised after the await. It needs remote mode and an open remote
        /// screen window, and either failure logs DebugRemoteNeed. The remote selector is started
        /// with an awaited call, and if it reports failure nothing is sent. Otherwise the remote
        /// screen window is shown, activated and set to auto-update before the command goes to
        /// TcpServerRemoteSelector.
        /// </summary>
        private async void OnCaptureRemoteDebug(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.MainModel.Project.ProjectFile == null)
                {
                    if (!App.MainModel.IsProjectPublished(false, Settings.Instance.ModeDebugRemote))
                        return;
                }

                if (!Settings.Instance.ModeDebugRemote)
                {
                    App.MainModel.AddLogError(Languages.Properties.Resources.DebugRemoteNeed);
                    return;
                }

                // A null or already closed remote screen window aborts the capture with a logged
                // error.
                if (App.MainModel.DebugRemoteScreenWnd == null || App.MainModel.DebugRemoteScreenWnd.IsClosed)
                {
                    App.MainModel.AddLogError(Languages.Properties.Resources.DebugRemoteNeed);
                    return;
                }

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "InternalType")?.Value;

                string switchProp = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "AlternateMethod")?.Value;

                if (string.IsNullOrEmpty(ID) || string.IsNullOrEmpty(internalName))
                {
                    App.MainModel.AddLogError($"Error capture block: {ID} : {internalName}");
                    return;
                }

                // Runs only after the block checks, so a missing id or name never starts the
                // remote selector.
                bool isOk = await ModeDebugControl.StartSelector();
                if (!isOk)
                    return;

                string captureMode = null;

                if (Settings.Instance.LastCaptureMode == Languages.Properties.Resources.CaptureDefault)
                {
                }
                else if (Settings.Instance.LastCaptureMode == Languages.Properties.Resources.CaptureMSAA)
                {
                    captureMode = "MSAA";
                }
                else if (Settings.Instance.LastCaptureMode == Languages.Properties.Resources.CaptureCV)
                {
                    captureMode = "CV";
                }

                App.MinimizedMainWindow();

                // Showing and activating the remote screen and turning on its auto-update all
                // happen before the capture command is sent.
                App.MainModel.DebugRemoteScreenWnd.Show();
                App.MainModel.DebugRemoteScreenWnd.Activate();
                App.MainModel.DebugRemoteScreenWnd.EnableAutoUpdate();

                Command command = new Command
                {
                    CurrentRunMode = (int)CurrentRunMode.CR_STARTCAPTURE,
                    BlockID = ID,
                    BlockInternalName = internalName,
                    BlockInternalType = internalType,
                    CommandString = App.MainModel.Project.ProjectFile.DirectoryName,
                    PropertyName = this.PropertyName + switchProp,
                    Mode = captureMode
                };

                TcpServerRemoteSelector.Instance.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// Rejects remote mode with DebugRemoteIncorrectMode instead of delegating to the remote
        /// handler. Otherwise it follows the local capture path with Mode fixed to "CV" and saves
        /// CV as the last mode. PropertyName includes the AlternateMethod suffix.
        /// </summary>
        private void CaptureCV_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.MainModel.Project.ProjectFile == null)
                {
                    if (!App.MainModel.IsProjectPublished(false, Settings.Instance.ModeDebugRemote))
                        return;
                }

                if (Settings.Instance.ModeDebugRemote)
                {
                    App.MainModel.AddLogError(Languages.Properties.Resources.DebugRemoteIncorrectMode);
                    return;
                }

                if (!TcpServerSelector.Instance.Start())
                    return;

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "InternalType")?.Value;

                string switchProp = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "AlternateMethod")?.Value;

                if (string.IsNullOrEmpty(ID) || string.IsNullOrEmpty(internalName))
                {
                    App.MainModel.AddLogError($"Error capture block: {ID} : {internalName}");
                    return;
                }

                Settings.Instance.LastCaptureMode = Languages.Properties.Resources.CaptureCV;
                Settings.Instance.Save();

                CaptureLastName.Text = Settings.Instance.LastCaptureMode;

                App.MinimizedMainWindow();

                Command command = new Command
                {
                    CurrentRunMode = (int)CurrentRunMode.CR_STARTCAPTURE,
                    BlockID = ID,
                    BlockInternalName = internalName,
                    BlockInternalType = internalType,
                    CommandString = App.MainModel.Project.ProjectFile.DirectoryName,
                    PropertyName = this.PropertyName + switchProp,
                    Mode = "CV"
                };

                TcpServerSelector.Instance.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// Works like CaptureCV_Click, but with Mode "MSAA" and with PropertyName sent without the
        /// AlternateMethod suffix.
        /// </summary>
        private void CaptureMSAA_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.MainModel.Project.ProjectFile == null)
                {
                    if (!App.MainModel.IsProjectPublished(false, Settings.Instance.ModeDebugRemote))
                        return;
                }

                if (Settings.Instance.ModeDebugRemote)
                {
                    App.MainModel.AddLogError(Languages.Properties.Resources.DebugRemoteIncorrectMode);
                    return;
                }

                if (!TcpServerSelector.Instance.Start())
                    return;

                if (internalType == null)
                    internalType = (selectedBlock?.Content as ToolboxItemSettings)?.Properties?.FirstOrDefault(p => p.Name == "InternalType")?.Value;

                if (string.IsNullOrEmpty(ID) || string.IsNullOrEmpty(internalName))
                {
                    App.MainModel.AddLogError($"Error capture block: {ID} : {internalName}");
                    return;
                }

                Settings.Instance.LastCaptureMode = Languages.Properties.Resources.CaptureMSAA;
                Settings.Instance.Save();

                CaptureLastName.Text = Settings.Instance.LastCaptureMode;

                App.MinimizedMainWindow();

                Command command = new Command
                {
                    CurrentRunMode = (int)CurrentRunMode.CR_STARTCAPTURE,
                    BlockID = ID,
                    BlockInternalName = internalName,
                    BlockInternalType = internalType,
                    CommandString = App.MainModel.Project.ProjectFile.DirectoryName,
                    PropertyName = this.PropertyName,
                    Mode = "MSAA"
                };

                TcpServerSelector.Instance.SendMessage(command);
            }
            catch { }
        }

        /// <summary>
        /// When the grid starts a new row, this gives it the first-column value of the last row in
        /// the table's row collection. For example, a row added below "UIElement" rows starts as
        /// "UIElement". With no rows in the collection it returns, and the new row keeps its
        /// default.
        /// </summary>
        private void SelectorDataGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            if (e.NewItem is DataRowView newitem)
            {
                // Column names in table order. First picks column 0, the element type column.
                var propertyList = newitem.Row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName);
                string firstProperty = propertyList.First();
                //Finding the current row the user is adding values to
                int i = newitem.Row.Table.Rows.Count - 1;
                if (i < 0)
                    return;
                DataRow currentRow = newitem.Row.Table.Rows[i];

                //Save the value of first property in the new row before it disappears from DataGrid
                object val = currentRow.ItemArray[0];
                //We then assign the value to the corresponding property in the view model row
                newitem.Row[firstProperty] = val;
            }
        }

        /// <summary>
        /// Appends "?" to the text of the first selected cell, so "Note" becomes "Note?". The
        /// DataColumn is found by the grid column's header text, so the header must match the
        /// column name. The wildcard popup closes even when nothing is selected.
        /// </summary>
        private void butInsertWildcardOneSymbol_Click(object sender, RoutedEventArgs e)
        {
            butInsertWildcard.IsOpen = false;

            if (SelectorDataGrid.SelectedCells.Count == 0)
                return;

            if (!(SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView))
                return;

            string colName = $"{SelectorDataGrid.SelectedCells[0].Column.Header}";

            string colValue = $"{rowView.Row[colName]}";
            colValue += "?";

            rowView.Row[colName] = colValue;
        }

        /// <summary>
        /// Works like the one-symbol handler but appends "*", so "Note" becomes "Note*".
        /// </summary>
        private void butInsertWildcardSeveralSymbol_Click(object sender, RoutedEventArgs e)
        {
            butInsertWildcard.IsOpen = false;

            if (SelectorDataGrid.SelectedCells.Count == 0)
                return;

            if (!(SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView))
                return;

            string colName = $"{SelectorDataGrid.SelectedCells[0].Column.Header}";

            string colValue = $"{rowView.Row[colName]}";
            colValue += "*";

            rowView.Row[colName] = colValue;
        }

        /// <summary>
        /// Rebuilds the insert-variable menu from scratch; clearing first keeps repeated calls from
        /// duplicating buttons. Only properties of type Number, Text or Expression get a button,
        /// labelled "$" plus the property name, so a property "Title" gives "$Title". An exception,
        /// such as a missing style resource, ends the loop silently and keeps the buttons already
        /// added.
        /// </summary>
        private void AddVariables()
        {
            panelInsertVariable.Children.Clear();

            try
            {
                var properties = App.MainModel.GetAllProperties();

                foreach (var diagramProperty in properties)
                {
                    if (diagramProperty.Type != "Number"
                        && diagramProperty.Type != "Text"
                        && diagramProperty.Type != "Expression"
                        )
                        continue;

                    string name = "$" + diagramProperty.Name;

                    var button = new Button();
                    button.HorizontalContentAlignment = HorizontalAlignment.Left;
                    button.IsTabStop = false;
                    button.MinWidth = 80;
                    button.Content = name;
                    button.Margin = new Thickness(5, 0, 5, 0);
                    button.Click += btnInsertVariableItem;
                    button.Style = FindResource("SquareButtonWithoutBorderStyle") as Style;

                    panelInsertVariable.Children.Add(button);
                }

                // This check runs after the loop, so the disabled not-found placeholder appears
                // only when no property passed the type filter.
                if (panelInsertVariable.Children.Count == 0)
                {
                    var button = new Button();
                    button.HorizontalContentAlignment = HorizontalAlignment.Left;
                    button.IsTabStop = false;
                    button.MinWidth = 80;
                    button.Content = Languages.Properties.Resources.InsertVariableNotFound;
                    button.Margin = new Thickness(5, 0, 5, 0);
                    button.IsEnabled = false;
                    button.Style = FindResource("SquareButtonWithoutBorderStyle") as Style;

                    panelInsertVariable.Children.Add(button);
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends the clicked button's label to the first selected cell, in the column named by
        /// its header. For example, cell "Win" and button "$Title" give "Win$Title". The variable
        /// popup closes before any other check.
        /// </summary>
        private void btnInsertVariableItem(object sender, RoutedEventArgs e)
        {
            butInsertVariable.IsOpen = false;

            var button = sender as Button;
            if (button == null)
                return;

            if (SelectorDataGrid.SelectedCells.Count == 0)
                return;

            if (!(SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView))
                return;

            string colValue = $"{button.Content}";
            string colName = $"{SelectorDataGrid.SelectedCells[0].Column.Header}";
            
            string cellValue = $"{rowView.Row[colName]}";
            cellValue += colValue;

            rowView.Row[colName] = cellValue;
        }

        private void SelectorDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
        }

        private void SelectorDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Adds a row based on the selected row, or on the last row when no row is selected. An
        /// empty table is seeded from a template instead. A Cursor row makes AddDefaultRow append a
        /// fresh element row at the end. For UIElement and CSSElement rows, a blank row of the same
        /// type is inserted after the base row. For other types, a default row is appended only
        /// when internalName ends with "CV"; otherwise nothing happens.
        /// </summary>
        private void butAddRowDefault_Click(object sender, RoutedEventArgs e)
        {
            if (Table.Rows.Count == 0)
            {
                CreateDefaultSelector();
            }
            else
            {
                // IndexOf gives -1 when the selected row is not in Table.Rows, and the last row is
                // then used as the base.
                int index = -1;
                if (SelectorDataGrid.SelectedCells.Count > 0 && SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView)
                    index = this.Table.Rows.IndexOf(rowView.Row);

                DataRow lastRow = null;
                if (index >= 0)
                    lastRow = Table.Rows[index];
                else
                    lastRow = Table.Rows[Table.Rows.Count - 1];

                // Interpolation turns a DBNull type cell into "", which matches none of the
                // branches below.
                string typeElement = $"{lastRow[0]}";

                if (typeElement == "Cursor")
                {
                    AddDefaultRow();
                }
                else if (typeElement == "UIElement" || typeElement == "CSSElement")
                {
                    AddCustomColumns(typeElement);

                    // For example, with UIElement rows at indexes 0 to 2 and row 1 selected, the
                    // blank UIElement row goes in at index 2 and the old row 2 moves to 3. Only
                    // column 0 is copied, and every other column gets "".
                    var row = Table.NewRow();
                    row[0] = lastRow[0];
                    for (int i = 1; i < row.ItemArray.Length; i++)
                        row[i] = "";

                    if (index >= 0)
                        Table.Rows.InsertAt(row, index + 1);
                    else
                        Table.Rows.Add(row);
                }
                else if (internalName != null && internalName.EndsWith("CV"))
                {
                    AddDefaultRow();
                }
            }
        }

        /// <summary>
        /// Makes sure the element-specific string columns exist: ParentIndent for CSSElement,
        /// ParentIndent and Descendant for UIElement, and none for other types. Existing columns
        /// are left alone, so repeated calls add nothing. Each new column gets the default "",
        /// which also fills the rows already in the table.
        /// </summary>
        private void AddCustomColumns(string typeElement)
        {
            try
            {
                bool colAdded = false;

                if (typeElement == "CSSElement")
                {
                    if (!Table.Columns.Contains("ParentIndent"))
                    {
                        DataColumn colName = new DataColumn("ParentIndent", typeof(string));
                        colName.DefaultValue = "";
                        Table.Columns.Add(colName);

                        colAdded = true;
                    }
                }

                if (typeElement == "UIElement")
                {
                    if (!Table.Columns.Contains("ParentIndent"))
                    {
                        DataColumn colName = new DataColumn("ParentIndent", typeof(string));
                        colName.DefaultValue = "";
                        Table.Columns.Add(colName);

                        colAdded = true;
                    }

                    if (!Table.Columns.Contains("Descendant"))
                    {
                        DataColumn colName = new DataColumn("Descendant", typeof(string));
                        colName.DefaultValue = "";
                        Table.Columns.Add(colName);

                        colAdded = true;
                    }
                }

                // Setting ItemsSource to null and back makes the grid take up the changed column
                // set. This is done only when a column was actually added.
                if (colAdded)
                {
                    // refresh datagrid columns 
                    var temp = SelectorDataGrid.ItemsSource;
                    SelectorDataGrid.ItemsSource = null;
                    SelectorDataGrid.ItemsSource = temp;
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles a mode column. If the column exists, only it is removed and Descendant stays. If
        /// it is missing, it is added with "True" in the first row, and Descendant is added with
        /// "10" in the first row. Each addition has its own try: when Descendant already exists its
        /// Add throws, the first row's Descendant value stays as it was, and the mode column
        /// remains added.
        /// </summary>
        private void butUiPathSwitch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Table.Columns.Contains("UiPathMode"))
                {
                    Table.Columns.Remove("UiPathMode");
                }
                else
                {
                    try
                    {
                        DataColumn colName = new DataColumn("UiPathMode", typeof(string));
                        colName.DefaultValue = "";
                        Table.Columns.Add(colName);

                        if (Table.Rows.Count > 0)
                        {
                            Table.Rows[0]["UiPathMode"] = "True";
                        }
                    }
                    catch { }

                    try
                    {
                        DataColumn colName = new DataColumn("Descendant", typeof(string));
                        colName.DefaultValue = "";
                        Table.Columns.Add(colName);

                        if (Table.Rows.Count > 0)
                        {
                            Table.Rows[0]["Descendant"] = "10";
                        }
                    }
                    catch { }
                }

                // refersh datagrid columns 
                var temp = SelectorDataGrid.ItemsSource;
                SelectorDataGrid.ItemsSource = null;
                SelectorDataGrid.ItemsSource = temp;
            }
            catch { }
        }

        /// <summary>
        /// Toggles a "regex:" prefix on the first selected cell in any column: "abc" becomes
        /// "regex:abc", and "regex:abc" becomes "abc" again.
        /// </summary>
        private void butInsertWildcardRegex_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                butInsertWildcard.IsOpen = false;

                if (SelectorDataGrid.SelectedCells.Count == 0)
                    return;

                if (!(SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView))
                    return;

                string colName = $"{SelectorDataGrid.SelectedCells[0].Column.Header}";

                string colValue = $"{rowView.Row[colName]}";

                if (colValue.StartsWith("regex:"))
                {
                    colValue = colValue.Substring("regex:".Length);
                }
                else
                {
                    colValue = "regex:" + colValue;
                }

                rowView.Row[colName] = colValue;
            }
            catch { }
        }

        /// <summary>
        /// Toggles a "bind:" prefix, but only when the selected cell is in the ParentIndent column;
        /// cells in other columns stay unchanged. Like the other prefix buttons, it closes the
        /// wildcard popup.
        /// </summary>
        private void butInsertBind_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                butInsertWildcard.IsOpen = false;

                if (SelectorDataGrid.SelectedCells.Count == 0)
                    return;

                if (!(SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView))
                    return;

                string colName = $"{SelectorDataGrid.SelectedCells[0].Column.Header}";

                if (colName != "ParentIndent")
                    return;

                string colValue = $"{rowView.Row[colName]}";

                if (colValue.StartsWith("bind:"))
                {
                    colValue = colValue.Substring("bind:".Length);
                }
                else
                {
                    colValue = "bind:" + colValue;
                }

                rowView.Row[colName] = colValue;
            }
            catch { }
        }

        private void butInsertWildcardXPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                butInsertWildcard.IsOpen = false;

                if (SelectorDataGrid.SelectedCells.Count == 0)
                    return;

                if (!(SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView))
                    return;

                string colName = $"{SelectorDataGrid.SelectedCells[0].Column.Header}";

                if (colName.ToLower() == "css")
                {
                    string colValue = $"{rowView.Row[colName]}";

                    if (colValue.StartsWith("xpath:"))
                    {
                        colValue = colValue.Substring("xpath:".Length);
                    }
                    else
                    {
                        colValue = "xpath:" + colValue;
                    }

                    rowView.Row[colName] = colValue;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs when the window is loaded. A block whose internal name contains "CV" forces CV as
        /// the last capture mode and saves it. The window is then sized, the pipe connected without
        /// waiting, and the capture label filled. An exception stops every later step, so a block
        /// without settings skips sizing, the pipe and the label.
        /// </summary>
        private void oldselectorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedBlock.ToolboxItemSettings.InternalName.Contains("CV"))
                {
                    Settings.Instance.LastCaptureMode = Languages.Properties.Resources.CaptureCV;
                    Settings.Instance.Save();
                }

                System.Drawing.Rectangle mainWindowRect = App.GetMainWindowRect();

                // On the first opening the width is two thirds of the main window, the height is
                // MinHeight, and the window is centred over the main window. The main window's
                // bounds are ints, so the divisions truncate: a width of 1920 gives 1920 / 3 * 2 =
                // 1280 and Left = main.Left + (960 - 640) = main.Left + 320. Negative positions
                // are clamped to 0.
                if (Variables.SelectorWindowRect.IsEmpty)
                {
                    this.Width = mainWindowRect.Width / 3 * 2;
                    this.Height = this.MinHeight;

                    this.Left = mainWindowRect.Left + (mainWindowRect.Width / 2 - this.Width / 2);
                    this.Top = mainWindowRect.Top + (mainWindowRect.Height / 2 - this.Height / 2);

                    if (this.Left < 0)
                        this.Left = 0;
                    if (this.Top < 0)
                        this.Top = 0;
                }
                else
                {
                    // Later openings reuse the bounds saved by the Closing handler in Variables,
                    // which all instances of the window share.
                    this.Width = Variables.SelectorWindowRect.Width;
                    this.Height = Variables.SelectorWindowRect.Height;

                    this.Left = Variables.SelectorWindowRect.X;
                    this.Top = Variables.SelectorWindowRect.Y;
                }

                // Connecting without waiting keeps the window from stalling on load. The send
                // button waits only when it has to reconnect.
                ConnectPipeServer(false);

                // An empty last mode falls back to the default for display, but this is not saved.
                if (DiagramDesigner.Extensions.IsEmpty(Settings.Instance.LastCaptureMode))
                {
                    Settings.Instance.LastCaptureMode = Languages.Properties.Resources.CaptureDefault;
                }

                CaptureLastName.Text = Settings.Instance.LastCaptureMode;
            }
            catch { }
        }

        /// <summary>
        /// Creates a new client on the local machine "." for a pipe named by a fixed prefix plus
        /// the current Windows session id, so each user session uses its own pipe. The message
        /// handler is attached and AutoReconnect enabled before Start. With isWait it waits up to
        /// 3000 ms for a connection; without it, it returns at once and IsConnected may still be
        /// false.
        /// </summary>
        private void ConnectPipeServer(bool isWait = false)
        {
            try
            {
                string pipeName = "SherpaExplorer" + Process.GetCurrentProcess().SessionId.ToString();
                InstancePipeClient = new NamedPipeWrapper.NamedPipeClient<string>(pipeName, ".");
                InstancePipeClient.ServerMessage += InstancePipeClient_ServerMessage;

                InstancePipeClient.AutoReconnect = true;
                InstancePipeClient.Start();

                if (isWait)
                {
                    InstancePipeClient.WaitForConnection(3000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores the position and rendered size in Variables.SelectorWindowRect while the window
        /// still exists, so the next Loaded can restore them.
        /// </summary>
        private void oldselectorWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                Variables.SelectorWindowRect = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
            }
            catch { }
        }

        /// <summary>
        /// BeginInvoke queues UpdateDataSync on the dispatcher, so the thumbnail refresh runs after
        /// the current Value change has finished rather than inside the property callback.
        /// </summary>
        private void UpdateData()
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => UpdateDataSync()));
            }
            catch { }
        }

        /// <summary>
        /// Setting a dependency property to its current value raises no change. Clearing
        /// ThumbImageID to Guid.Empty first makes the second assignment notify bindings even when
        /// the id is unchanged. If selectedBlock is null, the id stays empty.
        /// </summary>
        private void UpdateDataSync()
        {
            try
            {
                this.ThumbImageID = Guid.Empty;
                this.ThumbImageID = selectedBlock.ThumbImageID;
            }
            catch { }
        }

        /// <summary>
        /// Replaces the table with a selector parsed from clipboard text. Non-text clipboard
        /// contents are ignored, a parse failure leaves the table unchanged, and Value changes only
        /// on OK.
        /// </summary>
        private void butPasteClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    string text = System.Windows.Clipboard.GetText();
                    Selector selector = new Selector(text);
                    Table = selector.ToDataTable();
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends the current grid as "GoSelector|||" followed by the base64 of its selector text.
        /// If the client is missing or disconnected, App.MainModel is asked to start the peer
        /// process and a fresh client waits up to 3000 ms. If it is still not connected, the
        /// message is dropped without notice.
        /// </summary>
        private void butOpenSherpaExplorer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string selector64 = ClassSystem.ToBase64(Table.ToSelector().ToString());

                string message = "GoSelector|||" + selector64;

                if (InstancePipeClient == null || !InstancePipeClient.IsConnected)
                {
                    App.MainModel.OnStartSherpaExplorer();

                    ConnectPipeServer(true);
                }

                if (InstancePipeClient != null)
                {
                    if (InstancePipeClient.IsConnected)
                    {
                        InstancePipeClient.PushMessage(message);
                        return;
                    }
                }
            }
            catch { }
        }

        private void InstancePipeClient_ServerMessage(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string message)
        {
            try
            {
                // Empty parts are removed, so "SetSelector|||abc" gives two parts and is handled,
                // while "SetSelector|||" gives one part and is ignored.
                string[] strarr = message.Split(new[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
                if (strarr.Length < 2)
                    return;

                // SetSelector is the only command acted on; any other first part is ignored.
                if (strarr[0] == "SetSelector")    
                {
                    // This handler is raised by the pipe client and may run off the UI thread.
                    // Invoke moves the work to the dispatcher because Table is a dependency
                    // property, and it blocks the caller until the table is replaced.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SetSelector(strarr[1]);
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Decodes base64 text, parses it as a Selector and replaces Table. Decode and parse errors
        /// are swallowed and the table stays as it was, but the finally block runs App.BringToFront
        /// in every case. CreateDefaultSelector, SetVariableType_Click and SetCursorType_Click load
        /// their templates through this method, so they bring the app forward too.
        /// </summary>
        private void SetSelector(string value64)
        {
            try
            {
                try
                {
                    string value = ClassSystem.FromBase64(value64);
                    Selector selector = new Selector(value);
                    Table = selector.ToDataTable();
                }
                catch { }
            }
            finally
            {
                App.BringToFront();
            }
        }

        /// <summary>
        /// Appends one empty element row at the end of the table. If internalName contains
        /// "internet" in any letter case, the type is CSSElement with Name, CSS, Index and Text
        /// columns; otherwise it is UIElement with Name, ClassName, ControlType, Index and Text.
        /// Missing columns are added with "" defaults and existing ones are kept. AddCustomColumns
        /// then adds the type's extra columns. With a null internalName the ToLower call throws and
        /// no row is added.
        /// </summary>
        private void AddDefaultRow()
        {
            try
            {
                string typeElement = "";

                if (internalName.ToLower().ToLower().Contains("internet"))
                {
                    typeElement = "CSSElement";

                    if (!Table.Columns.Contains("Name"))
                    {
                        DataColumn columnName = new DataColumn("Name", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }

                    if (!Table.Columns.Contains("CSS"))
                    {
                        DataColumn columnName = new DataColumn("CSS", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }

                    if (!Table.Columns.Contains("Index"))
                    {
                        DataColumn columnName = new DataColumn("Index", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }

                    if (!Table.Columns.Contains("Text"))
                    {
                        DataColumn columnName = new DataColumn("Text", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }
                }
                else
                {
                    typeElement = "UIElement";

                    if (!Table.Columns.Contains("Name"))
                    {
                        DataColumn columnName = new DataColumn("Name", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }

                    if (!Table.Columns.Contains("ClassName"))
                    {
                        DataColumn columnName = new DataColumn("ClassName", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }

                    if (!Table.Columns.Contains("ControlType"))
                    {
                        DataColumn columnName = new DataColumn("ControlType", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }

                    if (!Table.Columns.Contains("Index"))
                    {
                        DataColumn columnName = new DataColumn("Index", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }

                    if (!Table.Columns.Contains("Text"))
                    {
                        DataColumn columnName = new DataColumn("Text", typeof(string));
                        columnName.DefaultValue = "";
                        Table.Columns.Add(columnName);
                    }
                }

                AddCustomColumns(typeElement);

                var row = Table.NewRow();
                // The type goes into column 0, the element type column of the loaded table, and
                // every later column is set to "".
                row[0] = typeElement;
                for (int i = 1; i < row.ItemArray.Length; i++)
                    row[i] = "";

                Table.Rows.Add(row);
            }
            catch { }
        }

        /// <summary>
        /// Loads the internet or desktop template, chosen by "internet" in internalName as in
        /// AddDefaultRow, then adds the custom columns for the type of the template's last row. It
        /// is reached only with an empty table. If the template fails to parse, the still-empty
        /// table makes the last-row lookup throw, which is swallowed.
        /// </summary>
        private void CreateDefaultSelector()
        {
            try
            {
                if (internalName.ToLower().ToLower().Contains("internet"))
                {
                    SetSelector(DefaultSelectorInternet);
                }
                else
                {
                    SetSelector(DefaultSelectorDesktop);
                }

                var lastRow = Table.Rows[Table.Rows.Count - 1];
                string typeElement = $"{lastRow[0]}";

                AddCustomColumns(typeElement);
            }
            catch { }
        }

        private void DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Assigning a new empty Selector sends an empty selector, not the original, to the
                // bound source. The Value callback rebuilds Table from it before the window
                // closes.
                Value = new Selector();
                Close();
            }
            catch { }
        }

        /// <summary>
        /// Replaces the whole table with the variable template and discards the existing rows.
        /// Value stays unchanged until OK.
        /// </summary>
        private void SetVariableType_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetSelector(DefaultSelectorVariable);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the table with the cursor template, then brings back the old rows from the
        /// selected row onward. For example, old rows A, B, C with B selected (index 1) give
        /// Cursor, B, C. When the first row or no row is selected (index 0 or -1), only the
        /// template's rows remain. Before the rows are copied, old columns missing from the
        /// template are added as string columns with "" defaults.
        /// </summary>
        private void SetCursorType_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int index = -1;
                if (SelectorDataGrid.SelectedCells.Count > 0 && SelectorDataGrid.SelectedCells[0].Item is DataRowView rowView)
                    index = this.Table.Rows.IndexOf(rowView.Row);

                // Takes a snapshot of the old rows and schema before SetSelector assigns a new
                // table to Table.
                DataTable temp = Table.Copy();

                SetSelector(DefaultSelectorCursor);

                App.DoEvents();

                if (index > 0)
                {
                    // add columns
                    foreach (DataColumn column in temp.Columns)
                    {
                        if (!Table.Columns.Contains(column.ColumnName))
                        {
                            DataColumn colName = new DataColumn(column.ColumnName, typeof(string));
                            colName.DefaultValue = "";
                            Table.Columns.Add(colName);
                        }
                    }

                    // add rows
                    for (int i = index; i < temp.Rows.Count; i++)
                    {
                        var row = Table.NewRow();
                        foreach (DataColumn column in temp.Columns)
                        {
                            try
                            {
                                // A failed cell copy is skipped on its own and leaves that cell at
                                // its default; the rest of the row is still copied.
                                row[column.ColumnName] = temp.Rows[i][column.ColumnName];
                            }
                            catch { }
                        }

                        Table.Rows.Add(row);
                    }

                    // refresh datagrid columns 
                    var variable = SelectorDataGrid.ItemsSource;
                    SelectorDataGrid.ItemsSource = null;
                    SelectorDataGrid.ItemsSource = variable;
                }
            }
            catch { }
        }
    }
}
