// Stand-in for the SimpleLogger library: only the members this program uses.
namespace SimpleLogger.Logging.Formatters
{
    public interface ILoggerFormatter
    {
        /// <summary>
        /// Receives a LogMessage and returns the string representation of the log in the given format
        /// </summary>
        string ApplyFormat(LogMessage logMessage);
    }
}
