/*
 * Turns the handler's current context list into a trace id, edge id, sampled flag and ao trace id.
 * GetCurrent reads the list through TraceBase. It returns null when the list has fewer than two
 * entries or an empty id. SetAsCurrent pushes a context back to the handler, and
 * ClearCurrentContext asks the handler to destroy the current one.
 */
using System;
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
    public class TraceContext
    {
        private string traceId;
        private string edgeId;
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

        public static TraceContext GetCurrent()
        {
            var current = TraceBase.GetCurrentTraceContext();
            if (current == null || current.Count < 2)
            {
                return null;
            }

            var traceId = current[0];
            var edgeId = current[1];
            if (string.IsNullOrEmpty(traceId) || string.IsNullOrEmpty(edgeId))
            {
                return null;
            }
            
            var aoTraceId = Guid.Empty;
            if (current.Count > 2)
            {
                var aoTraceIdStr = current[2];
                if (!string.IsNullOrEmpty(aoTraceIdStr))
                {
                    try
                    {
                        aoTraceId = Guid.Parse(aoTraceIdStr);
                    }
                    catch (Exception) // probably user supplied ID...
                    {
                        // A third entry that is not a GUID leaves aoTraceId as Guid.Empty instead
                        // of failing the whole lookup.
                        aoTraceId = Guid.Empty;
                    }
                }
            }
            // A trace id shorter than 40 characters counts as unsampled. The context then stores
            // the edge entry as its TraceId with an empty EdgeId. For example, short entries
            // ("abc", "xyz") give TraceId "xyz" with Sampled false, which Trace.GetCurrentTraceId
            // returns.
            return traceId.Length < 40 
                ? new TraceContext(edgeId, string.Empty, false, aoTraceId) 
                : new TraceContext(traceId, edgeId, true, aoTraceId);
        }

        public static void ClearCurrentContext()
        {
            TraceBase.ClearCurrentContext();
        }

        public void SetAsCurrent()
        {
            TraceBase.SetXtraceContext(traceId, edgeId, aoTraceId);
        }

        internal string TraceId => traceId;

        internal string EdgeId => edgeId;

        internal bool Sampled => sampled;
    }
}
