using System;
using System.IO;

namespace SelviRio.Common
{
    /// <summary>
    /// Appends time-stamped lines to one file per Utils.AppFriendlyName in the service's Logs
    /// folder, which the tray's Logs window reads. A failure to log never reaches the caller.
    /// </summary>
    public static class Logger
    {
        public enum LogLevel
        {
            Default
        }

        private static readonly object sync = new object();

        public static string LogsFolder => Path.Combine(Utils.ProgDataFolderService, "Logs");

        public static void StartLogger()
        {
            Log($"{Utils.AppFriendlyName} started logging.");
        }

        public static void Log(Exception exception)
        {
            Log(exception.ToString(), true);
        }

        public static void Log(string message, bool isError = false, LogLevel level = LogLevel.Default, int eventId = 0, string category = null)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {(isError ? "ERROR" : level.ToString().ToUpperInvariant())} {eventId} {category ?? "-"} {message}{Environment.NewLine}";
                lock (sync)
                {
                    Directory.CreateDirectory(LogsFolder);
                    File.AppendAllText(Path.Combine(LogsFolder, Utils.AppFriendlyName + ".log"), line);
                }
            }
            catch
            {
            }
        }
    }
}
