/*
 * Log severities in rising order, so their implicit values 0 to 3 compare by severity.
 */
namespace CaldaVia
{
    public enum LogLevel
    {
        Trace, InfoLevel, WarningLevel, ErrorLevel
    }
}
