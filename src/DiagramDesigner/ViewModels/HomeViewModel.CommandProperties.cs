/*
 * Declares the home view model's command surface and bindable state: many get-only ICommand
 * properties for menus, toolbars and tab headers, plus properties whose setters push changes into
 * Settings.Instance, the active tab or the window title. Most setters act only when SetProperty
 * reports a real change, but SelectedTabIndex, SelectedItem and ApplicationToolbarTab act on every
 * assignment. Selecting a tab goes from SelectedItem into OnChangeSelectedItem, which rebuilds
 * Title, syncs the active project from a diagram and toggles the dock. CurrentTabItem resolves
 * SelectedTabIndex against TabItemList, so those two must agree for EnableAlwaysShowToolTip to
 * reach the right diagram.
 */
namespace DiagramDesigner.ViewModels
{
    using System;
    using System.Globalization;
    using System.Windows.Input;
    using DiagramDesigner.Infrastructure;
    using DiagramDesigner.Models;

    internal partial class HomeViewModel : MVVM_Framework.ViewModelBase
    {
        /// <summary>
        /// Get-only auto-properties can be assigned only in a constructor or initializer of this
        /// partial class, so the set of commands is fixed for the lifetime of the view model.
        /// </summary>
        public ICommand NewDiagramCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand SaveAsDiagramCommand { get; }
        public ICommand OpenNestedDiagramCommand { get; }
        public ICommand OpenImageWindowCommand { get; }

        //Debug
        public ICommand RunCommand { get; }
        public ICommand PrintDiagramCommand { get; }
        public ICommand PddGeneratorCommand { get; }
        public ICommand CompareVersionsCommand { get; }
        public ICommand RunAlternateActiveDiagramCommand { get; }
        public ICommand RunAlternatePiPCommand { get; }
        public ICommand EditDescriptionCommand { get; }
        public ICommand PauseCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand DebugCommand { get; }
        public ICommand RunActiveDiagramCommand { get; }
        public ICommand DebugActiveDiagramCommand { get; }
        public ICommand DebugActiveBlockCommand { get; }
        public ICommand DebuggingSettingsCommand { get; }
        public ICommand StepIntoCommand { get; }
        public ICommand StepOverCommand { get; }
        public ICommand CaptureCommand { get; }
        public ICommand CaptureImageCommand { get; }
        public ICommand CaptureImageScreenThumbCommand { get; }
        public ICommand CaptureOcrCommand { get; }
        public ICommand CaptureSAPCommand { get; }
        public ICommand CaptureCVCommand { get; }
        public ICommand StartSAPExplorerCommand { get; }
        public ICommand CaptureRDPCommand { get; }
        public ICommand CaptureJavaCommand { get; }
        public ICommand BreakpointCommand { get; }
        public ICommand DeleteAllBreakpointsCommand { get; }
        public ICommand EnabledCommand { get; }
        public ICommand ToggleOutputCommand { get; }
        public ICommand ExpressionOnPauseCommand { get; }
        public ICommand ExpressionOnPauseCommandEdit { get; }
        //Publish
        public ICommand PublishCommand { get; }
        public ICommand PublishAsOrkestrCommand { get; }
        public ICommand PublishAsProjectCommand { get; }
        public ICommand PublishAsMyRobotsCommand { get; }
        public ICommand PublishAsDesktopCommand { get; }
        public ICommand PublishAsDebugRemoteCommand { get; }
        public ICommand PublishAsRobotBlockCommand { get; }

        /// <summary>
        /// The backing field is set first, then the project status is refreshed and the property
        /// grid shows the new tab's selection. UpdateStatProject runs even when the index has not
        /// changed, because the SetProperty result is ignored.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _tabSelectedIndex;
            set
            {
                SetProperty(ref _tabSelectedIndex, value);
                UpdateStatProject();
                Functionality.DesignerCanvas.ShowSelectionInPropertyGrid();
            }
        }

        /// <summary>
        /// SetProperty runs before OnChangeSelectedItem so the handler reads the new _selectedItem.
        /// An exception from either is caught and dropped, so assigning this property from a
        /// binding never throws.
        /// </summary>
        public TabItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                try
                {
                    SetProperty(ref _selectedItem, value);
                    OnChangeSelectedItem();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Title takes one of three forms. A null item gives the bare designer title, welcome
        /// content adds its Header after an en dash, and anything else is treated as a diagram and
        /// adds its InnerHeader. For a welcome tab with Header "Start", the result is
        /// TitleDiagramDesigner + " – Start".
        /// </summary>
        void OnChangeSelectedItem()
        {
            try
            {
                if (_selectedItem == null)
                    Title = TitleDiagramDesigner;
                else if ((object)_selectedItem.Content is WelcomeViewModel welcome)
                    Title = TitleDiagramDesigner + " – " + welcome.Header;
                else
                { //otworzono diagram w innym projekcie
                    DiagramViewModel diagram = _selectedItem.Content;
                    // If Content is null, neither the project nor Title is touched, so the
                    // previous title stays.
                    if (diagram != null)
                    {
                        // The active project is synced before the title is set, so both reflect
                        // the newly selected diagram.
                        SyncActiveProjectFromDiagram(diagram);
                        Title = TitleDiagramDesigner + " – " + diagram.InnerHeader;
                    }
                }
                // The dock is enabled only for non-welcome tabs. A null item leaves the dock state
                // as it was, and the inner catch keeps a dock failure from skipping nothing else,
                // since it is the last step.
                if(_selectedItem != null)
                {
                    try
                    {
                        if(_selectedItem.IsWelcome)
                            App.HomeView.CanOpenDock(false);
                        else
                            App.HomeView.CanOpenDock(true);
                    }
                    catch { }
                }
            }
            catch
            {
            }
        }
                
        /// <summary>
        /// A real change decides remote mode by comparing the value with the localized DebugRemote
        /// resource string, so the match depends on the current UI language.
        /// </summary>
        public String ModeDebug { 
            get => _ModeDebug;
            set
            {
                if (SetProperty(ref _ModeDebug, value))
                {
                    // For example, choosing the DebugRemote entry sets ModeDebugRemote and
                    // ModeDebugSettingEnabled to true, then calls OnDebugRemoteService. Any other
                    // string sets both to false. The service call runs after the settings flag is
                    // updated.
                    Settings.Instance.ModeDebugRemote = (ModeDebug == Languages.Properties.Resources.DebugRemote);
                    ModeDebugSettingEnabled = Settings.Instance.ModeDebugRemote;
                    OnDebugRemoteService();
                }
            }
        }
        public bool ModeDebugSettingEnabled
        {
            get => _ModeDebugSettingEnabled;
            set
            {
                SetProperty(ref _ModeDebugSettingEnabled, value);
            }
        }
        /// <summary>
        /// Each real change is written to Settings.Instance and saved at once. Assigning the
        /// current value does nothing and causes no disk write.
        /// </summary>
        public bool EnableAutoScrollLog
        {
            get => _EnableAutoScrollLog;
            set
            {
                if (SetProperty(ref _EnableAutoScrollLog, value))
                {
                    Settings.Instance.EnableAutoScrollLog = value;
                    Settings.Instance.Save();
                }
            }
        }
        /// <summary>
        /// The flag reaches only the current tab, and only if that tab is a diagram. Tabs selected
        /// later are not updated here. If CurrentTabItem is null, the resulting exception is caught
        /// and the value stays only on the view model.
        /// </summary>
        public bool EnableAlwaysShowToolTip
        {
            get => _EnableAlwaysShowToolTip;
            set
            {
                if (SetProperty(ref _EnableAlwaysShowToolTip, value))
                {
                    try
                    {
                        if (CurrentTabItem.IsDiagram)
                        {
                            CurrentTabItem.Content.AlwaysShowToolTip = _EnableAlwaysShowToolTip;
                            CurrentTabItem.Content.OnAlwaysShowToolTip();
                        }
                    }
                    catch { }
                }
            }
        }
        
        /// <summary>
        /// A new culture is not applied here. A real change only calls NeedRestart, and
        /// re-selecting the same culture does nothing.
        /// </summary>
        public CultureInfo SelectedLanguage
        {
            get => _selectedLanguage;

            set { if (SetProperty(ref _selectedLanguage, value)) NeedRestart(); }
        }
        /// <summary>
        /// Works like SelectedLanguage: only a real change to the theme name calls NeedRestart.
        /// </summary>
        public string SelectedTheme
        {
            get => _selectedTheme;

            set { if (SetProperty(ref _selectedTheme, value)) NeedRestart(); }
        }

        public bool LogExpanded
        {
            get => _LogExpanded;
            set => SetProperty(ref _LogExpanded, value);
        }


        /// <summary>
        /// These are exact string comparisons against Settings.Instance.ProjectVersion, so a value
        /// such as "1.0" matches neither. The getters raise no change notification of their own.
        /// </summary>
        public bool IsProjectVersion100
        {
            get => Settings.Instance.ProjectVersion == "1.00";
        }
        public bool IsProjectVersion125
        {
            get => Settings.Instance.ProjectVersion == "1.25";
        }
        /// <summary>
        /// SetProjectVersion receives the new index only when it differs from the stored one, so
        /// re-selecting the same version does not switch the project again.
        /// </summary>
        public int IndexProjectVersion
        {
            get => _IndexProjectVersion;
            set
            { 
                if (SetProperty(ref _IndexProjectVersion, value))
                {
                    // switch project to the selected version
                    SetProjectVersion(_IndexProjectVersion);
                }
            }
        }
        /// <summary>
        /// SetSwitchProjectVersion runs only on a real change and takes no argument, so it must
        /// read the new state from _SwitchProjectVersion125, which SetProperty has already updated.
        /// </summary>
        public bool SwitchProjectVersion125
        {
            get => _SwitchProjectVersion125;
            set
            {
                if (SetProperty(ref _SwitchProjectVersion125, value))
                {
                    SetSwitchProjectVersion();
                }
            }
        }

        /// <summary>
        /// Returns null whenever the index falls outside TabItemList, for example -1 when no tab is
        /// selected, or 3 when there are three tabs. Callers must handle null.
        /// </summary>
        public TabItem CurrentTabItem => (SelectedTabIndex < 0) || (SelectedTabIndex >= TabItemList.Count) ? null : TabItemList[SelectedTabIndex];
        public ProjectViewModel Project
        {
            get => _project;
            set => SetProperty(ref _project, value);
        }
        public SolutionViewModel Solution
        {
            get => _solution;
            set => SetProperty(ref _solution, value);
        }
        public LibraryViewModel Library
        {
            get => _library;
            set => SetProperty(ref _library, value);
        }
        public AutoDesignerViewModel AutoDesigner
        {
            get => _AutoDesigner;
            set => SetProperty(ref _AutoDesigner, value);
        }
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        /// <summary>
        /// Settings.Instance.IsShowApplicationToolbarTab is set on every assignment, even when the
        /// value is unchanged. It becomes true for any non-null value, including an empty string.
        /// Settings.Save is not called here, unlike in EnableAutoScrollLog.
        /// </summary>
        public string ApplicationToolbarTab
        {
            get => _applicationToolbarTab;
            set
            {
                SetProperty(ref _applicationToolbarTab, value);
                Settings.Instance.IsShowApplicationToolbarTab = (value != null);
            }
        }

        public ICommand AddItemToCanvasCommand { get; }
        public ICommand AddCurrentDiagramIntoProjectCommand { get; }
        public ICommand OpenProjectDiagramCommand { get; }
        public ICommand SaveDiagramCommand { get; }
        public ICommand SaveAllCommand { get; }
        public ICommand SaveAllForcedCommand { get; }
        public ICommand SaveAllCurrentForcedCommand { get; }
        public ICommand SaveForcedDiagramCommand { get; }
        public ICommand ShowDebugRemoteWindowCommand { get; }
        public ICommand SaveAndCloseCommand { get; }
        public ICommand OpenDiagramCommand { get; }
        public ICommand OpenProjectCommand { get; }
        public ICommand NewProjectCommand { get; }
        public ICommand NewSolutionCommand { get; }
        public ICommand OpenSolutionCommand { get; }
        public ICommand AddProjectToSolutionCommand { get; }
        public ICommand CaptureIECommand { get; }
 
        public ICommand AddDiagramToLibraryCommand { get; }
        public ICommand AddTemplateToProjectCommand { get; }
        public ICommand PasteTemplateIntoDiagramCommand { get; }
        public ICommand CaptureChromeCommand { get; }
        public ICommand ApplicationToolbarTabCommand { get; }
        public ICommand SendScrapeDataCommand { get; }
        public ICommand ProjectPropertiesCommand { get; }
        public ICommand ExtractByTemplateCommand { get; }
        public ICommand SendClickOCRTextCommand { get; }
        public ICommand SendGetOCRTextCommand { get; }
        public ICommand SendOCRImageCommand { get; }
        public ICommand HelpItem1Command { get; }
        public ICommand HelpItem2Command { get; }
        public ICommand HelpItem3Command { get; }
        public ICommand HelpAboutCommand { get; }
        public ICommand UpdateBlocksCommand { get; }
        public ICommand UpdateBlocksProjectCommand { get; }
        public ICommand UpdateBlocksSolutionCommand { get; }
        public ICommand UpdateDiagramForcedCommand { get; }
        public ICommand OpenUrlVideoCommand { get; }
        public ICommand RunCloseRDPSessionCommand { get; }
       
        public ICommand FindBlocksTypeCommand { get; }

        public ICommand FindCommand { get; }

        public ICommand FindNextCommand { get; }
        public ICommand ReplaceCommand { get; }
        public ICommand OpenFileItemProjectCommand { get; }

        public ICommand MigrateUIPathCommand { get; }

        public ICommand MigrateBluePrismCommand { get; }
        public ICommand GitCloneRepoCommand { get; }
        public ICommand GitCopyProjectRepoCommand { get; }
        public ICommand GitCommitCommand { get; }
        public ICommand GitPushCommand { get; }
        public ICommand GitPullCommand { get; }
        public ICommand GitSettingCommand { get; }
        public ICommand ButPanelViewClearCommand { get; }
        public ICommand ButPanelViewSaveToFileCommand { get; }
        public ICommand ButPanelViewCopyToClipboardCommand { get; }
        public ICommand ButPanelViewOpenLogsFolderCommand { get; }
        public ICommand ButPanelViewOpenProjectFolderCommand { get; }
        public ICommand ButPanelViewReloadLocalConsoleCommand { get; }
        public ICommand ButOpenWatchWindowCommand { get; }
        public ICommand ButOpenRemoteConsoleWindowCommand { get; }
        public ICommand FullVerifyBlockCommand { get; }
        public ICommand FullVerifyBlockCurrentCommand { get; }
        public ICommand DeleteUnusedVariableCommand { get; }
        public ICommand DeleteUnusedVariableCurrentCommand { get; }
        public ICommand CompileInvokeCodeBlocksCommand { get; }
        public ICommand CompileInvokeCodeBlocksCurrentCommand { get; }
        public ICommand StartSherpaExplorerCommand { get; }
        public ICommand StartSherpaRegexCommand { get; }
        public ICommand StartWindowEditorCommand { get; }
        public ICommand StartRequestConstructorCommand { get; }
        public ICommand NavigationMoveBackCommand { get; }
        public ICommand NavigationMoveForwardCommand { get; }
        public ICommand ZoomAddCommand { get; }
        public ICommand ZoomSubtractCommand { get; }
        public ICommand ManagerPackageCommand { get; }
        public ICommand SettingAppCommand { get; }
        public ICommand ScriptGeneratorCommand { get; }
        public ICommand AutoPlacementBlocksCommand { get; }
        public ICommand AutoConnectDragonBlocksCommand { get; }
        /// <summary>
        /// These commands act on individual tab headers: pinning, closing one tab, or closing
        /// groups of tabs selected by pin state or by being the main tab.
        /// </summary>
        public ICommand TabItemTogglePinCommand { get; }
        public ICommand TabItemCloseCommand { get; }
        public ICommand TabItemCloseAllButThisCommand { get; }
        public ICommand TabItemCloseAllButMainCommand { get; }
        public ICommand TabItemCloseAllButPinnedCommand { get; }
        public ICommand TabItemCloseAllCommand { get; }
        /// <summary>
        /// Recomputed by GetTitleDiagramDesigner on every read. It gives the bare title and the
        /// prefix of every title that OnChangeSelectedItem builds.
        /// </summary>
        public string TitleDiagramDesigner => GetTitleDiagramDesigner();


    }
}
