using System;
using System.IO;
using System.Linq;

namespace ValvaTec.Updater
{
    /// <summary>
    /// The program's log: a line whose level is in LogLevel is appended to LogFile, when set, and
    /// handed to LogHandler.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The names match ValvaTec.Common.Log.Level; App.xaml.cs converts one to the other by name.
        /// </summary>
        [Flags]
        public enum Level
        {
            Error = 1,
            Warning = 2,
            Info = 4
        }

        public delegate void Handler(Level level, string context, string message);

        private static readonly object FileLock = new object();

        public static Level LogLevel { get; set; }
        public static string LogFile { get; set; }
        public static Handler LogHandler { get; set; }

        /// <summary>
        /// Reads a comma-separated list of level names, such as "Error,Warning,Info"; unknown names
        /// are left out.
        /// </summary>
        public static Level LevelFromString(string levels)
        {
            return (levels ?? "").Split(',')
                .Select(name => Enum.TryParse(name.Trim(), out Level level) ? level : 0)
                .Aggregate((Level)0, (all, level) => all | level);
        }

        public static void _Log(Level level, string context, string message)
        {
            if ((LogLevel & level) == 0)
                return;
            if (!string.IsNullOrEmpty(LogFile))
            {
                var line = string.Format("{0:yy.MM.dd HH:mm:ss.fff} {1} {2} {3}", DateTime.Now, level, context, message);
                lock (FileLock)
                    File.AppendAllText(LogFile, line + Environment.NewLine);
            }
            LogHandler?.Invoke(level, context, message);
        }

        public static void Info(string message, string context)
        {
            _Log(Level.Info, context, message);
        }

        public static void Warning(string message, string context)
        {
            _Log(Level.Warning, context, message);
        }

        public static void Error(string message, string context)
        {
            _Log(Level.Error, context, message);
        }

        public static void Error(Exception exception, string context)
        {
            _Log(Level.Error, context, exception.ToString());
        }
    }
}
