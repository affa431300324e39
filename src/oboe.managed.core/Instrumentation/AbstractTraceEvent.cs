/*
 * Base for the trace events: it collects key/value info in a dictionary plus a backtrace flag, and
 * each subclass hands both to TraceBase in its Report override. AddInfo validates each pair and,
 * instead of throwing, logs at Debug level through TraceBase when a key is null or empty, a value
 * is null, or a key is already present.
 */
using System;
using System.Collections.Generic;
using ValvaVio.Instrumentation.Handler;
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
    public abstract class AbstractTraceEvent : ITraceEvent
    {
        protected IDictionary<string, object> eventInfo;
        protected string layerName;
        protected bool backTrace;
        /// <summary>
        /// Subclasses set this after their first Report, so later Report calls send nothing.
        /// </summary>
        protected bool isReported;

        internal AbstractTraceEvent(string layerName)
        {
            this.eventInfo = new Dictionary<string, object>();
            this.layerName = layerName;
        }

        public void AddInfo(string key, object value)
        {
            if (string.IsNullOrEmpty(key))
            {
                string failedMessage = string.Format("{0}:AddInfo failed to add info. 'key' cannot be null or empty string", GetType().Name);
                TraceBase.Log(ErrorLevel.Debug, failedMessage);
                return;
            }

            if (value == null)
            {
                string failedMessage = string.Format("{0}:AddInfo failed to add info. 'value' cannot be null or empty string.", GetType().Name);
                TraceBase.Log(ErrorLevel.Debug, failedMessage);
                return;
            }

            try
            {
                // Add throws on a key that is already present; the catch keeps the first value and
                // only logs the failure.
                eventInfo.Add(key,value);
            }
            catch (Exception ex)
            {
                string failedMessage = string.Format("{0}:AddInfo failed to add key:{1}", GetType().Name, ex.Message);
                TraceBase.Log(ErrorLevel.Debug, failedMessage);
            }
        }

        public void AddInfo(IDictionary<string, object> eventInfo)
        {
            if (eventInfo == null || eventInfo.Count == 0)
            {
                TraceBase.Log(ErrorLevel.Debug, "AddInfo(IDictionary<string, object> eventInfo): Collection is null or empty");
                return;
            }

            // iterating KeyValuepairs is more efficent than iterating the key and then do a second lookup for the 
            // value. That's why foreach is used instead of just iterating the keys.
            foreach (var keyValue in eventInfo)
            {
                // Each pair goes through the single-pair checks, so a bad pair is skipped while
                // the remaining pairs are still added.
                this.AddInfo(keyValue.Key, keyValue.Value);
            }
        }

        public void AddBackTrace()
        {
            backTrace = true;
        }

        public abstract void Report();

    }
}
