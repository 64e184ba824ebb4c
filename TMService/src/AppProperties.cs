/*
 * Holds the service's process-wide state as static fields behind get/set properties: ports and
 * bind addresses, debug levels, licence and SMTP values, the event and error buffers, the host
 * statistics array with its sorted index, and sixteen multicast session flags. The buffer and
 * array getters create their object on first read, so they never return null, even after a caller
 * sets them to null. The plain properties do no locking or checking, so whatever one thread
 * assigns is what every other thread reads, except the thread-static filter details. The class
 * also turns an authentication XML string into a Hashtable, and builds the TLPP information XML
 * from one database row plus this class's event port and shared secret. Its two serialization
 * helpers convert objects to and from BinaryFormatter bytes while holding a monitor lock.
 */
namespace TMService
{
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Threading;
    using System.Xml;
    using TLPPService;

    /// <summary>
    /// Static, so every field lives as long as the process and is shared by all threads;
    /// _TLPPFilterDetailsObject is the only per-thread field.
    /// </summary>
    public static class AppProperties
    {
        /// <summary>
        /// Three size constants: 64, 512 and 16384. The 512 and 16384 values match the lengths that
        /// the lazy getters below give the RTV event buffer array and the host statistics array.
        /// </summary>
        public const int bufferSizeS = 64;
        public const int bufferSizeM = 512;
        public const int bufferSizeL = 16384;
        /// <summary>
        /// Backing fields for the same-named properties below; they keep the type defaults (null,
        /// 0, false, DateTime.MinValue) until a setter runs.
        /// </summary>
        private static string _connectionString;
        private static short _DebugLevelToDatabase;
        private static short _DebugLevelToEventLog;
        private static int _hostLimitation;
        private static int _TLPPLimitation;
        private static bool _enableProcessingEvents;
        private static bool _EnableRTV;
        private static bool _enableTXTExport;
        private static bool _enableExternalProgamsStarts;
        private static int _ErrorCountStoringEventsInDB;
        private static int _LogErrorCountToDBPerMinute;
        private static int _LogErrorCountToEventLogPerMinute;
        private static int _WatchdogErrorCount;
        private static bool _SaveEventsToDBSQLConnectionSatus;
        private static bool _BlockRTVMessagesOneMinute;
        private static bool _BlockActionMessagesOneMinute;
        private static bool _eventRescueMode;
        /// <summary>
        /// These buffer fields start null and are allocated by their property getters on first
        /// read.
        /// </summary>
        private static DefinitionErrorMessageList.ErrorMessageList _ErrorBuffer;
        private static DefinitionEventMessageList.EventMessageList _EventBuffer;
        private static DefinitionEventMessageList.EventMessageList _EventBufferForActionFilter;
        /// <summary>
        /// One event list per slot; the getter creates only the array, not the lists in it.
        /// </summary>
        private static DefinitionEventMessageList.EventMessageList[] _EventBufferForRTV;
        [ThreadStatic]   // each config session thread (ServerThread.cs, FLTR:) builds and sends its own
        private static Messages.FilterDetailsObject[] _TLPPFilterDetailsObject;
        private static Messages.TMStaticticsObject _TMStatictics;
        private static SortedList _TMHostsObjectIndex;
        /// <summary>
        /// Kept apart from TMHostsObject and TMHostsObjectIndex; nothing in this class ties the
        /// count to the array or the index, so callers must keep the three in step.
        /// </summary>
        private static int _hostCount;
        private static DefinitionHostsStatisticObject.TMHostsStatisticObject[] _TMHostsObject;
        private static Messages.RTVConfigObject[] _RTVConfigBlock;
        private static string _LicenceCode;
        private static System.DateTime _LicenceLastChange;
        private static System.DateTime _lastOutOfLicenceSend;
        private static bool _OutOfLicenseSend;
        private static System.DateTime _lastOutOfLicenceSoonSend;
        private static string _ModuleInfoUpdateLinkLocal;
        private static bool _ModulInfoAutoUpdateToken;
        private static System.DateTime _lastTimeNotInSyncSend;
        private static System.DateTime _ConfigUpdated;
        private static string _SMTPSenderAdr;
        private static string _SMTPAuthUsername;
        private static string _SMTPAuthPasswort;
        private static string _SMTPServerAdr;
        private static int _SMTPServerPort;
        private static System.DateTime _Startuptime;
        private static string _TMSharedSecret;
        /// <summary>
        /// Sixteen flags, named by the hex digits 0 to F, each with its own property below; nothing
        /// here groups them into an array.
        /// </summary>
        private static bool _MulicastSession0;
        private static bool _MulicastSession1;
        private static bool _MulicastSession2;
        private static bool _MulicastSession3;
        private static bool _MulicastSession4;
        private static bool _MulicastSession5;
        private static bool _MulicastSession6;
        private static bool _MulicastSession7;
        private static bool _MulicastSession8;
        private static bool _MulicastSession9;
        private static bool _MulicastSessionA;
        private static bool _MulicastSessionB;
        private static bool _MulicastSessionC;
        private static bool _MulicastSessionD;
        private static bool _MulicastSessionE;
        private static bool _MulicastSessionF;
        private static int _TMConfigPort;
        private static string _TMConfigBindToIP;
        private static int _TMEventPort;
        private static string _TMEventBindToIP;
        private static int _TMRTVConfigPort;
        private static string _TMRTVBindToIP;
        private static int _TMRTVAppletPort;

        internal static string ConnectionString
        {
            get => 
                _connectionString;
            set => 
                _connectionString = value;
        }

        /// <summary>
        /// Auto-property with no declared backing field; it is null until something sets it.
        /// </summary>
        internal static string CallingHomeIP { get; set; }

        internal static short DebugLevelToDatabase
        {
            get => 
                _DebugLevelToDatabase;
            set => 
                _DebugLevelToDatabase = value;
        }

        internal static short DebugLevelToEventLog
        {
            get => 
                _DebugLevelToEventLog;
            set => 
                _DebugLevelToEventLog = value;
        }

        /// <summary>
        /// Plain stored value with no range check; a negative or zero limit is accepted as given.
        /// </summary>
        internal static int hostLimitation
        {
            get => 
                _hostLimitation;
            set => 
                _hostLimitation = value;
        }

        internal static int TLPPLimitation
        {
            get => 
                _TLPPLimitation;
            set => 
                _TLPPLimitation = value;
        }

        internal static bool enableProcessingEvents
        {
            get => 
                _enableProcessingEvents;
            set => 
                _enableProcessingEvents = value;
        }

        internal static bool EnableRTV
        {
            get => 
                _EnableRTV;
            set => 
                _EnableRTV = value;
        }

        internal static bool enableTXTExport
        {
            get => 
                _enableTXTExport;
            set => 
                _enableTXTExport = value;
        }

        internal static bool enableExternalProgamsStarts
        {
            get => 
                _enableExternalProgamsStarts;
            set => 
                _enableExternalProgamsStarts = value;
        }

        internal static int ErrorCountStoringEventsInDB
        {
            get => 
                _ErrorCountStoringEventsInDB;
            set => 
                _ErrorCountStoringEventsInDB = value;
        }

        internal static int LogErrorCountToDBPerMinute
        {
            get => 
                _LogErrorCountToDBPerMinute;
            set => 
                _LogErrorCountToDBPerMinute = value;
        }

        internal static int LogErrorCountToEventLogPerMinute
        {
            get => 
                _LogErrorCountToEventLogPerMinute;
            set => 
                _LogErrorCountToEventLogPerMinute = value;
        }

        internal static int WatchdogErrorCount
        {
            get => 
                _WatchdogErrorCount;
            set => 
                _WatchdogErrorCount = value;
        }

        /// <summary>
        /// Plain flag; this class never sets it, so its meaning comes entirely from the callers
        /// that write and read it.
        /// </summary>
        internal static bool SaveEventsToDBSQLConnectionSatus
        {
            get => 
                _SaveEventsToDBSQLConnectionSatus;
            set => 
                _SaveEventsToDBSQLConnectionSatus = value;
        }

        internal static bool BlockRTVMessagesOneMinute
        {
            get => 
                _BlockRTVMessagesOneMinute;
            set => 
                _BlockRTVMessagesOneMinute = value;
        }

        internal static bool BlockActionMessagesOneMinute
        {
            get => 
                _BlockActionMessagesOneMinute;
            set => 
                _BlockActionMessagesOneMinute = value;
        }

        internal static bool eventRescueMode
        {
            get => 
                _eventRescueMode;
            set => 
                _eventRescueMode = value;
        }

        /// <summary>
        /// Never returns null. If the field is null, whether it was never set or was set to null, a
        /// new empty list is stored through the setter and then returned. Setting it to null is
        /// therefore a way to get a fresh buffer on the next read.
        /// </summary>
        internal static DefinitionErrorMessageList.ErrorMessageList ErrorBuffer
        {
            get
            {
                if (_ErrorBuffer == null)
                {
                    // Goes through the setter, which writes _ErrorBuffer, so the return below sees
                    // the new list.
                    ErrorBuffer = new DefinitionErrorMessageList.ErrorMessageList();
                }
                return _ErrorBuffer;
            }
            set => 
                _ErrorBuffer = value;
        }

        /// <summary>
        /// Same lazy pattern as ErrorBuffer: a null field is replaced by a new empty list before it
        /// is returned.
        /// </summary>
        internal static DefinitionEventMessageList.EventMessageList EventBuffer
        {
            get
            {
                if (_EventBuffer == null)
                {
                    EventBuffer = new DefinitionEventMessageList.EventMessageList();
                }
                return _EventBuffer;
            }
            set => 
                _EventBuffer = value;
        }

        /// <summary>
        /// A separate list from EventBuffer, so events added to one do not appear in the other.
        /// </summary>
        internal static DefinitionEventMessageList.EventMessageList EventBufferForActionFilter
        {
            get
            {
                if (_EventBufferForActionFilter == null)
                {
                    EventBufferForActionFilter = new DefinitionEventMessageList.EventMessageList();
                }
                return _EventBufferForActionFilter;
            }
            set => 
                _EventBufferForActionFilter = value;
        }

        /// <summary>
        /// Allocates only a 512-slot array, valid indices 0 to 511. Every slot stays null until a
        /// caller stores a list there, so code reading an element must handle null.
        /// </summary>
        internal static DefinitionEventMessageList.EventMessageList[] EventBufferForRTV
        {
            get
            {
                if (_EventBufferForRTV == null)
                {
                    EventBufferForRTV = new DefinitionEventMessageList.EventMessageList[512];
                }
                return _EventBufferForRTV;
            }
            set => 
                _EventBufferForRTV = value;
        }

        /// <summary>
        /// On each thread's first read this returns a 16-slot array whose entries are all null; the
        /// array belongs to that thread only.
        /// </summary>
        internal static Messages.FilterDetailsObject[] TLPPFilterDetailsObject
        {
            get
            {
                if (_TLPPFilterDetailsObject == null)
                {
                    TLPPFilterDetailsObject = new Messages.FilterDetailsObject[16];
                }
                return _TLPPFilterDetailsObject;
            }
            set => 
                _TLPPFilterDetailsObject = value;
        }

        /// <summary>
        /// Same lazy pattern, but it assigns the field directly instead of going through the
        /// setter; the result is the same.
        /// </summary>
        internal static Messages.TMStaticticsObject TMStatictics
        {
            get
            {
                if (_TMStatictics == null)
                {
                    _TMStatictics = new Messages.TMStaticticsObject();
                }
                return _TMStatictics;
            }
            set => 
                _TMStatictics = value;
        }

        /// <summary>
        /// Lazily created non-generic SortedList. Its keys stay ordered by their comparison, and
        /// adding a key that is already present throws ArgumentException.
        /// </summary>
        internal static SortedList TMHostsObjectIndex
        {
            get
            {
                if (_TMHostsObjectIndex == null)
                {
                    _TMHostsObjectIndex = new SortedList();
                }
                return _TMHostsObjectIndex;
            }
            set => 
                _TMHostsObjectIndex = value;
        }

        /// <summary>
        /// Plain counter; see the note on _hostCount about keeping it consistent with the host
        /// array and index.
        /// </summary>
        internal static int hostCount
        {
            get => 
                _hostCount;
            set => 
                _hostCount = value;
        }

        /// <summary>
        /// Allocates 16384 slots, indices 0 to 16383, all null at first. Storing at index 16384 or
        /// higher throws IndexOutOfRangeException, because the array never grows.
        /// </summary>
        internal static DefinitionHostsStatisticObject.TMHostsStatisticObject[] TMHostsObject
        {
            get
            {
                if (_TMHostsObject == null)
                {
                    TMHostsObject = new DefinitionHostsStatisticObject.TMHostsStatisticObject[16384];
                }
                return _TMHostsObject;
            }
            set => 
                _TMHostsObject = value;
        }

        /// <summary>
        /// Allocates 16 slots, all null at first, indices 0 to 15.
        /// </summary>
        internal static Messages.RTVConfigObject[] RTVConfigBlock
        {
            get
            {
                if (_RTVConfigBlock == null)
                {
                    RTVConfigBlock = new Messages.RTVConfigObject[16];
                }
                return _RTVConfigBlock;
            }
            set => 
                _RTVConfigBlock = value;
        }

        /// <summary>
        /// Stored as given; this class neither parses nor checks the code.
        /// </summary>
        internal static string LicenceCode
        {
            get => 
                _LicenceCode;
            set => 
                _LicenceCode = value;
        }

        internal static System.DateTime LicenceLastChange
        {
            get => 
                _LicenceLastChange;
            set => 
                _LicenceLastChange = value;
        }

        internal static System.DateTime lastOutOfLicenseSend
        {
            get => 
                _lastOutOfLicenceSend;
            set => 
                _lastOutOfLicenceSend = value;
        }

        internal static bool OutOfLicenseSend
        {
            get => 
                _OutOfLicenseSend;
            set => 
                _OutOfLicenseSend = value;
        }

        internal static System.DateTime lastOutOfLicenseSoonSend
        {
            get => 
                _lastOutOfLicenceSoonSend;
            set => 
                _lastOutOfLicenceSoonSend = value;
        }

        internal static string ModuleInfoUpdateLinkLocal
        {
            get => 
                _ModuleInfoUpdateLinkLocal;
            set => 
                _ModuleInfoUpdateLinkLocal = value;
        }

        internal static bool ModulInfoAutoUpdateToken
        {
            get => 
                _ModulInfoAutoUpdateToken;
            set => 
                _ModulInfoAutoUpdateToken = value;
        }

        internal static System.DateTime lastTimeNotInSyncSend
        {
            get => 
                _lastTimeNotInSyncSend;
            set => 
                _lastTimeNotInSyncSend = value;
        }

        /// <summary>
        /// Only stored here; this class never compares it with any other time.
        /// </summary>
        internal static System.DateTime ConfigUpdated
        {
            get => 
                _ConfigUpdated;
            set => 
                _ConfigUpdated = value;
        }

        internal static string SMTPSenderAdr
        {
            get => 
                _SMTPSenderAdr;
            set => 
                _SMTPSenderAdr = value;
        }

        internal static string SMTPAuthUsername
        {
            get => 
                _SMTPAuthUsername;
            set => 
                _SMTPAuthUsername = value;
        }

        internal static string SMTPAuthPasswort
        {
            get => 
                _SMTPAuthPasswort;
            set => 
                _SMTPAuthPasswort = value;
        }

        internal static string SMTPServerAdr
        {
            get => 
                _SMTPServerAdr;
            set => 
                _SMTPServerAdr = value;
        }

        internal static int SMTPServerPort
        {
            get => 
                _SMTPServerPort;
            set => 
                _SMTPServerPort = value;
        }

        /// <summary>
        /// Stays DateTime.MinValue until something sets it.
        /// </summary>
        internal static System.DateTime Startuptime
        {
            get => 
                _Startuptime;
            set => 
                _Startuptime = value;
        }

        /// <summary>
        /// Also written unchanged into the XML that GenerateTLPPInformationXml builds, as the
        /// TMSharedSecret element.
        /// </summary>
        internal static string TMSharedSecret
        {
            get => 
                _TMSharedSecret;
            set => 
                _TMSharedSecret = value;
        }

        /// <summary>
        /// Each of these sixteen properties reads and writes only its own flag; setting one has no
        /// effect on the others.
        /// </summary>
        internal static bool MulicastSession0
        {
            get => 
                _MulicastSession0;
            set => 
                _MulicastSession0 = value;
        }

        internal static bool MulicastSession1
        {
            get => 
                _MulicastSession1;
            set => 
                _MulicastSession1 = value;
        }

        internal static bool MulicastSession2
        {
            get => 
                _MulicastSession2;
            set => 
                _MulicastSession2 = value;
        }

        internal static bool MulicastSession3
        {
            get => 
                _MulicastSession3;
            set => 
                _MulicastSession3 = value;
        }

        internal static bool MulicastSession4
        {
            get => 
                _MulicastSession4;
            set => 
                _MulicastSession4 = value;
        }

        internal static bool MulicastSession5
        {
            get => 
                _MulicastSession5;
            set => 
                _MulicastSession5 = value;
        }

        internal static bool MulicastSession6
        {
            get => 
                _MulicastSession6;
            set => 
                _MulicastSession6 = value;
        }

        internal static bool MulicastSession7
        {
            get => 
                _MulicastSession7;
            set => 
                _MulicastSession7 = value;
        }

        internal static bool MulicastSession8
        {
            get => 
                _MulicastSession8;
            set => 
                _MulicastSession8 = value;
        }

        internal static bool MulicastSession9
        {
            get => 
                _MulicastSession9;
            set => 
                _MulicastSession9 = value;
        }

        internal static bool MulicastSessionA
        {
            get => 
                _MulicastSessionA;
            set => 
                _MulicastSessionA = value;
        }

        internal static bool MulicastSessionB
        {
            get => 
                _MulicastSessionB;
            set => 
                _MulicastSessionB = value;
        }

        internal static bool MulicastSessionC
        {
            get => 
                _MulicastSessionC;
            set => 
                _MulicastSessionC = value;
        }

        internal static bool MulicastSessionD
        {
            get => 
                _MulicastSessionD;
            set => 
                _MulicastSessionD = value;
        }

        internal static bool MulicastSessionE
        {
            get => 
                _MulicastSessionE;
            set => 
                _MulicastSessionE = value;
        }

        internal static bool MulicastSessionF
        {
            get => 
                _MulicastSessionF;
            set => 
                _MulicastSessionF = value;
        }

        /// <summary>
        /// ServerThreadConfig reads this value and TMConfigBindToIP when it opens its listener. The
        /// IP string must parse with IPAddress.Parse, or the listener loop fails at start.
        /// </summary>
        internal static int TMConfigPort
        {
            get => 
                _TMConfigPort;
            set => 
                _TMConfigPort = value;
        }

        internal static string TMConfigBindToIP
        {
            get => 
                _TMConfigBindToIP;
            set => 
                _TMConfigBindToIP = value;
        }

        /// <summary>
        /// Also emitted, as a decimal string, in the TMEventPort element of the TLPP information
        /// XML.
        /// </summary>
        internal static int TMEventPort
        {
            get => 
                _TMEventPort;
            set => 
                _TMEventPort = value;
        }

        internal static string TMEventBindToIP
        {
            get => 
                _TMEventBindToIP;
            set => 
                _TMEventBindToIP = value;
        }

        internal static int TMRTVConfigPort
        {
            get => 
                _TMRTVConfigPort;
            set => 
                _TMRTVConfigPort = value;
        }

        internal static string TMRTVBindToIP
        {
            get => 
                _TMRTVBindToIP;
            set => 
                _TMRTVBindToIP = value;
        }

        internal static int TMRTVAppletPort
        {
            get => 
                _TMRTVAppletPort;
            set => 
                _TMRTVAppletPort = value;
        }

        /// <summary>
        /// Scans the whole XML string and collects the text of every element whose local name is
        /// IPAddress, TLPPID, Password or TimeStamp into a Hashtable under that same name. Nesting
        /// does not matter. For example,
        /// "&lt;A&gt;&lt;TLPPID&gt;7&lt;/TLPPID&gt;&lt;Password&gt;x&lt;/Password&gt;&lt;/A&gt;"
        /// yields two entries, TLPPID "7" and Password "x", and no IPAddress or TimeStamp keys.
        /// Malformed XML makes Read throw XmlException, and nothing here catches it.
        /// </summary>
        internal static Hashtable ReadTLPPAuthonticationXml(string stringAuthDetails)
        {
            StringReader input = new StringReader(stringAuthDetails);
            Hashtable authDetails = new Hashtable();
            XmlTextReader reader = new XmlTextReader(input);
            // With no resolver, the reader does not fetch external resources such as DTDs or
            // entities that the input points to.
            reader.XmlResolver = null;
            // Reads every node in document order; only element start nodes are examined below.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // LocalName ignores any namespace prefix, and Equals is case-sensitive, so
                    // "ipaddress" is not matched.
                    if (reader.LocalName.Equals("IPAddress"))
                    {
                        // Hashtable.Add throws ArgumentException if the same element name appears
                        // a second time, so an input with two IPAddress elements fails instead of
                        // keeping one. ReadString returns the element's text content.
                        authDetails.Add("IPAddress", reader.ReadString());
                    }
                    else if (reader.LocalName.Equals("TLPPID"))
                    {
                        authDetails.Add("TLPPID", reader.ReadString());
                    }
                    else if (reader.LocalName.Equals("Password"))
                    {
                        authDetails.Add("Password", reader.ReadString());
                    }
                    else if (reader.LocalName.Equals("TimeStamp"))
                    {
                        authDetails.Add("TimeStamp", reader.ReadString());
                    }
                }
            }
            // Names that did not occur are simply absent, so callers must check for each key
            // before use instead of expecting a null value.
            return authDetails;
        }

        /// <summary>
        /// Builds a TLPP_Information document from row 0 of table 0. Each listed column becomes a
        /// child element of the same name holding its value as CDATA, followed by TMEventPort and
        /// TMSharedSecret taken from this class. An empty dataset, or a missing table, row or
        /// column, throws during the lookup. A DBNull value becomes an empty string through
        /// ToString, giving an empty CDATA section.
        /// </summary>
        internal static string GenerateTLPPInformationXml(DataSet dsTLPPInformation)
        {
            XmlDocument document = new XmlDocument();
            // The declaration node is appended before the root element, because a document's
            // declaration must come first.
            XmlNode newChild = document.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            document.AppendChild(newChild);
            XmlElement element = document.CreateElement("TLPP_Information");
            XmlElement fieldElement = document.CreateElement("TLPPChangeInTLPPConfig");
            // Only the first row is read; any further rows are ignored. The element name and the
            // column name are the same string in each step, so renaming a column means changing
            // both.
            XmlCDataSection section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPChangeInTLPPConfig"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPName");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPName"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPGroup");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPGroup"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPFilterDetails");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPFilterDetails"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPSessionPassword");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPSessionPassword"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPSyslogFormatRfc5424only");
            // Flag columns pass through MySQLBoolHelper, so a stored "1" is emitted as "True" and
            // "0" as "False"; other text passes through unchanged.
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPSyslogFormatRfc5424only"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPSyslogFormatRfc3164only");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPSyslogFormatRfc3164only"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPSyslogFormatAuto");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPSyslogFormatAuto"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPTransmitHashOn");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPTransmitHashOn"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPTransmitEncrytionOn");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPTransmitEncrytionOn"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPTransmitCompressOn");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPTransmitCompressOn"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPudpActive");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPudpActive"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPudpReceiverIP");
            // Address and port columns are copied as plain text, without conversion.
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPudpReceiverIP"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPupdReceiverPort");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPupdReceiverPort"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpActive");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpActive"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpReceiverIP");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpReceiverIP"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpReceiverPort");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpReceiverPort"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpTLSOn");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpTLSOn"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpTLSCertLocalMachineStore");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpTLSCertLocalMachineStore"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpTLSCertSelfSigned");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpTLSCertSelfSigned"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpTLSClientCertRequired");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpTLSClientCertRequired"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPtcpTLSClientCertCheckRevocation");
            section = document.CreateCDataSection(MySQLBoolHelper(dsTLPPInformation.Tables[0].Rows[0]["TLPPtcpTLSClientCertCheckRevocation"].ToString()));
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPEventMinAlarm");
            // Alarm and offset columns are copied as text, without parsing or range checks.
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPEventMinAlarm"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPEventMaxAlarm");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPEventMaxAlarm"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPEventDOSAttack");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPEventDOSAttack"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            fieldElement = document.CreateElement("TLPPAutomaticDeletionOffset");
            section = document.CreateCDataSection(dsTLPPInformation.Tables[0].Rows[0]["TLPPAutomaticDeletionOffset"].ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            // Not from the dataset: the value comes from this class's TMEventPort property, for
            // example 514 becomes "514".
            fieldElement = document.CreateElement("TMEventPort");
            section = document.CreateCDataSection(TMEventPort.ToString());
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            // The shared secret is copied unchanged from the TMSharedSecret property into the
            // output.
            fieldElement = document.CreateElement("TMSharedSecret");
            section = document.CreateCDataSection(TMSharedSecret);
            fieldElement.AppendChild(section);
            element.AppendChild(fieldElement);
            // The root is attached to the document only after all children are built, so it
            // follows the declaration.
            document.AppendChild(element);
            // InnerXml returns the declaration and root as one markup string, without indentation.
            return document.InnerXml;
        }

        /// <summary>
        /// Exact string match only. "1" gives "True", "0" gives "False", and anything else is
        /// returned unchanged: "True" stays "True", "" stays "", " 1" stays " 1", and null stays
        /// null.
        /// </summary>
        internal static string MySQLBoolHelper(string s)
        {
            if (s == "1")
            {
                return "True";
            }
            if (s == "0")
            {
                return "False";
            }
            return s;
        }

        /// <summary>
        /// Serializes obj with BinaryFormatter while holding obj's monitor, so code that also locks
        /// obj cannot change it during serialization. A null obj makes Monitor.Enter throw
        /// ArgumentNullException. A type that cannot be serialized throws SerializationException
        /// after the finally block releases the lock.
        /// </summary>
        internal static byte[] SerializeObject(object obj)
        {
            bool lockTaken = false;
            byte[] buffer;
            try
            {
                // The lockTaken form records whether the lock was actually acquired, so the
                // finally block releases it only in that case.
                Monitor.Enter(obj, ref lockTaken);
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream serializationStream = new MemoryStream();
                formatter.Serialize(serializationStream, obj);
                // GetBuffer returns the stream's whole internal array, whose length is its
                // capacity and can exceed the number of bytes written. Callers therefore get the
                // serialized data followed by any unused zero bytes.
                buffer = serializationStream.GetBuffer();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
            return buffer;
        }

        /// <summary>
        /// Rebuilds an object from BinaryFormatter bytes; the caller must cast the result to the
        /// expected type. The lock is taken on the byte array itself, so only code locking the same
        /// array instance is excluded.
        /// </summary>
        internal static object DeserializeBytes(byte[] byteData)
        {
            object deserializedObject;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(byteData, ref lockTaken);
                BinaryFormatter formatter = new BinaryFormatter();
                // Type resolution during deserialization goes through Messages.MessagesBinder
                // instead of the formatter's default lookup.
                formatter.Binder = new Messages.MessagesBinder();
                MemoryStream serializationStream = new MemoryStream(byteData);
                // Malformed or truncated data throws out of Deserialize, after the finally block
                // releases the lock.
                deserializedObject = formatter.Deserialize(serializationStream);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(byteData);
                }
            }
            return deserializedObject;
        }
    }
}
