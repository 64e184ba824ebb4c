/*
 * Checks once a minute, aligned to whole UTC minutes, whether the configuration timestamp stored
 * in the registry differs from AppProperties.DateTimeLastChange, and if so sets
 * AppProperties.initiateRestart. startConfigTimer blocks its calling thread until the next minute
 * boundary before starting the timer, and stopConfigTimer stops it.
 */
using System;
using System.Threading;
using System.Timers;

namespace EventToSyslogService
{
    class OneMinuteTimer
    {
        public bool isRunningThreadOneMinuteTimer;
        public bool jobExecutingOneMinuteTimer;
        private System.Timers.Timer configTimer;
        public void startConfigTimer()
        {
            isRunningThreadOneMinuteTimer = true;
            // Sleeps to the next whole minute: at 12 seconds past it waits 48 s; at exactly second
            // 0 it waits a full 60 s.
            int sec = 60 - DateTime.UtcNow.Second;
            Thread.Sleep(sec * 1000);
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.ETSSModuleNames.OneMinuteTimer, "Update timer thread started.");
            configTimer = new System.Timers.Timer();
            this.configTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimerEvent);
            this.configTimer.Interval = 60000;
            configTimer.Start();
        }

        public void stopConfigTimer()
        {
            isRunningThreadOneMinuteTimer = false;
            configTimer.Stop();
        }

        private void TimerEvent(object ob, ElapsedEventArgs e)
        {
            jobExecutingOneMinuteTimer = true;
            if (AppProperties.DateTimeLastChange != DateTime.Parse(RegistryOperation.RetrivedFromRegistry("SOFTWARE\\DalleTra\\EventToSyslog", "DateTimeLastChange")))
            {
                // Only the first detected change logs and sets the flag; later ticks find
                // initiateRestart already true and stay silent.
                if (AppProperties.initiateRestart == false)
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.ETSSModuleNames.OneMinuteTimer, "Newer configuration found, restarting of service requested.");
                    AppProperties.initiateRestart = true;
                }
            }
            jobExecutingOneMinuteTimer = false;
        }
    }
}
