using System;
using System.Globalization;
using System.IO;

namespace MainHelpers
{
    /// <summary>
    /// The program's folders and files. What ships with the program lies in its own folder
    /// (PathDesigner) and in the robot agent's folder beside it; what the user makes and every
    /// setting and log lie under the user's AppData. User folders are created when first read.
    /// </summary>
    public static class Paths
    {
        const string DataFolderName = "Sherpa RPA Data";

        // The program's own folder, without a trailing separator, so that
        // Path.GetDirectoryName(PathDesigner) is the folder it is installed in.
        public static string PathDesigner { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        static string PathInstall => Path.GetDirectoryName(PathDesigner) ?? PathDesigner;

        static string PathData => Folder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolderName));

        #region The robot agent, installed beside the designer

        public static string PathRobot => Path.Combine(PathInstall, "Robot");
        public static string FileRobot => Path.Combine(PathRobot, "ProcessAgent.exe");
        public static string FileHelpers => Path.Combine(PathRobot, "Helpers.dll");
        public static string FileInvokeCode => Path.Combine(PathRobot, "InvokeCode.dll");
        public static string FileInvokeShowWindow => Path.Combine(PathRobot, "WindowEditor.dll");
        public static string FileInvokeShowWindowLib => Path.Combine(PathRobot, "WindowEditorLib.dll");

        #endregion

        #region Shipped with the designer

        public static string PathExternalToolboxes => Path.Combine(PathDesigner, "Toolboxes");
        public static string PathExternalImages => Path.Combine(PathDesigner, "Images");
        public static string PathFrameworks => Path.Combine(PathDesigner, "Frameworks");
        public static string FilePddGenerator => Path.Combine(PathDesigner, "PddGenerator", "PddGenerator.exe");
        public static string FilePddGeneratorTemplateDefault => Path.Combine(PathDesigner, "PddGenerator", "Template.docx");
        public static string FilePatternGenerator => Path.Combine(PathDesigner, "PatternGenerator", "PatternGenerator.exe");
        public static string FileUiPathCnv => Path.Combine(PathDesigner, "Converters", "UiPathCnv.exe");
        public static string FileBluePrismCnv => Path.Combine(PathDesigner, "Converters", "BluePrismCnv.exe");
        public static string FileSherpaExplorer => Path.Combine(PathDesigner, "Explorer", "Explorer.exe");
        public static string FileZenratoSAPExplorer => Path.Combine(PathDesigner, "SAPExplorer", "SAPExplorer.exe");
        public static string FileRequestConstructor => Path.Combine(PathDesigner, "RequestConstructor", "RequestConstructor.exe");
        public static string FileCloseRDPSession => Path.Combine(PathDesigner, "CloseRDPSession.exe");
        public static string FileSherpa2PS => Path.Combine(PathDesigner, "Sherpa2PS", "Sherpa2PS.exe");
        public static string FileScriptUtil => Path.Combine(PathDesigner, "ScriptUtil", "ScriptUtil.exe");

        #endregion

        #region The user's data

        public static string PathSetting => Folder(Path.Combine(PathData, "Settings"));
        public static string PathSettingDesigner => Folder(Path.Combine(PathSetting, "Designer"));
        public static string PathSettingRobot => Folder(Path.Combine(PathSetting, "Robot"));
        public static string FileDesignerSetting => Path.Combine(PathSettingDesigner, "DesignerSetting.json");
        public static string FileRobotSetting => Path.Combine(PathSettingRobot, "Setting.ini");
        public static string FileProxy => Path.Combine(PathSetting, "Proxy.ini");
        // The user's packages live in Settings since 3.3.55.
        public static string PathLibrary => Folder(Path.Combine(PathSetting, "Library"));

        public static string PathLog => Folder(Path.Combine(PathData, "Log"));
        public static string PathDesignerLog => Path.Combine(PathLog, "Designer.log");
        public static string PathAutoDesignerLog => Path.Combine(PathLog, "AutoDesigner.log");

        public static string PathProjects => Folder(Path.Combine(PathData, "Projects"));
        public static string PathMyRobots => Folder(Path.Combine(PathData, "MyRobots"));
        public static string PathTemplates => Folder(Path.Combine(PathData, "Templates"));
        public static string PathMyBlocks => Folder(Path.Combine(PathData, "MyBlocks"));
        // Before 3.3.55 the user's blocks were one file in the designer's settings.
        public static string FileOldMyBlocks => Path.Combine(PathSettingDesigner, "MyBlocks.xaml");
        public static string PathPackages => Folder(Path.Combine(PathData, "Packages"));
        public static string PathWorkData => Folder(Path.Combine(PathData, "WorkData"));
        public static string PathTempData => Folder(Path.Combine(PathData, "TempData"));
        public static string PathWelcomePage => Folder(Path.Combine(PathData, "WelcomePage"));
        public static string PathAutoDesignerFiles => Folder(Path.Combine(PathData, "AutoDesigner", "Files"));
        public static string FileScriptGeneratorHistoryChats => Path.Combine(Folder(Path.Combine(PathData, "AutoDesigner")), "HistoryChats.json");

        #endregion

        #region Temporary files

        /// <summary>
        /// A path of that name in the system's temp folder.
        /// </summary>
        public static string GetTempPath(string fileName) => Path.Combine(Path.GetTempPath(), fileName);

        /// <summary>
        /// A new, unused path in the system's temp folder with the extension given (".zip").
        /// </summary>
        public static string GetTempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

        #endregion

        #region Flags

        // Builds for a partner, and the test modes with their extra logging, are switched on by a
        // marker file of that name in the program's folder, e.g. "AutoDesignerTest.flag".
        public static bool IsLorrotix => HasFlag("Lorrotix");
        public static bool IsGalsatec => HasFlag("Galsatec");
        public static bool IsLorrotixTest => HasFlag("LorrotixTest");
        public static bool IsAutoDesignerTest => HasFlag("AutoDesignerTest");

        // The language the program runs in (App sets it from the settings at start).
        public static bool IsRussian => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
        public static bool IsEnglish => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en";
        public static bool IsPortuguese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";

        static bool HasFlag(string name) => File.Exists(Path.Combine(PathDesigner, name + ".flag"));

        #endregion

        #region Moving the data of earlier versions

        /// <summary>
        /// Copies the folder 'source' with its content to 'target', when source holds anything and
        /// target is missing or empty, so it runs once and never overwrites the user's files.
        /// </summary>
        public static void CopyPathAsNotEmpty(string target, string source)
        {
            if (!IsNotEmptyFolder(source) || IsNotEmptyFolder(target))
                return;
            CopyFolder(source, target);
        }

        /// <summary>
        /// Copies each file and sub-folder of 'source' that 'target' doesn't hold yet.
        /// </summary>
        public static void CopySubPathAsNotExists(string target, string source)
        {
            if (!Directory.Exists(source))
                return;

            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                var targetFile = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(targetFile))
                    File.Copy(file, targetFile);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                var targetDir = Path.Combine(target, Path.GetFileName(dir));
                if (!Directory.Exists(targetDir))
                    CopyFolder(dir, targetDir);
            }
        }

        /// <summary>
        /// Moves the file into the folder, unless the folder already holds a file of that name.
        /// </summary>
        public static void MoveFileAsNotExists(string sourceFile, string targetPath)
        {
            if (!File.Exists(sourceFile))
                return;

            Directory.CreateDirectory(targetPath);
            var targetFile = Path.Combine(targetPath, Path.GetFileName(sourceFile));
            if (!File.Exists(targetFile))
                File.Move(sourceFile, targetFile);
        }

        static bool IsNotEmptyFolder(string path) =>
            Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).GetEnumerator().MoveNext();

        static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(source))
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
        }

        #endregion

        static string Folder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
            }
            return path;
        }
    }
}
