/*
 * Ends a trace either plainly or with HTTP service details (method, status code, URL), passing the
 * collected metadata to TraceBase.EndTraceAndReturnTraceId. Report and ReportAndReturnTraceId
 * share the isReported flag, so whichever runs first sends the end event and the other then does
 * nothing.
 */
using System.Collections.Generic;
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// This class is used to end the trace of the instrumented block of code.
   /// </summary>
   public class EndTraceEvent : AbstractTraceEvent
   {
      private bool hasError;

      private bool httpService;
      private string httpMethod = "";
      private int statusCode;
      private string url = "";

      internal EndTraceEvent(string layerName, bool hasError = false): base(layerName)
      {
         this.hasError = hasError;
      }

      /// <summary>
      /// Only this constructor sets httpService, so the handler gets the method, status and URL as
      /// service data; the plain constructor leaves method and URL empty and the status at 0.
      /// </summary>
      internal EndTraceEvent(string layerName, string httpMethod, int httpResponseStatusCode, string url = "", bool hasError = false) : base(layerName)
      {
         this.hasError = hasError;
         httpService = true;
         this.httpMethod = httpMethod;
         this.statusCode = httpResponseStatusCode;
         this.url = url;
      }

      public override void Report()
      {
         if (!isReported)
         {
            TraceBase.EndTraceAndReturnTraceId(layerName, eventInfo, backTrace, hasError, httpService, url, statusCode, httpMethod);
            isReported = true;
         }
      }

      /// <summary>
      /// Finish Event with returning trace Id
      /// </summary>
      public string ReportAndReturnTraceId()
      {
         // Empty is returned when the event was already reported, or when the handler returns null
         // or an empty list; DummyHandler returns an empty list, so under it the result is
         // string.Empty.
         string traceId = string.Empty;
         if (!isReported)
         {
            List<string> result = TraceBase.EndTraceAndReturnTraceId(layerName, eventInfo, backTrace, hasError, httpService, url, statusCode, httpMethod);
            isReported = true;
            if (result != null && result.Count > 0)
            {
               traceId = result[0];
            }
         }

         return traceId;
      }
   }
}
