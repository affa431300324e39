using System;
using System.Collections.Generic;
using ValvaVio.Instrumentation.Handler;
using ValvaVio.Instrumentation.Internals;
using static ValvaVio.Instrumentation.Trace;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// Base for every event. Each event reports at most once; isReported blocks later Report calls.
   /// </summary>
   public abstract class AbstractTraceEvent : ITraceEvent
   {
      /// <summary>Metadata to be attached to the trace</summary>
      protected IDictionary<string, object> eventInfo;

      /// <summary>The layer name (name) for the ao macros</summary>
      protected string layerName;

      /// <summary>Whether to send back tracing information back through the headers)</summary>
      protected bool backTrace;

      /// <summary>If the event has been reported</summary>
      protected bool isReported;

      /// <summary>
      /// Report the Event
      /// </summary>
      public abstract void Report();

      internal AbstractTraceEvent(string layerName)
      {
         eventInfo = new Dictionary<string, object>();
         this.layerName = layerName;
      }

      /// <summary>
      /// To be used to add a piece of metadata to be attached to the trace.
      /// </summary>
      public void AddInfo(string key, object value)
      {
         if (string.IsNullOrEmpty(key))
         {
            System.String warningMessage = string.Format("{0}:AddInfo failed to add info. 'key' cannot be null or empty string", GetType().Name);
            TraceBase.Log(ErrorLevel.Debug, warningMessage);
            return;
         }

         if (value == null)
         {
            System.String warningMessage = string.Format("{0}:AddInfo failed to add info. 'value' cannot be null or empty string.", GetType().Name);
            TraceBase.Log(ErrorLevel.Debug, warningMessage);
            return;
         }

         try
         {
            // Duplicate keys throw here; the first value is kept and the failure is only logged at
            // debug level.
            eventInfo.Add(key, value);
         }
         catch (Exception e)
         {
            System.String warningMessage = String.Format("{0}:AddInfo failed to add key:{1}", GetType().Name, e.Message);
            TraceBase.Log(ErrorLevel.Debug, warningMessage);
         }
      }

      /// <summary>
      /// To be used to add multiple pieces of metadata to be attached to the trace.
      /// </summary >
      /// <param name="eventInfo"> A dictionary containing metadata you want to add to the trace.</param>
      public void AddInfo(IDictionary<string, object> eventInfo)
      {
         if (eventInfo == null || eventInfo.Count == 0)
         {
            TraceBase.Log(ErrorLevel.Debug, "AddInfo(IDictionary<string, object> eventInfo): Collection is null or empty");
            return;
         }

         foreach (var key in eventInfo)
         {
            // Each entry goes through the single-key overload, so null or empty keys and null
            // values are skipped one by one.
            AddInfo(key.Key, key.Value);
         }
      }

      /// <summary>To be used to add backtracing functionality to the trace.
      /// </summary>
      public void AddBackTrace()
      {
         backTrace = true;
      }
   }
}
