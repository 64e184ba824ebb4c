using System;
using System.Net.NetworkInformation;
using System.Data.SqlClient;
using System.Threading;
using System.IO;

namespace TMService
{
	/// <summary>
	/// Background loop: while rescue mode is on it drains the event buffer to a text file in the
	/// system folder's LogFiles directory. It feeds the file back into the buffer once the buffer
	/// is below 8192, the SQL connection is up, no pre-alert is set and the run level is 9.
	/// </summary>
	class EventRescue
	{
		//********************************
		// variabler
		//********************************
		public bool	StopThreadEventRescueLoop;
		/// <summary>
		/// Checked by the restore loop so an import can be cut short before the main stop flag is
		/// set.
		/// </summary>
		public bool	StopThreadEventRescueLoopPreAlert;
		public bool	isRunningThreadEventRescue;
		bool		disableRescueFileRecovery;
		/// <summary>
		/// Number of loop passes, of about 30 seconds each, that recovery stays off. It counts down
		/// to 0, and the pass after that clears the flag.
		/// </summary>
		int			disableRescueFileRecoveryForTime;

		// rescue filename
		private const string	RescueFileName = "TMRescuedEvents.txt";
		/// <summary>
		/// Holds how many lines of the rescue file are already in the buffer, so an interrupted
		/// restore resumes after them.
		/// </summary>
		private const string	RescueFileLinePosName = "TMRescuedEventsLinePos.txt";

        //*********************************
        // public Trådloop-funktion
        //*********************************
		public void startThreadEventRescueLoop()
		{
			isRunningThreadEventRescue = true;
			disableRescueFileRecovery = false;
			disableRescueFileRecoveryForTime = 0;

			// thread loop
			while(!StopThreadEventRescueLoop)
			{
				// Draining runs before the recovery check in the same pass. The drain disables
				// recovery, so events just written are not read straight back.
				if(AppProperties.eventRescueMode == true)
				{
					// start rescue event to file
					rescueEventsToFile();
				}

				// With a countdown of 5, recovery is skipped on the draining pass and five more
				// passes, about three minutes.
				if(disableRescueFileRecovery == false)
				{
					// rescue mode is OFF and that no other thread says to stop, and level=RUN and SQL-connection is up
					// se check if we should save events on harddrive
					if((AppProperties.EventBuffer.Count < 8192) &&
						(AppProperties.SaveEventsToDBSQLConnectionSatus) && 
						(StopThreadEventRescueLoopPreAlert == false) &&
						(TMService.TM.currentRunLevel == 9))
					{
						// no more rescue mode
						AppProperties.eventRescueMode = false;

						// if file exists recover it
						if(existsRescueFile())
						{
							restoreEventsToBuffer();
						}
					}
				}
				else
				{
					// if disableRescueFileRecovery == true then count down to zero
					if(disableRescueFileRecoveryForTime == 0)
						disableRescueFileRecovery = false;
					else
						disableRescueFileRecoveryForTime--;
				}

                // 60 waits of 500 ms give a pass of about 30 seconds, and a stop request ends the
                // wait within half a second.
                for (int i = 0; i < 60; i++)
				{
					if(StopThreadEventRescueLoop == true)
						break;
                    System.Threading.Thread.Sleep(500);
				}
			}

			// Cleared only after the loop has ended, so a caller can wait on it for the thread to
			// finish.
			isRunningThreadEventRescue = false;
		}


        //******************************
        // test if rescue file exists
        //******************************
		private bool existsRescueFile()
		{
			// All methods build this same path, so a change here must be made in every one of
			// them.
			string fileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + System.IO.Path.DirectorySeparatorChar + "LogFiles" + System.IO.Path.DirectorySeparatorChar + RescueFileName;

			// Any I/O error counts as no file, and recovery is skipped for this pass.
			try
			{
				if(System.IO.File.Exists(fileName)) return true;
			}
			catch
			{}

			return false;
		}

        //********************************************************
        // test if position marker file for currect rescue line exists
        //********************************************************
		private int existsRescueLinePosFile()
		{
			// A missing, empty, unreadable or non-numeric position file gives 0, so the restore
			// starts at the first line.
			string fileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + System.IO.Path.DirectorySeparatorChar + "LogFiles" + System.IO.Path.DirectorySeparatorChar + RescueFileLinePosName;
				
			try
			{
				if(System.IO.File.Exists(fileName))
				{
					// Create an instance of StreamReader to read the file with.
					System.IO.StreamReader sr = new StreamReader(fileName, true);

					// Read the file
					string lineOfText = sr.ReadLine();

					// and close
					sr.Close();

					// convert string to int and return
					return Convert.ToInt32(lineOfText);
				}
			}
			catch
			{}

			return 0;
		}

        //**************************************
        // get event(s) from rescue file to buffer
        //**************************************
		private void restoreEventsToBuffer()
		{
			string fileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + System.IO.Path.DirectorySeparatorChar + "LogFiles" + System.IO.Path.DirectorySeparatorChar + RescueFileName;
			string fileNameLinePos = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + System.IO.Path.DirectorySeparatorChar + "LogFiles" + System.IO.Path.DirectorySeparatorChar + RescueFileLinePosName;
			string logMsg = "TM Rescue System: Start to restore events from rescue file to outgoing event buffer.";
			Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.EventRescue, logMsg);
			ActionExecute.actionShowTextInQVP6(logMsg);
				
			// setup a new event message object
			DefinitionEventMessageList.EventMessageObject msg = new DefinitionEventMessageList.EventMessageObject();

			DateTime timeStamp = DateTime.Now;
			System.IO.StreamReader sr = null;
				
			try
			{
				sr = new StreamReader(fileName , true);

				// bypass those lines that we already imported before
				int linesImported = 0;
				// Delay between imported lines, moved in steps of 100. Starting at 50 it stays
				// within 50 to 1050 ms.
				int waitBetweenEventImport = 50;
				int linesAlreadyImport = existsRescueLinePosFile();
				// Skipped lines are read and parsed only to advance the reader. They are not added
				// to the buffer again.
				for(int i=0;i<linesAlreadyImport;i++)
				{
					// read from file
					msg.FromStringToMsg(sr.ReadLine());
					linesImported++;
				}

				// Stopping on either flag leaves EndOfStream false, so both files are kept for the
				// next restore.
				while(!sr.EndOfStream && !StopThreadEventRescueLoop && !StopThreadEventRescueLoopPreAlert)
				{
					// read from file
					msg.FromStringToMsg(sr.ReadLine());
						
					// insert into buffer
					AppProperties.EventBuffer.AddMessage(msg);
					linesImported++;

					// write to file that we have imported one more
					System.IO.StreamWriter streamWriterLinePos = new StreamWriter(fileNameLinePos, false);
					streamWriterLinePos.WriteLine(linesImported.ToString());
					streamWriterLinePos.Flush();
					streamWriterLinePos.Close();

					// check if we have to wait to give software and SQL DB time to take a brath
					if(AppProperties.EventBuffer.Count >= 16284)
					{
						// So close to overload event buffer, stop importing events!
						throw new SystemException("Close to overload event buffers with importing events from rescue file. Stop importing events!");
					}
					else
					{
						// is there time for waiting between those imports
						if(AppProperties.EventBuffer.Count > 8192)
						{
							// wait more
							if(waitBetweenEventImport < 1000)
							{
								waitBetweenEventImport += 100;
								Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.EventRescue, "Problem recovering rescued events to buffer. (" + AppProperties.EventBuffer.Count + " events in incoming buffer," +
									"Perhaps database or machine to slow to cover this high load. Reducing speed to recover from rescue file. New delay factor is: " + waitBetweenEventImport);
							}
						}
						else
						{
							// lower wait time
							if(waitBetweenEventImport > 100)
							{
								waitBetweenEventImport -= 100;
								Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.EventRescue, "Situation is improving reading problem recovering rescued events to buffer. (" + AppProperties.EventBuffer.Count + " events in incoming buffer," +
									"Increasing speed to recover from rescue file. New delay factor is: " + waitBetweenEventImport);
							}
						}

						// wait between imports
						System.Threading.Thread.Sleep(waitBetweenEventImport);
					}
				}

				TimeSpan LogTime = DateTime.Now.Subtract(timeStamp);
				// Only a fully read file is deleted, together with its position file. Delete
				// errors are ignored.
				if(sr.EndOfStream)
				{
					// close input file
					sr.Close();

					// delete rescue file
					try
					{
						// delete File 
						System.IO.File.Delete(fileName); 
					}
					catch
					{}

					// delete pos file
					try
					{
						// delete File 
						System.IO.File.Delete(fileNameLinePos); 
					}
					catch
					{}

					// no need to check if some events left in incoming event buffer!
					logMsg = "TM Rescue System: All " + System.Convert.ToString(linesImported - linesAlreadyImport) + " event(s) rescued from file to outgoing event buffer in " + LogTime.TotalSeconds.ToString("#.00") + " seconds.";
					Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.EventRescue, logMsg);
					ActionExecute.actionShowTextInQVP6(logMsg);
				}
				else
				{
						
					// time to exit import thread, service must be shutting down
					sr.Close();
					
					// log errormessage
					logMsg = "TM Rescue System: Only " + System.Convert.ToString(linesImported - linesAlreadyImport) + " event(s) rescued from file to outgoing event buffer in " + LogTime.TotalSeconds.ToString("#.00") + " seconds.";
					Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.EventRescue, logMsg);
					ActionExecute.actionShowTextInQVP6(logMsg);
				}
			}
			catch (Exception E)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.EventRescue, "Error in restoring event(s) from event rescue file. " + E.ToString());
				// After an error, recovery stays off for this pass and ten more, about five and a
				// half minutes.
				disableRescueFileRecovery = true;
				disableRescueFileRecoveryForTime = 10;
			}
			finally
			{
				// close input file also when the import stopped with an error
				if(sr != null)
					sr.Close();
			}
		}


        //********************************
        // store event to harddrive
        //********************************
		private void rescueEventsToFile()
		{
			// do only if there are some events in the event buffer
			if(AppProperties.EventBuffer.Count > 0)
			{
				// Opened for append, so events rescued earlier and not yet restored are kept.
				string fileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + System.IO.Path.DirectorySeparatorChar + "LogFiles" + System.IO.Path.DirectorySeparatorChar + RescueFileName;
				Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.EventRescue, "Starting to rescue events from outgoing event buffer to file " + fileName);
				
				// event message taken from the buffer
				DefinitionEventMessageList.EventMessageObject msg;

				try
				{
					// create a text file to store events in
					System.IO.StreamWriter sw = new StreamWriter( fileName , true);
						
					int eventCounter = 0;
					// Runs until the buffer is empty, so events added during the drain are written
					// too.
					while(AppProperties.EventBuffer.Count > 0)
					{
						msg = AppProperties.EventBuffer.GetMessage();
						// write to file
						sw.WriteLine(msg.ToString());
						eventCounter++;
					}
					// close file
					sw.Close();
						
					// set a delay to not store those events which are at disk allready
					disableRescueFileRecovery = true;
					// Keeps these events from being restored until about three minutes have passed
					// (see the countdown in the loop).
					disableRescueFileRecoveryForTime = 5;

					// log length of queue
					Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.EventRescue, eventCounter + " event(s) stored to rescue file.");
				}
				catch(Exception E)
				{
					Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.EventRescue, "Error in saving event(s) to event rescue file. " + E.ToString());
				}
			}
		}
	}
}
