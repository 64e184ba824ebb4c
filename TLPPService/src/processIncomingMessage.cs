using System;
using System.Linq;
using System.Text;

namespace TLPPService
{
    using FilterLanguage;

    /// <summary>
    /// Turns one received syslog line into an event and queues it in
    /// TLPPProperties.IncomingEventBuffer.
    /// </summary>
    class processIncomingMessage
    {
        /// <summary>
        /// Number of consecutive events rejected because the buffer was full. Any successful store
        /// resets it to 0.
        /// </summary>
        private static int incomingEventBufferOverflowCount = 0;
        public static void processIncomingMsg(string stringMsg, string ipEndpoint)
        {
            // Analyse incomming message and store it in message receive buffer_
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ProcessIncomingMessage, "Analyse incomming message and store it in the message receive buffer. " + stringMsg + " from " + ipEndpoint);

            // remove TABs to avoid problems with CSV logs
            stringMsg = stringMsg.Replace('\t', ' ');

            // These values are kept when the line has no parsable PRI header: facility 0, severity
            // 0, not RFC 5424.
            byte facility = 0, severity = 0, rfc5424 = 0;

            // Any header failure is swallowed: a missing '<' or '>', a non-numeric PRI, a PRI
            // above 255, or a line too short. stringMsg is then left unchanged, while severity and
            // facility keep whatever was already assigned.
            try
            {
                // parse severity and facility by RFC 3164 and RFC 5434
                int iPosStart = stringMsg.IndexOf("<");
                int iPosEnd = stringMsg.IndexOf(">");
                Byte priority = Byte.Parse(stringMsg.Substring(iPosStart + 1, iPosEnd - iPosStart - 1));
                // Example: PRI 165 gives severity 165 & 7 = 5 and facility 165 >> 3 = 20.
                severity = (Byte)(priority & 0x07);
                facility = (Byte)(priority >> 3);

                // "1 " directly after '>' is the RFC 5424 version. Stripping it makes stringMsg
                // start at TIMESTAMP; otherwise stringMsg starts right after '>'.
                if (stringMsg.Substring(iPosEnd+1, 2) == "1 ") { rfc5424 = 1; stringMsg = stringMsg.Substring(iPosEnd+3); }
                else { rfc5424 = 0; stringMsg = stringMsg.Substring(iPosEnd+1); }
            }
            catch
            {
            }

            // detect format: RFC5424forced or RFC5424auto and message type is 5424
            if ((TLPPProperties.TLPPSyslogFormatAuto && rfc5424 == 1) || TLPPProperties.TLPPSyslogFormatRfc5424only)
            {                
                // 5424: ID TIMESTAMP HOSTNAME TAG META ORIGIN MSG

                // check number of spaces - parsing a header
                int pos1 = stringMsg.IndexOf(" ");
                int pos2 = stringMsg.IndexOf(" ", pos1 + 1);
                int pos3 = stringMsg.IndexOf(" ", pos2 + 1);
                int pos4 = stringMsg.IndexOf(" ", pos3 + 1);
                int pos5 = stringMsg.IndexOf(" ", pos4 + 1);

                // All five separators are needed: TIMESTAMP HOSTNAME APP-NAME PROCID MSGID,
                // followed by structured data. One missing space sends the whole line down the
                // unstructured path.
                if (pos1 != -1 && pos2 != -1 && pos3 != -1 && pos4 != -1 && pos5 != -1)
                {                    
                    // message format detected RFC 5424 and parsed until MSG, so decode MSG and put in buffer
                    string metaTime = "";
                    string metaMeta = "";
                    string metaOrigin = "";
                    string metaTag  = "";

                    // An unparsable timestamp falls back to the current time (see
                    // convertSyslogDateToDateTime).
                    DateTime timeStamp = convertSyslogDateToDateTime(stringMsg.Substring(0, pos1));
                    string hostName = stringMsg.Substring(pos1 + 1, pos2 - pos1 - 1);
                    string appName = stringMsg.Substring(pos2 + 1, pos3 - pos2 - 1);
                    string procId = stringMsg.Substring(pos3 + 1, pos4 - pos3 - 1);
                    string msgId = stringMsg.Substring(pos4 + 1, pos5 - pos4 - 1);
                    string msgMsg = "";

                    // check if no structured message available
                    if (pos5 + 1 < stringMsg.Length && stringMsg[pos5 + 1] == '-')
                    {
                        // '-' means no structured data, so MSG starts after "- ". Math.Min keeps
                        // Substring in range when the line ends right after the '-'.
                        msgMsg = stringMsg.Substring(Math.Min(pos5 + 3, stringMsg.Length));
                    }
                    else
                    {
                        // With elements like "[a][b] text", the first "] " closes the last
                        // element. If none is found, msgMsg stays empty.
                        int posMsg = stringMsg.IndexOf("] ", pos5 + 1);
                        if (posMsg != -1)
                        {
                            msgMsg = stringMsg.Substring(posMsg + 2);
                        }
                        
                        // get structured data: meta tags
                        int pos0 = 0, startCut = 0, endCut = 0;
                        // Only brackets that start before the message text count as structured
                        // data, so a '[' inside MSG is ignored. A later element of the same kind
                        // overwrites an earlier one, and metaTag keeps only the last unknown
                        // element.
                        while (findBrakets(stringMsg, pos0, ref startCut, ref endCut) && (posMsg == -1 || startCut < posMsg))
                        {
                            switch (stringMsg.Substring(startCut + 1, endCut - startCut - 1).Split(' ')[0])
                            {
                                // The offsets skip '[' plus the SD-ID: "[timeQuality" is 12
                                // characters, "[origin" 7 and "[meta" 5. What remains up to ']' is
                                // the parameter list.
                                case "timeQuality": metaTime = stringMsg.Substring(startCut + 12, endCut - startCut - 12).TrimStart(' '); break;
                                case "origin": metaOrigin = stringMsg.Substring(startCut + 7, endCut - startCut - 7).TrimStart(' '); break;
                                case "meta": metaMeta = stringMsg.Substring(startCut + 5, endCut - startCut - 5).TrimStart(' '); break;
                                default:
                                   // store custom tags or unknown meta and orig tags in tag
                                    metaTag = stringMsg.Substring(startCut + 1, endCut - startCut - 1);
                                    break;
                            }
                            // The next search starts at this element's ']'.
                            pos0 = endCut;
                        }
                    }

                   
                    // 65279 is U+FEFF, the byte order mark RFC 5424 allows in front of a UTF-8
                    // MSG. It is removed so it does not end up in the stored text.
                    if (msgMsg.Length > 0 && Convert.ToInt32(msgMsg[0]) == 65279)
                    {
                        msgMsg = msgMsg.Substring(1);
                    }

                    storeEventInIncomingEventBuffer(new DefinitionEventMessageList.EventMessageObject  (
                        timeStamp /*Timestamp*/, facility /*Facility*/, severity /*Severity*/, 1 /*RCF5424*/, hostName /*Host*/, appName /*Application*/, procId /*Process ID*/, msgId /*Message ID*/,
                        "" /*User*/, msgMsg /*Log message*/, metaTime /*Modified RFC5454 timestamp*/,
                        metaOrigin /*Modified RFC5454 origin*/, metaMeta /*Modified RFC5454 meta*/, metaTag /*Modified RFC5454 custom tags*/, "" /*URL*/, "" /*Firewall event*/, 
                        0 /*Firewall source IP*/, 0 /*Firewall source port*/, 
                        0 /*Firewall protocol*/, 0 /*Firewall destination IP*/, 0 /*Firewall destination port*/, TLPPProperties.TLPPId, DateTime.UtcNow.AddMonths(12), 
                        "", "", 0));
                    return; // stored as rfc5424
                }
                else
                {                    
                    // store without header, because perhabs not parsable syslog, so message part of complete message
                    storeEventInIncomingEventBuffer(new DefinitionEventMessageList.EventMessageObject(
                        DateTime.UtcNow /*UTOccurr*/, facility /*Facility*/, severity /*Severity*/, 0 /*RCF5424*/, 
                        returnDNSNameFromIP(ipEndpoint) /*Host*/, "-" /*Application*/, "-" /*Process ID*/, "-" /*Message ID*/, "" /*User*/,
                        stringMsg /*Log message*/, "" /*Modified RFC5454 timestamp*/,
                        "" /*Modified RFC5454 origin*/, "" /*Modified RFC5454 meta*/, "" /*Modified RFC5454 custom tags*/, "" /*URL*/, "" /*Firewall event*/, 
                        0 /*Firewall source IP*/, 0 /*Firewall source port*/, 
                        0 /*Firewall protocol*/, 0 /*Firewall destination IP*/, 0 /*Firewall destination port*/, TLPPProperties.TLPPId, DateTime.UtcNow.AddMonths(12),
                        "", "", 0
                        ));
                    return; // stored as unstructured message
                }                
            }
            else // use TLPP1.x compatible format (no rfc5424 support)
            {
                // store message, keep it as complete message due to backward compatibility
                storeEventInIncomingEventBuffer(new DefinitionEventMessageList.EventMessageObject(
                    DateTime.UtcNow /*UTOccurr*/, facility /*Facility*/, severity /*Severity*/, 0 /*RCF5424*/,
                    returnDNSNameFromIP(ipEndpoint) /*Host*/, "" /*Application*/, "" /*Process ID*/, "" /*Message ID*/, "" /*User*/,
                    stringMsg /*Log message*/, "" /*Modified RFC5454 timestamp*/,
                    "" /*Modified RFC5454 origin*/, "" /*Modified RFC5454 meta*/, "" /*Modified RFC5454 custom tags*/, "" /*URL*/, "" /*Firewall event*/, 
                    0 /*Firewall source IP*/, 0 /*Firewall source port*/, 
                    0 /*Firewall protocol*/, 0 /*Firewall destination IP*/, 0 /*Firewall destination port*/, TLPPProperties.TLPPId, DateTime.UtcNow.AddMonths(12),
                     "", "", 0
                    ));

                return; // stored as RFC3164
            }
        }

        /// <summary>
        /// While ddosDetected is set, events are dropped silently and not counted. The buffer holds
        /// at most 16384 events. The first rejected event logs an error; rejections 2 to 9 each
        /// stall the caller for 500 ms; from the 10th consecutive rejection on, run level 0 is
        /// requested.
        /// </summary>
        private static void storeEventInIncomingEventBuffer(DefinitionEventMessageList.EventMessageObject msg)
        {
            if (!TLPPProperties.ddosDetected)
            {
                if (TLPPProperties.IncomingEventBuffer.Count < 16384)
                {
                    TLPPProperties.IncomingEventBuffer.AddMessage(msg);
                    TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin += 1;
                    incomingEventBufferOverflowCount = 0;
                }
                else
                {
                    incomingEventBufferOverflowCount++;
                    // message buffer is full, wait until it is EmptyBuffer
                    if (incomingEventBufferOverflowCount == 1)
                    {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ProcessIncomingMessage,
                            "Error, incoming message buffer overflow (presently " + 16384 + 
                            " events cached). No able to proceed. Dropping events! Closing UDP receiver thread!");

                    }
                    else if (incomingEventBufferOverflowCount >= 10)
                    {
                        // Stop the TLPP!
                        TLPP.requestedRunLevelDown(0);
                    }
                    else
                    {
                        // Slows the receiving thread. The event itself is still dropped.
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached DNS name for ip, creating the cache entry the first time an address
        /// is seen. Returns "" if any step throws, for example when the cache has not been
        /// initialized.
        /// </summary>
        private static string returnDNSNameFromIP(string ip)
        {
            string resolvedName = "";

            try
            {
                // IndexOfValue is a linear search over the values; the keys are slot numbers.
                int hostnameInfoIndex = TLPPProperties.DNSNamesCacheIndex.IndexOfValue(ip);
                if (hostnameInfoIndex == -1)
                {
                    createNewHostEntryInStatisticBlock(ip);
                    hostnameInfoIndex = TLPPProperties.DNSNamesCacheIndex.IndexOfValue(ip);
                    TLPPProperties.DNSNamesCacheCount++;
                }
                resolvedName = TLPPProperties.DNSNamesInfo[hostnameInfoIndex].DNSName;
            }
            catch (Exception ex) // catch any exceptions like element count null etc...
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.ProcessIncomingMessage, "Error finding host in host cache for ip=" + ip + " " + ex.ToString());
            }
            return resolvedName;
        }

        /// <summary>
        /// The new slot number is the current count, so slots run 0..n-1 and match the DNSNamesInfo
        /// indices. DNSNamesInfo must already be long enough to hold slot j.
        /// </summary>
        private static void createNewHostEntryInStatisticBlock(string ip)
        {
            int j = TLPPProperties.DNSNamesCacheIndex.Count;
            TLPPProperties.DNSNamesCacheIndex.Add(j, ip);                    

            // create host cache entry
            TLPPProperties.DNSNamesInfo[j] = new DefinitionHostInfoList.HostInfoObject();
            // The IP is stored first, so the entry still holds a usable name if reverse lookup
            // fails.
            TLPPProperties.DNSNamesInfo[j].HostName = ip;
            TLPPProperties.DNSNamesInfo[j].DNSName = ip;

            // create DNS name    
            try
            {
                TLPPProperties.DNSNamesInfo[j].HostName = System.Net.Dns.GetHostEntry(ip).HostName;
                TLPPProperties.DNSNamesInfo[j].DNSName = System.Net.Dns.GetHostEntry(ip).HostName;
            }
            catch (Exception ex) // catch any exceptions like dns resolving problems etc...
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.ProcessIncomingMessage, "Error finding DNS name and creating host cache entry for ip=" + ip + " " + ex.ToString());
            }
        }

        /// <summary>
        /// On true, startBracket is the next '[' at or after pos and endBracket is the first ']'
        /// after it. A '[' at index 0 is not accepted. With no '[' at all, IndexOf(']', -1) throws
        /// and the method returns false.
        /// </summary>
        private static bool findBrakets(string s, int pos, ref int startBracket, ref int endBracket)
        {
            try
            {
                startBracket = s.IndexOf('[', pos);
                endBracket = s.IndexOf(']', startBracket);
                if (startBracket > 0 && endBracket > 0 && startBracket < endBracket)
                {
                    return true;
                }

            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Example: CountChar(',', "a,b,c") returns 2.
        /// </summary>
        private static int CountChar(char c, string s)
        {
            int index = 0;
            int count = 0;
            while ((index = s.IndexOf(c, index)) != -1)
            {
                count++;
                index++;
            }
            return count;
        }

        /// <summary>
        /// An unparsable date, such as the RFC 5424 NILVALUE "-", yields the current time. A string
        /// without a zone is read as local time. The result is always UTC.
        /// </summary>
        private static DateTime convertSyslogDateToDateTime(string d)
        {
            DateTime convD = System.DateTime.Now;
            
            try
            {
                convD = DateTime.Parse(d);
            }
            catch
            {
            }
            return convD.ToUniversalTime();
        }

        /// <summary>
        /// This functions converts input string into an array of bytes using ASCII encoding.
        /// </summary>
        /// <param name="inputstring"></param>
        /// <returns></returns>
        internal static byte[] StringToByteASCII(string inputstring)
        {
            // Characters outside ASCII are encoded as '?'.
            return Encoding.ASCII.GetBytes(inputstring);
        }

        /// <summary>
        /// This functions converts input byte array into a string using ASCII encoding.
        /// </summary>
        /// <param name="inputByte"></param>
        /// <param name="inputByteLength"></param>
        /// <returns></returns>
        internal static string ByteToStringASCII(byte[] inputByte, int inputByteLength)
        {
            // Bytes above 0x7F decode to '?'.
            return Encoding.ASCII.GetString(inputByte, 0, inputByteLength);
        }

        /// <summary>
        /// This functions converts input byte array into a string using UTF8 encoding.
        /// </summary>
        /// <param name="inputByte"></param>
        /// <param name="inputByteLength"></param>
        /// <returns></returns>
        internal static string ByteToStringUTF8(byte[] inputByte, int inputByteLength)
        {
            // Only the first inputByteLength bytes are decoded. Invalid UTF-8 sequences become
            // U+FFFD.
            return Encoding.UTF8.GetString(inputByte, 0, inputByteLength);
        }
    }
}
