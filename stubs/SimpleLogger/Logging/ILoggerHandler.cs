// Stand-in for the SimpleLogger library: only the members this program uses.
namespace SimpleLogger.Logging
{
    /// <summary>
    /// A target that receives every published log message.
    /// </summary>
    public interface ILoggerHandler
    {
        void Publish(LogMessage logMessage);
    }
}
