/*
 * Hosts one long-lived PowerShell runspace and runs console and expression commands in it, either
 * locally or by sending them to a remote robot. Initialize builds and opens the runspace, loads
 * helper assemblies into it and runs an embedded startup script. ExecuteCommand then checks each
 * command with VerifyCommand before running it on a worker thread. Every local invocation polls
 * for completion every 100 ms and stops once PowerShellInstanceAbort becomes true, so that flag
 * acts on whichever run is active. Results leave the class only through the two console events,
 * and failures inside it are swallowed.
 */
using DiagramDesigner.Infrastructure;
using Languages;
using MainHelpers;
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DiagramDesigner
{
    public class ClassPowerShellControl
    {
        /// <summary>
        /// Raised with the command's origin and one message per failure reason or error record; it
        /// may be raised from a worker thread rather than the UI thread.
        /// </summary>
        public event AddConsoleItemHandler AddConsoleItemError;

        /// <summary>
        /// Raised once per non-empty output block, after the trailing newline has been trimmed.
        /// </summary>
        public event AddConsoleItemHandler AddConsoleItemInfo;

        public delegate void AddConsoleItemHandler(CommandFrom from, string text);

        public enum CommandFrom { Console, Expression, RemoteConsoleWindow }

        /// <summary>
        /// Set by ExecuteCommandRemote to the origin of the last command sent remotely; nothing in
        /// this class reads it back.
        /// </summary>
        public CommandFrom ExecuteCommandRemoteFrom = CommandFrom.Console;

        /// <summary>
        /// The single runspace that every invocation in this class is attached to; Initialize
        /// replaces it as a whole.
        /// </summary>
        private Runspace ThisRunspace = null;

        /// <summary>
        /// Read every 100 ms by each polling loop, and setting it true stops the invocation in
        /// progress. ExecuteCommandLocal and VerifyCommand reset it to false when they start;
        /// ExcecuteDefaultScript does not.
        /// </summary>
        public bool PowerShellInstanceAbort = false;

        /// <summary>
        /// Startup script text, read from the embedded resource once and reused on every later
        /// Initialize.
        /// </summary>
        private string DefaultScriptLocal = null;


        public ClassPowerShellControl()
        {
            Initialize();
        }

        /// <summary>
        /// Inicializa PowerShell
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Calling Initialize again tears down the old runspace first, so variables and
                // functions from the previous session are gone.
                if (ThisRunspace != null)
                {
                    ThisRunspace.Close();
                    ThisRunspace.Dispose();
                    ThisRunspace = null;
                }
                // The read and write callbacks passed to the host are empty methods.
                PowerShellHost.FlaUIRecorderPSHost host = new PowerShellHost.FlaUIRecorderPSHost(ReadFunc, WriteFunc);
                InitialSessionState defaultRunspace = InitialSessionState.CreateDefault();
                // STA with a new thread per invocation gives each command its own single-threaded
                // apartment thread. The reference assembly lacks the property, so it is set by name.
                typeof(InitialSessionState).GetProperty("ApartmentState")?.SetValue(defaultRunspace, ApartmentState.STA);
                defaultRunspace.AuthorizationManager = null;
                defaultRunspace.ThreadOptions = PSThreadOptions.UseNewThread;
                defaultRunspace.LanguageMode = PSLanguageMode.FullLanguage;
                // AddTypes and the startup script must run after Open, because both attach new
                // PowerShell instances to this runspace.
                ThisRunspace = RunspaceFactory.CreateRunspace(host, defaultRunspace);
                ThisRunspace.Open();
                AddTypes();
                ExcecuteDefaultScript();
            }
            catch
            {
            }
        }

        private void WriteFunc(PowerShellHost.HostEventArgs obj)
        {
        }

        private void ReadFunc(PowerShellHost.HostEventArgs obj)
        {
        }

        /// <summary>
        /// Executa o script padrão de inicialização
        /// </summary>
        private void ExcecuteDefaultScript()
        {
            try
            {
                if (DefaultScriptLocal == null)
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    string resourceName = "DiagramDesigner.Resources.DefaultScriptLocal.ps1";
                    // If the resource is absent, the stream is null and the StreamReader
                    // constructor throws. The startup script is then skipped silently and stays
                    // unread for the next attempt.
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            DefaultScriptLocal = reader.ReadToEnd();
                        }
                    }
                }
                using (PowerShell powershell = PowerShell.Create())
                {
                    powershell.Runspace = ThisRunspace;
                    powershell.AddScript(DefaultScriptLocal);
                    // Out-String turns the pipeline output into text, but the collected output is
                    // not read afterward.
                    powershell.AddCommand("Out-String");
                    var PSOutput = new System.Management.Automation.PSDataCollection<PSObject>();
                    var async = powershell.BeginInvoke<PSObject, PSObject>(null, PSOutput);
                    // Blocks the calling thread until the script ends or is stopped through the
                    // abort flag.
                    while (!async.IsCompleted)
                    {
                        Thread.Sleep(100);
                        if (PowerShellInstanceAbort)
                        {
                            powershell.Stop();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adiciona as DLLs utilizadas no RPA
        /// </summary>
        private void AddTypes()
        {
            try
            {
                using (PowerShell powershell = PowerShell.Create())
                {
                    powershell.Runspace = ThisRunspace;
                    powershell.AddCommand("Add-Type").AddParameter("AssemblyName", "System.Web").Invoke();
                    // Commands.Clear is needed between calls because AddCommand appends to the
                    // pending pipeline. Without it, the next Invoke would pipe one Add-Type into
                    // another.
                    powershell.Commands.Clear();
                    powershell.AddCommand("Add-Type").AddParameter("AssemblyName", "System.Text.Encoding").Invoke();
                    // In debug mode only the two framework assemblies are loaded, and the DLLs in
                    // the robot folder are skipped.
                    if (!App.IsDebugMode)
                    {
                        powershell.Commands.Clear();
                        // These four loads share the outer try, so if one throws, every load after
                        // it is skipped, including the optional ones below.
                        powershell.AddCommand("Add-Type").AddParameter("Path", Path.Combine(Paths.PathRobot, "Helpers.dll")).Invoke();
                        powershell.Commands.Clear();
                        powershell.AddCommand("Add-Type").AddParameter("Path", Path.Combine(Paths.PathRobot, "PSHelpers.dll")).Invoke();
                        powershell.Commands.Clear();
                        powershell.AddCommand("Add-Type").AddParameter("Path", Path.Combine(Paths.PathRobot, "OCRModules.dll")).Invoke();
                        powershell.Commands.Clear();
                        powershell.AddCommand("Add-Type").AddParameter("Path", Path.Combine(Paths.PathRobot, "EWShelpers.dll")).Invoke();
                        // Each of the last three loads has its own try, so a missing or failing
                        // DLL skips only itself.
                        try
                        {
                            powershell.Commands.Clear();
                            powershell.AddCommand("Add-Type").AddParameter("Path", Path.Combine(Paths.PathRobot, "SAPhelpers.dll")).Invoke();
                        }
                        catch
                        {
                        }
                        try
                        {
                            powershell.Commands.Clear();
                            powershell.AddCommand("Add-Type").AddParameter("Path", Path.Combine(Paths.PathRobot, "WindowEditor.dll")).Invoke();
                        }
                        catch
                        {
                        }
                        try
                        {
                            powershell.Commands.Clear();
                            powershell.AddCommand("Add-Type").AddParameter("Path", Path.Combine(Paths.PathRobot, "terminal", "TerminalHelpers.dll")).Invoke();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Executa comandos diversos
        /// </summary>
        /// <param name="from">De onde foi executado o comando</param>
        /// <param name="textCommand">Comando a ser executado</param>
        /// <param name="islocal">True: executado no próprio robô, false: executado no robô remoto</param>
        internal async Task ExecuteCommand(CommandFrom from, string textCommand, bool islocal)
        {
            try
            {
                // Validation goes through App.cPowerShellControl rather than this instance's own
                // method, so it runs in that object's runspace.
                var result = await App.cPowerShellControl.VerifyCommand(textCommand);
                if (result == false)
                {
                    // An invalid command is reported once and is neither sent nor run.
                    AddConsoleItemError?.Invoke(from, Languages.Properties.Resources.IncorrectCommand);
                    return;
                }
                if (islocal)
                {
                    // Both paths run on a thread pool thread because the local path blocks while
                    // it polls.
                    await Task.Run(() => ExecuteCommandLocal(from, textCommand));
                }
                else
                {
                    await Task.Run(() => ExecuteCommandRemote(from, textCommand));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Executa os comandos diversos no próprio robô
        /// </summary>
        private void ExecuteCommandLocal(CommandFrom from, string textCommand)
        {
            try
            {
                // Reset here so that an abort requested for an earlier run does not stop this one
                // immediately.
                PowerShellInstanceAbort = false;
                using (PowerShell powershell = PowerShell.Create())
                {
                    powershell.Runspace = ThisRunspace;
                    powershell.AddScript(textCommand);
                    powershell.AddCommand("Out-String");
                    var PSOutput = new System.Management.Automation.PSDataCollection<PSObject>();
                    var async = powershell.BeginInvoke<PSObject, PSObject>(null, PSOutput);
                    while (!async.IsCompleted)
                    {
                        Thread.Sleep(100);
                        if (PowerShellInstanceAbort)
                        {
                            powershell.Stop();
                        }
                    }
                    // Reports in this order: the overall failure reason, then each error record's
                    // exception message, then the output. Empty messages are dropped.
                    if (powershell.InvocationStateInfo.State == PSInvocationState.Failed)
                    {
                        string message = powershell.InvocationStateInfo?.Reason?.Message ?? "";
                        if (message.Length > 0)
                        {
                            AddConsoleItemError?.Invoke(from, message);
                        }
                    }
                    if (powershell.Streams.Error.Count > 0)
                    {
                        foreach (var error in powershell.Streams.Error)
                        {
                            string message = error.Exception?.Message ?? "";
                            if (message.Length > 0)
                            {
                                AddConsoleItemError?.Invoke(from, message);
                            }
                        }
                    }
                    try
                    {
                        var rStateCollection = PSOutput.ReadAll();
                        foreach (PSObject rState in rStateCollection)
                        {
                            // Formatting with {0} yields an empty string for a null object, which
                            // the length check then drops.
                            string text = string.Format("{0}", rState);
                            text = CorrectRN(text);
                            if (text.Length > 0)
                            {
                                AddConsoleItemInfo?.Invoke(from, text);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cuts the text at its last Environment.NewLine and drops everything from there on. For
        /// example, "a\r\nb\r\n" becomes "a\r\nb", which removes the newline that Out-String leaves
        /// at the end. Text shorter than 2 characters, or with no newline, is returned unchanged.
        /// </summary>
        private string CorrectRN(string text)
        {
            try
            {
                if (text.Length >= 2)
                {
                    string RN = Environment.NewLine;
                    var index = text.LastIndexOf(RN);
                    if (index >= 0)
                    {
                        return text.Substring(0, index);
                    }
                }
            }
            catch
            {
            }
            return text;
        }

        /// <summary>
        /// Executa os comandos diversos no robô remoto
        /// </summary>
        private void ExecuteCommandRemote(CommandFrom from, string textCommand)
        {
            try
            {
                // Nothing is sent unless a debug client is active, and in that case the command is
                // dropped without any message.
                if (!ModeDebugControl.ActiveClient)
                    return;
                ExecuteCommandRemoteFrom = from;
                
                // The command text travels Base64-encoded inside the message, tagged with the
                // PowerShell-command run mode.
                Models.Command message = new Models.Command
                {
                    CurrentRunMode = Models.CurrentRunMode.CR_INVOKEPSCOMMAND.ToInt(),
                    CommandString = ClassSystem.ToBase64(textCommand)
                };
                ModeDebugControl.SendMessage(message);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Adiciona variáveis ao PowerShell
        /// </summary>
        internal void AddVariable(string nameVar, object valueVar)
        {
            try
            {
                // Sets a session variable in the shared runspace; if the runspace was never
                // created, the exception is swallowed and nothing is set.
                ThisRunspace.SessionStateProxy.SetVariable(nameVar, valueVar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Verifica se um comando PowerShell é válido
        /// </summary>
        internal async Task<bool> VerifyCommand(string textCommand)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Wraps the command in a uniquely named function definition, so running the
                    // script only parses the body and defines a function instead of executing the
                    // command. For example, Get-Date becomes function lorrotix<ticks>{Get-Date}. A
                    // syntax error makes the run fail or write errors, and either one yields
                    // false.
                    textCommand = string.Format("function lorrotix{0}", DateTime.Now.Ticks) + "{" + textCommand + "}";
                    PowerShellInstanceAbort = false;
                    using (PowerShell powershell = PowerShell.Create())
                    {
                        powershell.Runspace = ThisRunspace;
                        powershell.AddScript(textCommand);
                        var async = powershell.BeginInvoke();
                        while (!async.IsCompleted)
                        {
                            Thread.Sleep(100);
                            if (PowerShellInstanceAbort)
                            {
                                powershell.Stop();
                            }
                        }
                        if (powershell.InvocationStateInfo.State == PSInvocationState.Failed)
                        {
                            return false;
                        }
                        if (powershell.Streams.Error.Count > 0)
                        {
                            return false;
                        }
                        return true;
                    }
                }
                catch
                {
                }
                // Any exception, including one from a null runspace, counts as an invalid command.
                return false;
            });
        }

    }
}
