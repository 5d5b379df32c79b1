using System;
using System.IO;

namespace Log
{
    /// <summary>
    /// Hands out the program's logger, which writes each line with its time and level to the log file.
    /// </summary>
    public static class LogManager
    {
        private static readonly FileLogger mLogger = new FileLogger();

        /// <summary>
        /// The log file; by default BL.log in the temporary folder.
        /// </summary>
        public static string LogFilePath { get; set; } = Path.Combine(Path.GetTempPath(), "BL.log");

        /// <summary>
        /// Returns the logger; never null.
        /// </summary>
        public static ILogger GetLogger()
        {
            return mLogger;
        }

        private class FileLogger : ILogger
        {
            private readonly object mLock = new object();

            public void Info(string _message) => Write("INFO", _message);

            public void Info(string _format, params object[] _args) => Write("INFO", _args == null || _args.Length == 0 ? _format : string.Format(_format, _args));

            public void Info(Exception _exception) => Write("INFO", _exception?.ToString());

            public void Warn(Exception _exception) => Write("WARN", _exception?.ToString());

            public void Error(string _message) => Write("ERROR", _message);

            public void Error(Exception _exception) => Write("ERROR", _exception?.ToString());

            private void Write(string _level, string _text)
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {_level} {_text}{Environment.NewLine}";
                lock (mLock)
                {
                    try
                    {
                        File.AppendAllText(LogFilePath, line);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }
}
