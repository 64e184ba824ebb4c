namespace TMService
{
	// 007's RegistryOperation.cs is compiled into the TLPP as well (linked in TLPPService.csproj);
	// its log call goes to the TLPP's Logging.
	internal static class Logging
	{
		/// <summary>
		/// Cast by number, so Error must stay 3 to map onto TLPPService's Error.
		/// </summary>
		internal enum SyslogSeverityTypes { Error = 3 }

		internal enum TMModuleNames { RegistryOperation }

		internal static void logMessage(SyslogSeverityTypes severityType, TMModuleNames moduleNr, string logMsg)
		{
			// The module argument is ignored; every entry is tagged RegistryOperation.
			TLPPService.Logging.logMessage((TLPPService.Logging.SyslogSeverityTypes)severityType, TLPPService.Logging.TLPPModuleNames.RegistryOperation, logMsg);
		}
	}
}
