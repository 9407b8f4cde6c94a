using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace MegaLogger
{
    /// <summary>
    /// A text log kept in one folder a day: a log "C:\Log\Designer.log" writes to
    /// "C:\Log\2024_12_31\Designer.log". A file that reaches the size limit is moved aside as
    /// "Designer.1.log", "Designer.2.log", ...; day folders older than the days kept are deleted.
    /// </summary>
    public class Logger
    {
        readonly object _lock = new object();
        readonly string _folder;
        readonly string _fileName;
        readonly long _maxSize;
        readonly int _days;
        string _currentDay;

        Logger(string folder, string fileName, long maxSize, int days)
        {
            _folder = folder;
            _fileName = fileName;
            _maxSize = maxSize;
            _days = days;
        }

        /// <summary>
        /// A log for the file 'path', kept in day folders beside it. The prefix is put before the
        /// file name; maxSize is the size in bytes a file may reach, days how many days are kept.
        /// </summary>
        public static Logger InitializeDates(string path, string prefix, long maxSize, int days)
        {
            var folder = Path.GetDirectoryName(path);
            var fileName = (prefix ?? "") + Path.GetFileName(path);
            var logger = new Logger(folder, fileName, maxSize, days);
            logger.DeleteOldDays();
            return logger;
        }

        public void Log(string message) => Write("LOG", message);

        public void Log(Exception ex) => Write("LOG", ex?.ToString());

        public void Information(string message) => Write("INFO", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(Exception ex) => Write("ERROR", ex?.ToString());

        /// <summary>
        /// Logs an error together with the state of this process: its id, memory and threads.
        /// </summary>
        public void WriteProcessLog(Exception ex)
        {
            var text = new StringBuilder();
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    text.Append($"Process: {process.ProcessName} ({process.Id}); Memory: {process.WorkingSet64 / (1024 * 1024)} MB; ");
                    text.Append($"Threads: {process.Threads.Count}; Handles: {process.HandleCount}; Uptime: {DateTime.Now - process.StartTime}");
                }
            }
            catch (Exception processEx)
            {
                text.Append("Process: " + processEx.Message);
            }
            text.AppendLine();
            text.Append(ex?.ToString());
            Write("PROCESS", text.ToString());
        }

        void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    var now = DateTime.Now;
                    var day = now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);
                    if (day != _currentDay)
                    {
                        _currentDay = day;
                        DeleteOldDays();
                    }

                    var dayFolder = Path.Combine(_folder, day);
                    Directory.CreateDirectory(dayFolder);
                    var file = Path.Combine(dayFolder, _fileName);
                    RollOver(file);

                    var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {message}{Environment.NewLine}";
                    File.AppendAllText(file, line, Encoding.UTF8);
                }
            }
            catch
            {
                // A log that can't be written must not stop the program.
            }
        }

        void RollOver(string file)
        {
            if (_maxSize <= 0)
                return;

            var info = new FileInfo(file);
            if (!info.Exists || info.Length < _maxSize)
                return;

            var name = Path.GetFileNameWithoutExtension(file);
            var ext = Path.GetExtension(file);
            int n = 1;
            string archive;
            do
            {
                archive = Path.Combine(info.DirectoryName, $"{name}.{n++}{ext}");
            } while (File.Exists(archive));
            File.Move(file, archive);
        }

        void DeleteOldDays()
        {
            try
            {
                if (_days <= 0 || !Directory.Exists(_folder))
                    return;

                var oldest = DateTime.Today.AddDays(-(_days - 1));
                foreach (var dir in Directory.GetDirectories(_folder))
                {
                    if (DateTime.TryParseExact(Path.GetFileName(dir), "yyyy_MM_dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date < oldest)
                        Directory.Delete(dir, true);
                }
            }
            catch
            {
            }
        }
    }
}
