/*
 * Implements IInstrumentationAPI with bodies that do no work, so callers go through one interface
 * whether or not an agent is loaded. Actions such as starting, ending or continuing traces,
 * creating events, setting context and recording metrics return true. Id queries return empty
 * strings or new empty lists. The agent-availability, readiness and is-traced checks return false,
 * so callers can see that nothing is being traced. No state is kept, so any instance behaves like
 * any other.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace ValvaVio.Instrumentation.Handler
{
   /// <summary>
   /// Class which serves no content or service implementations- This allows the calling code to contain no branching in cases where an agent is not present, while minimizing
   /// resource overhead. This is the corollary of the real handler, which uses the PInvoke environment.
   /// </summary>
   public class DummyHandler: IInstrumentationAPI
   {
      public DummyHandler () {}
      public bool StartTrace(string layerName, IDictionary<string, object> data, bool backtrace = false)
      {
          return true;
      }
      public bool StartTrace(string layerName, string requestUrl, IDictionary<string, object> data, bool backtrace = false)
      {
          return true;
      }
      public bool ContinueTrace(string xtraceId, string edgeId, string layerName, IDictionary<string, object> data, bool backtrace)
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
      /// <summary>
      /// Returns string.Empty rather than null, so a caller asking for a trace id gets an empty id.
      /// </summary>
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

      /// <summary>
      /// A new empty list each call; TraceContext.GetCurrent treats fewer than two entries as no
      /// context and returns null.
      /// </summary>
      public IList<string> GetCurrentXTraceContext()
      {
         return new List<string>();
      }

      public bool SetXtraceContext(string traceId, string edgeId)
      {
          return true;
      }

      public bool SetXtraceContext(string traceId, string edgeId, Guid aoTraceId)
      {
          return true;
      }

      public bool DestroyContext()
      {
          return true;
      }

      /// <summary>
      /// Messages are discarded, so the warnings AbstractTraceEvent.AddInfo logs through
      /// TraceBase.Log go nowhere under this handler.
      /// </summary>
      public void Log(int severity, string message)
      {
      }

      public bool SummaryMetric(string name, double value, int count = 1, bool hostTag = false, IDictionary<String, String> tags = null)
      {
         return true;
      }

      public bool IncrementMetric(string name, int count = 1, bool hostTag = false, IDictionary<String, String> tags = null)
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

      /// <summary>
      /// False tells callers that no trace is active on this thread of work.
      /// </summary>
      public bool GetIsTraced()
      {
         return false;
      }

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

      /// <summary>
      /// False lets code check up front that no agent is present.
      /// </summary>
      public bool IsAgentAvailable()
      {
         return false;
      }

      public bool WaitUntilAgentReady(int timeout)
      {
          return false;
      }

      /// <summary>
      /// statusCode must be assigned because it is an out parameter; 0 comes together with false,
      /// meaning the agent never became ready.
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
      /// An empty list makes EndTraceEvent.ReportAndReturnTraceId, which reads index 0 only when
      /// Count is above zero, return string.Empty.
      /// </summary>
      public List<string> EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, bool backtrace, bool hasError = false, bool httpService = false, string url = "", int statusCode = 0, string httpMethod = "")
      {
          return new List<string>();
      }
   }
}
