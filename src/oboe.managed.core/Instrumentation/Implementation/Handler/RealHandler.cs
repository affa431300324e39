using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumentation.Internal;
using System;
using System.Collections.Generic;
using ValvaVio.Instrumentation.Handler;

namespace ValvaVio.Instrumentation.Implementation.Handler
{
    /// <summary>
    /// RealHandler implements the real functionality for ValvaVio instrumentation agent
    /// </summary>
    public partial class RealHandler : IInstrumentationAPI
    {
        /// <summary>
        /// Initialize RealHandler instance
        /// </summary>
        public RealHandler()
        {
            // Initialization failures are logged and swallowed, so the handler may exist with the
            // agent not running.
            try
            {
                OboeInit.Init(Scope, "DotNetSDK");
                // Registered per instance, so each RealHandler created adds another shutdown call
                // on exit.
                AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_INSTRUMENTER_CREATE_INSTANCE, string.Format("RealHandler.RealHandler(): An error has occured creating real handler. {0}", ex.Message));
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }


        /// <summary>
        /// Shuts down the agent on process exit
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            AbstractOboeManaged.Instance.Shutdown();
        }

        ///<inheritdoc/>
        public string GetRootSpanExitId()
        {
            return AbstractOboeManaged.Instance.GetRootSpanExitId();
        }

        #region Invocation functions

        /// <summary>
        /// Called within StartTrace() to see whether this request should
        /// be traced by ValvaVio.  This call is not added to the
        /// trace itself (since we won't know until it returns whether
        /// we were supposed to be tracing or not).  
        ///
        /// If it is the last request in an existing trace, we dispose
        /// of it.
        ///
        /// This routine works with both case sensitive and insensitive
        /// TransactionFilters (since the check is made here rather than
        /// within oboe_*; case insensitive matches should be faster
        /// transactions than the case sensitive equivalent for this reason.
        ///
        /// If this request is deemed untraceable (say the url doesn't
        /// conform to some regex filter we've defined), but contains
        /// a trace header, we'll free that context by submitting it 
        /// as as end event.
        /// </summary>
        /// <param name="xtraceId"></param>
        /// <param name="url"></param>
        /// <param name="transactionName"></param>        
        /// <param name="layerSampleSource">The source of sample configuration for specified layer name</param>
        /// <param name="layerSampleRate">The sample rate configuration for specified layer name</param>
        /// <param name="isMetricEnabled">Is there any valvavio configuration related to any metrics. There may be no valvavio configuration for a hosted process or container</param>
        /// <param name="outxTraceId">Outgoing xtrace id generated from liboboetracing by tracing decision</param>        
        /// <returns>true - decision result in tracing; false - decision result in no tracing</returns>
        private Boolean ShouldTrace(string xtraceId, string url, string transactionName, out int layerSampleSource, out int layerSampleRate, out Boolean isMetricEnabled, out string outxTraceId)
        {
            // The AoTraceId and options response are required outputs of the decision call but are
            // unused here.
            Guid aoTraceId;
            XTraceOptionsResponse xTraceOptionsResponse = null;

            if (!TraceDecisions.TraceThisRequest(Scope, false, string.Empty, xtraceId, string.Empty, url, string.Empty, transactionName, string.Empty, string.Empty,
                                                    out layerSampleSource, out layerSampleRate, out isMetricEnabled, out outxTraceId, out aoTraceId,
                                                    ref xTraceOptionsResponse))
            {
                Scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, "ValvaVio.Trace.ShouldTrace(): Not tracing this request.");
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Set Custom Transaction Name on entry span of current request
        /// This function is limited to rack or http server layers.
        /// </summary>
        /// <param name="transactionName">Transaction name of current request</param>
        public Boolean SetCustomTransactionName(string transactionName)
        {

            // Null or empty names are rejected before reaching the agent and report false.
            if (string.IsNullOrEmpty(transactionName))
            {
                return false;
            }

            return AbstractOboeManaged.Instance.SetCustomTransactionName(transactionName);
        }

        /// <summary>
        /// Check if the agent is ready.
        /// </summary>
        /// <returns>true - agent is ready; false - Otherwise</returns>
        public Boolean IsAgentAvailable()
        {
            // Reports only whether the agent is out of no-op mode, not whether the collector
            // answered; use WaitUntilAgentReady for that.
            return !OboeInit.NoOperationMode;
        }

        /// <summary>
        /// Check if the agent is ready within optional timeout setting.
        /// </summary>
        /// <param name="timeout">grace period (in mill seconds) reserved for agents to get
        /// the response back from collector gateway (stunnel or collector relay); 
        /// 0 - check and return immediately; default is 1000</param>
        /// <returns>true - agent is ready; false - otherwise</returns>
        public Boolean WaitUntilAgentReady(int timeout)
        {
            int statusCode;
            return WaitUntilAgentReady(timeout, out statusCode);
        }

        /// <summary>
        /// Check if the agent is ready and collect the status code
        /// </summary>
        /// <param name="timeout">grace period (in mill seconds) reserved for agents to get
        /// the response back from collector gateway (stunnel or collector relay); 
        /// 0 - check and return immediately; default is 1000</param>
        /// <param name="statusCode">Output agent availability code</param>
        /// <returns>true - agent is ready; false - otherwise</returns>
        public Boolean WaitUntilAgentReady(int timeout, out int statusCode)
        {
            // The status code stays 0 when the call returns early for no-op mode or a negative
            // timeout.
            statusCode = 0;
            if (OboeInit.NoOperationMode)
            {
                return false;
            }

            // Negative timeouts are rejected; 0 asks the agent to check and return at once.
            if (timeout < 0)
            {
                return false;
            }

            ValvaVioServerResponse status = AbstractOboeManaged.Instance.IsReady(timeout);
            // The raw server response is exposed so callers can tell why the agent is not ready.
            statusCode = (int) status;
            if (status == ValvaVioServerResponse.Ok)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the current trace-{protocol}-id into logging system
        /// </summary>
        /// <param name="sampledOnly">false to include un-tracing id; true to return empty if current context belongs to not-sampled state</param>
        /// <returns>the -{protocol}-id bound into http request end entry</returns>
        public string GetCurrentLogTraceId(bool sampledOnly = false)
        {
            return GetCurrentLogTraceIdHelper(sampledOnly);
        }

        /// <summary>
        /// Helper function to create trace data, including backtrace generation.
        /// </summary>
        /// <param name="data">Key/Value pairs to be reported by event.</param>
        /// <param name="backtrace">Set to true to include a backtrace.</param>
        /// <returns>Key/Value pair array including backtrace (optionally)</returns>
        private List<string> CreateTraceData(IDictionary<string, object> data, Boolean backtrace)
        {
            List<string> kvs = new List<string>();

            // Convert IDictionary KVs to List string array kvs
            if (data != null)
            {
                foreach (string key in data.Keys)
                {
                    // A null value gives an empty value.
                    kvs.Add(string.Format("{0}:{1}", key, data[key]?.ToString()));
                }
            }

            if (backtrace)
            {
                // The backtrace is appended after the key/value pairs.
                Backtrace.SetBackTrace(kvs, 2);
            }

            return kvs;
        }
        #endregion

        #region Context Passing
        /// <summary>
        /// Generates an ValvaVio log event for log instrumentation.  This
        /// API is designed to be extremely light weight and non-blocking.  
        /// </summary>
        /// <param name="severity">Integer log severity</param>
        /// <param name="message">Human readable text to put into mesage/keys/value</param>
        public void Log(int severity, string message)
        {
            // The integer severity is cast directly to a log level with no range check, so callers
            // must pass valid level values.
            var lvl = (TracingScope.LogLevel) severity;
            Scope.Trace(lvl, 171, message);
        }

        /// <summary>
        /// Returns true if the current thread has a valid XTrace context, false otherwise.
        /// 
        /// This call can be used to determine if the current thread is tracing.
        /// </summary>
        /// <returns></returns>
        public Boolean GetIsTraced()
        {
            // A thread with no trace context counts as not traced rather than failing.
            if (XTraceContext.Current == null)
            {
                return false;
            }
            return XTraceContext.Current.IsTracing;
        }
        #endregion

        #region Metric Functions

        /// <inheritdoc/>
        public bool ReportMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain)
        {
            return AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref transactionName, url, duration, statusCode, method, error, domain);
        }

        /// <inheritdoc/>
        public bool ReportMetric(ref string transactionName, long duration, string domain)
        {
            return AbstractOboeManaged.Instance.ReportSpanMetric(ref transactionName, duration, domain);
        }

        #endregion

        ///<inheritdoc/>
        public Boolean StartTrace(string layerName, IDictionary<string, object> data, Boolean backtrace)
        {
            return StartTrace(layerName, string.Empty, data, backtrace);
        }

        ///<inheritdoc/>
        public Boolean ContinueTrace(string xtraceId, string edgeId, string layerName, IDictionary<string, object> data, Boolean backtrace)
        {
            return ContinueTrace(xtraceId, edgeId, layerName, string.Empty, data, backtrace);
        }

        ///<inheritdoc/>
        public Boolean EndTrace(string layerName, IDictionary<string, object> data, Boolean backtrace)
        {
            // The trace is ended in every case; the result only says whether it was sampled.
            String xtrace = EndTraceAndReturnTraceId(layerName, data, backtrace);

            // False when no trace id came back or the id carries the not-sampled flag.
            if (String.IsNullOrEmpty(xtrace) || AbstractOboeManaged.TraceIdNotSampled(xtrace))
            {
                return false;
            }

            return true;
        }

        ///<inheritdoc/>
        public Boolean SummaryMetric(string name, double value, int count = 1, Boolean hostTag = false, IDictionary<string, string> tags = null)
        {
            // Empty metric names are refused locally with an error log instead of being sent to
            // the agent.
            if (string.IsNullOrEmpty(name))
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METRIC_NAME_REQUIRED, "ValvaVio.Trace.SummaryMetric(): metric name must not be null or empty");
                return false;
            }

            // Agent rejection is logged at debug level only and reported as false.
            if (!AbstractOboeManaged.Instance.ReportCustomMetricSummary(name, value, count, hostTag, tags))
            {
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR, "ValvaVio.Trace.SummaryMetric(): Failed to report summary metric");
                return false;
            }

            return true;
        }

        ///<inheritdoc/>
        public Boolean IncrementMetric(string name, int count = 1, Boolean hostTag = false, IDictionary<string, string> tags = null)
        {
            // Same name check as SummaryMetric; count defaults to one increment.
            if (string.IsNullOrEmpty(name))
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METRIC_NAME_REQUIRED, "ValvaVio.Trace.IncrementMetric(): metric name must not be null or empty");
                return false;
            }

            if (!AbstractOboeManaged.Instance.ReportCustomMetricIncrement(name, count, hostTag, tags))
            {
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR, "ValvaVio.Trace.IncrementMetric(): Failed to report summary metric");
                return false;
            }

            return true;
        }

        ///<inheritdoc/>
        public Boolean SetXtraceContext(String traceId, String edgeId)
        {
            // An empty GUID is passed as the AoTraceId when the caller has none.
            return SetXtraceContext(traceId, edgeId, Guid.Empty);
        }
        #region misc
        static TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.Implementation.Handler", TracingScope.EVENT_ID_TYPE_INSTRUMENTATION_IMPLEMENTATION_HANDLER);
        #endregion
    }
}
