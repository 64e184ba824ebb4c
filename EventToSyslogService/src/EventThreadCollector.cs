/*
 * Forwards new entries of the selected Windows event logs into the shared event buffer.
 * startThreadEventCollector runs on its own thread: it subscribes to each active log, idles until
 * StopThreadEventCollector is set, and then unsubscribes and disposes the logs. New entries arrive
 * through EntryWritten, which the EventLog component raises. collectEntry drops entries whose type
 * is inactive and buffers the rest with the configured facility and severity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace EventToSyslogService
{
    class EventThreadCollector
    {
        /// <summary>
        /// True from the start of startThreadEventCollector until every opened log has been
        /// disposed.
        /// </summary>
        public bool isRunningThreadEventCollector = false;
        public bool StopThreadEventCollector = false;

        public void startThreadEventCollector()
        {
            isRunningThreadEventCollector = true;
            List<EventLog> eventLogs = new List<EventLog>();

            // Watch the active event logs for new entries
            for (int i = 0; i < AppProperties.EventLogs.Length; i++)
            {
                // Only active slots with a name are opened. A log that fails to open is logged and
                // skipped, and the other logs are still watched.
                if (AppProperties.EventLogsActive[i] && !String.IsNullOrEmpty(AppProperties.EventLogs[i]))
                {
                    try
                    {
                        EventLog eventLog = new EventLog(AppProperties.EventLogs[i]);
                        eventLog.EntryWritten += new EntryWrittenEventHandler(EntryWritten);
                        // EntryWritten is not raised until EnableRaisingEvents is true.
                        eventLog.EnableRaisingEvents = true;
                        eventLogs.Add(eventLog);
                        Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.ETSSModuleNames.EventThreadCollector, "Collecting new entries of event log " + AppProperties.EventLogs[i] + ".");
                    }
                    catch (Exception ex)
                    {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.ETSSModuleNames.EventThreadCollector, "Error opening event log " + AppProperties.EventLogs[i] + "! " + ex.Message);
                    }
                }
            }

            // Checks the flag every 500 ms, so a stop is noticed within half a second.
            // stoppingThreads waits 5 seconds before aborting this thread.
            while (!StopThreadEventCollector)
            {
                Thread.Sleep(500);
            }

            foreach (EventLog eventLog in eventLogs)
            {
                eventLog.EnableRaisingEvents = false;
                eventLog.Dispose();
            }
            isRunningThreadEventCollector = false;
        }

        private void EntryWritten(object source, EntryWrittenEventArgs e)
        {
            collectEntry(e.Entry);
        }

        // An entry of an active entry type goes into the event buffer with the default facility and the severity of its type
        internal static void collectEntry(EventLogEntry entry)
        {
            bool active;
            int severity;
            // Error, Warning, SuccessAudit and FailureAudit each have their own pair of settings.
            // Information and any other type use the Information pair.
            switch (entry.EntryType)
            {
                case EventLogEntryType.Error: active = AppProperties.defaultErrorActive; severity = AppProperties.defaultErrorSeverity; break;
                case EventLogEntryType.Warning: active = AppProperties.defaultWarningActive; severity = AppProperties.defaultWarningSeverity; break;
                case EventLogEntryType.SuccessAudit: active = AppProperties.defaultAuditSuccActive; severity = AppProperties.defaultAuditSuccSeverity; break;
                case EventLogEntryType.FailureAudit: active = AppProperties.defaultAuditFailActive; severity = AppProperties.defaultAuditFailSeverity; break;
                default: active = AppProperties.defaultInfoActive; severity = AppProperties.defaultInfoSeverity; break;
            }
            if (active)
            {
                // Example with the defaults: a Warning entry gives active true, severity 4 and
                // facility 1. TimeGenerated is converted to UTC before buffering.
                AppProperties.EventBuffer.AddMessage(entry.TimeGenerated.ToUniversalTime(), (byte)AppProperties.defaultFacility, (byte)severity, 1,
                    entry.MachineName, entry.Source, "", entry.InstanceId.ToString(), entry.UserName, entry.Message, "", "", "", "", "", "");
            }
        }
    }
}
