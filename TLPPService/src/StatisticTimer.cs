/*
 * Keeps per-minute event statistics. startOneMinuteTimer zeroes the shared TLPPStatictics
 * counters, records version and start time, waits for the next full minute and starts a 60-second
 * timer. Each tick resets the per-minute log counters, clears or sets ddosDetected from the
 * received-event count and the configured thresholds, and copies the finished minute into
 * TLPPStaticticsToSend, which ConfigNetworkClient serializes and sends to the TM. It then zeroes
 * the live counters for the new minute.
 */
using System;
using System.Timers;
using System.Threading;
using System.Security.Cryptography;
using System.Reflection;
using Messages;

namespace TLPPService
{
	/// <summary>
	/// Collects the event statistics every minute and checks the alarm thresholds.
	/// </summary>
	internal class StatisticTimer
	{
		public bool isRunningThreadOneMinuteTimer = false;

		public bool StopThreadOneMinuteTimer = false;

		public bool jobExecutingOneMinuteTimer = false;

        private System.Timers.Timer eventCounterTimer;

		/// <summary>
		/// startOneMinuteTimer resets the statistic counters, waits for the next full minute
		/// and starts a timer which evaluates the statistics every minute.
		/// </summary>
		public void startOneMinuteTimer()
		{
			try
			{
				isRunningThreadOneMinuteTimer = true;

				// Set starter values and report module start
				TLPPProperties.TLPPStatictics.TLPPID = TLPPProperties.TLPPId;

				// Counting starts from zero here, so the first report includes events from this
				// point on, not from any earlier run.
				TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin = 0;
                
                TLPPProperties.TLPPStatictics.TLPPEventsDroppedLastMin = 0;
                TLPPProperties.TLPPStatictics.TLPPEventsForwardedLastMin = 0;

				TLPPProperties.TLPPStatictics.TLPPDebugEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPInfoEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPNoticeEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPWarningEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPErrorEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPCriticalEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPAlertEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPEmergEventsReceivedLastMin = 0;

				System.Reflection.Assembly thisExecutable = System.Reflection.Assembly.GetExecutingAssembly();
				System.Reflection.AssemblyName thisName = thisExecutable.GetName();
				Version vThisVersion = thisName.Version;
				TLPPProperties.TLPPStatictics.TLPPVersion = vThisVersion;
				TLPPProperties.TLPPStatictics.TLPPStartupTime = DateTime.UtcNow;

				// Seconds until the next full minute, 60 at second 0. Started at second 20, the
				// sleep is 40 s and the first tick comes 60 s after that, so the first report
				// covers about 100 s of events.
				int timeUntilFirstRun = 60 - DateTime.UtcNow.Second;
				System.Threading.Thread.Sleep(timeUntilFirstRun * 1000);

				Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.StatisticTimer, "Statistic timer started ...");
                this.eventCounterTimer = new System.Timers.Timer();
				// Hook up the Elapsed event for the timer. 
				this.eventCounterTimer.Elapsed += new ElapsedEventHandler(this.oneMinuteTimerEvent);
				// 60000 msec = 1 minute
				this.eventCounterTimer.Interval = 60000;
				this.eventCounterTimer.Start();
			}
			catch(Exception ex)
			{
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.StatisticTimer, "Error in TimerEventReceiverMessageCount: " + ex.Message);
				TLPP.requestedRunLevelDown(TLPP.RunLevel.LossyStartup);
			}
		}

        /// <summary>
        /// stopOneMinuteTimer
        /// </summary>
		public void stopOneMinuteTimer()
		{
			StopThreadOneMinuteTimer = true;
			
            // Stop prevents further ticks, but a tick already running finishes on its own thread.
            eventCounterTimer.Stop();

            System.Threading.Thread.Sleep(250);
            isRunningThreadOneMinuteTimer = false;
		}

		
        /// <summary>
        /// EventCounter
        /// </summary>
        /// <param name="ob">ob</param>
        /// <param name="e">e</param>
		private void oneMinuteTimerEvent(Object ob, ElapsedEventArgs e)
		{
			jobExecutingOneMinuteTimer = true;
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.StatisticTimer, "\n\rIncoming event buffer count = " + TLPPProperties.IncomingEventBuffer.Count.ToString() + "\n\rOutgoing event buffer count = " + TLPPProperties.OutgoingEventBuffer.Count.ToString());
            
			try
			{
                TLPPProperties.LogErrorCountPerMinute = 0;
                TLPPProperties.LogWarningCountPerMinute = 0;
                TLPPProperties.LogMessageCountPerMinute = 0;

                TLPPProperties.LogErrorCountToDBPerMinute = 0;
                TLPPProperties.LogErrorCountToEventLogPerMinute = 0;
                
                // ddosDetected lasts one tick. It is set at the end of a minute whose count
                // exceeded TLPPEventDOSAttack and cleared at the start of the next tick, giving
                // the one minute of dropping the log announces; if that minute's count is again
                // over the limit, it is set again below.
                if (TLPPProperties.ddosDetected == true)
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Critical, Logging.TLPPModuleNames.StatisticTimer, "(D)DOS threshold: Processing events after (D)DOS detection again.");
                    TLPPProperties.ddosDetected = false;
                }

                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.StatisticTimer, "Event receiver - total messages received last minute (udp/tcp): " + Convert.ToString(TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin));
                // Each check is off when its threshold is 0. With min 100, max 1000 and DOS 5000,
                // a minute of 40 events logs the low alarm, 1500 logs the high alarm, and 6000
                // logs both the high alarm and the DOS alarm.
                if ((TLPPProperties.TLPPEventMinAlarm != 0) &&
                    (TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin < TLPPProperties.TLPPEventMinAlarm))
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.StatisticTimer, "Low threshold reached! Message per minute was " + Convert.ToString(TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin));
                }
                if ((TLPPProperties.TLPPEventMaxAlarm != 0) &&
                    (TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin > TLPPProperties.TLPPEventMaxAlarm))
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.StatisticTimer, "High threshold reached! Message per minute was " + Convert.ToString(TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin));
                }
                if ((TLPPProperties.TLPPEventDOSAttack != 0) &&
                    (TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin > TLPPProperties.TLPPEventDOSAttack))
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.StatisticTimer, "(D)DOS threshold reached! Message per minute was " + Convert.ToString(TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin));
                    Logging.logMessage(Logging.SyslogSeverityTypes.Critical, Logging.TLPPModuleNames.StatisticTimer, "(D)DOS threshold: (D)DOS threshold reached, dropping incomming events for one minute!");
                    TLPPProperties.ddosDetected = true;
                }

                // set time and id
                TLPPProperties.TLPPStaticticsToSend.TLPPID = TLPPProperties.TLPPStatictics.TLPPID;
                TLPPProperties.TLPPStaticticsToSend.TLPPStartupTime = TLPPProperties.TLPPStatictics.TLPPStartupTime;

                // take over counters
                TLPPProperties.TLPPStaticticsToSend.TLPPEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin;

                TLPPProperties.TLPPStaticticsToSend.TLPPEventsForwardedLastMin = TLPPProperties.TLPPStatictics.TLPPEventsForwardedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPEventsDroppedLastMin = TLPPProperties.TLPPStatictics.TLPPEventsDroppedLastMin;

                TLPPProperties.TLPPStaticticsToSend.TLPPDebugEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPDebugEventsReceivedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPInfoEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPInfoEventsReceivedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPNoticeEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPNoticeEventsReceivedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPWarningEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPWarningEventsReceivedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPErrorEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPErrorEventsReceivedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPCriticalEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPCriticalEventsReceivedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPAlertEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPAlertEventsReceivedLastMin;
                TLPPProperties.TLPPStaticticsToSend.TLPPEmergEventsReceivedLastMin = TLPPProperties.TLPPStatictics.TLPPEmergEventsReceivedLastMin;

                // set version and time
                TLPPProperties.TLPPStaticticsToSend.TLPPVersion = TLPPProperties.TLPPStatictics.TLPPVersion;
                TLPPProperties.TLPPStaticticsToSend.TLPPStartupTime = TLPPProperties.TLPPStatictics.TLPPStartupTime;

                // reset counters
				TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin = 0;

                TLPPProperties.TLPPStatictics.TLPPEventsDroppedLastMin = 0;
                TLPPProperties.TLPPStatictics.TLPPEventsForwardedLastMin = 0;

				TLPPProperties.TLPPStatictics.TLPPDebugEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPInfoEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPNoticeEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPWarningEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPErrorEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPCriticalEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPAlertEventsReceivedLastMin = 0;
				TLPPProperties.TLPPStatictics.TLPPEmergEventsReceivedLastMin = 0;
			}
			catch (Exception ex)
			{
                Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TLPPModuleNames.StatisticTimer, "Error in oneMinuteTimerEvent: " + ex.Message);
			}
            jobExecutingOneMinuteTimer = false;
		}

	}
}
