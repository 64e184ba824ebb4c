/* DalleTra database: configuration of the TM (record 1): config port 11001, event port 11002, RTV port 11003 on 127.0.0.1 */
USE MegaLog
GO
INSERT INTO TMConfig (TMConfigID, TMConfigUpdated, TMStartuptime, TMStatus, TMSharedSecret,
    TMSMTPSenderAdr, TMSMTPAuthUsername, TMSMTPAuthPasswort, TMSMTPServerAdr, TMSMTPServerPort,
    TMConfigPort, TMConfigBindToIP, TMEventPort, TMEventBindToIP,
    TMRTVConfigPort, TMRTVBindToIP, TMRTVBindToIPReal, TMRTVConfigSessionPW, TMRTVAppletPort, TMRTVAppletMCIPs,
    TMSession0, TMMulicastSession0, TMSession1, TMMulicastSession1, TMSession2, TMMulicastSession2, TMSession3, TMMulicastSession3,
    TMSession4, TMMulicastSession4, TMSession5, TMMulicastSession5, TMSession6, TMMulicastSession6, TMSession7, TMMulicastSession7,
    TMSession8, TMMulicastSession8, TMSession9, TMMulicastSession9, TMSessionA, TMMulicastSessionA, TMSessionB, TMMulicastSessionB,
    TMSessionC, TMMulicastSessionC, TMSessionD, TMMulicastSessionD, TMSessionE, TMMulicastSessionE, TMSessionF, TMMulicastSessionF)
    VALUES (1, '2000-01-01 00:00:00', '2000-01-01 00:00:00', 'down', 'DalleTraSharedSecret',
    'dalletra@localhost', '', '', '127.0.0.1', 25,
    11001, '127.0.0.1', 11002, '127.0.0.1',
    11003, '127.0.0.1', '127.0.0.1', '', 11020, '239.255.0.1',
    0, 0, 0, 0, 0, 0, 0, 0,
    0, 0, 0, 0, 0, 0, 0, 0,
    0, 0, 0, 0, 0, 0, 0, 0,
    0, 0, 0, 0, 0, 0, 0, 0)
GO
