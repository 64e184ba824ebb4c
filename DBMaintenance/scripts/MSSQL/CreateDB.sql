/* DalleTra database: creates the database MegaLog and switches to it */
CREATE DATABASE MegaLog
GO
USE MegaLog
GO
