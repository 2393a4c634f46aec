/*
 * Writes CRM-tagged entries to Trace: exceptions as errors, with optional details on their own
 * line, and text as information. Neither method checks a diagnostic level.
 */
using System;
using System.Diagnostics;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public static class CrmLog
    {
        public static void LogException(Exception exception, string message, string details = null)
        {
            Trace.TraceError("[CRM] " + message + (details == null ? string.Empty : "\r\n" + details) + "\r\n" + exception);
        }

        public static void LogText(string text)
        {
            Trace.TraceInformation("[CRM] " + text);
        }
    }
}
