/*
 * Static gateway between the public tracing API and one shared IInstrumentationAPI handler. The
 * static constructor loads that handler before any member is used. Every other member forwards its
 * arguments to the handler. The void wrappers discard whatever the handler returns, so callers
 * cannot see a failed call. Trace derives from this class and the event classes call its members,
 * so replacing the handler changes behaviour for all of them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ValvaVio.Instrumentation.Handler;

namespace ValvaVio.Instrumentation.Internals
{
    public class TraceBase
    {
        protected const string MIN_OBOE_VERSION = "3.0.0.0";
        protected const string CUSTOM_API_VERSION = "4.3.1.0";

        /// <summary>
        /// LoadHandler sets this. Trace, a subclass, calls it directly for operations not wrapped
        /// here, such as ReportException.
        /// </summary>
        protected static IInstrumentationAPI handler;

        static TraceBase()
        {
            if (handler == null)
            {
                var apiVersion = new Version(CUSTOM_API_VERSION);
                var minOboeVersion = new Version(MIN_OBOE_VERSION);
                // A null assembly makes HandlerFactory return a DummyHandler. Every call stays a
                // no-op until LoadHandler runs again with an agent assembly.
                LoadHandler(apiVersion, minOboeVersion, null);
            }
        }

        protected static void LoadHandler(Version apiVersion, Version minOboeVersion, Assembly oboe)
        {
            handler = HandlerFactory.CreateHandler(oboe);
        }

        internal static void StartTrace(string layerName, string url, IDictionary<string, object> data, bool backtrace = false)
        {
            handler.StartTrace(layerName, url, data, backtrace);
        }

        internal static void ContinueTrace(string traceId, string edgeId, string layerName, string url, IDictionary<string, object> data, bool backtrace = false)
        {
            handler.ContinueTrace(traceId, edgeId, layerName, url, data, backtrace);
        }

        internal static void EndTrace(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            handler.EndTrace(layerName, data, backtrace);
        }

        internal static String EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            return handler.EndTraceAndReturnTraceId(layerName, data, backtrace);
        }

        internal static List<String> EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace, bool hasError, bool httpService, string url, int statusCode, string httpMethod)
        {
            return handler.EndTraceAndReturnTraceId(layerName, data, backtrace, hasError, httpService, url, statusCode, httpMethod);
        }

        internal static void CreateEntryEvent(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            handler.CreateEntryEvent(layerName, data, backtrace);
        }

        internal static void CreateExitEvent(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            handler.CreateExitEvent(layerName, data, backtrace);
        }

        internal static void CreateInfoEvent(string layerName, IDictionary<string, object> data, bool backtrace = false)
        {
            handler.CreateInfoEvent(layerName, data, backtrace);
        }

        /// <summary>
        /// Casts the enum to its numeric value, so ErrorLevel.Debug is passed as 4.
        /// </summary>
        internal static void Log(ErrorLevel severity, string message)
        {
            handler.Log((int) severity, message);
        }

        /// <summary>
        /// Returns the handler's list as is. TraceContext.GetCurrent reads index 0 as the trace id,
        /// index 1 as the edge id and an optional index 2 as the ao trace id.
        /// </summary>
        internal static IList<string> GetCurrentTraceContext()
        {
            return handler.GetCurrentXTraceContext();
        }

        internal static void SetXtraceContext(string traceId, string edgeId, Guid aoTraceId)
        {
            handler.SetXtraceContext(traceId, edgeId, aoTraceId);
        }

        internal static void ClearCurrentContext()
        {
            handler.DestroyContext();
        }
    }
}
