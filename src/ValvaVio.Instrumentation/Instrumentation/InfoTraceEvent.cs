using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// This class is used to create an info event within an instrumented block of code.
   /// </summary>
   public class InfoTraceEvent : AbstractTraceEvent
   {
      internal InfoTraceEvent(string layerName) : base(layerName) { }

      public override void Report()
      {
         if (!isReported)
         {
            TraceBase.CreateInfoEvent(layerName, eventInfo, backTrace);
            isReported = true;
         }
      }
   }
}
