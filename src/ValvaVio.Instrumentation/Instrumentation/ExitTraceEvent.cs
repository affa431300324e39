using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// This class is used to create an exit event within an instrumented block of code.
   /// </summary>
   public class ExitTraceEvent : AbstractTraceEvent
   {
      internal ExitTraceEvent(string layerName): base(layerName) { }

      public override void Report()
      {
         if (!isReported)
         {
            TraceBase.CreateExitEvent(layerName, eventInfo, backTrace);
            isReported = true;
         }
      }

      /// <summary>
      /// Add edge id to this exit event to manually link two points in the trace
      /// </summary>
      /// <param name="traceId">The traceId you want to add the edgeId of</param>
      public void AddEdge(string traceId)
      {
         if (!string.IsNullOrEmpty(traceId))
         {
            // Expects an id of at least 58 characters: characters 42 to 57 form the edge. A
            // shorter non-empty id throws ArgumentOutOfRangeException.
            string edgeId = traceId.Substring(42, 16);
            AddInfo("Edge", edgeId);
         }
      }
   }
}
