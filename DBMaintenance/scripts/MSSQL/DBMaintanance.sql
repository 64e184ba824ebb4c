/* DalleTra database: configuration of DBMaintenance (record 1), purge ages in days */
USE MegaLog
GO
INSERT INTO DBMaintanance (DBMID, DBMConfigUpdated, DBMDailyPurgeTime,
    DBMPurgeEventsEmergOlderThan, DBMPurgeEventsAlertOlderThan, DBMPurgeEventsCriticalOlderThan, DBMPurgeEventsErrorOlderThan,
    DBMPurgeEventsWarningOlderThan, DBMPurgeEventsNoticeOlderThan, DBMPurgeEventsInfoOlderThan, DBMPurgeEventsDebugOlderThan,
    DBMEPurgeHostsEntriesOlderThen, DBMPurgeAccordingEventDeletionDate, DBMPurgeAccordingDBMConfig,
    DBMExportToTXTPath, DBMExportToTxtPastDay, DBMExportToTxtPastMonth, DBMExportToTxtPastYear, DBMExportToTxtDeleteAfterExport,
    DBMExportToTxtStartProgramAfterExport, DBMExportToTxtStartProgramName, DBMStatus, DBMLastRun)
    VALUES (1, '2000-01-01 00:00:00', '02:00',
    365, 365, 180, 90,
    60, 30, 30, 7,
    30, 1, 1,
    '/tmp/DalleTraExport', 1, 0, 0, 0,
    0, '', 'down', '2000-01-01 00:00:00')
GO
