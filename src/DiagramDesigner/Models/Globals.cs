/*
 * Holds the designer's process-wide state in one lazily created instance reached through
 * Variables. That state covers the current and last run modes with a run's block IDs, mode
 * groupings for membership checks, file extensions and property type names, last-used dialog
 * choices and window positions, and publish settings kept in an INI file. Changing CurrentRunMode
 * updates LastRunMode, clears the block IDs when a run ends, recolours the main window and informs
 * the pause sound control. The INI settings are read on first access to OrkestrSetting and written
 * back only when SaveOrkestrSetting is called.
 */
using DiagramDesigner.Infrastructure;
using DockingLibrary.ViewModels;
using IniParser;
using IniParser.Model;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using MVVM_Framework;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Animation;
using ToolboxDesigner;
using ToolboxDesigner.Core;


namespace DiagramDesigner.Models
{
    class Globals : BindableBase
    {
        public CurrentRunMode CurrentRunMode
        {
            get => _currentRunMode;
            // LastRunMode takes the outgoing mode before the change, even when the new value is
            // the same, but a paused mode is skipped; e.g. RUNDEBUG to PAUSED to RUN keeps
            // RUNDEBUG as the last mode across the pause.
            set
            {
                if (_currentRunMode != CurrentRunMode.CR_PAUSED)
                    LastRunMode = _currentRunMode;

                if (this.SetProperty(ref _currentRunMode, value))
                {
                    // On stop or idle the block IDs reset to Guid.Empty; LastRunMode's own filter
                    // accepts only IDLE of these two, so a STOP leaves the previous last mode in
                    // place.
                    if (value == CurrentRunMode.CR_STOP || value == CurrentRunMode.CR_IDLE)
                    {
                        __NextBlockID = Guid.Empty;
                        __CurrentBlockID = Guid.Empty;
                        LastRunMode = value;
                    }

                    App.SetMainWindowColor(_currentRunMode);

                    App.MainModel?.cPlaySoundPause?.SetCurrentRunMode(_currentRunMode);
                }
            }
        }

        /// <summary>
        /// Accepts only idle, run, pause and the three debug modes; any other value, such as STOP
        /// or a console mode, is dropped without notice.
        /// </summary>
        public CurrentRunMode LastRunMode { get => _lastRunMode;
            set
            {
                switch (value)
                {
                    case CurrentRunMode.CR_IDLE:
                    case CurrentRunMode.CR_RUN:
                    case CurrentRunMode.CR_PAUSED:
                    case CurrentRunMode.CR_RUNDEBUG:
                    case CurrentRunMode.CR_RUNSTEPINTO:
                    case CurrentRunMode.CR_RUNSTEPOVER:
                        _lastRunMode = value; break;
                }
            } }

        public Guid __NextBlockID { get => _nextBlockID; set => SetProperty(ref _nextBlockID, value); }

        public Guid __CurrentBlockID { get => _currentBlockID; set => SetProperty(ref _currentBlockID, value); }

        /// <summary>
        /// Sets only the next block: the next ID if given, else the current ID, else empty, and
        /// __CurrentBlockID is not touched. E.g. (A, Guid.Empty) makes A the next block.
        /// </summary>
        public void SetBlockID(Guid currentBlockID, Guid nextBlockID)
        {
            if (nextBlockID != Guid.Empty)
            {
                __NextBlockID = nextBlockID;
            }
            else if (currentBlockID != Guid.Empty)
            {
                __NextBlockID = currentBlockID;
            }
            else
                __NextBlockID = Guid.Empty;
        }

        CurrentRunMode _currentRunMode = CurrentRunMode.CR_IDLE;
        Guid _nextBlockID = Guid.Empty;
        Guid _currentBlockID = Guid.Empty;
        CurrentRunMode _lastRunMode = CurrentRunMode.CR_IDLE;

        /// <summary>
        /// RunningModes counts a pause as running, and DebugAndPauseModes adds the pause to the
        /// three debug modes; the IsCurrentMode properties below test membership on every read.
        /// </summary>
        public CurrentRunMode[] RunningModes { get; } = new[]{ CurrentRunMode.CR_RUN,
                                            CurrentRunMode.CR_RUNDEBUG,
                                            CurrentRunMode.CR_RUNSTEPINTO,
                                            CurrentRunMode.CR_RUNSTEPOVER,
                                            CurrentRunMode.CR_PAUSED}; 

        public CurrentRunMode[] DebugAndPauseModes { get; } = new[]{ CurrentRunMode.CR_RUNDEBUG,
                                            CurrentRunMode.CR_RUNSTEPINTO,
                                            CurrentRunMode.CR_RUNSTEPOVER,
                                            CurrentRunMode.CR_PAUSED }; 

        public CurrentRunMode[] DebugModes { get; } = new[]{ CurrentRunMode.CR_RUNDEBUG,
                                            CurrentRunMode.CR_RUNSTEPINTO,
                                            CurrentRunMode.CR_RUNSTEPOVER }; 

        public CurrentRunMode[] PauseModes { get; } = new[]{ CurrentRunMode.CR_PAUSED }; 

        public CurrentRunMode[] ConsoleModes { get; } = new[]{ CurrentRunMode.CR_INVOKEPSCOMMAND, 
                                                        CurrentRunMode.CR_GETINTELLISENCE }; 



        public bool IsCurrentModeInRunningModes { get => RunningModes.Contains(CurrentRunMode); }
        public bool IsCurrentModeInDebugModes { get => DebugModes.Contains(CurrentRunMode); }
        public bool IsCurrentModeInDebugAndPauseModes { get => DebugAndPauseModes.Contains(CurrentRunMode); }
        public bool IsCurrentModeInPauseModes { get => PauseModes.Contains(CurrentRunMode); }
        public bool IsCurrentModeInConsoleModes { get => ConsoleModes.Contains(CurrentRunMode); }
        public bool IsLastModeInDebugModes { get => DebugModes.Contains(LastRunMode); }
        public bool IsStopMode { get => CurrentRunMode == CurrentRunMode.CR_STOP || CurrentRunMode == CurrentRunMode.CR_IDLE; }


        public string ErrorFileScreenshot { get; set; } = "";
        public bool RunFromAutoDesigner { get; set; } = false;
        
        public bool IsErrorSelector { get; set; } = false;
        public string ErrorSelectorValue { get; set; } = "";
        public string ErrorSelectorPageStructure { get; set; } = "";

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the single instance once, even under
        /// concurrent first access; the private constructor prevents any other instance.
        /// </summary>
        public static Globals Variables { get => lazy.Value; }

        public string FormManagerPackage_LastSelectedGuid = "";

        public string FormPublishAsOrkestr_LastSelectedGuid = "";
        public string FormPublishAsOrkestr_NameFilter1 = "";

        public string SolutionExtension { get; set; } = "sherpax";
        public string ProjectExtension { get; set; } = "zenrato";
        public string DiagramExtension { get; set; } = "process";
        public string CompiledProjectExtension { get; set; } = "robot";

        public string[] PropertyTypes { get; set; } = new[] { "Number", "Logical", "Text", "Hashtable", "Dictionary", "DateTime", "List", "DataTable", "Money", "SecureString", "Object" };

        private static readonly Lazy<Globals> lazy = new Lazy<Globals>(() => new Globals());

        private Globals() { }

        IniData _orkestrSetting = null;
        /// <summary>
        /// Never null after a read, because every load failure ends in an empty IniData.
        /// </summary>
        public IniData OrkestrSetting
        {
            get
            {
                if (_orkestrSetting == null)
                    LoadOrkestrSetting();

                return _orkestrSetting;
            }
        }

        /// <summary>
        /// A missing file is created empty first; UTF-8 is tried, then the system default encoding
        /// if that read throws, and any remaining failure falls back to empty settings.
        /// </summary>
        void LoadOrkestrSetting()
        {
            try
            {
                var fileSetting = Path.Combine(MainHelpers.Paths.PathSettingDesigner, "PublishAsOrkestr.ini");

                var parser = new FileIniDataParser();
                if (!File.Exists(fileSetting))
                {
                    File.Create(fileSetting).Close();
                }

                try { _orkestrSetting = parser.ReadFile(fileSetting, Encoding.UTF8); }
                catch { _orkestrSetting = parser.ReadFile(fileSetting, Encoding.Default);}
            }
            catch
            {
                _orkestrSetting = new IniData();
            }
        }

        /// <summary>
        /// Writes the in-memory settings as UTF-8 to the same path; errors are swallowed, so a
        /// failed save leaves no trace.
        /// </summary>
        public void SaveOrkestrSetting()
        {
            try
            {
                var fileSetting = Path.Combine(MainHelpers.Paths.PathSettingDesigner, "PublishAsOrkestr.ini");

                var parser = new FileIniDataParser();
                parser.WriteFile(fileSetting, _orkestrSetting, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Rect.Empty marks a window that has no remembered position yet.
        /// </summary>
        public Rect SelectorWindowRect = Rect.Empty;
        public Rect EditArgumentWindowRect = Rect.Empty;
        public Rect RegexTesterWindowRect = Rect.Empty;
        public Rect DeleteUnusedVariableWindowRect = Rect.Empty;
        public Rect PublishAsOrkestrWindowRect = Rect.Empty;
        public Rect ManagerPackageWindowRect = Rect.Empty;
        public Rect ChatWindowRect = Rect.Empty;
        public Rect ExpressionWindowRect = Rect.Empty;
    }

}
