/*
 * Static helpers that write to the Windows event log under the source "ReposService"; the
 * one-argument LogMessage uses Information, and LogError uses Error.
 */
using System.Diagnostics;

namespace SearchRequest
{
    public class Logger
    {
        public static void LogMessage(string message, EventLogEntryType entityType)
        {
            EventLog.WriteEntry("ReposService", message, entityType);
        }

        public static void LogMessage(string message)
        {
            LogMessage(message, EventLogEntryType.Information);
        }

        public static void LogError(string message)
        {
            LogMessage(message, EventLogEntryType.Error);
        }
    }
}
