/*
 * Writes one console line per message, prefixed with local time to the millisecond and a tag for
 * warnings, errors and exceptions. The text is formatted before the lock, so only the console
 * write is serialized.
 */
using System;

namespace Welremex
{
    // Timestamped console log; warnings and errors are marked. Thread-safe.
    public static class Log
    {
        private static readonly object writeLock = new object();

        private static void WriteLine(string kind, string message)
        {
            // E.g. a warning "disk low" becomes "[14:03:07.125] WARNING: disk low"; plain messages
            // have no tag.
            string line = $"[{DateTime.Now:HH:mm:ss.fff}]{kind} {message}";
            lock (writeLock)
            {
                Console.WriteLine(line);
            }
        }

        public static void Write(string message) => WriteLine("", message);

        /// <summary>
        /// format follows string.Format, so a stray brace throws FormatException.
        /// </summary>
        public static void Write(string format, params object[] args) => WriteLine("", string.Format(format, args));

        public static void WriteWarning(string message) => WriteLine(" WARNING:", message);

        public static void WriteWarning(string format, params object[] args) => WriteLine(" WARNING:", string.Format(format, args));

        public static void WriteError(string message) => WriteLine(" ERROR:", message);

        public static void WriteError(string format, params object[] args) => WriteLine(" ERROR:", string.Format(format, args));

        public static void WriteException(Exception e) => WriteLine(" EXCEPTION:", e.ToString());

        /// <summary>
        /// Appends the exception's full ToString, including its stack trace, after the message.
        /// </summary>
        public static void WriteException(string message, Exception e) => WriteLine(" EXCEPTION:", message + " " + e);
    }
}
