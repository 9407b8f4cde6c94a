using System;
using System.Management;

namespace MainHelpers
{
    /// <summary>
    /// Facts about the computer the program runs on, for the log.
    /// </summary>
    public static class ClassGlobal
    {
        /// <summary>
        /// Machine, user, Windows version, processor and memory in one line.
        /// </summary>
        public static string ComputerInfo
        {
            get
            {
                var info = $"Machine: {Environment.MachineName}; User: {Environment.UserDomainName}\\{Environment.UserName}; " +
                           $"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit); " +
                           $"Processors: {Environment.ProcessorCount}; CLR: {Environment.Version}";
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Caption, TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                    {
                        foreach (ManagementObject os in searcher.Get())
                            info += $"; Windows: {os["Caption"]}; Memory: {Convert.ToInt64(os["TotalVisibleMemorySize"]) / 1024} MB";
                    }
                }
                catch
                {
                    // WMI may be unavailable; the environment facts above still stand.
                }
                return info;
            }
        }
    }
}
