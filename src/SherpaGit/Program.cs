using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using DiagramDesigner.Windows;
using Newtonsoft.Json;
using static DiagramDesigner.Models.Globals;

namespace SherpaGit
{
    /// <summary>
    /// The designer's git client. It runs the git command-line program (a host program, found on
    /// PATH) in the project's folder; the remote address, user name and e-mail come from
    /// Git.json in the designer's settings folder, set through OnGitSetting.
    /// </summary>
    public class Program
    {
        public class GitSettings
        {
            public string RemoteUrl { get; set; } = "";
            public string UserName { get; set; } = "";
            public string UserEmail { get; set; } = "";
        }

        public GitSettings Setting { get; private set; } = new GitSettings();
        private string settingFile = "";

        public void Initialize(string pathSetting, string language)
        {
            settingFile = Path.Combine(pathSetting, "Git.json");
            if (File.Exists(settingFile))
                Setting = JsonConvert.DeserializeObject<GitSettings>(File.ReadAllText(settingFile)) ?? new GitSettings();
        }

        /// <summary>
        /// Asks for a repository address and a folder, clones into it and returns the project file
        /// found there (the folder when it holds none), or null when cancelled.
        /// </summary>
        public string OnGitCloneRepo()
        {
            string url = Ask("Git Clone", "URL", Setting.RemoteUrl);
            if (string.IsNullOrEmpty(url)) return null;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
                string name = Path.GetFileNameWithoutExtension(url.TrimEnd('/'));
                string folder = Path.Combine(dialog.SelectedPath, name);
                var result = RunGit(dialog.SelectedPath, $"clone \"{url}\" \"{folder}\"");
                if (result.YesError) throw new Exception(result.Value);
                return FindProjectFile(folder) ?? folder;
            }
        }

        /// <summary>
        /// Puts the project's folder under git and uploads it to a new, empty remote repository
        /// whose address the user gives. Tag is the project file to open again.
        /// </summary>
        public Error OnGitCopyProjectRepo(IntPtr owner, string projectFile)
        {
            string folder = Path.GetDirectoryName(projectFile);
            string url = Ask("Git", "URL", Setting.RemoteUrl);
            if (string.IsNullOrEmpty(url)) return Error.Ok("");

            if (!Directory.Exists(Path.Combine(folder, ".git")))
            {
                var init = RunGit(folder, "init");
                if (init.YesError) return init;
            }
            var commit = Commit(folder, "Initial commit");
            if (commit.YesError) return commit;
            RunGit(folder, "remote remove origin");
            var remote = RunGit(folder, $"remote add origin \"{url}\"");
            if (remote.YesError) return remote;
            var push = RunGit(folder, "push -u origin HEAD");
            if (push.YesError) return push;
            return Error.Ok(projectFile);
        }

        public Error OnGitCommit(string projectFile)
        {
            string message = Ask("Git Commit", "Message", "");
            if (string.IsNullOrEmpty(message)) return Error.Fail("Git Commit: message is empty");
            var result = Commit(Path.GetDirectoryName(projectFile), message);
            return result.YesError ? result : Error.Ok("Git Commit");
        }

        public Error OnGitPush(string projectFile)
        {
            var result = RunGit(Path.GetDirectoryName(projectFile), "push");
            return result.YesError ? result : Error.Ok("Git Push");
        }

        public Error OnGitPull(string projectFile)
        {
            var result = RunGit(Path.GetDirectoryName(projectFile), "pull");
            return result.YesError ? result : Error.Ok("Git Pull");
        }

        /// <summary>
        /// Edits the remote address, user name and e-mail and saves them.
        /// </summary>
        public void OnGitSetting()
        {
            var win = new InputBoxThreeFieldsWindow();
            win.FormCaption = "Git";
            win.LabelCaption1 = "URL";
            win.LabelCaption2 = "user.name";
            win.LabelCaption3 = "user.email";
            win.DefaultValue1 = Setting.RemoteUrl;
            win.DefaultValue2 = Setting.UserName;
            win.DefaultValue3 = Setting.UserEmail;
            win.Owner = Application.Current.MainWindow;
            if (win.ShowDialog() != true) return;
            Setting.RemoteUrl = win.InputValue1;
            Setting.UserName = win.InputValue2;
            Setting.UserEmail = win.InputValue3;
            File.WriteAllText(settingFile, JsonConvert.SerializeObject(Setting, Formatting.Indented));
        }

        private Error Commit(string folder, string message)
        {
            var add = RunGit(folder, "add -A");
            if (add.YesError) return add;
            string identity = "";
            if (!string.IsNullOrEmpty(Setting.UserName)) identity += $"-c user.name=\"{Setting.UserName}\" ";
            if (!string.IsNullOrEmpty(Setting.UserEmail)) identity += $"-c user.email=\"{Setting.UserEmail}\" ";
            return RunGit(folder, identity + $"commit -m \"{message.Replace("\"", "\\\"")}\"");
        }

        private static string Ask(string caption, string label, string defaultValue)
        {
            var win = new InputBoxWindow();
            win.FormCaption = caption;
            win.LabelCaption = label;
            win.DefaultValue = defaultValue;
            win.Owner = Application.Current.MainWindow;
            return win.ShowDialog() == true ? win.InputValue.Trim() : null;
        }

        private static string FindProjectFile(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            return Directory.GetFiles(folder, "*." + Variables.ProjectExtension, SearchOption.AllDirectories).FirstOrDefault();
        }

        /// <summary>
        /// Runs git and waits; a non-zero exit is an error carrying git's own message.
        /// </summary>
        private static Error RunGit(string folder, string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo("git", arguments)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        return Error.Fail(("git " + arguments + ": " + error + output.Result).Trim());
                    return Error.Ok(output.Result);
                }
            }
            catch (Exception ex)
            {
                return Error.Fail("git " + arguments + ": " + ex.Message);
            }
        }
    }
}
