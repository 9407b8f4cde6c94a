/*
 * Holds one process-wide settings object, created lazily on the first access to Instance. Load
 * fixes the settings folder path, runs folder copy and move steps, and then deserializes the JSON
 * settings file with Newtonsoft.Json. If the file is missing or cannot be parsed, Load builds
 * defaults, fills in the language from the registry or the thread culture and the theme from the
 * Windows personalization key, and writes them to disk. Save serializes the whole current object
 * back to the same file. Public properties form the JSON schema, except members marked JsonIgnore
 * and static fields.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using System.Text;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using static MainHelpers.Paths;
using System.Threading;

namespace DiagramDesigner.Infrastructure
{
    internal class Settings
    {
        /// <summary>
        /// Load is only reached through the Lazy field below, so it runs once per process.
        /// PathSettingsConst is assigned before any copying or file access happens.
        /// </summary>
        private static Settings Load()
        {
            try
            {
                PathSettingsConst = Path.Combine(PathDesigner, "Settings");
                // Runs before the settings file is read.
                SavePreviousSetting();


                Settings settings = new Settings();
                FileInfo fileInfo = new FileInfo(FileDesignerSetting);
                if (fileInfo.Exists)
                {
                    try
                    {
                        var text = File.ReadAllText(fileInfo.FullName, Encoding.UTF8);
                        var settingNew = JsonConvert.DeserializeObject<Settings>(text);
                        // A file containing the JSON literal null deserializes to null and is
                        // replaced by a fresh object. When a file exists, language and theme
                        // detection are skipped and nothing is written back. Keys absent from the
                        // file keep their property initializer values, because Newtonsoft
                        // constructs the object first.
                        if (settingNew == null)
                            settingNew = new Settings();

                        return settingNew;
                    }
                    catch
                    {

                    }
                }

                // Reached when the file is missing or the inner read or parse threw. In the second
                // case, the unreadable file is overwritten with these defaults.
                settings.Language = GetDefaultLanguage();
                settings.IsDarkTheme = GetDefaultTheme();
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(FileDesignerSetting, json, Encoding.UTF8);

                return settings;
            }
            catch
            {
                // Any failure outside the inner parse attempt, including a failed write of the
                // defaults, terminates the process with exit code 1. The return statement only
                // satisfies the method signature.
                Environment.Exit(1);
                return null;
            }
        }

        private static void SavePreviousSetting()
        {
            // A single try wraps every step, so an exception in one copy or move skips all the
            // steps after it, and the exception is discarded.
            try
            {
                // 3.3.55
                var path = Path.Combine(PathDesigner, "Library");
                CopyPathAsNotEmpty(PathLibrary, path); // Если есть, то копируем пользовательские пакеты в Settings

                // 3.3.50
                path = Path.Combine(Path.GetDirectoryName(PathDesigner), "MyRobots");
                CopyPathAsNotEmpty(PathMyRobots, path); // Если есть, то копируем MyRobots в папку проекта

                // 3.3.58
                path = Path.Combine(Path.GetDirectoryName(PathDesigner), "Projects");
                CopyPathAsNotEmpty(PathProjects, path); // Если есть, то копируем проекты в папку Projects
                // Runs on the same pair of paths right after the previous call.
                CopySubPathAsNotExists(PathProjects, path); // Если есть, то копируем проекты в папку Projects не затирая существующие

                // 3.3.59
                path = Path.Combine(PathRobot, "Templates");
                CopyPathAsNotEmpty(PathTemplates, path); // Если есть, то копируем шаблоны в папку Templates

                // 3.3.55
                MoveFileAsNotExists(FileOldMyBlocks, PathMyBlocks);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes the live object, including PreviousDirectoryInner and DiagramZoom. Any I/O or
        /// serialization error is swallowed, so callers get no signal that saving failed.
        /// </summary>
        public void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(FileDesignerSetting, json, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolution order is the current-user registry value, then the machine registry value,
        /// then the thread's culture name. Only "en-US" or "ru-RU" are accepted from the registry;
        /// any other value, or a missing value (read as an empty string), falls through. The
        /// culture fallback is unrestricted, so a name such as "de-DE" can be returned.
        /// </summary>
        private static string GetDefaultLanguage()
        {
            // Проверка параметра для пользовательской ветки
            try
            {
                using (RegistryKey hk = Registry.CurrentUser)
                {
                    // CreateSubKey opens the key or creates it if missing. Under LocalMachine this
                    // can fail without sufficient rights, and the surrounding catch then moves on
                    // to the next source.
                    using (RegistryKey hkSoftware = hk.CreateSubKey("SOFTWARE\\ZenratoRPA", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        string language = string.Format("{0}", hkSoftware.GetValue("DefaultLanguage", ""));
                        if (language == "en-US")
                            return language;
                        if (language == "ru-RU")
                            return language;
                    }
                }
            }
            catch
            {

            }

            // проверка параметра ветки машины
            try
            {
                using (RegistryKey hk = Registry.LocalMachine)
                {
                    using (RegistryKey hkSoftware = hk.CreateSubKey("SOFTWARE\\ZenratoRPA", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        string language = string.Format("{0}", hkSoftware.GetValue("DefaultLanguage", ""));
                        if (language == "en-US")
                            return language;
                        if (language == "ru-RU")
                            return language;
                    }
                }
            }
            catch
            {

            }

            // получение из культуры
            return Thread.CurrentThread.CurrentCulture.Name;
        }

        /// <summary>
        /// Returns true (dark) only when the Windows AppsUseLightTheme value is 0. A missing key or
        /// value gives false. A value that is not an int makes the cast throw, and the catch turns
        /// that into false.
        /// </summary>
        private static bool GetDefaultTheme()
        {
            // При значении 0, является темной
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                {
                    var returnValue = key?.GetValue("AppsUseLightTheme");
                    if (returnValue == null)
                    {
                        return false;
                    }

                    int UseLightTheme = (int)returnValue;
                    return UseLightTheme == 0;
                }
            }
            catch
            {

            }

            return false;
        }

        public string ProductName { get; set; } = "Zenrato RPA";
        public string DesignerName { get; set; } = "Zenrato Designer";
        public string LoaderBackColor { get; set; } = "#1BA1DB";
        public string LoaderForeColor { get; set; } = "#FFFFFF";
        public int LoaderFontSize { get; set; } = 42;



        /// <summary>
        /// Static, so Newtonsoft.Json does not serialize it. Load overwrites this initial value
        /// with a path under PathDesigner.
        /// </summary>
        public static string PathSettingsConst = "Settings";

        public bool IsDarkTheme { get; set; } = false;

        public Rect WindowPosition { get; set; } = new Rect(0, 0, 1280, 1024);
        public WindowState WindowState { get; set; } = WindowState.Normal;
        public string Language { get; set; } = "ru-RU";
        public bool IsRestarting { get; set; } = false;

        //Options
        public string MouseOverColor { get; set; } = "Gray";
        public string MouseOverFill { get; set; } = "Transparent";
        public string ExpressionFontSize { get; set; } = "12";
        public bool ExpressionIntelliSense { get; set; } = true;

        public double DockLeftWindowWidth { get; set; } = 0;
        public int DockLeftWindowState { get; set; } = 2;

        public double DockRightWindowWidth { get; set; } = 0;
        public int DockRightWindowState { get; set; } = 2;

        public bool FindAreaBlockName { get; set; } = true;
        public bool FindAreaVariable { get; set; } = true;
        public bool FindAreaBlockProperty { get; set; } = true;
        public bool FindAreaValueDefault { get; set; } = true;
        public bool FindAreaSelector { get; set; } = true;
        public bool FindAreaDisplayName { get; set; } = true;

        public bool FindWhoCurrent { get; set; } = true;
        public bool FindWhoAll { get; set; } = false;

        public bool FindMatchCase { get; set; } = false;
        public bool FindMatchWholeWord { get; set; } = false;

        public bool FindClearLog { get; set; } = false;
        /// <summary>
        /// These four arrays have no initializer and stay null unless the file supplies them or
        /// code assigns them.
        /// </summary>
        public string[] LastTenProjects { get; set; }
        public string[] ListFindTexts { get; set; }
        public string[] ListReplaceTexts { get; set; }
        public string[] ListConsoleTexts { get; set; }
        public bool ViewLogWordWrap { get; set; } = true;

        public bool SettingDebugMinimize { get; set; } = false;
        public bool SettingRunMinimize { get; set; } = true;
        public bool SettingRunClearLog { get; set; } = false;

        public bool SettingEnableGrid { get; set; } = true;
        /// <summary>
        /// Read by SetLeft and SetTop as the snap step. A stored value of 0 or less makes RoundTo
        /// use 5 instead.
        /// </summary>
        public int SettingGridValue { get; set; } = 5;
        public bool ConvertFromVB { get; set; } = true;
        public bool ConvertFromSharp { get; set; } = false;
        public bool ConvertFromBluePrism { get; set; } = false;
        public bool SettingAutoConnectBlock { get; set; } = true;
        public bool SettingAutoPositioningBlock { get; set; } = true;
        public bool SettingAutoGlueBlocks { get; set; } = true;
        public bool SettingAutoInsertBlock { get; set; } = true;
        public bool SettingAutoReplaceBlock { get; set; } = true;
        public bool AutoIncrementVersionOnPublic { get; set; } = true;

        [JsonProperty("DiagramZoom")]
        public int DiagramZoom { get => _DiagramZoom; set { _DiagramZoom = value; DiagramZoomChanged?.Invoke(this, _DiagramZoom); } }
        public event EventHandler<int> DiagramZoomChanged;
        [JsonIgnore]
        private int _DiagramZoom = 100;
        [JsonIgnore]
        public double dDiagramZoom
        {
            get
            {
                var val = _DiagramZoom;
                if (val == 0)
                    val = 5;

                return val / 100.0;
            }
        }

        public bool SingleRowTabs { get; set; } = false;
        public bool StrictValidationExpressions { get; set; } = true;

        public string PreviousDirectoryInner { get; set; } = "";


        [JsonIgnore]
        public string PreviousDirectory
        {
            get
            {
                // When the stored path is empty or no longer exists, the getter itself rewrites
                // PreviousDirectoryInner to the projects path. A later Save then persists that
                // replacement.
                if (string.IsNullOrEmpty(PreviousDirectoryInner) || !Directory.Exists(PreviousDirectoryInner))
                {
                    PreviousDirectoryInner = MainHelpers.Paths.PathProjects;
                }

                return PreviousDirectoryInner;
            }
            set
            {
                // No validation here. A missing directory is only corrected on the next read.
                PreviousDirectoryInner = value;
            }
        }
        /// <summary>
        /// Модель GPT, которая будет использоваться для генерации блоков
        /// </summary>
        public string ModelAutoDesigner { get; set; } = "Default";

        public string ModelZenratoAIServer { get; set; } = "";

        /// <summary>
        /// The address of the AI chat server that the assistants post their requests to.
        /// </summary>
        public string AIServer { get; set; } = "https://ai.service.example/processagent/openai.php";

        public string ProjectVersion { get; set; } = "1.25";
        public string MyBlocksBackupPath { get; set; } = "";
        public bool CompileInvokeCodeBlocksAfterClose { get; set; } = false;
        public bool DeleteUnusedImages { get; set; } = true;
        public bool InvertAltKeyOnDrag { get; set; } = false;
        public bool ForVariableEditUseExpression { get; set; } = true;
        public string DirectoriesLocalPackages { get; set; } = "";
        public bool SettingDisableUndoRedo { get; set; } = false;

        public Rect WatchWindowPosition { get; set; } = Rect.Empty;
        public bool WatchWindowDeleteAll { get; set; } = false;
        public bool WatchWindowTopMainWindow { get; set; } = true;
        public List<string> WatchWindowNames { get; set; } = new List<string>();

        public Rect RemoteConsoleWindowPosition { get; set; } = Rect.Empty;
        public bool RemoteConsoleWindowTopMainWindow { get; set; } = true;

        public bool SettingEnableAutoSave { get; set; } = true;
        public int SettingAutoSaveValue { get; set; } = 5;

        public bool IsShowApplicationToolbarTab { get; set; } = true;

        public bool IsCheckDotNetInstalled { get; set; } = true;

        public string UsedInterface { get; set; } = "";


        public List<string> CreateProjectPaths { get; set; } = new List<string>();
        public int CreateWithIndex { get; set; } = -1;


        public bool ExpressionWindowUseOwner { get; set; } = false;
        public bool ModeDebugRemote { get; set; } = false;
        public bool EnableAutoScrollLog { get; set; } = true;
        public int WorkModeBlocks { get; set; } = 0; //0-new;1-old

        public int DebugRemotePortAssistant { get; set; } = 18930;
        public int DebugRemotePortRobot { get; set; } = 18931;
        public int PlaySoundPauseTime { get; set; } = 20;

        public Dictionary<string, string> DebugRemoteClients { get; set; } = new Dictionary<string, string>();
        public string DebugRemoteDefaultClient { get; set; } = "";

        public string AlignmentConnections { get; set; } = "Angle"; // Angle/VH

        public string CertificateThumbprint { get; set; } = "";

        public string FilePDDTemplate { get; set; } = "";
        public string SettingMyData { get; set; } = "";

        public string LastCaptureMode { get; set; } = "";

        public bool DisabledMoveBlocks { get; set; } = false;

        /// <summary>
        /// Lazy&lt;T&gt; with the default thread-safety mode, so concurrent first accesses to
        /// Instance still run Load only once and share its result.
        /// </summary>
        private static readonly Lazy<Settings> settings = new Lazy<Settings>(Load);
        public static Settings Instance => settings.Value;



        /// <summary>
        /// Defaults allow the auto-designer to list and read files and to list diagrams. Executing
        /// scripts, writing files, and creating, executing or deleting diagrams start disabled.
        /// </summary>
        public bool AutoDesignerAccessExecutePS { get; set; } = false;
        public bool AutoDesignerAccessListFiles { get; set; } = true;
        public bool AutoDesignerAccessReadFile { get; set; } = true;
        public bool AutoDesignerAccessWriteFile { get; set; } = false;

        public bool AutoDesignerAccessListDiagrams { get; set; } = true;
        public bool AutoDesignerAccessCreateDiagrams { get; set; } = false;
        public bool AutoDesignerAccessExecuteDiagrams { get; set; } = false;
        public bool AutoDesignerAccessDeleteDiagrams { get; set; } = false;

        public bool AutoDesignerAccessErrorAddScreenshot { get; set; } = true;
    }
}
