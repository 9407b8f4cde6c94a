// Stand-in for the SimpleLogger library: only the members this program uses.
using System;
using System.Diagnostics;
using SimpleLogger.Logging;

namespace SimpleLogger
{
    /// <summary>
    /// Writes each message to the trace listeners (the debugger's output).
    /// </summary>
    public static class Logger
    {
        public static void Log(Exception exception)
        {
            var message = new LogMessage(DateTime.Now, exception?.ToString() ?? "");
            Trace.WriteLine(message.ToString());
        }
    }
}
