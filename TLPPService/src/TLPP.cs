/*
 * Runs as a Windows service that raises and lowers a set of worker threads through numbered run
 * levels. On start it reads settings from the application config file, fixes the local endpoint,
 * may mirror the settings into the registry, and launches workingThreadLoop. That loop keeps
 * driving goUpToRunLevel toward level 5 and carries out descents that other components request
 * through the static requestedRunLevelDown. Each level owns one or two worker objects, and for
 * each worker a runLevelControl helper starts, stops or queries its thread using string commands
 * and string results. State is shared through static fields here and in TLPPProperties. Stopping
 * sets TLPPServiceStopRequest before descending to level 0, so that the climb gives up its lock.
 */
using System;
using System.Net;
using System.Configuration;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using System.Collections;
using System.Runtime.CompilerServices;

namespace TLPPService
{
	using TMService;

	public class TLPP : ServiceBase
	{
		#region commmon
		// Logging and exception handling is centralized. Therefor static functions are needed.
		private const string BASEKEYGROUP = @"SOFTWARE";
		private const string BASEKEYCOMPANY = @"SOFTWARE\DalleTra";
		/// <summary>
		/// BASEREGISTRY is BASEKEYCOMPANY plus the TLPP prefix, so adding a five-digit id gives the
		/// same subkey that writeProperiesToRegistry creates under the company key; for example, id
		/// 7 ends in TLPP00007.
		/// </summary>
		private const string BASEREGISTRY = @"SOFTWARE\DalleTra\TLPP";
		#endregion

		#region Dispose

		/// <summary>
		/// Releases the designer container only on explicit disposal; on the finalizer path
		/// (disposing false) managed members are left alone before the base class cleans up.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#endregion 

		#region Initation

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		// Variables for thread control
		private bool TLPPServiceStopRequest;
		private Thread threadMainTLPPThread;
		/// <summary>
		/// -1 means no descent is pending; otherwise it holds the lowest level requested through
		/// requestedRunLevelDown, and goUpToRunLevel will not climb while it is set.
		/// </summary>
		private static short threadRequestedRunLevel = -1;
		/// <summary>
		/// Public and static so other components can read the level; it is changed only by
		/// goUpToRunLevel and goDownToRunLevel, which are serialized by their Synchronized
		/// attribute.
		/// </summary>
		public static short currentRunLevel = 0;
		private Thread threadConfigClientLoop;
		private Thread threadOneMinuteTimer;
		private Thread threadDataClientLoop;
		private Thread threadEventReceiverClientUDP;
		private Thread threadEventReceiverClientTCP;
		private Thread threadEventFilterLoop;
		private Thread threadEventRescue;

		// Objects needed fo thread control
		ConfigNetworkClient objectConfigClientLoop = new ConfigNetworkClient();
		/// <summary>
		/// Each worker object is created once and lives for the whole service lifetime; only its
		/// Thread is recreated on each start, so the object's running and stop flags carry over
		/// between restarts.
		/// </summary>
		StatisticTimer objectOneMinuteTimer = new StatisticTimer();
		DataNetworkClient objectDataClientLoop = new DataNetworkClient();
		EventReceiverUDP objectEventReceiverUDP = new EventReceiverUDP();
		EventReceiverTCP objectEventReceiverTCP = new EventReceiverTCP();
		FilterThread objectEventFilterThread = new FilterThread();
		EventRescue objectEventRescue = new EventRescue();

		// Thread control flags
		private static bool goDownToRunLevelIsOngoing = false;        

		public TLPP()
		{

			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Only stop and shutdown are accepted, so the service control manager calls OnStop and
		/// OnShutdown but never pause or power handlers; AutoLog makes the base class write start
		/// and stop entries to the event log.
		/// </summary>
		private void InitializeComponent()
		{
		
			this.AutoLog = true;

			this.CanHandlePowerEvent = false;
			this.CanPauseAndContinue = false;
			this.CanShutdown = true;
			this.CanStop = true;
			this.ServiceName = "DalleTra TLPP";
			
		}
		#endregion

		#region Service Control Start, Stop & Shutdown

		/// <summary>
		/// Returns to the service control manager quickly because the real work runs on
		/// threadMainTLPPThread.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			startingTLPPThreads();
		}

		protected override void OnStop()
		{
			stoppingTLPPThreads();
		}

		/// <summary>
		/// System shutdown uses the same teardown as a normal stop.
		/// </summary>
		protected override void OnShutdown()
		{
			stoppingTLPPThreads();
		}

		/// <summary>
		/// Any failure here is only logged and OnStart returns normally, so the service is reported
		/// as started even when no worker thread was launched.
		/// </summary>
		private void startingTLPPThreads() {
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "TLPP startup requested. ");
			try
			{
				if (readProperiesFromLocalConfigFile())
				{
					TLPPServiceStopRequest = false;
					// Setting the default ip-adress for the UDP Socket
					TLPPProperties.LocalIP = IPAddress.Parse("127.0.0.1");
					// Overwrites the loopback default with the first address the host-name lookup
					// returns; if the lookup throws, the catch below logs it and the main thread
					// is never started.
					TLPPProperties.LocalIP = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName())[0];
					// Port 0 lets the operating system pick a free port when the endpoint is
					// bound.
					TLPPProperties.EndPoint = new IPEndPoint(TLPPProperties.LocalIP, 0);
					// Write Properties to registry
					writeProperiesToRegistry("TLPP" + TLPPProperties.TLPPId.ToString("D5"));
				
					threadMainTLPPThread = new Thread(this.workingThreadLoop);
					threadMainTLPPThread.Start();
				}
				else
				{
					Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Service was not able to retrieve configuration from config file, start aborted.");
				}
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error starting main thread! " + ex.Message);
			}
		}

		/// <summary>
		/// Order matters here. The stop flag is set first so that the loops in goUpToRunLevel and
		/// workingThreadLoop end and give up the synchronized lock. The one-second pause then lets
		/// the main loop, which polls every 500 ms, notice the flag before the descent to level 0
		/// runs on this thread.
		/// </summary>
		private void stoppingTLPPThreads()
		{
			Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.TLPP, "TLPP shutdown requested.");
			TLPPServiceStopRequest = true;
			Thread.Sleep(1000);
			goDownToRunLevel(0);
			// After the descent, the main thread gets two more seconds to leave its loop before it
			// is aborted; if start failed and the thread was never created, the null reference is
			// swallowed by the empty catch.
			Thread.Sleep(2000);
			try
			{
				threadMainTLPPThread.Abort();
			}
			catch 
			{}
		}
		#endregion

		#region Service Control Threads

		/// <summary>
		/// Resets the per-minute counters and status flags once, then on every pass either climbs
		/// toward level 5, carries out a pending descent, or goes down to 0 once a stop is
		/// requested.
		/// </summary>
		private void workingThreadLoop()
		{
			// Reset statistic info
			TLPPProperties.LogErrorCountPerMinute = 0;
			TLPPProperties.LogWarningCountPerMinute = 0;
			TLPPProperties.LogMessageCountPerMinute = 0;
			TLPPProperties.eventRescueMode = false;
			TLPPProperties.lostDataConnectionToTM = false;
			// This fixed timestamp serves as the "nothing received yet" marker; level 2 of
			// goUpToRunLevel waits until receivedLastConfig differs from the same value.
			TLPPProperties.receivedLastFilterDef = DateTime.Parse("01-01-2000 00:00:00");
			TLPPProperties.ddosDetected = false;
			TLPPProperties.LogErrorCountToDBPerMinute = 0;
			TLPPProperties.LogErrorCountToEventLogPerMinute = 0;  // Only Fatal
			prepareDNSNamesCache();
            Logging.initializeEventLog();

			while(!TLPPServiceStopRequest)
			{
				// Go up to working run level (5), if we are not already on this level and not in shutdown mode nor shutdown mode is ongoing.
				if (currentRunLevel < 5 && !goDownToRunLevelIsOngoing && !TLPPServiceStopRequest)
				{
					goUpToRunLevel(5);
				}

				if (goDownToRunLevelIsOngoing && !TLPPServiceStopRequest)
				{
					// goDownToRunLevel clears the ongoing flag itself; resetting the requested
					// level to -1 here is what lets goUpToRunLevel climb again on the next pass.
					goDownToRunLevel(threadRequestedRunLevel);
					threadRequestedRunLevel = -1;
				}

				if (TLPPServiceStopRequest)
				{
					goDownToRunLevel(0);
				}

				// Waits up to 120 × 500 ms = 60 s between passes, but wakes within half a second
				// when a stop or a descent request arrives.
				for (int i=0; i<120; i++)
				{
					if (TLPPServiceStopRequest || goDownToRunLevelIsOngoing)
						break;
					Thread.Sleep(500);
				}
			}
		}

		#endregion

		#region Properies Read from File or Registry
		/// <summary>
		/// This routine reads the TLPP parameters from the services properties.
		/// Keep service configuration in one place: TLPP.Exe.Config
		/// </summary>
		/// <returns>true if routine was succesful</returns>
		private bool readProperiesFromLocalConfigFile()
		{
			// A missing TMDestinationIP makes IPAddress.Parse throw, and a missing password makes
			// ToString throw on null; both end in the outer catch and return false. A missing
			// TMConfigPort or TLPPId converts to 0 and is rejected by the check further down.
			bool result;
			
			try
			{
				TLPPProperties.TMDestinationIP = IPAddress.Parse(ConfigurationSettings.AppSettings["TMDestinationIP"]);
				TLPPProperties.TMConfigPort = Convert.ToInt32(ConfigurationSettings.AppSettings["TMConfigPort"]);

				TLPPProperties.TLPPId = Convert.ToInt32(ConfigurationSettings.AppSettings["TLPPId"]);
				TLPPProperties.TLPPCommunicationPassword = ConfigurationSettings.AppSettings["TLPPCommunicationPassword"].ToString();
				short debug = Convert.ToInt16(ConfigurationSettings.AppSettings["Debug"]);
				// Debug packs two levels: the low three bits go to the event log and the remaining
				// value to the database. For example, Debug=21 gives an event-log level of 21&7=5
				// and a database level of 21/8=2.
				TLPPProperties.DebugLevelToEventLog = (short) (debug & 7);
				TLPPProperties.DebugLevelToDatabase = (short) (debug / 8);

				// Check for support settings
				string support = "";
				try 
				{
					// A missing Support key makes ToString throw on null; the empty catch leaves
					// support empty, which disables every support option.
					support = ConfigurationSettings.AppSettings["Support"].ToString();
				}
				catch
				{}
				// This is a substring match, so noRescue may appear anywhere inside a longer
				// option string.
				if (support.Contains("noRescue"))
				{
					TLPPProperties.support_noRescue = true;
					Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TLPPModuleNames.TLPP, "Secial support option \"noRescue\" enabled!");
				}
				else
				{
					TLPPProperties.support_noRescue = false;
				}

				// Check which service interface we should bind to.
				try
				{
					string interfaceBindTo = ConfigurationSettings.AppSettings["InterfaceBindTo"];
					interfaceBindTo = interfaceBindTo.Trim();
					if (interfaceBindTo == "localhost")
						interfaceBindTo = "127.0.0.1";
					TLPPProperties.InterfaceBindTo = IPAddress.Parse(interfaceBindTo);
				}
				catch
				{
					TLPPProperties.InterfaceBindTo = IPAddress.Parse("0.0.0.0");
				}

				// Only port and id are range-checked, and both must be positive for the start to
				// go ahead.
				if (TLPPProperties.TMConfigPort > 0 && TLPPProperties.TLPPId > 0)
				{
					Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.TLPP,
						"Succesfully read config file:\n\r" +
						" - Connection String: " + TLPPProperties.TMDestinationIP +
						"\n\r - TM Config Port: " + TLPPProperties.TMConfigPort.ToString() +
						"\n\r - TLPP ID: " + TLPPProperties.TLPPId.ToString() +
						"\n\r - TLPP Password: " + "********" +
						"\n\r - Bind Services to Interface: " + TLPPProperties.InterfaceBindTo +
						"\n\r - Debug Level to EventLog: " + TLPPProperties.DebugLevelToEventLog.ToString() + " (0-7)" +
						"\n\r - Debug Level to SQL Table: " + TLPPProperties.DebugLevelToDatabase.ToString() + " (0-7)" + "\n\r");
					result = true;
				}
				else
				{
					Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error wrong parameter in config file at! Parameter TMConfigPort and TLPPId needs to be greater 0.");
					result = false;
				}
			}
			catch(Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Critical, Logging.TLPPModuleNames.TLPP, "Error reading config file: " + ex.Message);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Writing the config to the registry, only when logging to the event log is enabled.
		/// </summary>
		/// <param name="keyTLPP">The key TLPPx, eg TLPP00001</param>
		private void writeProperiesToRegistry(string keyTLPP)
		{
			// Mirroring is skipped entirely when the event-log debug level is 0. Each key level is
			// checked and created in turn, and the values are written only when both the company
			// key and the per-id key exist.
			if(TLPPProperties.DebugLevelToEventLog != 0)
			{
				if (RegistryOperation.testIfKeyExistsAndCreate(BASEKEYGROUP, "DalleTra") == true)
				{
					if (RegistryOperation.testIfKeyExistsAndCreate(BASEKEYCOMPANY, keyTLPP) == true)
					{
						try
						{
							// Write TLPP-Properies into Keys

							 string registryKeyName = BASEREGISTRY + TLPPProperties.TLPPId.ToString("D5");

							 RegistryOperation.SendToRegistryKey(registryKeyName, "TMDestinationIP", Convert.ToString(TLPPProperties.TMDestinationIP));
							 RegistryOperation.SendToRegistryKey(registryKeyName, "TMConfigPort", TLPPProperties.TMConfigPort);
							 RegistryOperation.SendToRegistryKey(registryKeyName, "TLPPId", TLPPProperties.TLPPId);
							 RegistryOperation.SendToRegistryKey(registryKeyName, "TLPPCommunicationPassword", Convert.ToString(TLPPProperties.TLPPCommunicationPassword));
							 RegistryOperation.SendToRegistryKey(registryKeyName, "InterfaceBindTo", Convert.ToString(TLPPProperties.InterfaceBindTo));
							 RegistryOperation.SendToRegistryKey(registryKeyName, "DebugLevel", TLPPProperties.DebugLevelToEventLog);
							 RegistryOperation.SendToRegistryKey(registryKeyName, "DebugLevel", TLPPProperties.DebugLevelToDatabase);
						}
						catch (Exception ex)
						{
							Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in writing properties to registry: " + ex.Message);
						}
					}
				}
			}
		}
		#endregion
		
		#region Run Level Control

		// run levels as goUpToRunLevel describes them
		public static class RunLevel
		{
			/// <summary>
			/// Named values for levels 0 and 3 of the scheme described at goUpToRunLevel.
			/// </summary>
			public const short LossyStartup = 0;
			public const short GettingTLPPConfig = 3;
		}

		/// <summary>
		/// A new request replaces a pending one only when it is lower, so the deepest level asked
		/// for wins. For example, with 3 pending, a request for 1 gives 1, and a later request for
		/// 4 is ignored. workingThreadLoop picks the request up within half a second.
		/// </summary>
		public static void requestedRunLevelDown(short levelDownTo)
		{
			if (threadRequestedRunLevel == -1)
			{
				threadRequestedRunLevel = levelDownTo;
				goDownToRunLevelIsOngoing = true;
			}
			else
			{
				if (threadRequestedRunLevel > levelDownTo)
				{
					threadRequestedRunLevel = levelDownTo;
					goDownToRunLevelIsOngoing = true;
				}
			}
		}

		/// Go up step by step of the run levels until requested runlevel is reached.
		/// Take a look at the Run Level Concept document. Due dependencies we interlace the run level numbers of the components.
		/// TLPPNet
		//
		//  5	working
		//		Start DataClientLoop 
        //      pings WebApp
		//
		//  4	Start EventReceiverClientLoop UDP + TCP (Buffer up to 16384 messges)
		//
		//  3	Start configClientLoop   
		//		Will wait up to 120 sec for receiving TLPP Config. if success then go to (5)       
		//
		//  2   Restart eventFilter
		//      Filter loaded from TM. If filter is updated TLPP requests TM and the filter will be updated within 3 minutes!!!
		//
		//  1	statisticTimer - Controls out statistics
		//      Start EventRescue
		//
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void goUpToRunLevel(int requestedRunLevel)
		{

			// Synchronized locks on the instance, so this method and goDownToRunLevel never
			// interleave. The loop advances at most one level per pass and stops as soon as a stop
			// or descent request appears, which is what lets a waiting goDownToRunLevel get the
			// lock.
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control requested up from " + currentRunLevel.ToString() + " to " + requestedRunLevel.ToString());
			while (currentRunLevel < requestedRunLevel && TLPPServiceStopRequest==false && threadRequestedRunLevel == -1 && goDownToRunLevelIsOngoing == false)
			{
				switch (currentRunLevel)
				{
					// Going from 0 to 1 needs both the statistics timer and the event filter.
					// After 100 ms both are checked again, and the level rises only when both
					// report running; otherwise the next pass retries.
					case 0:
						if (runLevelControlOneMinuteTimer("status") != "running")
							runLevelControlOneMinuteTimer("start");
						if (runLevelControlEventFilter("status") != "running")
							runLevelControlEventFilter("start");
						Thread.Sleep(100);
						if (runLevelControlOneMinuteTimer("status") == "running" && runLevelControlEventFilter("status") == "running")
							currentRunLevel = (short)(currentRunLevel + 1);
						break;
					// The rescue worker is started on one pass, and the level rises on a later
					// pass once its status reads running.
					case 1:
						if (runLevelControlEventRescue("status") != "running")
						{
							runLevelControlEventRescue("start");
						}
						else
						{
							currentRunLevel = (short)(currentRunLevel + 1);
						}
						break;
					case 2:
						if (runLevelControlConfigClientLoop("status") != "running")
						{
							// Resetting both timestamps to the marker before the start means only
							// a configuration received by this new client can end the wait below.
							TLPPProperties.receivedLastFilterDef = DateTime.Parse("01-01-2000 00:00:00");
							TLPPProperties.receivedLastConfig = DateTime.Parse("01-01-2000 00:00:00");
							runLevelControlConfigClientLoop("start");
						}
						int i = 0;
						while (TLPPServiceStopRequest == false && threadRequestedRunLevel == -1)
						{
							Thread.Sleep(500);
							i++;
							// Any value other than the marker means a configuration arrived. 240
							// polls of 500 ms limit the wait to 120 s, after which the client is
							// stopped and the outer loop starts it again on its next pass.
							if (TLPPProperties.receivedLastConfig.CompareTo(DateTime.Parse("01-01-2000 00:00:00")) != 0)
							{
								currentRunLevel = (short)(currentRunLevel + 1);
								break;
							}
							else if (i >= 240) // 240 * 500ms = 120sec.
							{
								runLevelControlConfigClientLoop("stop");
								break;
							}
						}
						break;
					case 3:
						// Only start receiving events while fewer than 16k messages are buffered.
						if (TLPPProperties.IncomingEventBuffer.Count < 16384)
						{
							// As at level 1, the receivers are started on one pass, and the level
							// rises on a later pass once their status reads running.
							if (runLevelControlEventReveiverClientLoop("status") != "running")
							{
								runLevelControlEventReveiverClientLoop("start");
							}
							else
							{
								currentRunLevel = (short)(currentRunLevel + 1);
							}
						}
						// With 16384 or more buffered events nothing changes here, so the outer
						// loop checks again after its 100 ms sleep until the buffer drains.
						break;
					case 4:
						int ctr;
						// Up to four attempts are made, 500 ms apart. The level rises only when
						// the data client is running and authenticated with the TM, and reaching
						// level 5 clears the rescue pre-alert flag that goDownToRunLevel sets when
						// it leaves level 5.
						for (ctr = 0; ctr <= 3 && TLPPServiceStopRequest == false && threadRequestedRunLevel == -1; ctr++)
						{
							if (runLevelControlDataClientLoop("status") != "running")
							{
								runLevelControlDataClientLoop("start");
							}
							else
							{
								if (objectDataClientLoop.isAuthenticatedWithTM == true)
								{
									objectEventRescue.StopThreadEventRescueLoopPreAlert = false;                                                                                            
									currentRunLevel = (short)(currentRunLevel + 1);
									break;
								}
								else if (ctr == 3)  // Check Connection for around 2 minutes.
								{
									// If the fourth attempt still finds the client
									// unauthenticated, the client is stopped and the climb pauses
									// for up to 120 × 500 ms = 60 s. The pause ends early on a
									// stop or descent request, and then the outer loop starts the
									// client again.
									runLevelControlDataClientLoop("stop");
									for (int k = 0; k < 120; k++)
									{
										Thread.Sleep(500);
										if (TLPPServiceStopRequest == true || threadRequestedRunLevel != -1)
											break;
									}
									break;
								}
							}
							Thread.Sleep(500);
						}
						break;
					// case 5 ready, its the working state and Threads need to be stopped manually
				}
				Thread.Sleep(100);
				Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level now is " + currentRunLevel.ToString() + ", timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		private void goDownToRunLevel(int requestedRunLevel)
		{
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control requested down from " + currentRunLevel.ToString() + " to " + requestedRunLevel.ToString());
			// A level below 4 is raised by one first, so the component for the next level, which
			// may already be running before the counter moved up, is stopped too. For example, at
			// level 2 the config client may be running while it waits for its configuration, so
			// the descent starts at case 3.
			if (currentRunLevel < 4)
				currentRunLevel++;
			while (currentRunLevel > requestedRunLevel)
			{
				switch (currentRunLevel)
				{
					case 5:
						// Before the data client is stopped, the rescue worker gets the pre-alert
						// flag and five seconds' notice.
						objectEventRescue.StopThreadEventRescueLoopPreAlert = true;
						Thread.Sleep(5000);
						if (runLevelControlDataClientLoop("stop") == "ok")
							currentRunLevel--;
						break;
					case 4:
						if (runLevelControlEventReveiverClientLoop("stop") == "ok")
							currentRunLevel--;
						break;
					case 3:
						if (runLevelControlConfigClientLoop("stop") == "ok")
							currentRunLevel--;
						break;
					case 2: // TLPP only
						// Both stops must return ok in the same pass; otherwise the level stays
						// where it is and this case runs again after 100 ms.
						if (runLevelControlOneMinuteTimer("stop") == "ok" && runLevelControlEventFilter("stop") == "ok")
							currentRunLevel--;
						break;
					case 1:
						// Sending all buffered messages to the TM.
						if (TLPPProperties.OutgoingEventBuffer.Count > 0)
						{
							// Rescue mode is switched on while the outgoing buffer drains, and the
							// wait is capped: ctr counts down from 55 once per second, so at most
							// 55 s pass before the rescue worker is stopped, whatever is still
							// buffered.
							TLPPProperties.eventRescueMode = true;

							int ctr = 55;
							while (TLPPProperties.OutgoingEventBuffer.Count > 0)
							{
								Thread.Sleep(1000);
								ctr--;
								if (ctr == 0)
									break;
							}
						}
						if (runLevelControlEventRescue("stop") == "ok")
							currentRunLevel--;
						break;
					// A level above 5 or any other unmatched value resets to 0, which ends the
					// loop.
					default:
						Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.TLPP, "Run level was not 1-4, it was " + currentRunLevel.ToString());
                        currentRunLevel = 0;
						break;
				}
				Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level now is " + currentRunLevel.ToString());
				Thread.Sleep(100);
			}
			// Clearing the flag lets workingThreadLoop resume climbing on its next pass.
			goDownToRunLevelIsOngoing = false;
		}

		// Thread tools
		private string runLevelControlOneMinuteTimer(string command)
		{
			// Every runLevelControl helper follows the same string protocol. start returns ok or
			// error after a short settling delay. stop returns ok once the thread has been asked
			// to end and aborted. status returns running or stopped. Any other command returns an
			// empty string, and an unexpected exception returns error.
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for OneMinuteTimer entered with parameter  \"" + command + "\".");

			string retVal;
			try
			{
				switch (command)
				{
					case "start":
						// A new Thread is created only when the worker reports that it is not
						// running, so repeated starts do not launch a second timer loop; the stop
						// flag left set by an earlier stop is cleared before Start.
						if (objectOneMinuteTimer.isRunningThreadOneMinuteTimer == false)
						{
							threadOneMinuteTimer = new Thread(objectOneMinuteTimer.startOneMinuteTimer);
							objectOneMinuteTimer.StopThreadOneMinuteTimer = false;
							threadOneMinuteTimer.Start();
						}
						Thread.Sleep(500);
						if (objectOneMinuteTimer.isRunningThreadOneMinuteTimer == true)
							retVal = "ok";
						else
							retVal = "error";
						break;
					case "stop":
						// The stop sets the flag, waits 500 ms, calls the timer's own stop, then
						// polls ten times at 100 ms before aborting. A failure in any of these
						// steps still reports ok, so goDownToRunLevel can move on.
						objectOneMinuteTimer.StopThreadOneMinuteTimer = true;
						Thread.Sleep(500);
						try
						{
							objectOneMinuteTimer.stopOneMinuteTimer();
							int ctr;
							for (ctr = 0; ctr < 10; ctr++)
							{
								Thread.Sleep(100);
								if (objectOneMinuteTimer.isRunningThreadOneMinuteTimer == false)
									break;
							}
							try
							{
								threadOneMinuteTimer.Abort();
							}
							catch
							{}
							retVal = "ok";
						}
						catch
						{
							retVal = "ok";
						}
						break;
					case "status":
						if (objectOneMinuteTimer.isRunningThreadOneMinuteTimer == true)
							retVal = "running";
						else
							retVal = "stopped";
						break;
					default:
						retVal = "";
						break;
				}
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in run level contol for OneMinuteTimer: " + ex.ToString());
				retVal = "error";
			}
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for OneMinuteTimer finished with result \"" + retVal + "\".");
			return retVal;
		}

		private string runLevelControlEventFilter(string command)
		{
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for EventFilter entered with parameter \"" + command + "\".");

			string retVal;
			try
			{
				switch (command)
				{
					case "start":
						if (objectEventFilterThread.isRunningThreadEventFilter == false)
						{
							threadEventFilterLoop = new Thread(objectEventFilterThread.startThreadFilterLoop);
							objectEventFilterThread.StopThreadEventFilter = false;
							threadEventFilterLoop.Start();
						}
						// The filter gets a full second to report running before the result is
						// read.
						Thread.Sleep(1000);
						if (objectEventFilterThread.isRunningThreadEventFilter == true)
							retVal = "ok";
						else
							retVal = "error";
						break;
					case "stop":
						// Waits at most 4 × 500 ms = 2 s for the loop to end by itself, then
						// aborts it; because the abort sits in an empty catch, a thread that was
						// never created still returns ok.
						objectEventFilterThread.StopThreadEventFilter = true;
						int ctr;
						for (ctr = 0; ctr < 4; ctr++)
						{
							Thread.Sleep(500);
							if (objectEventFilterThread.isRunningThreadEventFilter == false)
								break;
						}
						try
						{
							threadEventFilterLoop.Abort();
						}
						catch
						{}
						retVal = "ok";
						break;
					case "status":
						if (objectEventFilterThread.isRunningThreadEventFilter == true)
							retVal = "running";
						else
							retVal = "stopped";
						break;
					default:
						retVal = "";
						break;
				}
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in run level contol for EventFilter: " + ex.ToString());
				retVal = "error";
			}
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for EventFilter finished with result \"" + retVal + "\".");
			return retVal;
		}

		private string runLevelControlConfigClientLoop(string command)
		{
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for ConfigClientLoop entered with parameter \"" + command + "\".");

			string retVal;
			try
			{
				switch (command)
				{
					case "start":
						// Unlike the other workers, no stop flag is cleared before starting;
						// stopping goes through stopThreadConfigClientLoop instead.
						if (objectConfigClientLoop.isRunningThreadConfigClientLoop == false)
						{
							threadConfigClientLoop = new Thread(objectConfigClientLoop.startThreadConfigClientLoop);
							threadConfigClientLoop.Start();
						}
						Thread.Sleep(1000);
						if (objectConfigClientLoop.isRunningThreadConfigClientLoop == true)
							retVal = "ok";
						else
							retVal = "error";
						break;
					case "stop":
						try
						{
							// If the stop call or the abort throws, for example because the thread
							// was never created, the catch still reports ok.
							objectConfigClientLoop.stopThreadConfigClientLoop();
							int ctr;
							for (ctr = 0; ctr < 4; ctr++)
							{
								Thread.Sleep(500);
								if (objectConfigClientLoop.isRunningThreadConfigClientLoop == false)
									break;
							}
							threadConfigClientLoop.Abort();
							retVal = "ok";
						}
						catch
						{
							retVal = "ok";
						}
						break;
					case "status":
						if (objectConfigClientLoop.isRunningThreadConfigClientLoop == true)
							retVal = "running";
						else
							retVal = "stopped";
						break;
					default:
						retVal = "";
						break;
				}
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in run level contol for ConfigClientLoop: " + ex.ToString());
				retVal = "error";
			}
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for ConfigClientLoop finished with result \"" + retVal + "\".");
			return retVal;
		}

		private string runLevelControlDataClientLoop(string command)
		{
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for DataClientLoop entered with parameter \"" + command + "\".");

			string retVal;
			try
			{
				switch (command)
				{
					case "start":
						if (objectDataClientLoop.isRunningThreadDataClientLoop == false)
						{
							threadDataClientLoop = new Thread(objectDataClientLoop.startThreadDataClientLoop);
							objectDataClientLoop.StopThreadDataClientLoop = false;
							threadDataClientLoop.Start();
						}
						Thread.Sleep(1000);
						if (objectDataClientLoop.isRunningThreadDataClientLoop == true)
							retVal = "ok";
						else
							retVal = "error";
						break;
					case "stop":
						// The same 2 s grace period as the other workers applies before the abort.
						objectDataClientLoop.StopThreadDataClientLoop = true;
						int ctr;
                        
						for (ctr = 0; ctr < 4; ctr++)
						{
							Thread.Sleep(500);
							if (objectDataClientLoop.isRunningThreadDataClientLoop == false)
								break;
						}

						try
						{
							threadDataClientLoop.Abort();
						}
						catch
						{
                           // the thread will be closed after the code... no abort needed. 
                           Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.TLPP, "Antwort: Thread wird geschlossen nach letzter code zeile, abort=war nicht nötig" );
						}
						retVal = "ok";
						break;
					case "status":
						if (objectDataClientLoop.isRunningThreadDataClientLoop == true)
							retVal = "running";
						else
							retVal = "stopped";
						break;
					default:
						retVal = "";
						break;
				}
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in run level contol for DataClientLoop: " + ex.ToString());
				retVal = "error";
			}
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for DataClientLoop finished with result \"" + retVal + "\".");
			return retVal;
		}

		private string runLevelControlEventReveiverClientLoop(string command)
		{
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for EventReveiverClientLoop entered with parameter \"" + command + "\".");

			string retVal;
			try
			{
				switch (command)
				{
					case "start":
						// Only protocols enabled in TLPPProperties are started; with both disabled
						// nothing starts and the result stays error.
						if (TLPPProperties.TLPPudpActive == true)
						{
							if (objectEventReceiverUDP.isRunningThreadEventReceiverClient == false)
							{
								threadEventReceiverClientUDP = new Thread(objectEventReceiverUDP.startThreadServerUPDMesssagesLoop);
								objectEventReceiverUDP.StopThreadEventReceiverClient = false;
								threadEventReceiverClientUDP.Start();
							}
						}
						if (TLPPProperties.TLPPtcpActive == true)
						{
							if (objectEventReceiverTCP.isRunningThreadEventReceiverClient == false)
							{
								threadEventReceiverClientTCP = new Thread(objectEventReceiverTCP.startThreadServerTCPMesssagesLoop);
								objectEventReceiverTCP.StopThreadEventReceiverClient = false;
								threadEventReceiverClientTCP.Start();
							}
						}
						Thread.Sleep(1000);
						// ok means at least one enabled receiver reports running, not necessarily
						// both.
						retVal = "error";
						if (TLPPProperties.TLPPudpActive == true && objectEventReceiverUDP.isRunningThreadEventReceiverClient == true)
							retVal = "ok";
						if (TLPPProperties.TLPPtcpActive == true && objectEventReceiverTCP.isRunningThreadEventReceiverClient == true)
							retVal = "ok";
						break;
					case "stop":
						// determine if thread has stopped
						if (TLPPProperties.TLPPudpActive == true)
						{
							// Each enabled receiver gets up to 2 s to stop, so with both enabled a
							// full stop can take about 4 s before the aborts.
							objectEventReceiverUDP.StopThreadEventReceiverClient = true;
							int ctr;
							for (ctr = 0; ctr < 4; ctr++)
							{
								Thread.Sleep(500);
								if (objectEventReceiverUDP.isRunningThreadEventReceiverClient == false)
									break;
							}
						}
						if (TLPPProperties.TLPPtcpActive == true)
						{
							objectEventReceiverTCP.StopThreadEventReceiverClient = true;
							int ctr;
							for (ctr = 0; ctr < 4; ctr++)
							{
								Thread.Sleep(500);
								if (objectEventReceiverTCP.isRunningThreadEventReceiverClient == false)
									break;
							}
						}
						try
						{
							if (TLPPProperties.TLPPudpActive == true)
								threadEventReceiverClientUDP.Abort();
						}
						catch
						{}
						try
						{
							if (TLPPProperties.TLPPtcpActive == true)
								threadEventReceiverClientTCP.Abort();
						}
						catch
						{}
						retVal = "ok";
						break;
					case "status":
						// status reads running when any enabled receiver runs, which matches how
						// start judges success.
						retVal = "stopped";
						if (TLPPProperties.TLPPudpActive == true && objectEventReceiverUDP.isRunningThreadEventReceiverClient == true)
							retVal = "running";
						if (TLPPProperties.TLPPtcpActive == true && objectEventReceiverTCP.isRunningThreadEventReceiverClient == true)
							retVal = "running";
						break;
					default:
						retVal = "";
						break;
				}
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in run level contol for EventReveiverClientLoop: " + ex.ToString());
				retVal = "error";
			}
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for EventReveiverClientLoop finished with result \"" + retVal + "\".");
			return retVal;
		}

		private string runLevelControlEventRescue(string command)
		{ 
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for RescueSystem entered with parameter \"" + command + "\".");

			string retVal;
			try
			{
				switch (command)
				{
					case "start":
						if (objectEventRescue.isRunningThreadEventRescue == false)
						{
							threadEventRescue = new Thread(objectEventRescue.startThreadEventRescueLoop);
							// Naming the thread makes it easy to identify in debuggers and dumps.
							threadEventRescue.Name = "threadEventRescue";
							objectEventRescue.StopThreadEventRescueLoop = false;
							threadEventRescue.Start();
						}

						Thread.Sleep(1000);
						if (objectEventRescue.isRunningThreadEventRescue == true)
							retVal = "ok";
						else
							retVal = "error";
						break;
					case "stop":
						objectEventRescue.StopThreadEventRescueLoop = true;
						int ctr;
						// The rescue worker gets the longest grace period, up to 20 × 500 ms = 10
						// s, before it is aborted.
						for (ctr = 0; ctr < 20; ctr++)
						{
							Thread.Sleep(500);
							if (objectEventRescue.isRunningThreadEventRescue == false)
								break;
						}
						try
						{
							threadEventRescue.Abort();
						}
						catch
						{

						}
						retVal = "ok";
						break;
					case "status":
						if (objectEventRescue.isRunningThreadEventRescue == true)
							retVal = "running";
						else
							retVal = "stopped";
						break;
					default:
						retVal = "";
						break;
				}
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in run level contol for EventRescue: " + ex.ToString());
				retVal = "error";
			}
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.TLPP, "Run level control for EventRescue finished with result \"" + retVal + "\".");
			return retVal;
		}
		#endregion

		#region Other Tools
		/// <summary>
		/// Lets other components stop the whole service: after a 2 s pause it asks the service
		/// control manager to stop this service by its name, which in turn runs OnStop and the
		/// normal teardown.
		/// </summary>
		public static void initiateStopOfTLPPService()
		{
			ServiceController sc = new ServiceController("DalleTra TLPP");
                 
			if (sc.ServiceName == "DalleTra TLPP")
			{
				Thread.Sleep(2000);
				sc.Stop();
			}
		}
        
		/// <summary>
		/// Builds an empty 512-slot DNS cache. Slot 0 is preset to localhost, its address is
		/// registered in the sorted index under key 0, and the count of 1 records that one entry is
		/// filled.
		/// </summary>
		private static void prepareDNSNamesCache()
		{
			try
			{
				TLPPProperties.DNSNamesInfo = new DefinitionHostInfoList.HostInfoObject[512];
				TLPPProperties.DNSNamesCacheIndex = new SortedList();

				TLPPProperties.DNSNamesCacheIndex.Add(0, "127.0.0.1");
				TLPPProperties.DNSNamesInfo[0] = new DefinitionHostInfoList.HostInfoObject();
				TLPPProperties.DNSNamesInfo[0].HostName = "localhost";
				TLPPProperties.DNSNamesInfo[0].DNSName = "localhost";
                TLPPProperties.DNSNamesCacheCount = 1;
			}
			catch (Exception ex)
			{
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.TLPP, "Error in prepare host DNS cache: " + ex.ToString());
			}
		}

		#endregion

	}
}
