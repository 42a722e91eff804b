using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;  // Required for CallerMemberName.
using System.Diagnostics.CodeAnalysis;  // Required for NotNull.

namespace GarreTra
{
    /// <summary>
    /// A tool class for logging information and errors. All functions below are working only in the DEBUG mode.
    /// </summary>
    public static class Log
    {
        // Helper enumeration.
        private enum LogLevel
        {
            /// <summary>
            /// Declaration order matters only for display, since the level name is upper-cased into
            /// each entry by Write.
            /// </summary>
            Info,
            Warning,
            Error
        }

        // --- PUBLIC FUNCTIONS -------------------------------------------
        #region Logging Functions

        /// <summary>
        /// Handles an information log message.
        /// </summary>
        /// <param name="message">A message to log.</param>
        [Conditional("DEBUG")]
        public static void Info([NotNull] string message,
            [CallerFilePath]string callerFilePath = null,
            [CallerMemberName]string callerMemberName = null)
        {
            // Because every method carries Conditional("DEBUG"), calls to it and the evaluation of
            // their arguments are removed entirely from release builds.
            Write(LogLevel.Info, message, callerFilePath, callerMemberName);
        }

        /// <summary>
        /// Handles an information log message, but only when a condition is false.
        /// </summary>
        /// <param name="condition">A condition to check.</param>
        /// <param name="message">A message to log.</param>
        [Conditional("DEBUG")]
        public static void AssertInfo(bool condition, [NotNull] string message,
            [CallerFilePath]string callerFilePath = null,
            [CallerMemberName]string callerMemberName = null)
        {
            // The message is logged when the condition fails, so pass the expectation, not the
            // error case.
            if (condition != true)
            {
                Write(LogLevel.Info, message, callerFilePath, callerMemberName);
            }
        }

        /// <summary>
        /// Handles a warning log message.
        /// </summary>
        /// <param name="message">A message to log.</param>
        [Conditional("DEBUG")]
        public static void Warning([NotNull] string message,
            [CallerFilePath]string callerFilePath = null,
            [CallerMemberName]string callerMemberName = null)
        {
            Write(LogLevel.Warning, message, callerFilePath, callerMemberName);
        }

        /// <summary>
        /// Handles a warning log message, but only when a condition is false.
        /// </summary>
        /// <param name="condition">A condition to check.</param>
        /// <param name="message">A message to log.</param>
        /// <param name="callerFilePath">A file path to the caller. It is added automatically.</param>
        /// <param name="callerMemberName">A caller member's name. It is added automatically.</param>
        [Conditional("DEBUG")]
        public static void Assert(bool condition, [NotNull] string message,
            [CallerFilePath]string callerFilePath = null,
            [CallerMemberName]string callerMemberName = null)
        {
            // Same rule as AssertInfo, but a failed condition is reported at warning level.
            if (condition != true)
            {
                Write(LogLevel.Warning, message, callerFilePath, callerMemberName);
            }
        }

        /// <summary>
        /// Handles an error log message.
        /// </summary>
        /// <param name="message">A message to log.</param>
        /// <param name="callerFilePath">A file path to the caller. It is added automatically.</param>
        /// <param name="callerMemberName">A caller member's name. It is added automatically.</param>
        [Conditional("DEBUG")]
        public static void Error([NotNull] string message,
            [CallerFilePath]string callerFilePath = null,
            [CallerMemberName]string callerMemberName = null)
        {
            Write(LogLevel.Error, message, callerFilePath, callerMemberName);
        }

        /// <summary>
        /// Handles an error log message.
        /// </summary>
        /// <param name="message">A message to log.</param>
        /// <param name="exception">An exception related to the error message.</param>
        /// <param name="callerFilePath">A file path to the caller. It is added automatically.</param>
        /// <param name="callerMemberName">A caller member's name. It is added automatically.</param>
        [Conditional("DEBUG")]
        public static void Error([NotNull] string message, [NotNull] Exception exception,
            [CallerFilePath]string callerFilePath = null,
            [CallerMemberName]string callerMemberName = null)
        {
            // The exception argument is accepted so call sites can pass it, but only the message
            // is formatted here.
            Write(LogLevel.Error, message, callerFilePath, callerMemberName);
        }
        #endregion

        // --- PRIVATE FUNCTIONS -------------------------------------------
        [Conditional("DEBUG")]
        private static void Write(LogLevel logLevel, string message, string callerFilePath, string callerMemberName)
        {
            // Backslashes are replaced so that GetFileNameWithoutExtension below finds the file
            // name when the build ran on Windows. A null caller path would throw here, so callers
            // should let the compiler fill it.
            callerFilePath = callerFilePath.Replace('\\', '/'); // To have the same format also on Windows as Xamarin.
            var stringBuilder = new StringBuilder();
            stringBuilder.Append('[');
            // The time is UTC and is rendered with the current culture's default DateTime format.
            stringBuilder.Append(DateTime.UtcNow);
            stringBuilder.Append(']');
            stringBuilder.Append(' ');
            stringBuilder.Append(logLevel.ToString().ToUpper());
            stringBuilder.Append(' ');
            stringBuilder.Append('[');
            // Only the bare file name is kept, so a caller in Session.cs gives an entry like
            // "[...] INFO [Session.Login] message".
            stringBuilder.Append(Path.GetFileNameWithoutExtension(callerFilePath));
            stringBuilder.Append('.');
            stringBuilder.Append(callerMemberName);
            stringBuilder.Append(']');
            stringBuilder.Append(' ');
            // The entry is assembled in the builder and not written to any output in this method.
            stringBuilder.Append(message);
        }
    }
}
