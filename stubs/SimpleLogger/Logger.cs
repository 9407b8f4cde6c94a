// Stand-in for the SimpleLogger library: only the members this program uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SimpleLogger.Logging;

namespace SimpleLogger
{
    /// <summary>
    /// Publishes each message to the registered handlers, and to the trace listeners
    /// (the debugger's output) so that an entry is never lost while no handler is registered.
    /// </summary>
    public static class Logger
    {
        private static readonly HandlerManager _handlers = new HandlerManager();

        public static ILoggerHandlerManager LoggerHandlerManager => _handlers;

        public static void Log(Exception exception)
        {
            var message = new LogMessage(DateTime.Now, exception?.ToString() ?? "");
            Trace.WriteLine(message.ToString());
            _handlers.Publish(message);
        }

        private class HandlerManager : ILoggerHandlerManager
        {
            private readonly List<ILoggerHandler> _list = new List<ILoggerHandler>();

            public ILoggerHandlerManager AddHandler(ILoggerHandler loggerHandler)
            {
                lock (_list) { if (loggerHandler != null) _list.Add(loggerHandler); }
                return this;
            }

            public bool RemoveHandler(ILoggerHandler loggerHandler)
            {
                lock (_list) { return _list.Remove(loggerHandler); }
            }

            public void Publish(LogMessage message)
            {
                ILoggerHandler[] handlers;
                lock (_list) { handlers = _list.ToArray(); }
                foreach (var handler in handlers)
                {
                    handler.Publish(message);
                }
            }
        }
    }
}
