/* DalleTra database: one RTV filter definition per RTV session 0-15, no filter active */
USE MegaLog
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (0, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (1, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (2, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (3, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (4, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (5, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (6, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (7, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (8, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (9, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (10, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (11, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (12, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (13, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (14, 0, 0, 0, 0, 0, 0, 0, 0)
GO
INSERT INTO RTVFilterDefinitions (RTVFilterID, RTVFilterDetails1Active, RTVFilterDetails1, RTVFilterDetails2Active, RTVFilterDetails2, RTVFilterDetails3Active, RTVFilterDetails3, RTVFilterDetails4Active, RTVFilterDetails4) VALUES (15, 0, 0, 0, 0, 0, 0, 0, 0)
GO
