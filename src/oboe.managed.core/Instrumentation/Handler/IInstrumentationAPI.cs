using System;
using System.Collections.Generic;

namespace ValvaVio.Instrumentation.Handler
{

    /// <summary>
    /// This is the primary interface to instrument an app using API over a supplied TemplateGenerator method.
    /// Following events needs to be instrumented manually to generate complete trace data for an app:
    /// 1. StartTrace/ContinueTrace - Starts or continues a trace
    /// 2. CreateEntryEvent/CreateInfoEvent/CreateExitEvent - Starts or continues a sub trace.
    /// 3. EndTrace - Ends a trace
    /// 
    /// Other events or methods can enrich the trace data
    /// </summary>
    public interface IInstrumentationAPI
    {
        //component trace events
        bool StartTrace(string layerName, IDictionary<String, object> data, bool backtrace);
        /// <summary>
        /// The proxy maps each of these methods to a public method on the real handler that has the
        /// same name and parameter types, so every member needs such a counterpart.
        /// </summary>
        bool ContinueTrace(string xtraceId, string edgeId, string layerName, IDictionary<string, object> data, bool backtrace);
        bool EndTrace(string layerName, IDictionary<string, object> data, bool backtrace);
        String EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace);

        //component sub-trace events
        bool CreateEntryEvent(string layerName, IDictionary<string, object> data, bool backtrace);
        bool CreateExitEvent(string layerName, IDictionary<string, object> data, bool backtrace);
        bool CreateInfoEvent(string layerName, IDictionary<string, object> data, bool backtrace);

        //exception reporting
        bool ReportException(Exception e);

        //context methods
        IList<string> GetCurrentXTraceContext();
        bool SetXtraceContext(string traceId, string edgeId);
        bool DestroyContext();
        void Log(int severity, String message);
        bool SummaryMetric(String name, double value, int count = 1, bool hostTag = false, IDictionary<String, string> tags = null);
        bool IncrementMetric(String name, int count = 1, bool hostTag = false, IDictionary<String, string> tags = null);
        String GetCurrentTraceId();
        String GetRootSpanExitId();
        bool GetIsTraced();

        // HTTP server support methods
        bool StartTrace(String layerName, String requestUrl, IDictionary<string, object> data, bool backtrace);
        bool ContinueTrace(String xtraceId, String edgeId, String layerName, String requestUrl, IDictionary<string, object> data, bool backtrace);

        //metrics
        bool ReportMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain);
        bool ReportMetric(ref string transactionName, long duration, string domain);
        bool SetCustomTransactionName(String transactionName);

        /// <summary>
        /// An overload that also takes the aoTraceId Guid; TraceContext uses this one.
        /// </summary>
        bool SetXtraceContext(string traceId, string edgeId, Guid aoTraceId);

        bool IsAgentAvailable();

        bool WaitUntilAgentReady(int timeout);

        bool WaitUntilAgentReady(int timeout, out int statusCode);

        string GetCurrentLogTraceId(bool sampledOnly = false);

        /// <summary>
        /// The default values belong to the interface; the proxy always forwards every argument.
        /// </summary>
        List<String> EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace, bool hasError = false, bool httpService = false, string url = "", int statusCode = 0, string httpMethod = "");
    }
}
