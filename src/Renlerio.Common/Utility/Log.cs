/*
 * Writes diagnostic, warning and error messages to Trace listeners. The If overloads read
 * ExpSettings.Diagnostics.Level on every call, so a change to it applies to the next message: with
 * Level 2, level 3 is skipped and level 2 is written.
 */
using System;
using System.Diagnostics;
using Renlerio.Common.Configuration;

namespace Renlerio.Common.Utility
{
    // Diagnostic messages are written when their level is at most ExpSettings.Diagnostics.Level.
    public static class Log
    {
        public static void WriteDiag(string message)
        {
            Trace.WriteLine(message, "Diag");
        }

        public static void WriteDiagIf(int level, string message)
        {
            if (ExpSettings.Diagnostics.Level >= level) WriteDiag(message);
        }

        /// <summary>
        /// The delegate runs only when the level passes, so costly message building is skipped
        /// otherwise.
        /// </summary>
        public static void WriteDiagIf(int level, Func<string> message)
        {
            if (ExpSettings.Diagnostics.Level >= level) WriteDiag(message());
        }

        public static void WriteWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void WriteWarningIf(int level, string message)
        {
            if (ExpSettings.Diagnostics.Level >= level) WriteWarning(message);
        }

        public static void WriteError(string message)
        {
            Trace.TraceError(message);
        }

        /// <summary>
        /// The exception's ToString, with its type, message and stack trace, follows the message on
        /// a new line.
        /// </summary>
        public static void WriteException(Exception exception, string message)
        {
            Trace.TraceError(message + "\r\n" + exception);
        }
    }
}
