/* DalleTra database: TLPP 1 (password DalleTraTLPP, group 1), syslog receivers UDP and TCP on 127.0.0.1:11514 */
USE MegaLog
GO
INSERT INTO TLPPs (TLPPID, TLPPName, TLPPGroup, TLPPFilterDetails, TLPPSessionPassword, TLPPChangeInTLPPConfig,
    TLPPSyslogFormatRfc5424only, TLPPSyslogFormatRfc3164only, TLPPSyslogFormatAuto, TLPPTransmitHashOn, TLPPTransmitEncrytionOn, TLPPTransmitCompressOn,
    TLPPudpActive, TLPPudpReceiverIP, TLPPupdReceiverPort, TLPPtcpActive, TLPPtcpReceiverIP, TLPPtcpReceiverPort,
    TLPPtcpTLSOn, TLPPtcpTLSCertLocalMachineStore, TLPPtcpTLSCertSelfSigned, TLPPtcpTLSClientCertRequired, TLPPtcpTLSClientCertCheckRevocation,
    TLPPEventMinAlarm, TLPPEventMaxAlarm, TLPPEventDOSAttack, TLPPAutomaticDeletionOffset, TLPPStatus, TLPPLastStaticticalUpdate,
    TLPPEventsReceivedLastMin, TLPPEventsDroppedLastMin, TLPPEventsForwardedLastMin, TLPPDebugEventsReceivedLastMin, TLPPInfoEventsReceivedLastMin, TLPPNoticeEventsReceivedLastMin,
    TLPPWarningEventsReceivedLastMin, TLPPErrorEventsReceivedLastMin, TLPPCriticalEventsReceivedLastMin, TLPPAlertEventsReceivedLastMin, TLPPEmergEventsReceivedLastMin)
    VALUES (1, 'TLPP1', 1, 1, 'DalleTraTLPP', GETDATE(),
    0, 0, 1, 0, 0, 0,
    1, '127.0.0.1', 11514, 1, '127.0.0.1', 11514,
    0, 0, 1, 0, 0,
    0, 0, 0, 30, 'down', '2000-01-01 00:00:00',
    0, 0, 0, 0, 0, 0,
    0, 0, 0, 0, 0)
GO
