using ValvaVio.Instrumentation.Internals;
using System;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// When available, to used to pass on a trace to a new environment for purposes of continuing an existing trace
   /// </summary>
   public class TraceContext
   {
      private string traceId;
      private string edgeId;

      // convenience member for quick internal use.
      private bool sampled;
      private Guid aoTraceId;

      internal TraceContext(string traceId, string edgeId, bool sampled)
      {
         this.traceId = traceId;
         this.edgeId = edgeId;
         this.sampled = sampled;
      }

      internal TraceContext(string traceId, string edgeId, bool sampled, Guid aoTraceId)
      {
         this.traceId = traceId;
         this.edgeId = edgeId;
         this.sampled = sampled;
         this.aoTraceId = aoTraceId;
      }

      /// <summary>
      /// To be used to retrieve the trace context information of the current trace. Returns null if no trace context exists
      /// </summary>
      public static TraceContext GetCurrent()
      {
         var current = TraceBase.GetCurrentTraceContext();
         // Needs at least the long id and the short id; the empty list from DummyHandler gives
         // null.
         if (current == null || current.Count < 2)
         {
            return null;
         }

         string longTraceId = current[0];
         string shortTraceId = current[1];

         // Check if the context shortTraceId or longTraceId is invalid and return null
         if (string.IsNullOrEmpty(longTraceId) || string.IsNullOrEmpty(shortTraceId))
         {
            return null;
         }

         Guid aoTraceId = Guid.Empty;
         if (current.Count > 2)
         {
            string aoTraceIdString = current[2];
            if (!string.IsNullOrEmpty(aoTraceIdString))
            {
               try
               {
                  // A malformed third entry is ignored and the id stays Guid.Empty.
                  aoTraceId = new Guid(aoTraceIdString);
               }
               catch (Exception)
               {
                  aoTraceId = Guid.Empty;
               }
            }
         }

         // A long id under 40 characters is treated as not sampled, and its short id becomes the
         // trace id.
         if (longTraceId.Length < 40)
         {
            // not sampled; only the short trace id is kept
            return new TraceContext(shortTraceId, string.Empty, false, aoTraceId);
         }

         // sampled; long trace id with its edge id
         return new TraceContext(longTraceId, shortTraceId, true, aoTraceId);
      }

      /// <summary>
      /// To be used to clear the current context -- usually only used in middleware or instrumentation where the entity has to receive context from a new ID (websockets)
      /// </summary>
      public static void ClearCurrentContext()
      {
         TraceBase.ClearCurrentContext();
      }

      /// <summary>
      /// To set the trace context of the current thread, based on the passed in instance of TraceContext.
      /// </summary>
      public void SetAsCurrent()
      {
         TraceBase.SetXtraceContext(traceId, edgeId, aoTraceId);
      }

      internal string TraceId
      {
         get
         {
            return traceId;
         }
      }

      internal string EdgeId
      {
         get
         {
            return edgeId;
         }
      }

      internal bool Sampled
      {
         get
         {
            return sampled;
         }
      }
   }
}
