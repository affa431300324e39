/*
 * Log severities; TraceBase.Log passes the numeric value to the handler.
 */
namespace ValvaVio.Instrumentation.Handler
{
    public enum ErrorLevel
    {
        Fatal = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 6,
        None = 10
    }
}
