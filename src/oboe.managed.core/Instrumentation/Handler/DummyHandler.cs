/*
 * No-op implementation of IInstrumentationAPI that HandlerFactory returns when it gets no agent
 * assembly or cannot load or proxy the real handler. No call records anything. GetIsTraced,
 * IsAgentAvailable and both WaitUntilAgentReady overloads return false, so callers see no trace
 * and no agent, and every other boolean operation returns true. Id getters return empty strings
 * and list getters return new empty lists, so no member returns null.
 */
using System;
using System.Collections.Generic;

namespace ValvaVio.Instrumentation.Handler
{
    /// <summary>
    /// This is a dummy handler that is used when an instance of InstrumentationAPI is not supplied to 
    /// the TraceBase methods. This is useful for running the application without any instrumentation. 
    /// </summary>
    public class DummyHandler : IInstrumentationAPI
    {
        public DummyHandler()
        {
        }

        public bool StartTrace(String layerName, IDictionary<String, object> data, bool backtrace = false)
        {
            return true;
        }

        public bool StartTrace(string layerName, string requestUrl, IDictionary<string, object> data, bool backtrace = false)
        {
            return true;
        }

        public bool ContinueTrace(string xtraceId, string edgeId, String layerName, IDictionary<string, object> data, bool backtrace)
        {
            return true;

        }

        public bool ContinueTrace(string xtraceId, string edgeId, string layerName, string requestUrl, IDictionary<string, object> data, bool backtrace)
        {
            return true;
        }

        public bool EndTrace(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            return true;
        }

        public string EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace)
        {
            return string.Empty;
        }

        public bool CreateEntryEvent(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            return true;
        }

        public bool CreateExitEvent(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            return true;
        }

        public bool CreateInfoEvent(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            return true;
        }

        public bool ReportException(Exception e)
        {
            return true;
        }

        public IList<string> GetCurrentXTraceContext()
        {
            // An empty list makes TraceContext.GetCurrent return null because it needs at least
            // two entries, so Trace.GetCurrentTraceId then returns an empty string.
            return new List<string>();
        }

        public bool SetXtraceContext(string traceId, string edgeId)
        {
            return true;
        }
         
        /// <summary>
        /// This is the overload TraceBase.SetXtraceContext calls; like the two-argument one, it
        /// ignores its arguments and stores no context.
        /// </summary>
        public bool SetXtraceContext(string traceId, string edgeId, Guid aoTraceId)
        {
            return true;
        }

        public bool DestroyContext()
        {
            return true;
        }

        /// <summary>
        /// Messages from TraceBase.Log, including AbstractTraceEvent's AddInfo failures, are
        /// discarded here.
        /// </summary>
        public void Log(int severity, String message)
        {
        }

        public bool SummaryMetric(String name, double value, int count = 1, bool hostTag = false, IDictionary<String, string> tags = null)
        {
            return true;
        }
        public bool IncrementMetric(String name, int count = 1, bool hostTag = false, IDictionary<String, string> tags = null)
        {
            return true;
        }

        public string GetCurrentTraceId()
        {
            return string.Empty;
        }

        public string GetRootSpanExitId()
        {
            return string.Empty;
        }

        public bool GetIsTraced()
        {
            return false;
        }

        /// <summary>
        /// transactionName is passed by ref but left unchanged, so the caller keeps its own name.
        /// </summary>
        public bool ReportMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain)
        {
            return true;
        }

        public bool ReportMetric(ref string transactionName, long duration, string domain)
        {
            return true;
        }

        public bool SetCustomTransactionName(string transactionName)
        {
            return true;
        }

        public bool IsAgentAvailable()
        {
            return false;
        }

        public bool WaitUntilAgentReady(int timeout)
        {
            return false;
        }

        /// <summary>
        /// Returns false at once without waiting. statusCode must be set to 0 because it is an out
        /// parameter and has to be assigned before returning.
        /// </summary>
        public bool WaitUntilAgentReady(int timeout, out int statusCode)
        {
            statusCode = 0;
            return false;
        }

        public string GetCurrentLogTraceId(bool sampledOnly = false)
        {
            return string.Empty;
        }

        /// <summary>
        /// EndTraceEvent reaches this overload; its empty list makes ReportAndReturnTraceId return
        /// an empty string.
        /// </summary>
        public List<string> EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace, bool hasError = false,
            bool httpService = false, string url = "", int statusCode = 0, string httpMethod = "")
        {
            return new List<string>();
        }
    }
}
