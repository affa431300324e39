/*
 * BeginRequest asks TraceDecisions whether to trace an incoming request, starts a new trace or
 * continues the incoming one, and stores the start time, AoTraceId and trace context in
 * HttpContext.Items before adding the X-Trace and trace-options response headers.
 * SetTransactionName, ReportError and EndRequest later work from those same items, and ReportError
 * and EndRequest first restore the stored context, since the pipeline can move a request to
 * another thread. EndRequest reports the HTTP span metric for every begun request, ends the trace
 * only when a tracing context exists, and then destroys the context. The start-time entry is what
 * marks a request as begun, so every other method depends on BeginRequest having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Agent
{
    /// <summary>
    /// Traces the requests of a classic ASP.NET application for HttpInstrumentationModule: decides at
    /// the beginning of a request, answers with the trace headers, and reports the HTTP span metric
    /// and ends the trace at its end. What a request needs later is kept in its HttpContext.Items.
    /// </summary>
    internal static class HttpModuleHelper
    {
        /// <summary>
        /// Layer name on the start, end and error events of the request.
        /// </summary>
        private const string LAYER_NAME = "IIS";
        /// <summary>
        /// Its presence in the items is how EndRequest and ReportError tell that BeginRequest ran
        /// for this request.
        /// </summary>
        private const string START_TIME_KEY = "ValvaVio-StartRequest";
        private const string CONTEXT_KEY = "ValvaVio-XTraceContext";
        private const string AO_TRACE_ID_KEY = "ValvaVio-AoTraceId";
        private const string TRANSACTION_NAME_KEY = "ValvaVio-TransactionName";
        /// <summary>
        /// Set by ReportError so that EndRequest counts the request as failed.
        /// </summary>
        private const string ERROR_KEY = "ValvaVio-Error";

        /// <summary>
        /// Reads the headers, url, items and status of the current HttpContext for every method
        /// here.
        /// </summary>
        private static readonly IHttpContextResolver resolver = new DefaultHttpContextResolver();

        /// <summary>
        /// Cast to reach HasTracingContext and AoTraceId, which the abstract type does not expose;
        /// the shared instance must be an OboeManaged or the cast throws.
        /// </summary>
        private static OboeManaged Oboe => (OboeManaged)AbstractOboeManaged.Instance;

        /// <summary>
        /// The ProfilingEnabled setting of agent.config; true unless it says false.
        /// </summary>
        public static bool IsProfilingEnabled(TracingScope scope)
        {
            bool enabled = OboeInit.ProfilingEnabled;
            scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_COR_PROFILING_ENABLED_REGISTRY_ERROR, "HttpModuleHelper.IsProfilingEnabled(): {0}", enabled);
            return enabled;
        }

        public static void BeginRequest(TracingScope scope)
        {
            NameValueCollection headers = resolver.RequestHeaders;
            // A missing or empty X-Trace header means there is no incoming trace, which is what
            // the second argument to the decision reports.
            string xtraceId = headers[AbstractOboeManaged.X_TRACE_ID];
            string url = resolver.AbsoluteUri;
            XTraceOptionsResponse optionsResponse = null;

            // Besides the yes or no, the decision yields the X-Trace id to answer with and the
            // request's AoTraceId, and fills optionsResponse from the trigger-trace headers.
            bool traced = TraceDecisions.TraceThisRequest(scope, string.IsNullOrEmpty(xtraceId), string.Empty, xtraceId,
                headers[AbstractOboeManaged.AO_TRACE_ID], url, resolver.CurrentExecutionFilePath, string.Empty,
                headers[TraceDecisions.X_TRACE_OPTIONS], headers[TraceDecisions.X_TRACE_OPTIONS_SIGNATURE],
                out _, out _, out _, out string outXTraceId, out Guid aoTraceId, ref optionsResponse);

            IDictionary items = resolver.ContextItems;
            // Stored whether or not the request is traced, so the span metric in EndRequest covers
            // every request.
            items[START_TIME_KEY] = DateTime.UtcNow;
            items[AO_TRACE_ID_KEY] = aoTraceId;

            // An unsampled request still answers with the id from the decision; a started trace
            // replaces it with the root span's exit id.
            string responseXTraceId = outXTraceId;
            if (traced)
            {
                var kvs = new List<string> { new KeyValue("Request-Orig-URI", resolver.RawUrl).ToString() };
                TraceDecisions.UpdateEventWithTriggerTraceData(scope, optionsResponse, kvs);
                // The incoming id is continued only when the decision kept it; otherwise a new
                // trace starts.
                bool started = TraceDecisions.ContinuesIncomingTrace(xtraceId, outXTraceId)
                    ? AbstractOboeManaged.Instance.StartTrace(LAYER_NAME, kvs, xtraceId, xtraceId)
                    : AbstractOboeManaged.Instance.StartTrace(LAYER_NAME, kvs);
                if (started)
                {
                    responseXTraceId = AbstractOboeManaged.Instance.GetRootSpanExitId();
                }
            }
            // Captured after StartTrace so that the stored context is the one the trace set up;
            // RestoreContext puts it back on other threads.
            items[CONTEXT_KEY] = XTraceContext.Current;

            HttpResponse response = ((HttpContext)resolver.HttpContextInstance).Response;
            if (!string.IsNullOrEmpty(responseXTraceId))
            {
                response.AddHeader(AbstractOboeManaged.X_TRACE_ID, responseXTraceId);
            }
            // The options header is only answered when the request sent trace options and the
            // decision produced a response text.
            if (optionsResponse != null && !string.IsNullOrEmpty(optionsResponse.ResponseHeader))
            {
                response.AddHeader(TraceDecisions.X_TRACE_OPTIONS_RESPONSE, optionsResponse.ResponseHeader);
            }
        }

        /// <summary>
        /// Keeps the transaction name of the request for its end.
        /// </summary>
        public static void SetTransactionName(string transactionName)
        {
            // Overwrites any earlier name, so the last call before EndRequest decides.
            resolver.ContextItems[TRANSACTION_NAME_KEY] = transactionName;
        }

        /// <summary>
        /// Reports the HTTP span metric and ends the trace; nothing when the request was not begun.
        /// </summary>
        public static void EndRequest(TracingScope scope, Exception exception)
        {
            IDictionary items = resolver.ContextItems;
            // No start time means BeginRequest never ran for this request, so there is no trace or
            // metric to finish.
            if (!(items[START_TIME_KEY] is DateTime start))
            {
                return;
            }
            // Restored before the metric and EndTrace so both act on this request's trace even on
            // another thread.
            RestoreContext(items);

            string transactionName = items[TRANSACTION_NAME_KEY] as string ?? string.Empty;
            int status = resolver.StatusCode;
            // Status 503 counts as an error; 404 does not unless an exception was passed or
            // ReportError flagged the request.
            bool hasError = exception != null || items.Contains(ERROR_KEY) || (status >= 500 && status < 600);
            // The url is passed only when there is no name; transactionName goes by ref, so it
            // comes back with the name the metric used, which the end event then carries.
            string url = string.IsNullOrEmpty(transactionName) ? resolver.AbsoluteUri : string.Empty;
            string domain = OboeInit.PrependDomain ? resolver.RequestUrl.Host : string.Empty;
            // Ticks are 100 ns, so dividing by 10 gives microseconds: 0.25 s is 2,500,000 ticks,
            // giving 250,000.
            long durationInMicroseconds = (DateTime.UtcNow - start).Ticks / 10L;
            AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref transactionName, url, durationInMicroseconds, status, resolver.HttpMethod, hasError, domain);

            // Only a sampled request has a tracing context; an unsampled one has already had its
            // metric reported above.
            if (Oboe.HasTracingContext)
            {
                Uri requestUrl = resolver.RequestUrl;
                var kvs = new List<string>
                {
                    new KeyValue("HTTP-Host", requestUrl.Host).ToString(),
                    new KeyValue("URL", resolver.AbsoluteUri).ToString(),
                    new KeyValue("Method", resolver.HttpMethod).ToString(),
                    new KeyValue("Status", status.ToString()).ToString(),
                    new KeyValue("Port", requestUrl.Port.ToString()).ToString(),
                    new KeyValue("Proto", requestUrl.Scheme).ToString(),
                    new KeyValue("ClientIP", resolver.UserHostAddress).ToString()
                };
                if (!string.IsNullOrEmpty(transactionName))
                {
                    kvs.Add(new KeyValue("TransactionName", transactionName).ToString());
                }
                AbstractOboeManaged.Instance.EndTrace(LAYER_NAME, kvs, true);
            }
            // Runs on every begun request, traced or not, so no context is left behind for the
            // thread's next request.
            AbstractOboeManaged.Instance.DestroyContext();
            scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_END_EPILOGUE, "HttpModuleHelper.EndRequest(): {0} {1}", status, transactionName);
        }

        /// <summary>
        /// Reports the request's unhandled error as an error event; the request's metric counts it.
        /// </summary>
        public static void ReportError(TracingScope scope, HttpContext context)
        {
            Exception error = context.Server.GetLastError();
            // There is nothing to report without an error, or for a request that BeginRequest did
            // not see.
            if (error == null || !context.Items.Contains(START_TIME_KEY))
            {
                return;
            }
            // ASP.NET wraps a page's exception in HttpUnhandledException; the inner exception
            // carries the actual class, message and stack.
            if (error is HttpUnhandledException && error.InnerException != null)
            {
                error = error.InnerException;
            }
            context.Items[ERROR_KEY] = true;
            RestoreContext(context.Items);

            var kvs = new List<string>
            {
                new KeyValue("ErrorClass", error.GetType().FullName).ToString(),
                new KeyValue("ErrorMsg", error.Message).ToString(),
                new KeyValue("Backtrace", error.StackTrace).ToString()
            };
            AbstractOboeManaged.Instance.ReportError(LAYER_NAME, kvs);
        }

        /// <summary>
        /// The pipeline may run a request's events on other threads: the request's trace context and
        /// AoTraceId come back from its items.
        /// </summary>
        private static void RestoreContext(IDictionary items)
        {
            // The stored context is only set when the thread has none, so a context that is
            // already current is not replaced.
            if (items[CONTEXT_KEY] is XTraceContext context && XTraceContext.Current == null)
            {
                AbstractOboeManaged.Instance.SetContext(context);
            }
            // The AoTraceId is always put back when it was stored, because the log trace id and
            // the context lists read it from the instance.
            if (items[AO_TRACE_ID_KEY] is Guid aoTraceId)
            {
                Oboe.AoTraceId = aoTraceId;
            }
        }
    }
}
