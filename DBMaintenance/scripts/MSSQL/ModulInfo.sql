/* DalleTra database: module 'DB' with the installed database version; no licence code, so unlicensed (function code 17) */
USE MegaLog
GO
INSERT INTO ModuleInfo (ModuleInfoID, ModuleInfoModule, ModuleInfoVersionInstalled, ModuleInfoVersionInternet, ModuleInfoUpdateLinkInternet, ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModuleInfoStatus, ModuleInfoLastContact,
    ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModulInfoLicencedCompanyName, ModulInfoLicencedPointOfContact, ModulInfoLicencedSN, ModulInfoLicencedCustomerID,
    ModulInfoLicencedValidFrom, ModulInfoLicencedValidTo, ModulInfoMaintananceValidFrom, ModulInfoMaintananceValidTo, ModulInfoActiveFunctionCode)
    VALUES ('DB', 'Database', '1.0.0', '', '', 'http://localhost/download', 0, 'Up', '2000-01-01 00:00:00',
    '2000-01-01 00:00:00', '', '', '', '', '',
    '2000-01-01 00:00:00', '2000-01-01 00:00:00', '2000-01-01 00:00:00', '2000-01-01 00:00:00', 17)
GO
