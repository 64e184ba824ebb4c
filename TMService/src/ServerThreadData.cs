/*
 * Accepts TCP connections from TLPP clients on AppProperties.TMEventBindToIP and TMEventPort and
 * hands each one to a ServerThreadDataOneTCPSession, which runs its own thread.
 * startThreadDataListenerLoop blocks its caller: it starts the listener and the accept thread,
 * then polls StopThreadDataLoop every 500 ms. Setting that flag from another thread stops the
 * accept thread, asks every session to stop, waits for each one and closes the listener. An error
 * along the way is logged and a run level change is requested.
 */
using System;
using System.Net;
using System.Collections;
using System.Net.Sockets;
using System.Threading;

namespace TMService
{
  class ServerThreadData
  {
    ArrayList threadsData = new ArrayList();

    public bool isRunningThreadData = false;
    public bool StopThreadDataLoop = false;
    /// <summary>
    /// Shared by all sessions: it is raised here on accept and lowered by each session when it
    /// ends.
    /// </summary>
    public static int connectedTLPPs = 0;

    TcpListener ServerData;

    public void startThreadDataListenerLoop()
    {
      Thread listenerThread;

      try
      {
        isRunningThreadData = true;

        // connect to the TL data port
        ServerData = new TcpListener(IPAddress.Parse(AppProperties.TMEventBindToIP), AppProperties.TMEventPort);
        ServerData.Start();

        /* wait for connections for new hosts */
        listenerThread = new Thread(new ThreadStart(RunServerDataListener));
        listenerThread.Name="ServerThreadDataListner";
        listenerThread.Start();

        Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadData, "Server loop for TLPP client data requests started...");

        while (StopThreadDataLoop == false)
        {
          Thread.Sleep(500);
        }

        // if stop signal occured
        // we send signal to each thread so thay can end their job on
        // orderly manner.
        try
        {
          // Any exception from aborting the accept thread is ignored, so the sessions are still
          // stopped.
          listenerThread.Abort();
        }
        catch
        {
        }

        foreach (ServerThreadDataOneTCPSession ThreadData in threadsData)
        {
          ThreadData.stop = true;
          // Waits while the session's worker still reports running; finished sessions stay in the
          // list with running false and pass at once.
          while (ThreadData.running == true)
          {
            Thread.Sleep(500);
          }
        }

        ServerData.Stop();
      }
      catch (Exception e)
      {
        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadData, "Error in server loop for TLPP client data requests: " + e.Message);

        TM.requestedRunLevelDown(7);  // goto run level S, (0..stop, 1..save, 2..single, 4..Runtime, 7..start)
      }

      isRunningThreadData = false;
    }

    private void RunServerDataListener()
    {
      // creates a "thread" for every host-TL connection
      while (true)
      {
        TcpClient connectiondata = ServerData.AcceptTcpClient();

        // A TLPPLimitation of 0 means no limit; with a limit of 3 and 3 sessions counted, the
        // fourth client is closed at once.
        if ((AppProperties.TLPPLimitation == 0) ||
            (ServerThreadData.connectedTLPPs < AppProperties.TLPPLimitation))
        {
          threadsData.Add(new ServerThreadDataOneTCPSession(connectiondata));

          ServerThreadData.connectedTLPPs++;
        }
        else
        {
          Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadData, "Your MegaLog licence does not allow to use more connected TLPPs!");

          connectiondata.Close();
        }
      }
    }
  }
}
