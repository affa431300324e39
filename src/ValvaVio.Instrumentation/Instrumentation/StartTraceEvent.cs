/*
 * Starts a new trace. On the first Report call only, it passes its layer name, optional URL and
 * collected metadata to TraceBase.StartTrace.
 */
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// This class is used to begin an instrumentation trace.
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
         // The URL is stored as empty rather than null before it reaches the handler.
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
