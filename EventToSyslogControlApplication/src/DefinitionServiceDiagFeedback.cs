/*
 * Declares a callback type that takes one string and returns nothing.
 */
namespace EventToSyslogControlApplication
{
    public delegate void DelegateServiceDiagFeedback(string m);
}
