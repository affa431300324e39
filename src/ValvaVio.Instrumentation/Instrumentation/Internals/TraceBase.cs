/*
 * Holds one process-wide IInstrumentationAPI handler and forwards each internal trace call to it
 * unchanged, apart from casting ErrorLevel to int for Log. The static constructor fills the
 * handler through HandlerFactory with no assembly, so the factory searches the already loaded
 * assemblies. A derived static constructor can call LoadHandler again to replace it, as Trace
 * does. Wrappers declared void drop the handler's bool result.
 */
using System;
using System.Collections.Generic;
using ValvaVio.Instrumentation.Handler;
using System.Reflection;

namespace ValvaVio.Instrumentation.Internals
{
   /// <summary>
   /// Tracing is the core functionality of the AO APM agent
   /// </summary>
   public class TraceBase
   {
      protected const string MIN_OBOE_VERSION = "3.0.0.0";
      protected const string CUSTOM_API_VERSION = "4.3.1.0"; // API Version
      /// <summary>
      /// Static and shared by every caller; it is read without locking, and replacing it through
      /// LoadHandler affects all later calls.
      /// </summary>
      protected static IInstrumentationAPI handler;

      static TraceBase()
      {
         if (handler == null)
         {
             var apiVersion = new Version(CUSTOM_API_VERSION);
             var minOboeVersion = new Version(MIN_OBOE_VERSION);
             LoadHandler(apiVersion, minOboeVersion, null);
         }
      }

      /// <summary>
      /// Passing null for oboe makes HandlerFactory search loaded assemblies by name; when no proxy
      /// can be built, CreateHandler returns a DummyHandler instead.
      /// </summary>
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

      internal static string EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace = false)
      {
         return handler.EndTraceAndReturnTraceId(layerName, data, backtrace);
      }

      /// <summary>
      /// Returns the handler's list as is; EndTraceEvent takes element 0 as the trace id when the
      /// list is non-empty.
      /// </summary>
      internal static List<string> EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace, bool hasError, bool httpService, string url, int statusCode, string httpMethod)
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
      /// The cast is needed because the handler interface takes severity as an int rather than the
      /// ErrorLevel enum.
      /// </summary>
      internal static void Log(ErrorLevel severity, String message)
      {
         handler.Log((int)severity, message);
      }

      /// <summary>
      /// The raw list is parsed by TraceContext.GetCurrent, which needs at least two non-empty
      /// entries (long and short id) plus an optional third entry holding a Guid.
      /// </summary>
      internal static IList<string> GetCurrentTraceContext()
      {
         return handler.GetCurrentXTraceContext();
      }

      internal static void SetXtraceContext(string traceId, string edgeId, Guid aoTraceId)
      {
         handler.SetXtraceContext(traceId, edgeId, aoTraceId);
      }

      /// <summary>
      /// DestroyContext's result is discarded, so callers are not told whether clearing succeeded.
      /// </summary>
      internal static void ClearCurrentContext()
      {
         handler.DestroyContext();
      }
   }
}
