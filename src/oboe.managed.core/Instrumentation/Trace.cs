using System;
using System.Collections.Generic;
using ValvaVio.Instrumentation.Handler;
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Static entry points for the public API. Every call goes through the handler from TraceBase,
    /// which is a DummyHandler when no agent assembly was loaded.
    /// </summary>
    public class Trace : TraceBase
    {
        /// <summary>
        /// A call with just a layer name binds to the one-argument overload below, not to this one
        /// with the default url.
        /// </summary>
        public static StartTraceEvent StartTrace(string layerName, string url = "")
        {
            // Nothing is sent until Report is called on the returned event.
            return new StartTraceEvent(layerName, url);
        }

        public static StartTraceEvent StartTrace(string layerName)
        {
            return new StartTraceEvent(layerName);
        }

        /// <summary>
        /// Starts a trace by creating an instrumentation event if X-TRACE header exists, otherwise ignore
        /// </summary>
        /// <remarks>Used mostly by the web servers</remarks>
        /// <returns></returns>
        public static ContinueTraceEvent ContinueTrace(string layerName, string traceId, string url = "")
        {
            // Nothing is sent until Report is called on the returned event.
            return new ContinueTraceEvent(layerName, traceId, url);
        }

        /// <summary>
        /// Ends trace and reports missing events if context has sub traces
        /// </summary>
        /// <returns></returns>
        public static EndTraceEvent EndTrace(string layerName, bool hasError = false)
        {
            return new EndTraceEvent(layerName, hasError);
        }
        /// <summary>
        /// Marks the end event as an HTTP service so the method, status code and url are passed on
        /// at Report time.
        /// </summary>
        public static EndTraceEvent EndTraceHttpService(string layerName, string httpMethod, int httpResponseStatusCode, string url = "", bool hasError = false)
        {
            return new EndTraceEvent(layerName, httpMethod, httpResponseStatusCode, url, hasError);
        }

        /// <summary>
        /// Returns an Entry Event to be reported
        /// </summary>
        /// <remarks>Entry events start a sub trace</remarks>
        /// <param name="layerName"></param>
        /// <returns></returns>
        public static EntryTraceEvent CreateEntryEvent(string layerName)
        {
            return new EntryTraceEvent(layerName);
        }

        /// <summary>
        /// Returns an Exit Event to be reported
        /// </summary>
        /// <remarks>Exit events ends a sub trace</remarks>
        /// <param name="layerName"></param>
        /// <returns></returns>
        public static ExitTraceEvent CreateExitEvent(string layerName)
        {
            return new ExitTraceEvent(layerName);
        }

        /// <summary>
        /// Starts or continues a sub trace
        /// </summary>
        /// <param name="layerName"></param>
        /// <returns></returns>
        public static InfoTraceEvent CreateInfoEvent(string layerName)
        {
            return new InfoTraceEvent(layerName);
        }

        /// <summary>
        /// Goes straight to the handler; no event object is created.
        /// </summary>
        public static void ReportException(Exception exception)
        {
            handler.ReportException(exception);
        }

        /// <summary>
        /// Gets the current edgeId or traceId based on the context and trace state 
        /// </summary>
        /// <returns>                   - Returns EdgeId if an event was reported in this context by calling ContinueTrace or StartTrace
        /// <para></para>               - Returns only the taceId if ContinueTrace/StartTrace or any of the SubTracing starters (EntryEvent, Info etc.) failed or simply is not called
        /// </returns>
        public static string GetCurrentTraceId()
        {
            // Null when the handler gives back fewer than two entries or an empty trace or edge
            // id; the DummyHandler always returns an empty list.
            TraceContext traceContext = TraceContext.GetCurrent();
            if (traceContext == null)
            {
                // An empty string rather than null, so callers can pass the result on without a
                // null check.
                return String.Empty;
            }

            if (!traceContext.Sampled)
            {
                // For an unsampled context TraceContext.GetCurrent keeps the handler's edge entry
                // as TraceId and leaves EdgeId empty.
                return traceContext.TraceId;
            }

            // A sampled context keeps the handler's first entry as TraceId and its second entry as
            // EdgeId.
            return traceContext.EdgeId;
        }

        /// <summary>
        /// Gets the current Log Trace ID in the format - ao.traceId-[sampled|unsampled]-userSuppliedAoTraceId 
        /// For example:
        ///     sampled trace - ao.01FA0A0B657D6F173CFB08DC06171AAF06A33182BB5A807D84EF18DE40-s-1e210305-6c4b-465f-87b5-f163c87a52ad, 
        ///     unsampled - ao.01FA0A0B657D6F173CFB08DC06171AAF06A33182BB5A807D84EF18DE40-u-1e210305-6c4b-465f-87b5-f163c87a52ad
        /// </summary>
        /// <param name="sampledOnly"></param>
        /// <returns></returns>
        public static string GetCurrentLogTraceId(bool sampledOnly = false)
        {
            // Goes straight to the handler; the DummyHandler returns an empty string.
            return handler.GetCurrentLogTraceId(sampledOnly);
        }

        /// <summary>
        /// Records a ValvaVio summary metric of the given type and tied to the paramentes provided. 
        /// Value - is the value of the summary metric aka measurement (bytes, meter, seconds, etc.)
        /// Count - is the number of individual values tied to the value (how many values occured within 
        /// the interval.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="count"></param>
        /// <param name="hostTag"></param>
        /// <param name="tags"></param>
        public static void SummaryMetric(String name, double value, int count = 1, bool hostTag = false, IDictionary<String, string> tags = null)
        {
            // The count, host tag and tags are passed through unchanged; this layer does no
            // validation.
            handler.SummaryMetric(name, value, count, hostTag, tags);
        }

        /// <summary>
        /// Records counts for ValvaVio metrics of the given types in the current interval where
        /// ValvaVio has a same meaning for the count (like exceptions or meterages).
        /// </summary>
        /// <param name="name"></param>
        /// <param name="count"></param>
        /// <param name="hostTag"></param>
        /// <param name="tags"></param>
        public static void IncrementMetric(String name, int count = 1, bool hostTag = false, IDictionary<String, string> tags = null)
        {
            // The count, host tag and tags are passed through unchanged; this layer does no
            // validation.
            handler.IncrementMetric(name, count, hostTag, tags);
        }

        /// <summary>
        /// If there is a transaction name currently associated with the trace, it gets overwritten with the value provided.
        /// If no transactionName currently exists, a new transaction will be added to the span. In the case of ASPNET, if there 
        /// exists a transaction name indexed at the level >= 3 and SetTransactionName is never called, the autogenerated transaction 
        /// name is being used. The Minimum value for the transaction name parameter is 1.
        /// </summary>
        /// <param name="transactionName">Preferred</param>
        public static bool SetTransactionName(String transactionName)
        {
            // The handler's result is returned as is; the DummyHandler always returns true.
            return handler.SetCustomTransactionName(transactionName);
        }

        /// <summary>
        /// Check if the agent connection to the backend is available.
        /// </summary>
        /// <returns>True if connected</returns>
        public static bool IsAgentAvailable()
        {
            // Always false with the DummyHandler.
            return handler.IsAgentAvailable();
        }

        /// <summary>
        /// Blocks and waits until a connection to the backend is made (or timed out). If the connection
        /// is available this method will return without waiting.
        /// Use this method if you must wait for the connection to be available.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        public static bool WaitUntilAgentReady(int timeout)
        {
            // With the DummyHandler this returns false at once without waiting.
            return handler.WaitUntilAgentReady(timeout);
        }

        /// <summary>
        /// Blocks and waits until a connection to the backend is made (or timed out). If the connection
        /// is available this method will return without waiting.
        /// Use this method if you must wait for the connection to be available.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="statusCode">Optional parameter, it will be set to the value of an integer status code
        /// returned from oboe_agent_is_ready(). If the status code is 1 or 2 then oboe agent is ready and available.</param>
        public static bool WaitUntilAgentReady(int timeout, out int statusCode)
        {
            // With the DummyHandler statusCode is 0 and the result is false.
            return handler.WaitUntilAgentReady(timeout, out statusCode);
        }
    }

    /// <summary>
    /// Continues a trace from an incoming trace id.
    /// </summary>
    public class ContinueTraceEvent : AbstractTraceEvent
    {
        private string traceId;
        private string _url;

        internal ContinueTraceEvent(string layerName, string traceId) : base(layerName)
        {
            this.traceId = traceId;
            _url = string.Empty;
        }

        internal ContinueTraceEvent(string layerName, string traceId, string url) : base(layerName)
        {
            this.traceId = traceId;
            _url = url;
        }

        public override void Report()
        {
            if (!isReported)
            {
                // The same traceId is passed as both the trace id and the edge id arguments.
                TraceBase.ContinueTrace(traceId, traceId, layerName, _url, eventInfo, backTrace);
                // The flag makes Report run once; later calls do nothing.
                isReported = true;
            }
        }
    }

    public class InfoTraceEvent : AbstractTraceEvent
    {
        internal InfoTraceEvent(string layerName) : base(layerName)
        {
        }

        public override void Report()
        {
            if (!isReported)
            {
                TraceBase.CreateInfoEvent(layerName, eventInfo, backTrace);
                isReported = true;
            }
        }
    }

    public class ExitTraceEvent : AbstractTraceEvent
    {
        internal ExitTraceEvent(string layerName) : base(layerName)
        {
        }

        public override void Report()
        {
            if (!isReported)
            {
                TraceBase.CreateExitEvent(layerName, eventInfo, backTrace);
                isReported = true;
            }
        }

        /// <summary>
        /// Adds the edge part of the given X-Trace ID as "Edge" info.
        /// </summary>
        /// <param name="traceId"></param>
        public void AddEdge(string traceId)
        {
            if (!string.IsNullOrEmpty(traceId))
            {
                // Takes 16 characters starting at index 42. A non-empty id shorter than 58
                // characters makes Substring throw ArgumentOutOfRangeException.
                var edge = traceId.Substring(42, 16);
                this.AddInfo("Edge", edge);
            }
        }
    }

    public class EntryTraceEvent : AbstractTraceEvent
    {
        internal EntryTraceEvent(string layerName) : base(layerName)
        {
        }

        public void SetAsync()
        {
            // Stored as the string "True", not as a boolean value.
            this.AddInfo("Async", true.ToString());
        }

        public override void Report()
        {
            if (!isReported)
            {
                TraceBase.CreateEntryEvent(layerName, eventInfo, backTrace);
                isReported = true;
            }
        }
    }

    public class EndTraceEvent : AbstractTraceEvent
    {
        private bool hasError;
        private bool httpService;
        /// <summary>
        /// Set to empty strings so a plain end event still passes non-null values to the handler.
        /// </summary>
        private string httpMethod = "";
        private int statusCode;
        private string url = "";

        internal EndTraceEvent(string layerName, bool hasError = false) : base(layerName)
        {
            this.hasError = hasError;
        }

        internal EndTraceEvent(string layerName, string httpMethod, int httpResponseStatusCode, string url = "", bool hasError = false) : base(layerName)
        {
            this.hasError = hasError;
            httpService = true;
            this.httpMethod = httpMethod;
            this.statusCode = httpResponseStatusCode;
            this.url = url;
        }

        public override void Report()
        {
            if (!isReported)
            {
                // The handler's list of trace ids is discarded; use ReportAndReturnTraceId to get
                // it back.
                TraceBase.EndTraceAndReturnTraceId(layerName, eventInfo, backTrace, hasError, httpService, url, statusCode, httpMethod);
                isReported = true;
            }
        }

        /// <summary>
        /// Synchronously report the trace event and return the trace ID (XTRACE_ID).
        /// </summary>
        /// <returns></returns>
        public String ReportAndReturnTraceId()
        {
            // The result is empty when the event was already reported or the handler returns no
            // ids.
            string traceId = String.Empty;
            if (!isReported)
            {
                var traceIds = TraceBase.EndTraceAndReturnTraceId(layerName, eventInfo, backTrace, hasError, httpService, url, statusCode, httpMethod);
                isReported = true;
                if (traceIds != null && traceIds.Count > 0)
                {
                    // Only the first id in the list is returned.
                    traceId = traceIds[0];
                }
            }
            return traceId;
        }
    }

    /// <summary>
    /// Creates a new trace event and always overwrites the existing context, if existed. 
    /// </summary>
    public class StartTraceEvent : AbstractTraceEvent
    {
        private string _url;

        internal StartTraceEvent(string layerName, string url) : base(layerName)
        {
            _url = url;
        }

        internal StartTraceEvent(string layerName) : base(layerName)
        {
            _url = string.Empty;
        }

        public override void Report()
        {
            if (!isReported)
            {
                TraceBase.StartTrace(layerName, _url, eventInfo, backTrace);
                isReported = true;
            }
        }
    }
}
