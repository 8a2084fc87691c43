// Stand-in for the Fleck WebSocket server library, written for this project.
using System;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Routes the library's log output to LogAction; messages are dropped while it is null.
    /// </summary>
    public static class FleckLog
    {
        public static Action<LogLevel, string, Exception> LogAction;

        public static void Debug(string message, Exception ex = null)
        {
            Write(LogLevel.Debug, message, ex);
        }

        public static void Info(string message, Exception ex = null)
        {
            Write(LogLevel.Info, message, ex);
        }

        public static void Warn(string message, Exception ex = null)
        {
            Write(LogLevel.Warn, message, ex);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write(LogLevel.Error, message, ex);
        }

        private static void Write(LogLevel level, string message, Exception ex)
        {
            LogAction?.Invoke(level, message, ex);
        }
    }
}
