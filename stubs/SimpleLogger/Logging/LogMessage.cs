// Stand-in for the SimpleLogger library: only the members this program uses.
using System;

namespace SimpleLogger.Logging
{
    /// <summary>
    /// One published log entry: when it was made and its text.
    /// </summary>
    public class LogMessage
    {
        public DateTime DateTime { get; }
        public string Text { get; }

        public LogMessage(DateTime dateTime, string text)
        {
            DateTime = dateTime;
            Text = text;
        }

        public override string ToString()
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}: {1}", DateTime, Text);
        }
    }
}
