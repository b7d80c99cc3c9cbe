using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// The station's logger. One log per process: SetLoggerName names it and chooses where it
    /// writes (console, the file &lt;name&gt;.log in the working folder, or both); each class gets
    /// its own instance through GetLogger, named after the class. Safe to use from any thread.
    /// </summary>
    public class ZenvibexLogger
    {
        /// <summary>
        /// Where the log goes.
        /// </summary>
        public enum LevelEnum
        {
            Console,
            File,
            ConsoleAndFile
        }

        private static readonly object _sync = new object();
        private static string _loggerName;
        private static LevelEnum _level = LevelEnum.ConsoleAndFile;
        private static StreamWriter _file;

        private readonly string _className;

        private ZenvibexLogger(string className)
        {
            _className = className;
        }

        #region Static members

        /// <summary>
        /// Names the process's log (and its file) and chooses its output. Called once, before GetLogger.
        /// </summary>
        public static void SetLoggerName(string name, LevelEnum level)
        {
            lock (_sync)
            {
                CloseFile();
                _loggerName = name;
                _level = level;
            }
        }

        /// <summary>
        /// Returns a logger named after the calling class.
        /// </summary>
        public static ZenvibexLogger GetLogger()
        {
            Type caller = new StackFrame(1, false).GetMethod().DeclaringType;
            return new ZenvibexLogger(caller == null ? "" : caller.Name);
        }

        /// <summary>
        /// Logs the reason, then flushes and closes the log file.
        /// </summary>
        public static void CloseLogger(string reason)
        {
            new ZenvibexLogger("ZenvibexLogger").Info(reason);
            lock (_sync)
            {
                CloseFile();
            }
        }

        private static void CloseFile()
        {
            if (_file != null)
            {
                _file.Close();
                _file = null;
            }
        }

        #endregion

        #region Levels

        public void Debug(string message) { Write("DEBUG", message); }
        public void Debug(string format, params object[] args) { Write("DEBUG", string.Format(format, args)); }
        public void Info(string message) { Write("INFO", message); }
        public void Info(string format, params object[] args) { Write("INFO", string.Format(format, args)); }
        public void Warn(string message) { Write("WARN", message); }
        public void Warn(string format, params object[] args) { Write("WARN", string.Format(format, args)); }
        public void Error(string message) { Write("ERROR", message); }
        public void Error(string format, params object[] args) { Write("ERROR", string.Format(format, args)); }

        /// <summary>
        /// Logs an error with the exception's type, message and stack trace.
        /// </summary>
        public void ErrorException(string message, Exception ex)
        {
            Write("ERROR", message + " " + ex);
        }

        #endregion

        private void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}", DateTime.Now, level, _className, message);
            lock (_sync)
            {
                if (_level != LevelEnum.File)
                    System.Console.WriteLine(line);
                if (_level != LevelEnum.Console)
                {
                    if (_file == null)
                    {
                        string name = _loggerName ?? (Assembly.GetEntryAssembly() ?? typeof(ZenvibexLogger).Assembly).GetName().Name;
                        _file = new StreamWriter(name + ".log", true, Encoding.UTF8);
                    }
                    _file.WriteLine(line);
                    _file.Flush();
                }
            }
        }
    }
}
