// Stand-in for the SimpleLogger library: only the members this program uses.
namespace SimpleLogger.Logging
{
    public interface ILoggerHandlerManager
    {
        /// <summary>
        /// Returns the manager so that calls can be chained.
        /// </summary>
        ILoggerHandlerManager AddHandler(ILoggerHandler loggerHandler);
        bool RemoveHandler(ILoggerHandler loggerHandler);
    }
}
