/*
 * Collects metadata for continuing an existing trace from a given trace id and optional URL. On
 * the first Report call it hands everything to TraceBase.ContinueTrace, with the stored trace id
 * passed in both the trace-id and edge-id positions.
 */
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// This class is used to begin an instrumentation trace, based on an existing trace.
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
         // isReported makes Report one-shot: later calls do nothing, so metadata added after the
         // first report is never sent.
         if (!isReported)
         {
            TraceBase.ContinueTrace(traceId, traceId, layerName, _url, eventInfo, backTrace);
            isReported = true;
         }
      }
   }
}
