/*
 * ASP.NET Core middleware that traces each HTTP request and reports a request metric for it.
 * BeginRequest starts a new trace, or continues one when an X-Trace header arrives, and writes
 * trace ids into the request and response headers. Then the rest of the pipeline runs. EndRequest
 * derives the transaction name, error flag and duration, reports the metric and ends the trace.
 * The start time kept in HttpContext.Items is the only per-request state passed from begin to end.
 * The handler and query-string setting are static, set once, and shared by every instance.
 * Instrumentation failures are logged and swallowed, while pipeline exceptions are reported and
 * rethrown.
 */
using ValvaVio.Instrumentation.Handler;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumentation.Internal;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValvaVio.Instrumentation
{
    class ValvaVioMiddleware
    {
        private const string LAYER_NAME = "aspnet-core";
        private const string X_TRACE_ID = "X-Trace";
        private const string TRACE_START_TIME_KEY = "Trace-StartRequest";
        private static readonly TracingScope _scope;

        /// <summary>
        /// Assigned only by the static constructor when not in no-operation mode. Invoke checks
        /// that mode before any use.
        /// </summary>
        private static IInstrumentationAPI _handler;
        private readonly RequestDelegate _next;
        /// <summary>
        /// Stays true unless LoadMiddlewareSettings copies the configured value. In no-operation
        /// mode it keeps this default.
        /// </summary>
        private static Boolean _includeQueryString = true;

        /// <summary>
        /// Runs once before first use. Exceptions are logged rather than rethrown, so a setup
        /// failure does not break type initialization and requests still reach the pipeline.
        /// </summary>
        static ValvaVioMiddleware()
        {
            _scope = new TracingScope(typeof(ValvaVioMiddleware).FullName, TracingScope.EVENT_ID_TYPE_SCOPE_NOT_SET);
            try
            {
                if (!TraceManager.NoOperationMode)
                {
                    _handler = HandlerFactory.CreateHandler();
                    LoadMiddlewareSettings();

                    _scope.Trace(TracingScope.LogLevel.Info, 0, "ValvaVio middleware initialized");
                } else
                {
                    _scope.Trace(TracingScope.LogLevel.Warning, 0, "ValvaVio middleware is put into no-op mode");
                }
            }
            catch (Exception e)
            {
                _scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Initialization failed : {0}", e.Message);
            }
        }

        public ValvaVioMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            if (TraceManager.NoOperationMode)
            {
                await _next(context);
                return;
            }

            try
            {
                BeginRequest(context);
            }
            catch (Exception e)
            {
                _scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Failed to instrument the http request start : {0}. Actual code execution is not affected.", e.Message);
            }

            var hasError = false;
            try
            {
                // Returning inside the try still runs the finally block, so EndRequest runs on
                // both success and failure.
                await _next(context);
                return;
            } catch (Exception e)
            {
                // The exception is reported and counted as an error for the metric. The bare throw
                // then rethrows it with its stack intact, so the application sees the same failure
                // as without the middleware.
                _handler.ReportException(e);
                hasError = true;
                throw;
            }
            finally
            {
                try
                {
                    EndRequest(context, hasError);
                }
                catch (Exception e)
                {
                    _scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Failed to instrument the http request end : {0}. Actual code execution not affected.", e.Message);
                }
            }
        }

        private static void BeginRequest(HttpContext context)
        {
            try
            {
                string xTraceHeader = context.Request.Headers[X_TRACE_ID];

                var data = new Dictionary<string, object>
                {
                    { "Request-Orig-URI", GetRawUrl(context, _includeQueryString) }
                };

                string url = GetAbsoluteUri(context.Request, true);

                bool validXTraceHeader;
                if (string.IsNullOrEmpty(xTraceHeader))
                {
                    // No incoming header, so a new trace is started for this layer and URL.
                    validXTraceHeader = _handler.StartTrace(LAYER_NAME, url, data, false);
                }
                else
                {
                    // The incoming header value is passed as both the trace id and the edge id.
                    validXTraceHeader = _handler.ContinueTrace(xTraceHeader, xTraceHeader, LAYER_NAME, url, data, false);
                }
                
                // Stored in UTC because EndRequest subtracts it from DateTime.UtcNow. If anything
                // above throws, no time is stored and no metric is reported.
                context.Items[TRACE_START_TIME_KEY] = DateTime.UtcNow;
                // Replaces the incoming request header, so later code reading the request sees the
                // current trace id.
                context.Request.Headers[X_TRACE_ID] = _handler.GetCurrentTraceId();

                // When the start or continue call returned true, the response carries the root
                // span exit id; otherwise it carries the current trace id.
                string xTraceValue = validXTraceHeader ? _handler.GetRootSpanExitId() : _handler.GetCurrentTraceId();
                // Response headers can no longer be changed once the response has started, so in
                // that case the id is only logged.
                if (!context.Response.HasStarted)
                {
                    context.Response.Headers[X_TRACE_ID] = xTraceValue;
                }
                else
                {
                    _scope.TraceFormat(TracingScope.LogLevel.Error, 0,
                        "Failed to inject x-trace id {0} into response header - Response has already started",
                        xTraceValue);
                }
             }
            catch (Exception e)
            {
                _scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, "HttpInstrumentationModule.OnBeginRequest(): exception " + e.Message + " thrown");
                _scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        }

        private static void EndRequest(HttpContext context, bool hasError)
        {
            string transactionName = GetTransactionNameFromControllerAction(context);
                        
            // server error
            if (context.Response.StatusCode >= 500 && context.Response.StatusCode < 600)
            {
                hasError = true;
            }

            // check if exception was restored
            IExceptionHandlerFeature feature = context.Features.Get<IExceptionHandlerFeature>();
            // Set when exception-handler middleware caught and handled an error. That error is
            // always reported, but it only counts as a metric error when the setting allows it.
            if (feature != null)
            {
                _handler.ReportException(feature.Error);
                if (OboeInit.ErrorMetricsIncludeApplicationErrorHandled) {
                    hasError = true;
                }
            }

            string domainPrepend = string.Empty;
            if (OboeInit.PrependDomain)
            {
                // Host.Value includes the port when one is present.
                domainPrepend = context.Request.Host.Value;
            }

            // The URL is only sent when no controller/action name exists, so the metric falls back
            // to naming by URL.
            string url = string.IsNullOrEmpty(transactionName) ? GetAbsoluteUri(context.Request, false) : string.Empty;

            // transaction metrics
            // Missing when BeginRequest failed before it kept the start time.
            var requestStartTime = context.Items[TRACE_START_TIME_KEY] as DateTime? ?? DateTime.MinValue;
            if (requestStartTime != DateTime.MinValue)
            {
                TimeSpan elapsedTime = DateTime.UtcNow - requestStartTime;
                // A tick is 100 ns, so dividing by 10 gives microseconds. For example, 1.5 ms is
                // 15000 ticks, which gives 1500.
                long durationInMicrosecond = elapsedTime.Ticks / 10L;
                // transactionName is passed by ref, and the value it holds afterwards is the one
                // added to the end-of-trace data below.
                _handler.ReportMetric(ref transactionName, url, durationInMicrosecond,
                    context.Response.StatusCode, context.Request.Method,
                    hasError, domainPrepend);
            }
            else
            {
                _scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Fail to record inbound metric on {0} as request start time is not available", url);
            }

            ScopeHelper.ClearTraceIdMap();

            // The trace is only ended when the current context is tracing, which avoids an end
            // event for untraced requests.
            if (_handler.GetIsTraced())
            {
                var kvs = GetHttpKeyValues(context);
                if (!string.IsNullOrEmpty(transactionName))
                {
                    kvs.Add("TransactionName", transactionName);
                }

                _handler.EndTrace(LAYER_NAME, kvs, false);
            }
        }

        /// <summary>
        /// Builds the key/value data for the trace end event. On any exception the entries
        /// collected so far are still returned.
        /// </summary>
        private static IDictionary<string, object> GetHttpKeyValues(HttpContext context)
        {
            IDictionary<string, object> kvs = new Dictionary<string, object>();
            try
            {
                var request = context.Request;
                var response = context.Response;

                string scheme = request.Scheme;
                string hostName = request.Host.Host;
                // With no explicit port in the Host header, the default for the scheme is used.
                string port = (request.Host.Port.HasValue) ? request.Host.Port.Value.ToString() : HttpEntryHelper.DefaultPort(scheme);

                // url
                string url = GetAbsoluteUri(context.Request, _includeQueryString);

                // client ip address
                string remoteIpAddress = (context.Connection.RemoteIpAddress != null) ? context.Connection.RemoteIpAddress.ToString() : string.Empty;

                // forwarding request trace headers
                const string XForwardedFor = "X-Forwarded-For";
                const string XForwardedHost = "X-Forwarded-Host";
                const string XForwardedProto = "X-Forwarded-Proto";
                const string XForwardedPort = "X-Forwarded-Port";

                // A missing header converts to null and is skipped below. Repeated header values
                // are joined with commas.
                string xForwardedFor = request.Headers[XForwardedFor];
                string xForwardedHost = request.Headers[XForwardedHost];
                string xForwardedProto = request.Headers[XForwardedProto];
                string xForwardedPort = request.Headers[XForwardedPort];

                kvs.Add("HTTP-Host", hostName);
                kvs.Add("URL", url);
                kvs.Add("Method", request.Method);
                // Stored as an int, not a string.
                kvs.Add("Status", response.StatusCode);
                if (!string.IsNullOrEmpty(port))
                {
                    kvs.Add("Port", port);
                }
                if (!string.IsNullOrEmpty(scheme))
                {
                    kvs.Add("Proto", scheme);
                }
                if (!string.IsNullOrEmpty(remoteIpAddress))
                {
                    kvs.Add("ClientIP", remoteIpAddress);
                }
                if (!string.IsNullOrEmpty(xForwardedFor))
                {
                    kvs.Add("Forwarded-For", xForwardedFor);
                }
                if (!string.IsNullOrEmpty(xForwardedHost))
                {
                    kvs.Add("Forwarded-Host", xForwardedHost);
                }
                if (!string.IsNullOrEmpty(xForwardedProto))
                {
                    kvs.Add("Forwarded-Proto", xForwardedProto);
                }
                if (!string.IsNullOrEmpty(xForwardedPort))
                {
                    kvs.Add("Forwarded-Port", xForwardedPort);
                }
            }
            catch (Exception e)
            {
                _scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, "getHttpKeyValues(): Failed while aggregating http key values. {0}", e.Message);
                _scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
            return kvs;
        }

        private static string GetAbsoluteUri(HttpRequest request, bool includeQuery)
        {
            // Joins scheme, host (with port) and path, plus the query string including its leading
            // "?" when requested. PathBase is not included.
            return string.Format("{0}://{1}{2}{3}",
                request.Scheme,
                request.Host,
                request.Path,
                includeQuery ? request.QueryString.ToString() : string.Empty);
        }

        private static string GetRawUrl(HttpContext context, bool includeQuery)
        {
            var requestFeature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>();
            // RawTarget is the request target as received, before path decoding. Parsing it
            // through Uri normalizes it. A null feature or an unparseable target throws here,
            // which BeginRequest catches before any trace starts.
            string rawTarget = requestFeature.RawTarget;

            Uri uri = new Uri(string.Format("{0}://{1}{2}",
                context.Request.Scheme,
                context.Request.Host,
                rawTarget));

            // AbsolutePath drops the query and PathAndQuery keeps it.
            return uri.Scheme + "://" + uri.Authority + (includeQuery ? uri.PathAndQuery : uri.AbsolutePath);
        }

        private static string GetTransactionNameFromControllerAction(HttpContext context)
        {
            var controller = context.GetRouteValue("controller");
            var action = context.GetRouteValue("action");
            if (controller != null)
            {
                if (action != null)
                {
                    // Route values controller "Home" and action "Index" give "Home.Index". A
                    // controller without an action gives "Home.", and no controller gives an empty
                    // string.
                    return string.Format("{0}.{1}", controller, action);
                }

                return string.Format("{0}.", controller);
            }
            return string.Empty;
        }

        private static void LoadMiddlewareSettings()
        {
            // Read once from the static constructor, so later configuration changes are not picked
            // up.
            _includeQueryString = OboeInit.IncludeQueryString;
        }
    }
}
