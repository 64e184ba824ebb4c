/* DalleTra database: TLPP filter definition 1, no filter active */
USE MegaLog
GO
INSERT INTO TLPPFilterDefinitions (TLPPFilterID, TLPPFilterDetails1Active, TLPPFilterDetails1, TLPPFilterDetailsAnd1, TLPPFilterDetails2Active, TLPPFilterDetails2, TLPPFilterDetailsAnd2,
    TLPPFilterDetails3Active, TLPPFilterDetails3, TLPPFilterDetailsAnd3, TLPPFilterDetails4Active, TLPPFilterDetails4)
    VALUES (1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0)
GO
