/*
 * Moves queued outgoing events into a text file while TM can't take them and feeds them back into
 * the outgoing buffer later. One loop wakes about every 30 seconds. In rescue mode it drains
 * TLPPProperties.OutgoingEventBuffer into the rescue file, one event per line. When replay is not
 * held off, both buffers are below 8192, the data connection is up and TLPP is at run level 5, it
 * clears rescue mode and replays the file. A second file stores how many lines have been replayed,
 * so an interrupted replay resumes where it stopped.
 */
using System;
using System.Linq;
using System.IO;

namespace TLPPService
{
    using FilterLanguage;

    internal class EventRescue
    {
        /// <summary>
        /// Ends the loop and cuts short a running replay; the wait between passes checks it every
        /// 500 ms.
        /// </summary>
        public bool StopThreadEventRescueLoop = false;
        /// <summary>
        /// Cuts short a replay and blocks new ones, but unlike StopThreadEventRescueLoop it leaves
        /// the loop and the saving of events running.
        /// </summary>
        public bool StopThreadEventRescueLoopPreAlert = false;
        public bool isRunningThreadEventRescue = false;

        private const string RescueFileName = "TLPPRescuedEvents.txt";
        private const string RescueFileLinePosName = "TLPPRescuedEventsLinePos.txt";

        /// <summary>
        /// Replay hold-off: each pass that finds the flag set lowers the count by one, and the pass
        /// that finds the count at 0 clears the flag.
        /// </summary>
        private bool disableRescueFileRecovery = false;
        private int disableRescueFileRecoveryForTime = 0;


        /// <summary>
        /// Blocks the calling thread until stopped; with support_noRescue set it returns at once
        /// and nothing is saved or replayed.
        /// </summary>
        public void startThreadEventRescueLoop()
        {
            isRunningThreadEventRescue = true;
            disableRescueFileRecovery = false;
            disableRescueFileRecoveryForTime = 0;

            if (TLPPProperties.support_noRescue)
                return;

            while (!StopThreadEventRescueLoop)
            {
                // Saving comes first in each pass and starts the hold-off itself, so events saved
                // here are not replayed in the same pass.
                if (TLPPProperties.eventRescueMode)
                {
                    rescueEventsToFile();
                }

                if (disableRescueFileRecovery == false)
                {
                    // Replay starts only while both buffers hold fewer than 8192 events, which
                    // keeps replayed events off an already busy system.
                    if (TLPPProperties.OutgoingEventBuffer.Count < 8192
                        && TLPPProperties.IncomingEventBuffer.Count < 8192
                        && StopThreadEventRescueLoopPreAlert == false
                        && TLPPProperties.lostDataConnectionToTM == false
                        && TLPP.currentRunLevel == 5)
                    {

                        // rescue Messages if possible: 
                        // atfer .. min data downtime TLPP is reporting lost connection to TM, and stops rescuing events to file
                        TLPPProperties.eventRescueMode = false;
                        if (existsRescueFile())
                        {
                            restoreEventsToBuffer();
                        }
                    }
                }
                else
                {
                    if (disableRescueFileRecoveryForTime == 0)
                        disableRescueFileRecovery = false;
                    else
                        disableRescueFileRecoveryForTime--;
                }

                // 60 × 500 ms makes the 30-second gap between passes while a stop still takes
                // effect within half a second.
                for (int i = 0; i < (60); i++)
                {
                    if (StopThreadEventRescueLoop)
                        break;
                    System.Threading.Thread.Sleep(500); // 0,5s to check for exit of TLPP every 30 sec.
                }

            }

            isRunningThreadEventRescue = false;

        }

        /// <summary>
        /// The rescue file lives in LogFiles under the Windows system folder; any error while
        /// checking counts as no file.
        /// </summary>
        private bool existsRescueFile()
        {
            string rescueFileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "LogFiles" + Path.DirectorySeparatorChar + RescueFileName;
            try
            {
                if (File.Exists(rescueFileName))
                {
                    return (true);
                }

            }
            catch
            {
            }
            
            return(false);
        }

        /// <summary>
        /// Gives the number of rescue-file lines already replayed, taken from the first line of the
        /// position file; a missing file or an unparsable value gives 0, and so does an empty file
        /// because Convert.ToInt32(null) returns 0.
        /// </summary>
        private int existsRescueLinePosFile()
        {
            string rescueLinePosFileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "LogFiles" + Path.DirectorySeparatorChar + RescueFileLinePosName;
            try
            {
                if (File.Exists(rescueLinePosFileName))
                {
                    StreamReader srFile = new StreamReader(rescueLinePosFileName, true);
                    string line;

                    line = srFile.ReadLine();
                    
                    srFile.Close();
                    int iLinePos = Convert.ToInt32(line);
                    
                    return (iLinePos);
                }

            }
            catch
            {
            }

            return (0);
        }

        private void restoreEventsToBuffer()
        {
            string rescueFileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "LogFiles" + Path.DirectorySeparatorChar + RescueFileName;
            string rescueLinePosFileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "LogFiles" + Path.DirectorySeparatorChar + RescueFileLinePosName;

            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TLPPModuleNames.EventRescue, "Start to restore from rescue event file to outgoing event buffer.");

            DefinitionEventMessageList.EventMessageObject eventMessageObject = new DefinitionEventMessageList.EventMessageObject();
            DateTime actualDateTime = DateTime.Now;
            try
            {
                StreamReader srFile = new StreamReader(rescueFileName, true);
                int counter = 0;
                int waitTime = 50;
                string line;

                // reset to current line position:
                int currentLinePos = existsRescueLinePosFile();
                // Already replayed lines are parsed but not enqueued, and counter starts at the
                // saved position, so the position file always holds an absolute line count.
                for (int i = 0; i < currentLinePos; i++)
                {
                    eventMessageObject.FromStringToMsg(srFile.ReadLine());
                    counter++;
                }

                while (!srFile.EndOfStream)
                {
                    if ((StopThreadEventRescueLoop) || (StopThreadEventRescueLoopPreAlert))
                        break;

                    line = srFile.ReadLine();
                    eventMessageObject.FromStringToMsg(line);
                    TLPPProperties.OutgoingEventBuffer.AddMessage(eventMessageObject);

                    counter++;
                    // The position file is rewritten after every event, so a stop or an exception
                    // resumes after the last enqueued line instead of sending earlier lines twice.
                    StreamWriter swLinePostFile = new StreamWriter(rescueLinePosFileName, false); // overwrite existing files.
                    swLinePostFile.WriteLine(counter.ToString()); // there where we are
                    swLinePostFile.Flush();
                    swLinePostFile.Close();

                    // Hard limit: the exception jumps to the catch, which keeps both files and
                    // holds replay off.
                    if (TLPPProperties.IncomingEventBuffer.Count >= 16284 || TLPPProperties.OutgoingEventBuffer.Count >= 16284)
                    {                                     
                        throw (new SystemException("Close to overload event buffers with importing events from rescue file. Stop importing events!"));                        
                    }

                    // Adaptive pace: the delay starts at 50 ms. While either buffer is above 8192
                    // it grows by 100 per event until it passes 1000 (50, 150 … 950, 1050).
                    // Otherwise it shrinks by 100 while above 100 (1050 down to 50), so it stays
                    // between 50 and 1050 ms.
                    if (TLPPProperties.IncomingEventBuffer.Count > 8192 || TLPPProperties.OutgoingEventBuffer.Count > 8192)
                    {
                        if (waitTime < 1000)
                        {
                            waitTime += 100;
                            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TLPPModuleNames.EventRescue, "Problem recovering rescued events to buffer. (" + TLPPProperties.IncomingEventBuffer.Count.ToString() + " events in incoming buffer," + TLPPProperties.OutgoingEventBuffer.Count.ToString() + " events in outcoming buffer) Perhaps database or machine to slow to cover this high load. Reducing speed to recover from rescue file. New delay factor is: " + waitTime.ToString());
                        }
                    }
                    else
                    {
                        if (waitTime > 100)
                        {
                            waitTime -= 100;
                            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.EventRescue, "Situation is improving reading problem recovering rescued events to buffer. (" + TLPPProperties.IncomingEventBuffer.Count.ToString() + " events in incoming buffer," + TLPPProperties.OutgoingEventBuffer.Count.ToString() + " events in outcoming buffer) Increasing speed to recover from rescue file. New delay factor is: " + waitTime.ToString());
                        }
                    }


                    System.Threading.Thread.Sleep(waitTime);

                }
                TimeSpan checkTime = DateTime.Now.Subtract(actualDateTime);
                // EndOfStream separates a complete replay from one cut short by a stop flag; only
                // a complete replay deletes both files, and either way the logged count is counter
                // minus the starting position.
                if (srFile.EndOfStream)
                {
                    srFile.Close();
                    try
                    {
                        File.Delete(rescueFileName);
                    }
                    catch {
                    }
                    try
                    {
                        File.Delete(rescueLinePosFileName);
                    }
                    catch
                    {
                    }

                    Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TLPPModuleNames.EventRescue, "All " + Convert.ToString(counter - currentLinePos) + " event(s) rescued from file to outgoing event buffer in " + checkTime.TotalSeconds.ToString("#.00") + " seconds.");
                }
                else
                {
                    srFile.Close();
                    Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TLPPModuleNames.EventRescue, "Only " + Convert.ToString(counter - currentLinePos) + " event(s) rescued from file to outgoing event buffer in " + checkTime.TotalSeconds.ToString("#.00") + " seconds.");

                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventRescue, "Error in restoring event(s) from event rescue file. Disable rescue file recovery for 10 minutes! " + e.ToString());
                // After this failure the next eleven passes skip replay (ten count-downs plus the
                // pass that clears the flag), so the earliest retry comes after about twelve
                // 30-second waits.
                disableRescueFileRecovery = true;
                disableRescueFileRecoveryForTime = 10;
            }
        }
        /// <summary>
        /// Appends every event in the outgoing buffer to the rescue file as one ToString line, the
        /// form restoreEventsToBuffer reads back with FromStringToMsg; it drains until the buffer
        /// is empty, including events added while it runs.
        /// </summary>
        private void rescueEventsToFile()
        {
            if (TLPPProperties.OutgoingEventBuffer.Count > 0)
            {
                string rescueFileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "LogFiles" + Path.DirectorySeparatorChar + RescueFileName;
                Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.EventRescue, "Starting to rescue events from outgoing event buffer to file " + rescueFileName);
                try
                {
                    StreamWriter swFile = new StreamWriter(rescueFileName, true);
                    int counter = 0;

                    while (TLPPProperties.OutgoingEventBuffer.Count > 0)
                    {
                        DefinitionEventMessageList.EventMessageObject outgoingMessage = TLPPProperties.OutgoingEventBuffer.GetMessage();
                        swFile.WriteLine(outgoingMessage.ToString());
                        counter++;
                    }

                    swFile.Close();

                    // The count of 5 is lowered in this same pass, so replay can first start on
                    // the seventh pass, about three minutes later.
                    disableRescueFileRecovery = true;
                    disableRescueFileRecoveryForTime = 5;

                   
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.EventRescue, Convert.ToString(counter) + " event(s) stored to rescue file."); 

                }
                catch (Exception e)
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventRescue, "Error in saving event(s) to event rescue file. " + e.ToString());
                }
            }


        }

    }
}
