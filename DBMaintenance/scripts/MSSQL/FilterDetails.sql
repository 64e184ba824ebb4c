/* DalleTra database: filter 1 passes every event */
USE MegaLog
GO
INSERT INTO FilterDetails (FilterDetailsName, FilterProgCode, FilterLastChange) VALUES ('Pass all', 'exit(true)', '2000-01-01 00:00:00')
GO
