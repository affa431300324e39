using ValvaVio.Instrumentation.Handler;
using ValvaVio.Instrumentation.Internals;
using System;
using System.Collections.Generic;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// Tracing is the core functionality of the AO APM agent
   /// </summary>
   public class TraceSDK : Trace { }

   /// <summary>
   /// Tracing is the core functionality of the AO APM agent
   /// </summary>
   public class Trace : TraceBase
   {
      /// <summary>
      /// Runs after TraceBase's static constructor, which has already set a handler from whatever
      /// core assembly is loaded. This replaces it with one built from the core assembly, unless
      /// no-operation mode is on.
      /// </summary>
      static Trace()
      {
         if (TraceManager.NoOperationMode)
            return;

         // only actually load the handler if the API is active
         var apiVersion = new Version(CUSTOM_API_VERSION);
         var minOboeVersion = new Version(MIN_OBOE_VERSION);
         var oboe = TraceManager.GetOboeManagedAssembly();
         LoadHandler(apiVersion, minOboeVersion, oboe);
      }

      /// <summary>
      /// Initialize ValvaVio Trace SDK
      /// </summary>
      public static void LoadSDK()
      {
         // previously initialized in static constructor. Since we don't yet know if ValvaVio is "wanted",
         // defer until we've been told to actually load for APM instrumentation.
      }

      /// <summary>
      /// Base entry function for SDK instrumentation. To be used for tracing requests in custom middleware and elements of requests that the AppSpiAPM agent cannot see.
      /// </summary>
      public static StartTraceEvent StartTrace(string layerName, string url = "")
      {
         return new StartTraceEvent(layerName, url);
      }

      /// <summary>
      /// Base entry function for SDK instrumentation. To be used for tracing requests in custom middleware and elements of requests that the AppSpiAPM agent cannot see.
      /// </summary>
      public static StartTraceEvent StartTrace(string layerName)
      {
         return new StartTraceEvent(layerName);
      }

      /// <summary>
      /// To be used to continue an existing APM trace
      /// </summary>
      public static ContinueTraceEvent ContinueTrace(string layerName, string traceId, string url = "")
      {
         return new ContinueTraceEvent(layerName, traceId, url);
      }

      /// <summary>
      /// To be used to end a trace, where layerName is the same as the entry layer name
      /// </summary>
      public static EndTraceEvent EndTrace(string layerName, bool hasError = false)
      {
         return new EndTraceEvent(layerName, hasError);
      }

      /// <summary>
      /// To be used to explicitly end a trace and collect service metrics
      /// </summary>
      /// <param name="layerName">Name of the layer</param>
      /// <param name="httpMethod">Http method GET, POST, HEAD, PUT, etc</param>
      /// <param name="httpResponseStatusCode">0 if unknown, otherwise the status code.</param>
      public static EndTraceEvent EndTraceHttpService(string layerName, string httpMethod, int httpResponseStatusCode, string url = "", bool hasError = false)
      {
         return new EndTraceEvent(layerName, httpMethod, httpResponseStatusCode, url, hasError);
      }

      /// <summary>
      /// to mark the start of a within an APM entity. cannot be the begin or end of a trace.
      /// </summary>
      public static EntryTraceEvent CreateEntryEvent(string layerName)
      {
         return new EntryTraceEvent(layerName);
      }

      /// <summary>
      /// to mark the end of a span within an APM entity. cannot be the begin or end of a trace.
      /// </summary>
      public static ExitTraceEvent CreateExitEvent(string layerName)
      {
         return new ExitTraceEvent(layerName);
      }

      /// <summary>
      /// to be used to add arbitrary information within an APM entity
      /// </summary>
      public static InfoTraceEvent CreateInfoEvent(string layerName)
      {
         return new InfoTraceEvent(layerName);
      }

      /// <summary>
      /// To be used to report an exception with explicit loss of context.
      /// </summary>
      public static void ReportException(System.Exception exception)
      {
         handler.ReportException(exception);
      }

      /// <summary>
      /// Get trace id of current transaction
      /// </summary>
      public static string GetCurrentTraceId()
      {
         // Not sampled: gives the short id. Sampled: gives the edge id, which
         // TraceContext.GetCurrent fills from the second context entry.
         TraceContext context = TraceContext.GetCurrent();
         if (context == null)
         {
            return string.Empty;
         }

         if (!context.Sampled)
         {
            return context.TraceId;
         }

         return context.EdgeId;
      }

      /// <summary>
      /// Get trace id of current transaction (OTel formatted) when there is an active trace
      /// </summary>
      public static string GetCurrentLogTraceId(bool sampledOnly = false)
      {
         return handler.GetCurrentLogTraceId(sampledOnly);
      }

      /// <summary>
      /// Create custom summary metric to track averages and counts (per host)
      /// </summary>
      /// <param name="name">Name of custom metric</param>
      /// <param name="value">Value of current event</param>
      /// <param name="count">Count of occurrances measured by this event</param>
      /// <param name="hostTag">If true, the host name will tagged to this metric (inherent OBOE functionality)</param>
      /// <param name="tags">Optional tags</param>
      public static void SummaryMetric(string name, double value, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null)
      {
         handler.SummaryMetric(name, value, count, hostTag, tags);
      }

      /// <summary>
      /// Create a custom counter metric (per host)
      /// </summary>
      /// <param name="name">A tag of the metric being counted.</param>
      /// <param name="count">An optional integer, defaults to 1.</param>
      /// <param name="hostTag">A bool if the measurement is host specific tagged.</param>
      /// <param name="tags">Optional C# dictionary with name/value pairs. </param>
      public static void IncrementMetric(string name, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null)
      {
         handler.IncrementMetric(name, count, hostTag, tags);
      }

      /// <summary>
      /// Friendly transaction name for URL request
      /// </summary>
      public static bool SetTransactionName(string transactionName)
      {
          return handler.SetCustomTransactionName(transactionName);
      }

      public static bool IsAgentAvailable()
	  {
		  return handler.IsAgentAvailable();
	  }

      public static bool WaitUntilAgentReady(int timeout)
      {
          return handler.WaitUntilAgentReady(timeout);
      }

      public static bool WaitUntilAgentReady(int timeout, out int statusCode)
      {
          return handler.WaitUntilAgentReady(timeout, out statusCode);
      }
   }
}
