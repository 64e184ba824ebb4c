/*
 * Holds the TLPP service's process-wide state as static properties: endpoints and passwords, the
 * settings row received from the TM, per-minute log counters, a DNS name cache, and the event,
 * error, filter and statistics buffers that threads share. Two helpers build the authentication
 * XML sent to the TM and read the information XML coming back. Two more turn message objects into
 * bytes and back with BinaryFormatter; on the way back, MessagesBinder decides which types may be
 * built, and any other type throws SerializationException.
 */
namespace TLPPService
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Xml;
    using FilterLanguage;

    public static class TLPPProperties
    {
        internal static IPAddress TMDestinationIP { get; set; }
        internal static IPAddress InterfaceBindTo { get; set; }
        internal static IPAddress LocalIP { get; set; }
        internal static IPEndPoint EndPoint { get; set; }
        internal static int TMConfigPort { get; set; }
        internal static int TMEventPort { get; set; }
        internal static int TLPPId { get; set; }
        internal static string TLPPCommunicationPassword { get; set; }
        internal static string TLPPSessionPassword { get; set; }
        internal static string TMSharedSecret { get; set; }
        internal static string SSLCertificatePassword { get; set; }
        internal static X509Certificate2 SSLCertificate { get; set; }
        internal static short DebugLevelToEventLog { get; set; }
        internal static short DebugLevelToDatabase { get; set; }
        internal static bool support_noRescue { get; set; }
        internal static bool eventRescueMode { get; set; }
        internal static bool lostDataConnectionToTM { get; set; }
        internal static bool ddosDetected { get; set; }
        internal static int LogErrorCountPerMinute { get; set; }
        internal static int LogWarningCountPerMinute { get; set; }
        internal static int LogMessageCountPerMinute { get; set; }
        internal static int LogErrorCountToDBPerMinute { get; set; }
        internal static int LogErrorCountToEventLogPerMinute { get; set; }
        internal static DateTime receivedLastConfig { get; set; }
        internal static DateTime receivedLastFilterDef { get; set; }

        // TLPP information from the TM (TLPPs row)
        internal static DateTime TLPPChangeInTLPPConfig { get; set; }
        internal static string TLPPName { get; set; }
        internal static int TLPPGroup { get; set; }
        internal static int TLPPFilterDetails { get; set; }
        internal static bool TLPPSyslogFormatRfc5424only { get; set; }
        internal static bool TLPPSyslogFormatRfc3164only { get; set; }
        internal static bool TLPPSyslogFormatAuto { get; set; }
        internal static bool TLPPTransmitHashOn { get; set; }
        internal static bool TLPPTransmitEncrytionOn { get; set; }
        internal static bool TLPPTransmitCompressOn { get; set; }
        internal static bool TLPPudpActive { get; set; }
        internal static string TLPPudpReceiverIP { get; set; }
        internal static int TLPPupdReceiverPort { get; set; }
        internal static bool TLPPtcpActive { get; set; }
        internal static string TLPPtcpReceiverIP { get; set; }
        internal static int TLPPtcpReceiverPort { get; set; }
        internal static bool TLPPtcpTLSOn { get; set; }
        internal static bool TLPPtcpTLSCertLocalMachineStore { get; set; }
        internal static bool TLPPtcpTLSCertSelfSigned { get; set; }
        internal static bool TLPPtcpTLSClientCertRequired { get; set; }
        internal static bool TLPPtcpTLSClientCertCheckRevocation { get; set; }
        internal static int TLPPEventMinAlarm { get; set; }
        internal static int TLPPEventMaxAlarm { get; set; }
        internal static int TLPPEventDOSAttack { get; set; }
        internal static int TLPPAutomaticDeletionOffset { get; set; }

        // DNS name cache
        internal static DefinitionHostInfoList.HostInfoObject[] DNSNamesInfo { get; set; }
        internal static SortedList DNSNamesCacheIndex { get; set; }
        internal static int DNSNamesCacheCount { get; set; }

        // buffers
        internal static DefinitionEventMessageList.EventMessageList IncomingEventBuffer { get; set; } = new DefinitionEventMessageList.EventMessageList();
        /// <summary>
        /// The buffers are created when the class is first used, so no thread sees null before the
        /// TM sends its configuration.
        /// </summary>
        internal static DefinitionEventMessageList.EventMessageList OutgoingEventBuffer { get; set; } = new DefinitionEventMessageList.EventMessageList();
        internal static DefinitionErrorMessageList.ErrorMessageList ErrorMessagesBuffer { get; set; } = new DefinitionErrorMessageList.ErrorMessageList();
        /// <summary>
        /// Starts as an empty array, not null, so loops over the filters run zero times until a
        /// filter set arrives.
        /// </summary>
        internal static Messages.FilterDetailsObject[] TLPPFilterDetailsObject { get; set; } = new Messages.FilterDetailsObject[0];
        internal static Messages.TLPPStaticticsObject TLPPStatictics { get; set; } = new Messages.TLPPStaticticsObject();
        internal static Messages.TLPPStaticticsObject TLPPStaticticsToSend { get; set; } = new Messages.TLPPStaticticsObject();

        // what the TM reads with AppProperties.ReadTLPPAuthonticationXml
        internal static string GenerateTLPPAuthenticationXml()
        {
            // A declaration node with empty encoding and standalone gives the default <?xml
            // version="1.0"?> at the head of InnerXml.
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
            XmlElement rootElement = document.CreateElement("TLPP_Authentication");
            // Each row becomes an element named by its first column, with the second column as
            // CDATA text; TLPPID 5 becomes <TLPPID><![CDATA[5]]></TLPPID>. A null LocalIP becomes
            // "" through Convert.ToString. The TimeStamp follows the machine's culture, since
            // ToString() is called without a format.
            string[,] values = {
                { "IPAddress", Convert.ToString(LocalIP) },
                { "TLPPID", TLPPId.ToString() },
                { "Password", TLPPCommunicationPassword },
                { "TimeStamp", DateTime.UtcNow.ToString() } };
            for (int i = 0; i < values.GetLength(0); i++)
            {
                XmlElement valueElement = document.CreateElement(values[i, 0]);
                valueElement.AppendChild(document.CreateCDataSection(values[i, 1]));
                rootElement.AppendChild(valueElement);
            }
            // The root is attached after its children and after the declaration, giving one root
            // element that follows the declaration.
            document.AppendChild(rootElement);
            return document.InnerXml;
        }

        // reads what the TM writes with AppProperties.GenerateTLPPInformationXml
        internal static Hashtable ReadTLPPInformationXml(string stringTLPPInformation)
        {
            Hashtable hashtable = new Hashtable();
            XmlTextReader reader = new XmlTextReader(new StringReader(stringTLPPInformation));
            // With no resolver, the reader fetches no external resources such as DTDs.
            reader.XmlResolver = null;
            while (reader.Read())
            {
                // Every element except the root becomes an entry keyed by its local name.
                // Hashtable.Add throws on a repeated name, so the incoming XML must name each
                // value once.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName != "TLPP_Information")
                {
                    // ReadString returns the element's text, CDATA included, and moves the reader
                    // on to the end tag.
                    hashtable.Add(reader.LocalName, reader.ReadString());
                }
            }
            return hashtable;
        }

        internal static byte[] SerializeObject(object obj)
        {
            // The lock is on the object itself, so serialization waits while any other code holds
            // a lock on that same instance.
            lock (obj)
            {
                MemoryStream serializationStream = new MemoryStream();
                new BinaryFormatter().Serialize(serializationStream, obj);
                return serializationStream.GetBuffer();
            }
        }

        internal static object DeserializeBytes(byte[] byteData)
        {
            // The lock is per byte array; two different arrays deserialize in parallel.
            lock (byteData)
            {
                // The binder rejects every type outside this assembly other than System.Version,
                // so the stream must contain only those types.
                return new BinaryFormatter { Binder = new Messages.MessagesBinder() }.Deserialize(new MemoryStream(byteData));
            }
        }
    }
}
