/*
 * Writes error and information entries to an event log; given an exception, an error entry holds
 * the message, a line break and the exception's text.
 */
using System;
using System.Diagnostics;

namespace Microsoft.SPOT.Automation.Common
{
    public static class LogUtil
    {
        public static void WriteError(EventLog log, string message, Exception ex)
        {
            log.WriteEntry(ex == null ? message : message + "\r\n" + ex, EventLogEntryType.Error);
        }

        public static void WriteInformation(EventLog log, string message)
        {
            log.WriteEntry(message, EventLogEntryType.Information);
        }
    }
}
