using System.Windows.Media;
using DiagramDesigner.Models;

namespace DiagramDesigner
{
    /// <summary>
    /// A log message of the robot agent may carry error-code names; they are shown in the user's
    /// language through the program's error table, and such a message is shown as an error.
    /// </summary>
    internal static class ClassPerformCriticalError
    {
        internal static LogItem Verify(LogItem log)
        {
            if (log?.Text == null || App.cErrorConst == null) return log;
            string text = App.cErrorConst.Processed(log.Text);
            if (text != log.Text)
            {
                log.Text = text;
                log.ForegroundColor = Colors.Red;
                log.IsBold = true;
            }
            return log;
        }
    }
}
