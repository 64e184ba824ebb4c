/* DalleTra database: the tables that DBMaintenance and TMService read and write */
USE MegaLog
GO
CREATE TABLE ModuleInfo (
    ModuleInfoID nvarchar(250) NOT NULL PRIMARY KEY,
    ModuleInfoModule nvarchar(256),
    ModuleInfoVersionInstalled nvarchar(256),
    ModuleInfoVersionInternet nvarchar(256),
    ModuleInfoUpdateLinkInternet nvarchar(256),
    ModuleInfoUpdateLinkLocal nvarchar(256),
    ModulInfoAutoUpdateToken bit,
    ModuleInfoStatus nvarchar(256),
    ModuleInfoLastContact datetime,
    ModulInfoLicenceLastChange datetime,
    ModulInfoLicenceCode nvarchar(2048),
    ModulInfoLicencedCompanyName nvarchar(256),
    ModulInfoLicencedPointOfContact nvarchar(256),
    ModulInfoLicencedSN nvarchar(256),
    ModulInfoLicencedCustomerID nvarchar(32),
    ModulInfoLicencedValidFrom datetime,
    ModulInfoLicencedValidTo datetime,
    ModulInfoMaintananceValidFrom datetime,
    ModulInfoMaintananceValidTo datetime,
    ModulInfoActiveFunctionCode int
    )
GO
CREATE TABLE DBMaintanance (
    DBMID int NOT NULL PRIMARY KEY,
    DBMConfigUpdated datetime,
    DBMDailyPurgeTime nvarchar(5),
    DBMPurgeEventsEmergOlderThan smallint,
    DBMPurgeEventsAlertOlderThan smallint,
    DBMPurgeEventsCriticalOlderThan smallint,
    DBMPurgeEventsErrorOlderThan smallint,
    DBMPurgeEventsWarningOlderThan smallint,
    DBMPurgeEventsNoticeOlderThan smallint,
    DBMPurgeEventsInfoOlderThan smallint,
    DBMPurgeEventsDebugOlderThan smallint,
    DBMEPurgeHostsEntriesOlderThen smallint,
    DBMPurgeAccordingEventDeletionDate bit,
    DBMPurgeAccordingDBMConfig bit,
    DBMExportToTXTPath nvarchar(256),
    DBMExportToTxtPastDay bit,
    DBMExportToTxtPastMonth bit,
    DBMExportToTxtPastYear bit,
    DBMExportToTxtDeleteAfterExport bit,
    DBMExportToTxtStartProgramAfterExport bit,
    DBMExportToTxtStartProgramName nvarchar(256),
    DBMStatus nvarchar(256),
    DBMLastRun datetime
    )
GO
CREATE TABLE TMConfig (
    TMConfigID int NOT NULL PRIMARY KEY,
    TMConfigUpdated datetime,
    TMStartuptime datetime,
    TMStatus nvarchar(32),
    TMSharedSecret nvarchar(256),
    TMSMTPSenderAdr nvarchar(256),
    TMSMTPAuthUsername nvarchar(256),
    TMSMTPAuthPasswort nvarchar(256),
    TMSMTPServerAdr nvarchar(256),
    TMSMTPServerPort int,
    TMConfigPort int,
    TMConfigBindToIP nvarchar(256),
    TMEventPort int,
    TMEventBindToIP nvarchar(256),
    TMRTVConfigPort int,
    TMRTVBindToIP nvarchar(256),
    TMRTVBindToIPReal nvarchar(15),
    TMRTVConfigSessionPW nvarchar(128),
    TMRTVAppletPort int,
    TMRTVAppletMCIPs nvarchar(15),
    TMSession0 bit, TMMulicastSession0 bit,
    TMSession1 bit, TMMulicastSession1 bit,
    TMSession2 bit, TMMulicastSession2 bit,
    TMSession3 bit, TMMulicastSession3 bit,
    TMSession4 bit, TMMulicastSession4 bit,
    TMSession5 bit, TMMulicastSession5 bit,
    TMSession6 bit, TMMulicastSession6 bit,
    TMSession7 bit, TMMulicastSession7 bit,
    TMSession8 bit, TMMulicastSession8 bit,
    TMSession9 bit, TMMulicastSession9 bit,
    TMSessionA bit, TMMulicastSessionA bit,
    TMSessionB bit, TMMulicastSessionB bit,
    TMSessionC bit, TMMulicastSessionC bit,
    TMSessionD bit, TMMulicastSessionD bit,
    TMSessionE bit, TMMulicastSessionE bit,
    TMSessionF bit, TMMulicastSessionF bit
    )
GO
CREATE TABLE TLPPGroups (
    TLPPGroupID int NOT NULL PRIMARY KEY,
    FilterDetails int
    )
GO
CREATE TABLE TLPPs (
    TLPPID int NOT NULL PRIMARY KEY,
    TLPPName nvarchar(256),
    TLPPGroup int,
    TLPPFilterDetails int,
    TLPPSessionPassword nvarchar(256),
    TLPPChangeInTLPPConfig datetime,
    TLPPSyslogFormatRfc5424only bit,
    TLPPSyslogFormatRfc3164only bit,
    TLPPSyslogFormatAuto bit,
    TLPPTransmitHashOn bit,
    TLPPTransmitEncrytionOn bit,
    TLPPTransmitCompressOn bit,
    TLPPudpActive bit,
    TLPPudpReceiverIP nvarchar(15),
    TLPPupdReceiverPort int,
    TLPPtcpActive bit,
    TLPPtcpReceiverIP nvarchar(15),
    TLPPtcpReceiverPort int,
    TLPPtcpTLSOn bit,
    TLPPtcpTLSCertLocalMachineStore bit,
    TLPPtcpTLSCertSelfSigned bit,
    TLPPtcpTLSClientCertRequired bit,
    TLPPtcpTLSClientCertCheckRevocation bit,
    TLPPEventMinAlarm int,
    TLPPEventMaxAlarm int,
    TLPPEventDOSAttack int,
    TLPPAutomaticDeletionOffset int,
    TLPPStatus nvarchar(32),
    TLPPLastStaticticalUpdate datetime,
    TLPPEventsReceivedLastMin int,
    TLPPEventsDroppedLastMin int,
    TLPPEventsForwardedLastMin int,
    TLPPDebugEventsReceivedLastMin int,
    TLPPInfoEventsReceivedLastMin int,
    TLPPNoticeEventsReceivedLastMin int,
    TLPPWarningEventsReceivedLastMin int,
    TLPPErrorEventsReceivedLastMin int,
    TLPPCriticalEventsReceivedLastMin int,
    TLPPAlertEventsReceivedLastMin int,
    TLPPEmergEventsReceivedLastMin int
    )
GO
CREATE TABLE FilterDetails (
    FilterDetailsID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FilterDetailsName nvarchar(256),
    FilterProgCode nvarchar(4000),
    FilterLastChange datetime
    )
GO
CREATE TABLE TLPPFilterDefinitions (
    TLPPFilterID int NOT NULL PRIMARY KEY,
    TLPPFilterDetails1Active bit, TLPPFilterDetails1 int, TLPPFilterDetailsAnd1 bit,
    TLPPFilterDetails2Active bit, TLPPFilterDetails2 int, TLPPFilterDetailsAnd2 bit,
    TLPPFilterDetails3Active bit, TLPPFilterDetails3 int, TLPPFilterDetailsAnd3 bit,
    TLPPFilterDetails4Active bit, TLPPFilterDetails4 int
    )
GO
CREATE TABLE RTVFilterDefinitions (
    RTVFilterID int NOT NULL PRIMARY KEY,
    RTVFromDateTime datetime,
    RTVToDateTime datetime,
    RTVFilterDetails1Active bit, RTVFilterDetails1 int, RTVFilterDetailsAnd1 bit,
    RTVFilterDetails2Active bit, RTVFilterDetails2 int, RTVFilterDetailsAnd2 bit,
    RTVFilterDetails3Active bit, RTVFilterDetails3 int, RTVFilterDetailsAnd3 bit,
    RTVFilterDetails4Active bit, RTVFilterDetails4 int
    )
GO
CREATE TABLE ActionFilterDefinitions (
    ActionFilterID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ActionFilterName nvarchar(256),
    ActionFromDateTime datetime,
    ActionToDateTime datetime,
    ActionFilterBySourceTLPPGroupActive bit,
    ActionFilterBySourceTLPPsActive bit,
    ActionFilterBySourceTLPPs int,
    ActionFilterDetails1Active bit, ActionFilterDetails1 int, ActionFilterDetailsAnd1 bit,
    ActionFilterDetails2Active bit, ActionFilterDetails2 int, ActionFilterDetailsAnd2 bit,
    ActionFilterDetails3Active bit, ActionFilterDetails3 int, ActionFilterDetailsAnd3 bit,
    ActionFilterDetails4Active bit, ActionFilterDetails4 int,
    ActionTriggeredActionActive bit,
    ActionTriggeredAction int
    )
GO
CREATE TABLE Actions (
    ActionID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ActionName nvarchar(256),
    ActionActive bit,
    ActionSentEMailToUserActive bit,
    ActionSentEMailToUser nvarchar(256),
    ActionStartProgamActive bit,
    ActionStartProgam nvarchar(256),
    ActionPlaySoundOverQVP6Active bit,
    ActionPlaySoundOverQVP6 int,
    ActionShowTextInQVP6Active bit,
    ActionShowTextInQVP6 nvarchar(2048),
    ActionSentSyslogMessageToActive bit,
    ActionSentSyslogMessage nvarchar(256)
    )
GO
CREATE TABLE Events (
    EventID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EventDateTime datetime,
    EventFacility tinyint,
    EventLevel tinyint,
    EventVersion tinyint,
    EventHostName nvarchar(255),
    EventAppName nvarchar(48),
    EventProgID nvarchar(128),
    EventMsgID nvarchar(32),
    EventUser nvarchar(64),
    EventMessage nvarchar(4000),
    EventSDtimeQuality nvarchar(128),
    EventSDorigin nvarchar(128),
    EventSDmeta nvarchar(128),
    EventSDother nvarchar(128),
    EventURL nvarchar(128),
    FWEvent nvarchar(64),
    FWSourceIP bigint,
    FWSourcePort int,
    FWProtocol smallint,
    FWDestinationIP bigint,
    FWDestinationPort int,
    EventTLPPNo int,
    EventDeletionDate datetime,
    EventMessageHash nvarchar(64),
    EventMessageChainHash nvarchar(64),
    EventManipulationBits int
    )
GO
CREATE TABLE QVP6 (
    QVP6ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    QVP6InfoDate datetime,
    QVP6Acknowlege bit,
    QVP6Info nvarchar(2048),
    QVP6Sound int
    )
GO
CREATE TABLE ModuleErrors (
    ModuleErrorID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ModuleErrorSource nvarchar(256),
    ModuleErrorDateTime datetime,
    ModuleErrorSeverity tinyint,
    ModuleErrorText nvarchar(256)
    )
GO
CREATE TABLE Hosts (
    HostIP bigint,
    HostName nvarchar(256),
    DNSName nvarchar(256),
    MyName nvarchar(256),
    HostLastContact datetime,
    TotalSinceMidnight int,
    EmergSinceMidnight int,
    AlertSinceMidnight int,
    CriticalSinceMidnight int,
    ErrorSinceMidnight int,
    WanringSinceMidnight int,
    NoticeSinceMidnight int,
    InfoSinceMidnight int,
    DebugSinceMidnight int
    )
GO
CREATE TABLE EventStatisticsByMin (
    EventStatisticTimeStamp datetime,
    EventsEmerg int, EventsAlert int, EventsCritical int, EventsError int,
    EventsWarning int, EventsNotice int, EventsInfo int, EventsDebug int
    )
GO
CREATE TABLE EventStatisticsByHour (
    EventStatisticTimeStamp datetime,
    EventsEmerg int, EventsAlert int, EventsCritical int, EventsError int,
    EventsWarning int, EventsNotice int, EventsInfo int, EventsDebug int
    )
GO
CREATE TABLE EventStatisticsByDay (
    EventStatisticTimeStamp datetime,
    EventsEmerg int, EventsAlert int, EventsCritical int, EventsError int,
    EventsWarning int, EventsNotice int, EventsInfo int, EventsDebug int
    )
GO
