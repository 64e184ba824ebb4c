/*
 * Carries out the actions the service can trigger for an event: sending an e-mail over SMTP,
 * starting an external program, inserting a row into the QVP6 table (with or without a sound
 * number) and forwarding a syslog message over UDP. Each method is static and stands alone,
 * sharing only settings read from AppProperties. Errors while sending, starting or writing are
 * caught inside the methods and written through Logging. A caller sees at most a false return from
 * the QVP6 methods and nothing from the others.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Data.SqlClient;

namespace TMService
{
  class ActionExecute
  {
    // execute an defined action about e-mail sending
    public static void actionSentEMailToUser(String ActionName, string actionFilterName, String Fac, String Prio, String sIP, String MessageText, String EMailRecipent)
    {
      try
      {
        // remove disturbing " " at the end of the string
        EMailRecipent = EMailRecipent.Trim(' ');

        // Only spaces are trimmed, so a recipient made only of spaces counts as empty and is
        // logged as a warning instead of sent; tabs or other whitespace would stay in the address.
        if (EMailRecipent.Length != 0)
        {
          SmtpClient SmtpServer;

          MailMessage mail = new MailMessage();

          mail.From = new MailAddress(AppProperties.SMTPSenderAdr);
          // An address that cannot be parsed throws here and ends up in the catch below as a
          // logged error.
          mail.To.Add(EMailRecipent);

          mail.Subject = "Alert Action from MegaLog TM Service";
          mail.Priority = MailPriority.High;
          mail.IsBodyHtml = false;

          // The body is plain text with CRLF line ends, and both times are taken when the mail is
          // built, not when the event itself happened.
          mail.Body = "Dear Recipient,\r\n\r\n" +
            "The MegaLog TM Service action \"" + ActionName + "\" was triggered by the filter process \"" + actionFilterName + "\" thru the following event and caused this e-mail:\r\n\r\n" +
            "Date/Time (UTC): " + DateTime.UtcNow.ToString() + "\r\n" +
            "Date/Time (local): " + DateTime.Now.ToString() + "\r\n" +
            "Facility: " + Fac + "\r\n" +
            "Prioriity: " + Prio + "\r\n" +
            "Host-IP: " + sIP + "\r\n" +
            "Message: " + MessageText + "\r\n";

          SmtpServer = new SmtpClient(AppProperties.SMTPServerAdr, AppProperties.SMTPServerPort);
          SmtpServer.Credentials = new NetworkCredential(AppProperties.SMTPAuthUsername, AppProperties.SMTPAuthPasswort);
          // the user name and password go only over TLS (STARTTLS); without a user name the mail goes unencrypted
          SmtpServer.EnableSsl = (AppProperties.SMTPAuthUsername.Length > 0);

          // Send blocks until the server accepts the message or fails; a failure only reaches the
          // log below, never the caller.
          SmtpServer.Send(mail);
        }
        else
        {
          Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.Action, "Missing paramter for sending e-mail caused by an action!");
        }
      }
      catch (Exception e)
      {
        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error sending e-mail caused by an action! " + e.Message);
      }
    }

    // execute an defined action about starting a separate program
    public static void actionStartProgam(String Fac, String Prio, String sIP, String MessageText, String startActionProgram)
    {
      string actionProgram;
      string programPath;
      string programParameter;
      int indexOfSpace;

      // remove disturbing " " at the end of the string
      actionProgram = startActionProgram.Trim(' ');

      // When external starts are disabled, nothing is parsed or run, and the check at the end
      // sends a notice to QVP6 instead.
      if (AppProperties.enableExternalProgamsStarts)
      {
        try
        {
          if (actionProgram.Length != 0)
          {
            // The command line is split at the first space: for "run.exe -a  b" the path is
            // "run.exe" and the parameters are "-a  b", so the program path itself can hold no
            // space.
            indexOfSpace = actionProgram.IndexOf(" ");

            if (indexOfSpace < 0)
            {
              programPath = actionProgram;
              programParameter = String.Empty;
            }
            else
            {
              programPath = actionProgram.Substring(0, indexOfSpace);
              programParameter = actionProgram.Substring(indexOfSpace + 1, actionProgram.Length - indexOfSpace - 1);
            }

            // remove disturbing " " at the end of the string
            programParameter = programParameter.Trim(' ');

            programParameter = programParameter.Replace("%p", "X");
            programParameter = programParameter.Replace("%f", "Y");

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.Action, "Starting '" + programPath + "' with parameter:'" + programParameter + "'.");

            // Process.Start returns once the process is launched and does not wait for it to
            // finish; a missing file throws into the catch below.
            Process.Start(programPath, programParameter);
          }
          else
          {
            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.Action, "Missing paramter for starting external program caused by an action!");
          }
        }
        catch (Exception e)
        {
          Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error starting external program caused by an action, " + actionProgram + ": " + e.Message);
        }
      }

      if (AppProperties.enableExternalProgamsStarts == false)
      {
        Common.sendMessageDirectToQVP6("Your MegaLog licence does not allow to start external programs.");
      }
    }

    // execute an defined action about playing a sound in QVP6
    public static Boolean actionPlaySoundOverQVP6(String Fac, String Prio, String sIP, String MessageText, int playActionSound)
    {
      string SQLQuery;
      SqlConnection mscon;
      SqlCommand sqlcmd;
      string emInfoText;

      try
      {
        // build up the SQL query
        SQLQuery = "INSERT INTO QVP6 (QVP6InfoDate, QVP6Acknowlege, QVP6Info, QVP6Sound) VALUES (@QVP6InfoDate, 'false', @QVP6Info, @QVP6Sound)";

        // open connection..
        using (mscon = new SqlConnection())
        {
          // The connection is opened for each call and closed by the using block, also when the
          // method returns from inside it.
          mscon.ConnectionString = AppProperties.ConnectionString;
          mscon.Open();

          // SQL command object
          sqlcmd = new SqlCommand(SQLQuery, mscon);

          // set parameters
          sqlcmd.Parameters.Add("@QVP6InfoDate", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;
          emInfoText = "Play Action Sound (autom. ack!), original message: " + Fac + ", " + Prio + ", " + sIP + ", " + MessageText;
          // Text longer than 2045 characters is cut to 2045 plus "...", so at most 2048 characters
          // reach the NVarChar(2048) parameter; 3000 characters become 2048.
          if (emInfoText.Length > 2045) emInfoText = emInfoText.Substring(0, 2045) + "...";
          sqlcmd.Parameters.Add("@QVP6Info", System.Data.SqlDbType.NVarChar, 2048).Value = emInfoText;
          sqlcmd.Parameters.Add("@QVP6Sound", System.Data.SqlDbType.Int).Value = playActionSound;

          // execute SQL write message command
          if (sqlcmd.ExecuteNonQuery() > 0)
          {
            // True only when the insert reports at least one affected row; any other outcome falls
            // through to false.
            return true;
          }
        }

        return false;
      }
      catch (Exception e)
      {
        // Any failure, including a failed Open, adds one to this counter and returns false.
        AppProperties.ErrorCountStoringEventsInDB++;

        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error writting a new QVP6 entry (actionPlaySoundOverQVP6): " + e.Message);
        return false;
      }
    }

   
    // execute an defined action about showing a status in QVP6
    public static Boolean actionShowTextInQVP6(String message)
    {
      // limit the Info message to 2048-3 chars
      if (message.Length > (2048 - 3)) message = message.Substring(0, (2048 - 3)) + "...";

      // The truncation above keeps the text within the 2048-character parameter, and the sound
      // column gets the literal '0' instead of a sound number.
      try
      {
        // build up the SQL query
        string SQLQuery = "INSERT INTO QVP6 (QVP6InfoDate, QVP6Acknowlege, QVP6Info, QVP6Sound) VALUES (@QVP6InfoDate, 'false', @QVP6Info, '0')";

        // open connection..
        using (SqlConnection mscon = new SqlConnection())
        {
          mscon.ConnectionString = AppProperties.ConnectionString;
          mscon.Open();

          // SQL command object
          SqlCommand sqlcmd = new SqlCommand(SQLQuery, mscon);

          // set parameters
          sqlcmd.Parameters.Add("@QVP6InfoDate", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;
          sqlcmd.Parameters.Add("@QVP6Info", System.Data.SqlDbType.NVarChar, 2048).Value = message;

          // execute SQL write message command
          if (sqlcmd.ExecuteNonQuery() > 0)
          {
            return true;
          }
        }
      }
      catch (Exception e)
      {
        AppProperties.ErrorCountStoringEventsInDB++;

        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error writting a new QVP6 entry (actionShowTextInQVP6): " + e.Message);
      }

      return false;
    }

    /// <summary>
    /// Builds the row text from the trimmed message followed by the original event fields, such as
    /// "Disk full Original Msg: 3, 2, host1, text", and leaves the length limit to the
    /// single-argument overload.
    /// </summary>
    public static Boolean actionShowTextInQVP6(String Fac, String Prio, String hostName, String MessageText, String message)
    {
      String logInformation = message.Trim(' ') + " Original Msg: " + Fac + ", " + Prio + ", " + hostName + ", " + MessageText;

      return actionShowTextInQVP6(logInformation);
    }

    // execute an defined action about syslog sending
    public static void actionSentSyslogMessageTo(byte Fac, byte Prio, String sIP, String MessageText, String syslogService)
    {
      String message;
      Byte[] sendBytes;

      UdpClient UDP = new UdpClient();

      // remove unwanted space
      syslogService = syslogService.Trim(' ');

      // Only spaces are trimmed; an empty target is logged as an error and nothing is sent.
      if (syslogService.Length != 0)
      {
        // The leading <n> is the syslog priority value, facility times 8 plus severity: facility 4
        // with priority 2 gives <34>.
        message = "<" + Convert.ToString((Fac * 8) + Prio) + ">MegaLog TM: " +
                                                        DateTime.UtcNow.ToString() + "(UTC), " + sIP + ", " + MessageText;

        try
        {
          // Connect on a UDP client only fixes the default target, with port 514 fixed, and
          // exchanges no packet; a host name that cannot be resolved throws here.
          UDP.Connect(syslogService, 514);
          sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
          // ASCII encoding gives one byte per character, so message.Length equals the byte count;
          // characters outside ASCII are sent as '?'.
          UDP.Send(sendBytes, message.Length);
          UDP.Close();
        }
        catch (Exception e)
        {
          Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error in sending action via syslog. " + e.Message);
        }
      }
     else
      {
        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Missing paramter for sending syslog message caused by an action!");
      }
    }

  }
}
