/*
 * Writes log lines at info, warning and error level, taking a message, a format with arguments, or
 * an exception.
 */
using System;

namespace Log
{
    /// <summary>
    /// Writes the program's log lines.
    /// </summary>
    public interface ILogger
    {
        void Info(string _message);

        void Info(string _format, params object[] _args);

        void Info(Exception _exception);

        void Warn(Exception _exception);

        void Error(string _message);

        void Error(Exception _exception);
    }
}
