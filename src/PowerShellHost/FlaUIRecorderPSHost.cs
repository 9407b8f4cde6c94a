using System;
using System.Globalization;
using System.Management.Automation.Host;
using System.Threading;

namespace PowerShellHost
{
    /// <summary>
    /// PowerShell host of a runspace that has no console: every read and write of its user
    /// interface goes to the callbacks it is given.
    /// </summary>
    internal class FlaUIRecorderPSHost : PSHost
    {
        private readonly FlaUIRecorderPSHostUserInterface ui;
        private readonly CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
        private readonly CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;

        public FlaUIRecorderPSHost(Action<HostEventArgs> readFunc, Action<HostEventArgs> writeFunc)
        {
            ui = new FlaUIRecorderPSHostUserInterface(readFunc, writeFunc);
        }

        public override string Name => "FlaUIRecorderPSHost";

        public override Version Version { get; } = new Version(1, 0);

        public override Guid InstanceId { get; } = Guid.NewGuid();

        public override PSHostUserInterface UI => ui;

        // Captured when the host is made, so scripts see the culture of the designer's thread
        // whatever thread the runspace runs them on.
        public override CultureInfo CurrentCulture => currentCulture;

        public override CultureInfo CurrentUICulture => currentUICulture;

        public override void SetShouldExit(int exitCode)
        {
            // The runspace belongs to the designer, which does not close when a script calls exit.
        }

        public override void EnterNestedPrompt()
        {
            throw new NotSupportedException("Nested prompts need an interactive console.");
        }

        public override void ExitNestedPrompt()
        {
            throw new NotSupportedException("Nested prompts need an interactive console.");
        }

        public override void NotifyBeginApplication()
        {
            // No console is handed over to native programs.
        }

        public override void NotifyEndApplication()
        {
        }
    }
}
