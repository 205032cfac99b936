using System;
using System.IO;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// Writes "time [level] text" lines to one log file per app under the service's config root.
    /// The level is the "Level" value (Trace, Debug, Info, Warn or Error) of the FileLogger key
    /// under HKLM\SOFTWARE\EVRITRA\VantageService, read once; without it Info and above are written.
    /// </summary>
    public class Logger
    {
        private const string LoggerKey = "SOFTWARE\\EVRITRA\\VantageService\\FileLogger";
        private static readonly object FileLock = new object();
        private static readonly LogLevel MinimumLevel = ReadLevel();
        private static string _appName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Evritra";

        private enum LogLevel
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error
        }

        public static void Setup(string appName)
        {
            _appName = appName;
        }

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        /// <summary>
        /// The writer for the level, or null when the level is off, so callers skip building the text.
        /// </summary>
        public static Action<string> Trace() => WriterFor(LogLevel.Trace);

        public static Action<string> Debug() => WriterFor(LogLevel.Debug);

        public static Action<string> Info() => WriterFor(LogLevel.Info);

        private static Action<string> WriterFor(LogLevel level)
        {
            return level >= MinimumLevel ? message => Write(level, message) : (Action<string>)null;
        }

        private static void Write(LogLevel level, string message)
        {
            if (level < MinimumLevel)
            {
                return;
            }
            try
            {
                var folder = VantageConfigUtil.ServiceConfigRoot + "\\Logs";
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                lock (FileLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(folder + "\\" + _appName + ".log", line);
                }
            }
            catch (Exception)
            {
                // Logging never fails its caller.
            }
        }

        private static LogLevel ReadLevel()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(LoggerKey))
                {
                    if (Enum.TryParse(key?.GetValue("Level")?.ToString(), true, out LogLevel level))
                    {
                        return level;
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable key leaves the default level.
            }
            return LogLevel.Info;
        }
    }
}
