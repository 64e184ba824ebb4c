/* DalleTra database: TLPP group 1, filtered by filter 1 */
USE MegaLog
GO
INSERT INTO TLPPGroups (TLPPGroupID, FilterDetails) VALUES (1, 1)
GO
