using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// This class is used to create an entry event within an instrumented block of code.
   /// </summary>
      public class EntryTraceEvent : AbstractTraceEvent
   {
      internal EntryTraceEvent(string layerName) : base(layerName) { }

      /// <summary>
      /// To be used when instrumenting asynchronous entry spans to use correct instrumentation
      /// </summary>
      public void SetAsync()
      {
         // Stored as the string "True", not as a bool.
         AddInfo("Async", true.ToString());
      }

      public override void Report()
      {
         if (!isReported)
         {
            TraceBase.CreateEntryEvent(layerName, eventInfo, backTrace);
            isReported = true;
         }
      }
   }
}
