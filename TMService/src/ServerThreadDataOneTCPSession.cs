using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Collections;

namespace TMService
{
  /// <summary>
  /// Handles one TLPP data connection on its own thread. The TLPP authenticates with AUTH:, sends
  /// EVNT: event buffers and HBEA: heartbeats, and ends with ENDC:. Every request is answered with
  /// a 5-byte token.
  /// </summary>
  class ServerThreadDataOneTCPSession
  {
    public bool stop = false;
    public bool running = false;

    TcpClient connection;

    public ServerThreadDataOneTCPSession(TcpClient connection)
    {
      this.connection = connection;
      // The constructor returns at once. running becomes true only once the worker thread starts,
      // so right after construction it can still read false.
      Thread handleConnectionThread = new Thread(new ThreadStart(ServerWorkerThreadData));
      handleConnectionThread.Start();
    }

    /// <summary>
    /// Session loop: it sends CONN:, then serves requests until stop is set, the connection fails
    /// or 90 seconds pass without data. It always closes the socket and decrements connectedTLPPs
    /// on exit.
    /// </summary>
    public void ServerWorkerThreadData()
    {
      // feeder configuration loop
      // there are 1 - n worker threads for TL - TM event data
      String errorMessage = String.Empty;

      Byte[] sendBytes;

      // timer for supervision of dead connections
      DateTime lastRxMessage = DateTime.Now;

      bool pluginEncrytionOn = false;
      bool pluginCompressOn = false;

      int tlppID = 0;

      running = true;
      IPEndPoint remoteEP = null;
      NetworkStream stream = null;
      bool connState = true;
      try
      {
        remoteEP = ((IPEndPoint)connection.Client.RemoteEndPoint);
        // The 500 ms timeouts let a blocked Read return about twice a second, so stop and the idle
        // limit are checked again. Setting stop takes effect within roughly that time.
        connection.ReceiveTimeout = 500;
        connection.SendTimeout = 500;
        stream = connection.GetStream();

        // send the connect pattern
        sendBytes = System.Text.Encoding.ASCII.GetBytes("CONN:");
        // ASCII gives one byte per character, so "CONN:" is exactly 5 bytes. If this fails, the
        // loop is skipped but the cleanup below still runs.
        stream.Write(sendBytes, 0, 5);
      }
      catch
      {
        // the TLPP is gone before the connect pattern: no session, close and count down below
        connState = false;
      }

      // The ReceiveTimeout makes each idle Read throw, which the empty catch swallows.
      // lastRxMessage is then not refreshed, so the session ends after 90 seconds without any
      // received data, even with no explicit close.
      while ((connState == true) && (stop == false) && ((DateTime.Now.Subtract(lastRxMessage)).TotalSeconds < 90))
      {
        try
        {
          // get incoming data 
          byte[] data;
          int bytes;

          // get data from client
          data = new byte[connection.ReceiveBufferSize];
          // Each Read is handled as one complete message, dispatched on its control token. The
          // buffer size is whatever ReceiveBufferSize is at that moment.
          bytes = stream.Read(data, 0, data.Length);
          lastRxMessage = DateTime.Now;

          // A Read that returns 0 bytes means the TLPP closed its side, and the else branch ends
          // the session.
          if (bytes > 0)   // any data received?
          {
            // test the protocol pattern
            String receiveMethod = Common.GetControlToken(data, bytes, 5);

            switch (receiveMethod)
            {
              case "AUTH:":  // authentication
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadData, "Authentication request from TLPP client received (Data Session) " + remoteEP.Address + ":" + remoteEP.Port);

                // get comunication parameters
                // get authentication parameter and test it
                // (TLPPID && Password)
                String RequestedString;

                RequestedString = Common.GetRequestedString(data, bytes);

                // Authentication request
                Hashtable TLPPAuthonticationParameter;

                // premerate XML string
                TLPPAuthonticationParameter = AppProperties.ReadTLPPAuthonticationXml(RequestedString);

                // test (TLPPID && Password)
                string SQLQuerystr = "SELECT * FROM TLPPs WHERE TLPPID = @TLPPID AND TLPPSessionPassword = @Password";

                DataSet ds = new DataSet();
                using (SqlConnection sqlConnection = new SqlConnection(AppProperties.ConnectionString))
                using (SqlCommand sqlCommand = new SqlCommand(SQLQuerystr, sqlConnection))
                {
                  // A missing key becomes DBNull, which compares equal to no row, so the request
                  // ends in DENY:.
                  sqlCommand.Parameters.AddWithValue("@TLPPID", TLPPAuthonticationParameter["TLPPID"] ?? DBNull.Value);
                  sqlCommand.Parameters.AddWithValue("@Password", TLPPAuthonticationParameter["Password"] ?? DBNull.Value);
                  new SqlDataAdapter(sqlCommand).Fill(ds);
                }

                // Exactly one matching row is required. Zero rows or duplicate rows both get
                // DENY:.
                if (ds.Tables[0].Rows.Count == 1)
                {
                  // hash authentication is not implemented, the flag is only validated
                  Boolean.Parse(ds.Tables[0].Rows[0]["TLPPTransmitHashOn"].ToString());

                  // Boolean.Parse throws on values other than True/False. The outer empty catch
                  // swallows that and no reply is sent for this AUTH: request.
                  pluginEncrytionOn = Boolean.Parse(ds.Tables[0].Rows[0]["TLPPTransmitEncrytionOn"].ToString());
                  pluginCompressOn = Boolean.Parse(ds.Tables[0].Rows[0]["TLPPTransmitCompressOn"].ToString());

                  // A nonzero tlppID marks the session as authenticated. It gates EVNT: and the
                  // status cleanup after the loop, so a TLPPID of 0 reads as not authenticated.
                  tlppID = (Int32)ds.Tables[0].Rows[0]["TLPPID"];

                  // build up the xml-configuration for TLPP
                  // via: sessionselect.cs
                  AppProperties.GenerateTLPPInformationXml(ds);

                  Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadData, "New TLPP client authenticated (Data Session) from " + remoteEP.Address + ":" + remoteEP.Port);

                  // sent reply to the client..
                  // we sent an Authentication completed..
                  sendBytes = Common.StringToByte("AUOK:");

                  stream.Write(sendBytes, 0, 5);

                  // Formats the module name with five digits, so tlppID 42 becomes "TLPP00042".
                  Common.UpdateModulTLPPInfo("Up", "TLPP" + tlppID.ToString("D5"));
                  Common.UpdateTLPPStatusInfo("Up", tlppID);
                  Common.ClearTLPPStatictics(tlppID);
                }
                else
                {
                  // we sent an access denied..
                  sendBytes = Common.StringToByte("DENY:");

                  stream.Write(sendBytes, 0, 5);
                }

                // Drops the query rows so that credential rows are not kept for the rest of the
                // session.
                ds.Clear();
                errorMessage = String.Empty;
                break;

              case "EVNT:":  // sending event information to TM
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadData, "Event buffer send request from TLPP client received " + remoteEP.Address + ":" + remoteEP.Port);

                // events only from a TLPP authenticated in this session (AUTH: sets tlppID)
                if (tlppID == 0)
                {
                  // EVNT: before a successful AUTH: ends the session without any reply.
                  stop = true;
                  break;
                }

                Byte[] eventData;

                eventData = Common.GetRequestedBytes(data, bytes);

                try
                {
                  // remaining string is the eventbuffer..
                  String eventDataString = Common.ByteToStringUTF8(eventData);

                  // packet need to be decrypted?
                  if (pluginEncrytionOn == true)
                  {
                    // The order is decrypt first, then decompress. Data that is both encrypted and
                    // compressed must therefore be compressed before it is encrypted.
                    eventDataString = DESEncryption.DecryptString(eventDataString, AppProperties.TMSharedSecret);
                  }

                  // packet need to be decompressed?
                  if (pluginCompressOn == true)
                  {
                    eventDataString = StringCompressor.DecompressString(eventDataString);
                  }

                  Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadData, "TM received msg-string: " + eventDataString);

                  DefinitionEventMessageList.EventMessageObject newLogMessage = new DefinitionEventMessageList.EventMessageObject();

                  // convert event data into EventMessageObject
                  newLogMessage.FromStringToMsg(eventDataString);

                  // When the buffer is full the event is dropped. The 500 ms sleep delays the
                  // EVOK: reply, which slows a sender that waits for it.
                  if (AppProperties.EventBuffer.Count < AppProperties.bufferSizeL)
                  {
                    Boolean isHostSupervisionAllowed = true;

                    // TMHostsObjectIndex 
                    // zum schreiben: TMHostsObject[TMHostsObjectIndex[newLogMessage.syslogHostIP]].TotalSinceMidnight++;
                    // zum lesen: newLogMessage.syslogHostIP;  // = HostIP

                    // find the host index for the host-ip
                    int index = AppProperties.TMHostsObjectIndex.IndexOfValue(newLogMessage.EventHostName);

                    // if new ip send from any host that TM is not know of
                    if (index == -1)
                    {
                      // if within licensed
                      if ((AppProperties.hostLimitation == 0) ||
                          (AppProperties.hostLimitation + 1 >= AppProperties.hostCount))
                      {
                        // create a new statistic block..
                        TimerOneMinute.createNewHostEntryInStatisticBlock(newLogMessage.EventHostName);

                        // read the index of the host with help of the hostobjectindex-array
                        index = AppProperties.TMHostsObjectIndex.IndexOfValue(newLogMessage.EventHostName);

                        // increment global host count indicator for syslog server (one licence pool!)
                        AppProperties.hostCount++;
                      }
                      else
                      {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadData, "Your MegaLog licence does not allow to use more hosts sending syslogs!");

                        isHostSupervisionAllowed = false;
                      }
                    }

                    // update statistics if host supervision is allowed
                    // e.g. licence for host-count not exceeded!
                    if (isHostSupervisionAllowed == true)
                    {
                      // update host (message count) statictics
                      AppProperties.TMHostsObject[index].HostLastContact = (DateTime.UtcNow);
                      // field: Host-IP
                      AppProperties.TMHostsObject[index].TotalSinceMidnight++;

                      // update global statistitics
                      AppProperties.TMStatictics.TMEventsReceivedLastMin++;

                      // update statistitics: host (message count) View per Syslog-Severity
                      switch (newLogMessage.EventLevel)
                      {
                        // A level not listed here counts only in the totals above, not in any
                        // per-severity counter.
                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Debug):
                          AppProperties.TMHostsObject[index].DebugSinceMidnight++;
                          AppProperties.TMStatictics.TMDebugEventsReceivedLastMin++;
                          break;
                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Informational):
                          AppProperties.TMHostsObject[index].InfoSinceMidnight++;
                          AppProperties.TMStatictics.TMInfoEventsReceivedLastMin++;
                          break;

                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Notice):
                          AppProperties.TMHostsObject[index].NoticeSinceMidnight++;
                          AppProperties.TMStatictics.TMNoticeEventsReceivedLastMin++;
                          break;

                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Warning):
                          AppProperties.TMHostsObject[index].WanringSinceMidnight++;
                          AppProperties.TMStatictics.TMWarningEventsReceivedLastMin++;
                          break;

                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Error):
                          AppProperties.TMHostsObject[index].ErrorSinceMidnight++;
                          AppProperties.TMStatictics.TMErrorEventsReceivedLastMin++;
                          break;

                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Critical):
                          AppProperties.TMHostsObject[index].CriticalSinceMidnight++;
                          AppProperties.TMStatictics.TMCriticalEventsReceivedLastMin++;
                          break;

                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Alert):
                          AppProperties.TMHostsObject[index].AlertSinceMidnight++;
                          AppProperties.TMStatictics.TMAlertEventsReceivedLastMin++;
                          break;

                        case ((Int32)DefinitionEventMessageList.eSyslogSeverityTypes.Emergency):
                          AppProperties.TMHostsObject[index].EmergSinceMidnight++;
                          AppProperties.TMStatictics.TMEmergEventsReceivedLastMin++;
                          break;

                      }

                      // write the syslog event message into the eventbuffer
                      AppProperties.EventBuffer.AddMessage(newLogMessage);
                    }
                  }
                  else
                  {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Critical, Logging.TMModuleNames.ServerThreadData, "Error, event buffer over flow! Events receiving faster then storing to DB! Dropping Events!");

                    // wait 500ms / Dieses soll den datenstream von der shelter-comp anhalten
                    Thread.Sleep(500);
                  }

                  // set ringbuffer flag.. (rescue mode)
                  // when the AppPropertie.EventBuffer is almost full with (parsed) events..
                  if (AppProperties.EventBuffer.Count >= 16374)
                  {
                    // Rescue mode is only ever set here and is never cleared in this method.
                    AppProperties.eventRescueMode = true;
                  }
                }
                catch (Exception e)
                {
                  Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.ServerThreadData, "Error processing statistics of incoming events. " + e.Message);
                }

                // we sent the acknowladge of the events..
                sendBytes = new byte[connection.ReceiveBufferSize];

                sendBytes = Common.StringToByte("EVOK:");

                // EVOK: is sent whether the event was stored, dropped because the buffer was full,
                // or failed in processing.
                stream.Write(sendBytes, 0, 5);

                break;

              case "ENDC:":   // connection control
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadData, "TLPP sent connection close request: (Data Session) " + receiveMethod);

                Common.UpdateTLPPStatusInfo("Down", tlppID);

                // clear statistics
                Common.ClearTLPPStatictics(tlppID);

                stop = true;
                break;

              case "HBEA:":
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadData, "TLPP sent heardbeat: " + receiveMethod);

                // we sent the heartbeat acknowledge..
                sendBytes = new byte[connection.ReceiveBufferSize];

                sendBytes = Common.StringToByte("HBOK:");

                stream.Write(sendBytes, 0, 5);

                break;

              // Any unknown token closes the session, so a message that arrived split across two
              // reads also ends it.
              default:
                // undefinied method..
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadData, "Error in application level configuration protocol, tcp connection closed: (Data Session) " + receiveMethod);

                stop = true;
                break;
            }   // switch
          }   // if data received
          else
          {
            // the TLPP closed the connection
            stop = true;
          }
        }
        catch
        { }

        // Short pause between reads when data arrives back to back.
        Thread.Sleep(5);
      }


      // Close everything.
      if (stream != null)
      {
        stream.Close();
      }
      // The counter below is decremented for every session that reaches this point, including ones
      // that failed before CONN: or never authenticated.
      connection.Close();

      // decrease counter
      ServerThreadData.connectedTLPPs--;

      // set module state to down when TLPP is still listed in DB
      if (tlppID != 0)
      {
        // Only authenticated sessions are marked Down here. After ENDC: the Down status and the
        // statistics clear are applied a second time.
        Common.UpdateModulTLPPInfo("Down", "TLPP" + tlppID.ToString("D5"));
        Common.UpdateTLPPStatusInfo("Down", tlppID);

        // clear statistics
        Common.ClearTLPPStatictics(tlppID);
      }

      running = false;
    }
  }
}
