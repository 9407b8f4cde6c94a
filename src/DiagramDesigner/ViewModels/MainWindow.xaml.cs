/*
 * Builds the main window's view model. The constructor copies stored settings into fields
 * (culture, theme, debug mode, log auto-scroll, toolbar tab, diagram zoom) and publishes the
 * instance as App.MainModel. It then creates the App-wide helper objects and binds every toolbar
 * and menu command to its handler and CanExecute predicate. It subscribes to solution, zoom,
 * variable, tab-collection and remote-package events, opens the welcome view and a new diagram,
 * and defers selecting the first tab and processing startup arguments until after rendering. The
 * rest of the code handles a change of the solution's active project, resets the solution, prints
 * the current diagram and opens the PDD generator and compare-versions dialogs.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using LightInject;
using MVVM_Framework;

#endregion

#region NameSpace
namespace DiagramDesigner.ViewModels
{
    internal partial class HomeViewModel : ViewModelBase
    {
        #region Constructor
        private bool IsArgOpenFileProcessed = false;
        private bool IsArgUpdateRemotePackages = false;
        private bool IsCloseAll = false;
        /// <summary>
        /// Starts at -1, the WPF value for no selection; the constructor sets SelectedTabIndex to 0
        /// only after the first render pass.
        /// </summary>
        private int _tabSelectedIndex = -1;
        public bool IsNavigationMove = false;
        public bool IsOpenProject = false;
        /// <summary>
        /// Holds the open diagram tabs. Several commands are enabled only while this has at least
        /// one item, and the constructor subscribes to its CollectionChanged event.
        /// </summary>
        public ObservableCollection<TabItem> TabItemList { get; } = new ObservableCollection<TabItem>();
        /// <summary>
        /// The fixed set of UI cultures offered for selection: English (US), Portuguese (Portugal)
        /// and Russian.
        /// </summary>
        public ObservableCollection<CultureInfo> CulturesList { get; set; } = new ObservableCollection<CultureInfo>
            {
                new CultureInfo("en-US"),
                new CultureInfo("pt-PT"),
                new CultureInfo("ru-RU"),
            };
        /// <summary>
        /// Filled in the constructor with the local entry first and the remote entry second;
        /// _ModeDebug must hold one of these two localized strings.
        /// </summary>
        public ObservableCollection<string> ListModeDebug { get; } = new ObservableCollection<string>();
        /// <summary>
        /// The default is local debugging; the constructor replaces it with the value that matches
        /// Settings.Instance.ModeDebugRemote.
        /// </summary>
        private string _ModeDebug = Languages.Properties.Resources.DebugLocal;
        /// <summary>
        /// Mirrors Settings.Instance.ModeDebugRemote as it was when the constructor ran.
        /// </summary>
        public bool _ModeDebugSettingEnabled = false;
        private bool _EnableAutoScrollLog = true;
        private bool _EnableAlwaysShowToolTip = false;

        /// <summary>
        /// Holds the localized theme names, light at index 0 and dark at index 1. The selected
        /// theme is kept as one of these display strings, not as an index.
        /// </summary>
        public ObservableCollection<string> ThemeList { get; set; } = new ObservableCollection<string>();
        private bool _LogExpanded = false;

        public ObservableCollection<string> ListProjectVersion { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Index into ListProjectVersion; the constructor calls SetIndexProjectVersion only after
        /// the list is filled.
        /// </summary>
        private int _IndexProjectVersion = 0;
        private bool _SwitchProjectVersion125 = false;


        /// <summary>
        /// These view models are resolved through LightInject's IServiceFactory.Create. Field
        /// initializers run before the constructor body, so App.Container must already be built
        /// when a HomeViewModel is created.
        /// </summary>
        public LogViewModel LogViewModel { get; set; } = ((IServiceFactory)App.Container).Create<LogViewModel>();
        public VariableViewModel VariableViewModel { get; set; } = ((IServiceFactory)App.Container).Create<VariableViewModel>();
        public ConsoleViewModel ConsoleViewModel { get; set; } = ((IServiceFactory)App.Container).Create<ConsoleViewModel>();
        public ToolboxViewModel Toolbox { get; set; } = ((IServiceFactory)App.Container).Create<ToolboxViewModel>();

        /// <summary>
        /// These view models are created directly with new, not resolved from the container.
        /// </summary>
        private LibraryViewModel _library = new LibraryViewModel();
        private ProjectViewModel _project = new ProjectViewModel();
        private SolutionViewModel _solution = new SolutionViewModel();
        private AutoDesignerViewModel _AutoDesigner = new AutoDesignerViewModel();
        /// <summary>
        /// Provides the CanBack and CanForward predicates used by the back and forward navigation
        /// commands.
        /// </summary>
        private ClassNavigation cNavigation = new ClassNavigation();
        private ClassPiPControl cPiPControl = new ClassPiPControl();
        internal ClassShowProgress cShowProgress = new ClassShowProgress();
        //Control Remote Packages
        internal ClassControlRemotePackages cRemotePackages = new ClassControlRemotePackages();

        //This is to automatically select an application toolbar tab according last used.
        //You're able to have only one expanded at the time(or set to null for toggle).
        private string _applicationToolbarTab = "1";

        /// <summary>
        /// Stack of the bot history
        /// </summary>
        public ObservableCollection<string> LastTenProjects { get; set; } = new ObservableCollection<string>();
        private int CountSendStop = 0;
        //Map all Projects
        public int PanelViewIndex = 0;
        private string _startupDiagramOverridePath = null;
        //Tester Regex
        public Windows.RegexTesterWindow RegexTesterWnd = null;
        //Publish As Orkestr
        public Windows.PublishAsOrkestrWindow PublishAsOrkestrWnd = null;
        //Manager Packages
        public Windows.ManagerPackageWindow ManagerPackageWnd = null;
        //Watch Window
        public Windows.WatchWindow WatchWnd = null;
        //Remote Console Window
        public Windows.RemoteConsoleWindow RemoteConsoleWnd = null;
        public Windows.SettingWindow SettingWnd = null;
        //Debug Remote Window
        public Windows.DebugRemoteWindow DebugRemoteWnd = null;
        //Debug Remote Screen Window
        public Windows.DebugRemoteScreenWindow DebugRemoteScreenWnd = null;
        /// <summary>
        /// Defaults to the origin (0, 0) until a context menu position is stored.
        /// </summary>
        public Point ContextMenuLocation = new Point(0, 0);
        /// <summary>
        /// Fills the commands enabled for each button.
        /// </summary>
        private Dictionary<CurrentRunMode, IEnumerable<string>> EnabledCommands = new Dictionary<CurrentRunMode, IEnumerable<string>>();
        /// <summary>
        /// Starts null; the constructor calls InitializeSherpaGit near its end.
        /// </summary>
        public SherpaGit.Program cSherpaGit = null;
        public string DebugFromBlockID = null;
        /// <summary>
        /// Queue of blocks waiting for full verification, consumed through FullVerifyBlockTimer.
        /// </summary>
        public Queue<DesignerItem> FullVerifyBlockList = new Queue<DesignerItem>();
        public List<ProjectFileItem> ListCheckLongPath = new List<ProjectFileItem>();
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, here every 100 ms. The constructor
        /// attaches FullVerifyBlockTimer_Tick but does not start the timer.
        /// </summary>
        public DispatcherTimer FullVerifyBlockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        public int CountPSVerifiedError = 0;
        public int CountDiagramNotFoundError = 0;
        /// <summary>
        /// Queue of blocks waiting for code compilation, consumed through
        /// CompileInvokeCodeBlocksTimer.
        /// </summary>
        public Queue<DesignerItem> CompileInvokeCodeBlocksList = new Queue<DesignerItem>();
        /// <summary>
        /// Also ticks every 100 ms on the UI thread; the constructor attaches
        /// CompileInvokeCodeBlocksTimer_Tick but does not start the timer.
        /// </summary>
        public DispatcherTimer CompileInvokeCodeBlocksTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        public string CreateProject_FullPathProject = "";
        public string CreateProject_FullPathDiagram = "";
        public ClassPlaySoundPause cPlaySoundPause = null;
        public List<DiagramProperty> ListCopyProperty = new List<DiagramProperty>();
        /// <summary>
        /// Cache for finding blocks
        /// </summary>
        public List<FindBlockItem> FindBlockCache = new List<FindBlockItem>();

        /// <summary>
        /// The order of steps matters. App.MainModel is set before the helper objects and commands
        /// are created. FillEnabledCommands runs before any command that uses CanExecuteCommands is
        /// built. NewDiagram runs before the deferred dispatcher call that selects tab 0.
        /// </summary>
        public HomeViewModel()
        {
            // Captures the current UI culture as the initial language selection.
            _selectedLanguage = Thread.CurrentThread.CurrentUICulture;

            //Themes Names
            ThemeList.Add(Languages.Properties.Resources.ThemeLight); //Index 0
            ThemeList.Add(Languages.Properties.Resources.ThemeDark); //Index 1
            //Theme is Dark
            _selectedTheme = Settings.Instance.IsDarkTheme ? Languages.Properties.Resources.ThemeDark : Languages.Properties.Resources.ThemeLight;
            //Mode Debug Names
            ListModeDebug.Add(Languages.Properties.Resources.DebugLocal);
            ListModeDebug.Add(Languages.Properties.Resources.DebugRemote);
            // Maps the boolean setting to the matching ListModeDebug entry, so the value matches a
            // list entry by its text.
            _ModeDebug = Settings.Instance.ModeDebugRemote ? Languages.Properties.Resources.DebugRemote : Languages.Properties.Resources.DebugLocal;
            _ModeDebugSettingEnabled = Settings.Instance.ModeDebugRemote;


            _EnableAutoScrollLog = Settings.Instance.EnableAutoScrollLog;
            // "1" expands the application toolbar tab and null leaves every tab collapsed.
            _applicationToolbarTab = Settings.Instance.IsShowApplicationToolbarTab ? "1" : null;
            // The instance is published before the App-wide helpers below are created, and the
            // deferred call at the end of the constructor reaches this object through
            // App.MainModel.
            App.MainModel = this;
            App.PSVerified = new ClassPSVerified();
            App.BlockVerified = new ClassBlockVerified();
            App.cErrorConst = new ClassErrorConst();
            App.cPowerShellControl = new ClassPowerShellControl();

            //Inicializar ClassOpenAI

            App.cOpenAI = new ClassOpenAI();


            #region LOG
            ConsoleViewModel.Initialize();
            #endregion LOG

            // This subscription covers only the initial solution. ResetSolution subscribes again
            // only when it has to create a new SolutionViewModel.
            Solution.ActiveProjectChanged += Solution_ActiveProjectChanged;

            //Inicializar Pause Som
            cPlaySoundPause = new ClassPlaySoundPause();
            cPlaySoundPause.Initialize();
            OnDebugRemoteService();
            #region Zoom
            // The stored zoom is clamped to the range 5 to 200. For example, 3 becomes 5, 250
            // becomes 200, and 120 stays 120 and is shown as "120%".
            int zoomInt = Settings.Instance.DiagramZoom;

            if (zoomInt < 5)
                zoomInt = 5;

            if (zoomInt > 200)
                zoomInt = 200;

            DiagramZoom = zoomInt;
            DiagramZoomText = string.Format("{0}%", zoomInt);
            StatProject = "";
            // Subscribes to later zoom changes raised by the settings object.
            Settings.Instance.DiagramZoomChanged += Instance_DiagramZoomChanged;
            #endregion
            ProgramProxy.Setting.Initialize();

            #region DelegateCommands

            NewDiagramCommand = new DelegateCommand(NewDiagram);
            // Called before any command that takes CanExecuteCommands is created. The string given
            // to those commands is a command name, and several commands share a name.
            FillEnabledCommands();
            OpenCommand = new DelegateCommand(OpenFiles);
            // The CanExecute lambda disables saving whenever no tab is open.
            SaveAsDiagramCommand = new DelegateCommand(() => SaveAsDiagram(), () => TabItemList.Count > 0);
            OpenNestedDiagramCommand = new DelegateCommand<ToolboxDesigner.Core.ToolboxItemSettings>(OnOpenNestedDiagram);
            PauseCommand = new DelegateCommand(SendPause, CanExecuteCommands, "PauseCommand");
            RunCommand = new DelegateCommand(SendRunExtra, CanExecuteCommands, "RunCommand");
            PrintDiagramCommand = new DelegateCommand(OnPrintDiagram);

            PddGeneratorCommand = new DelegateCommand(OnShowPddGenerator);

            //COMPARE VERSIONS
            CompareVersionsCommand = new DelegateCommand(OnShowCompareVersions);

            // Both alternate run commands reuse the "RunCommand" name instead of having names of
            // their own.
            RunAlternateActiveDiagramCommand = new DelegateCommand(SendRunAlternateActiveDiagram, CanExecuteCommands, "RunCommand");
            RunAlternatePiPCommand = new DelegateCommand(SendRunAlternatePiP, CanExecuteCommands, "RunCommand");
            StopCommand = new DelegateCommand(SendStop, CanExecuteCommands, "StopCommand");
            DebugCommand = new DelegateCommand(SendDebugExtra, CanExecuteCommands, "DebugCommand");

            RunActiveDiagramCommand = new DelegateCommand(SendRunActiveDiagram, CanExecuteCommands, "RunActiveDiagramCommand");
            DebugActiveDiagramCommand = new DelegateCommand(SendDebugActiveDiagram, CanExecuteCommands, "DebugActiveDiagramCommand");
            DebugActiveBlockCommand = new DelegateCommand(SendDebugActiveBlock, CanExecuteCommands, "DebugActiveBlockCommand");

            DebuggingSettingsCommand = new DelegateCommand(OnDebuggingSettings);

            StepIntoCommand = new DelegateCommand(SendStepInto, CanExecuteCommands, "StepIntoCommand");
            StepOverCommand = new DelegateCommand(SendStepOver, CanExecuteCommands, "StepOverCommand");
            CaptureCommand = new DelegateCommand(SendCapture, CanExecuteCommands, "CaptureCommand");
            CaptureCVCommand = new DelegateCommand(SendCaptureCV, CanExecuteCommands, "CaptureCVCommand");
            CaptureImageCommand = new DelegateCommand(SendCaptureImage, CanExecuteCommands, "CaptureImageCommand");
            CaptureOcrCommand = new DelegateCommand(SendCaptureOcr, CanExecuteCommands, "CaptureOcrCommand");
            // Breakpoint, description, output and pause-expression commands require
            // CanSelectionOne, while EnabledCommand uses CanSelectionMore.
            BreakpointCommand = new DelegateCommand(SetBreakpoint, CanSelectionOne);
            CaptureImageScreenThumbCommand = new DelegateCommand(SendCaptureImageScreenThumb, CanExecuteCommands, "CaptureImageScreenThumbCommand");
            EnabledCommand = new DelegateCommand(SetEnabled, CanSelectionMore);
            EditDescriptionCommand = new DelegateCommand(SendEditDescription, CanSelectionOne);
            ToggleOutputCommand = new DelegateCommand(SendToggleOutput, CanSelectionOne);
            ExpressionOnPauseCommand = new DelegateCommand(SendExpressionOnPause, CanSelectionOne);
            ExpressionOnPauseCommandEdit = new DelegateCommand(SendExpressionOnPauseEdit, CanSelectionOne);
            // RunModeChanged is called whenever any property of Globals.Variables changes.
            Globals.Variables.PropertyChanged += RunModeChanged;

            PublishCommand = new DelegateCommand(() => PublishAs());


            PublishAsOrkestrCommand = new DelegateCommand(PublishAsOrkestr);
            PublishAsProjectCommand = new DelegateCommand(PublishAsProject);
            PublishAsMyRobotsCommand = new DelegateCommand(PublishAsMyRobots);
            PublishAsDesktopCommand = new DelegateCommand(PublishAsDesktop);
            PublishAsDebugRemoteCommand = new DelegateCommand(PublishAsDebugRemote);
            PublishAsRobotBlockCommand = new DelegateCommand(PublishAsRobotBlock);

            AddItemToCanvasCommand = new DelegateCommand<ToolboxDesigner.Core.ToolboxItemSettings>(AddItemToCanvas);
            SaveDiagramCommand = new DelegateCommand(() => SaveDiagram(), () => TabItemList.Count > 0);
            SaveForcedDiagramCommand = new DelegateCommand(() => SaveForcedDiagram(), () => TabItemList.Count > 0);

            ShowDebugRemoteWindowCommand = new DelegateCommand(OnShowDebugRemoteWindow);

            SaveAllCommand = new DelegateCommand(OnSaveAll);

            SaveAllForcedCommand = new DelegateCommand(SaveAllForced);
            SaveAllCurrentForcedCommand = new DelegateCommand(SaveAllCurrentForced);
            SaveAndCloseCommand = new DelegateCommand(SaveAndClose);
            OpenDiagramCommand = new DelegateCommand<string>(OpenDiagram);

            OpenProjectCommand = new DelegateCommand<string>(OpenProject);
            NewProjectCommand = new DelegateCommand(NewProject);
            NewSolutionCommand = new DelegateCommand(NewSolution);
            OpenSolutionCommand = new DelegateCommand(OpenSolution);
            AddProjectToSolutionCommand = new DelegateCommand(AddProjectToSolution);

            // The IE, Chrome, SAP, RDP and Java capture commands all pass the "CaptureOcrCommand"
            // name.
            CaptureIECommand = new DelegateCommand(SendCaptureIE, CanExecuteCommands, "CaptureOcrCommand");
            AddDiagramToLibraryCommand = new DelegateCommand<DirectoryInfo>(OnAddDiagramToLibraryCommand, CanAddDiagramToLibraryCommand);
            AddCurrentDiagramIntoProjectCommand = new DelegateCommand<string>(OnAddCurrentDiagramIntoProjectCommand, CanAddCurrentDiagramIntoProjectCommand);
            // The command is disabled when no template item is passed.
            AddTemplateToProjectCommand = new DelegateCommand<FileViewModel>(AddTemplateToProject, e => e != null);


            OpenFileItemProjectCommand = new DelegateCommand(OpenFileItemProject, f => f != null);

            MigrateUIPathCommand = new DelegateCommand(OnMigrateUIPath);
            MigrateBluePrismCommand = new DelegateCommand(OnMigrateBluePrism);


            // Pasting needs both a template item and at least one open tab.
            PasteTemplateIntoDiagramCommand = new DelegateCommand<FileViewModel>(PasteTemplateIntoDiagram, o => o != null && TabItemList.Count > 0);
            CaptureChromeCommand = new DelegateCommand(SendCaptureChrome, CanExecuteCommands, "CaptureOcrCommand");
            CaptureSAPCommand = new DelegateCommand(SendCaptureSAP, CanExecuteCommands, "CaptureOcrCommand");
            StartSAPExplorerCommand = new DelegateCommand(StartSAPExplorer);

            CaptureRDPCommand = new DelegateCommand(SendCaptureRDP, CanExecuteCommands, "CaptureOcrCommand");
            CaptureJavaCommand = new DelegateCommand(SendCaptureJava, CanExecuteCommands, "CaptureOcrCommand");
            // Toggles the tab. If the current tab is "1", passing "1" collapses it to null, while
            // passing "2" selects "2".
            ApplicationToolbarTabCommand = new DelegateCommand<string>(tab => ApplicationToolbarTab = tab == ApplicationToolbarTab ? null : tab);//Toggle
            SendScrapeDataCommand = new DelegateCommand(SendScrapeData);
            ProjectPropertiesCommand = new DelegateCommand(OnProjectProperties);

            SendClickOCRTextCommand = new DelegateCommand(SendClickOCRText);
            SendGetOCRTextCommand = new DelegateCommand(SendGetOCRText);
            SendOCRImageCommand = new DelegateCommand(SendOCRImage);

            HelpItem1Command = new DelegateCommand(HelpItem1);
            HelpItem2Command = new DelegateCommand(HelpItem2);
            HelpItem3Command = new DelegateCommand(HelpItem3);

            HelpAboutCommand = new DelegateCommand(HelpAbout);

            UpdateBlocksCommand = new DelegateCommand(UpdateBlocks);
            UpdateBlocksProjectCommand = new DelegateCommand(UpdateBlocksProject);
            UpdateBlocksSolutionCommand = new DelegateCommand(UpdateBlocksSolution);
            UpdateDiagramForcedCommand = new DelegateCommand(UpdateDiagramForced);

            ExtractByTemplateCommand = new DelegateCommand(ExtractByTemplate);

            OpenUrlVideoCommand = new DelegateCommand(OpenUrlVideo);

            DeleteAllBreakpointsCommand = new DelegateCommand(DeleteAllBreakpoints);
            RunCloseRDPSessionCommand = new DelegateCommand(RunCloseRDPSession);

            FindCommand = new DelegateCommand(OnFind);
            // This is the only command here that has a CanExecute predicate and passes null as the
            // command name.
            FindNextCommand = new DelegateCommand(OnFindNext, CanOnFindNext, null);
            ReplaceCommand = new DelegateCommand(OnReplace);

            FindBlocksTypeCommand = new DelegateCommand(OnFindBlocksType);
            //Git
            GitCloneRepoCommand = new DelegateCommand(OnGitCloneRepo);
            GitCopyProjectRepoCommand = new DelegateCommand(OnGitCopyProjectRepo);

            GitCommitCommand = new DelegateCommand(OnGitCommit);
            GitPushCommand = new DelegateCommand(OnGitPush);
            GitPullCommand = new DelegateCommand(OnGitPull);
            GitSettingCommand = new DelegateCommand(OnGitSetting);



            //Button Panel View
            ButPanelViewClearCommand = new DelegateCommand(OnButPanelViewClear);
            ButPanelViewSaveToFileCommand = new DelegateCommand(OnButPanelViewSaveToFile);
            ButPanelViewCopyToClipboardCommand = new DelegateCommand(OnButPanelViewCopyToClipboard);
            ButPanelViewOpenLogsFolderCommand = new DelegateCommand(OnButPanelViewOpenLogsFolder);
            ButPanelViewOpenProjectFolderCommand = new DelegateCommand(OnButPanelViewOpenProjectFolderCommand);
            ButPanelViewReloadLocalConsoleCommand = new DelegateCommand(OnButPanelViewReloadLocalConsole);
            ButOpenWatchWindowCommand = new DelegateCommand(OnButOpenWatchWindow);
            ButOpenRemoteConsoleWindowCommand = new DelegateCommand(OnButOpenRemoteConsoleWindow);

            FullVerifyBlockCommand = new DelegateCommand(OnFullVerifyBlock);
            FullVerifyBlockCurrentCommand = new DelegateCommand(OnFullVerifyBlockCurrent);

            DeleteUnusedVariableCommand = new DelegateCommand(OnDeleteUnusedVariable);
            DeleteUnusedVariableCurrentCommand = new DelegateCommand(OnDeleteUnusedVariableCurrent);

            // The tick handlers are attached here, but neither timer is started in the
            // constructor.
            FullVerifyBlockTimer.Tick += FullVerifyBlockTimer_Tick;
            CompileInvokeCodeBlocksCommand = new DelegateCommand(OnCompileInvokeCodeBlocks);
            CompileInvokeCodeBlocksCurrentCommand = new DelegateCommand(OnCompileInvokeCodeBlocksCurrent);

            CompileInvokeCodeBlocksTimer.Tick += CompileInvokeCodeBlocksTimer_Tick;

            StartSherpaExplorerCommand = new DelegateCommand(OnStartSherpaExplorer);
            StartSherpaRegexCommand = new DelegateCommand(OnStartSherpaRegex);
            StartWindowEditorCommand = new DelegateCommand(OnStartWindowEditor);
            StartRequestConstructorCommand = new DelegateCommand(OnStartRequestConstructor);

            // Back and forward are enabled according to the history held by cNavigation.
            NavigationMoveBackCommand = new DelegateCommand(OnNavigationMoveBack, cNavigation.CanBack);
            NavigationMoveForwardCommand = new DelegateCommand(OnNavigationMoveForward, cNavigation.CanForward);

            ZoomAddCommand = new DelegateCommand(OnZoomAdd);
            ZoomSubtractCommand = new DelegateCommand(OnZoomSubtract);
            ManagerPackageCommand = new DelegateCommand(OnManagerPackage);
            SettingAppCommand = new DelegateCommand(OnSettingApp);
            ScriptGeneratorCommand = new DelegateCommand(OnScriptGenerator);

            AutoPlacementBlocksCommand = new DelegateCommand(OnAutoPlacementBlocks);
            AutoConnectDragonBlocksCommand = new DelegateCommand(OnAutoConnectDragonBlocks);

            TabItemTogglePinCommand = new DelegateCommand(OnTabItemTogglePin, CanToggleTabPin);
            TabItemCloseCommand = new DelegateCommand(OnTabItemClose);
            TabItemCloseAllButThisCommand = new DelegateCommand(OnTabItemCloseAllButThis);
            TabItemCloseAllButMainCommand = new DelegateCommand(OnTabItemCloseAllButMain);
            // Enabled only while at least one open tab is not pinned.
            TabItemCloseAllButPinnedCommand = new DelegateCommand(OnTabItemCloseAllButPinned, o => TabItemList.Any(tab => !tab.IsPinned));
            TabItemCloseAllCommand = new DelegateCommand(OnTabItemCloseAll);
            #endregion
            InitializeSherpaGit();
            //Inicializar Collection 
            TabItemList.CollectionChanged += TabItemList_CollectionChanged;
            // The list is cleared before the two version entries are added, and the index is set
            // only after both entries exist.
            ListProjectVersion.Clear();
            ListProjectVersion.Add(Languages.Properties.Resources.ProjectVersion100);
            ListProjectVersion.Add(Languages.Properties.Resources.ProjectVersion125);
            SetIndexProjectVersion();
            // The handler is attached before Initialize, so a DifferentVersion event raised during
            // initialization is not missed.
            cRemotePackages.DifferentVersion += CRemotePackages_DifferentVersion;
            cRemotePackages.Initialize();
            //Apagar antigas
            if (Settings.Instance.WatchWindowDeleteAll)
            {
                // Creates the list when it is null so that Clear does not throw; this runs only
                // when WatchWindowDeleteAll is set.
                if (Settings.Instance.WatchWindowNames == null)
                    Settings.Instance.WatchWindowNames = new List<string>();

                Settings.Instance.WatchWindowNames.Clear();
            }
            // A new diagram is opened after the welcome view, so at least one tab exists before
            // the deferred selection of index 0.
            ShowWelcome();
            NewDiagram();
            // At Render priority this runs after the constructor returns and after pending layout
            // work. It then selects the first tab and processes the startup arguments.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                SelectedTabIndex = 0;
                App.MainModel.ArgProcessed();
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
        #endregion


        /// <summary>
        /// Takes over the new active project of the solution and refreshes the title
        /// </summary>
        private void Solution_ActiveProjectChanged(object sender, ProjectViewModel e)
        {
            // A null project leaves Project unchanged, but the title is still refreshed.
            if (e != null)
            {
                Project = e;
            }
            OnChangeTitle();
        }

        /// <summary>
        /// Garantee Solution is not null, and create a new event handler for active project changed
        /// </summary>
        private void ResetSolution()
        {
            // A new solution gets the active-project handler. An existing solution is cleared in
            // place and keeps its handler, and because the reference stays the same, the property
            // change is raised by hand.
            if (Solution == null)
            {
                Solution = new SolutionViewModel();
                Solution.ActiveProjectChanged += Solution_ActiveProjectChanged;
            }
            else
            {
                Solution.Clear();
                OnPropertyChanged(nameof(Solution));
            }
        }

        #region Print
        /// <summary>
        /// The try block only covers scheduling. Print_Executed and the read of CurrentTabItem run
        /// later, at Background priority, when the dispatcher reaches them.
        /// </summary>
        private void OnPrintDiagram(object obj)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    CurrentTabItem.Content.Print_Executed();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch
            {

            }

        }
        #endregion

        #region PDD generator
        private void OnShowPddGenerator(object obj)
        {
            try
            {
                // An empty project only logs an error and returns, and no dialog is shown.
                if (App.MainModel.Project.IsEmptyProject)
                {
                    AddLogError(Languages.Properties.Resources.PDDGeneratorEmptyProject);
                    return;
                }
                // All diagrams are saved forcibly before the dialog opens. OnPddGenerator runs
                // only when the dialog returns true.
                SaveAllForced();
                var pddgeneratorWindow = new Windows.PddGeneratorWindow
                {
                    Owner = Application.Current.MainWindow
                };
                if (pddgeneratorWindow.ShowDialog() == true)
                {
                    OnPddGenerator();
                }
            }
            catch
            {

            }

        }
        #endregion

        #region CompareVersions
        /// <summary>
        /// Opens the compare-versions dialog modally over the main window; any exception is logged
        /// by its message only.
        /// </summary>
        private void OnShowCompareVersions(object obj)
        {
            try
            {
                Windows.CompareVersionsWindow cRequestConstructorWindow = new Windows.CompareVersionsWindow
                {
                    Owner = Application.Current.MainWindow
                };
                cRequestConstructorWindow.ShowDialog();
            }
            catch (Exception e)
            {
                AddLogError(e.Message);
            }
        }
        #endregion


    }
}
#endregion
