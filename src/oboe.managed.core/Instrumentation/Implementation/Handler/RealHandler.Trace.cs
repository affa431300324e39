using System;
using System.Collections.Generic;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation.Implementation.Handler
{
    /// <summary>
    /// The trace events and the trace context of the current request, through the shared
    /// OboeManaged instance.
    /// </summary>
    public partial class RealHandler
    {
        private static OboeManaged Oboe => (OboeManaged)AbstractOboeManaged.Instance;

        ///<inheritdoc/>
        public Boolean StartTrace(string layerName, string requestUrl, IDictionary<string, object> data, Boolean backtrace)
        {
            return StartOrContinueTrace(string.Empty, string.Empty, layerName, requestUrl, data, backtrace);
        }

        ///<inheritdoc/>
        public Boolean ContinueTrace(string xtraceId, string edgeId, string layerName, string requestUrl, IDictionary<string, object> data, Boolean backtrace)
        {
            return StartOrContinueTrace(xtraceId, edgeId, layerName, requestUrl, data, backtrace);
        }

        /// <summary>
        /// Decides whether to trace; a trace continues the incoming id when the decision kept it,
        /// else a new one starts. The start time is kept for the HTTP span metric either way.
        /// </summary>
        private Boolean StartOrContinueTrace(string xtraceId, string edgeId, string layerName, string requestUrl, IDictionary<string, object> data, Boolean backtrace)
        {
            List<string> kvs = CreateTraceData(data, backtrace);
            bool traced = ShouldTrace(xtraceId, requestUrl, string.Empty, out _, out _, out _, out string outxTraceId);
            Oboe.TraceStartRequest = DateTime.UtcNow;
            if (!traced)
            {
                return false;
            }

            if (TraceDecisions.ContinuesIncomingTrace(xtraceId, outxTraceId))
            {
                return AbstractOboeManaged.Instance.StartTrace(layerName, kvs, xtraceId, edgeId);
            }
            return AbstractOboeManaged.Instance.StartTrace(layerName, kvs);
        }

        ///<inheritdoc/>
        public String EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, Boolean backtrace)
        {
            return EndTraceAndReturnTraceId(layerName, data, backtrace, false, false, string.Empty, 0, string.Empty)[0];
        }

        /// <summary>
        /// Ends the trace and releases its context; an HTTP service also reports its HTTP span
        /// metric, timed from the start of the trace.
        /// </summary>
        /// <returns>the X-Trace id of the exit event, or the id of a request that was not sampled</returns>
        public List<String> EndTraceAndReturnTraceId(string layerName, IDictionary<string, object> data, Boolean backtrace, Boolean hasError = false,
            Boolean httpService = false, string url = "", int statusCode = 0, string httpMethod = "")
        {
            List<string> kvs = CreateTraceData(data, backtrace);
            if (httpService)
            {
                DateTime? start = Oboe.TraceStartRequest;
                long durationInMicroseconds = start.HasValue ? (DateTime.UtcNow - start.Value).Ticks / 10L : 0;
                string transactionName = string.Empty;
                if (AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref transactionName, url, durationInMicroseconds, statusCode, httpMethod, hasError, string.Empty))
                {
                    kvs.Add("TransactionName:" + transactionName);
                }
            }

            string traceId = GetCurrentTraceId();
            if (GetIsTraced() && AbstractOboeManaged.Instance.EndTrace(layerName, kvs, true))
            {
                traceId = XTraceContext.Current.EdgeId;
            }
            AbstractOboeManaged.Instance.DestroyContext();
            return new List<string> { traceId };
        }

        ///<inheritdoc/>
        public Boolean CreateEntryEvent(string layerName, IDictionary<string, object> data, Boolean backtrace)
        {
            return GetIsTraced() && AbstractOboeManaged.Instance.Enter(layerName, CreateTraceData(data, backtrace));
        }

        ///<inheritdoc/>
        public Boolean CreateExitEvent(string layerName, IDictionary<string, object> data, Boolean backtrace)
        {
            return GetIsTraced() && AbstractOboeManaged.Instance.Leave(layerName, CreateTraceData(data, backtrace));
        }

        ///<inheritdoc/>
        public Boolean CreateInfoEvent(string layerName, IDictionary<string, object> data, Boolean backtrace)
        {
            return GetIsTraced() && AbstractOboeManaged.Instance.ReportInfo(layerName, CreateTraceData(data, backtrace));
        }

        /// <summary>
        /// Reports an error event with the exception's class, message and stack trace.
        /// </summary>
        public Boolean ReportException(Exception e)
        {
            if (e == null)
            {
                return false;
            }

            var kvs = new List<string>
            {
                "ErrorClass:" + e.GetType().FullName,
                "ErrorMsg:" + e.Message,
                "Backtrace:" + e.StackTrace
            };
            return AbstractOboeManaged.Instance.ReportError(string.Empty, kvs);
        }

        /// <summary>
        /// The trace id, the edge id and the AoTraceId of a sampled request; for a request that was
        /// not sampled, the op id of its id, the id and the AoTraceId; empty without a context.
        /// </summary>
        public IList<string> GetCurrentXTraceContext()
        {
            string aoTraceId = Oboe.AoTraceId.HasValue ? Oboe.AoTraceId.ToString() : string.Empty;
            if (Oboe.HasTracingContext)
            {
                XTraceContext context = XTraceContext.Current;
                return new List<string> { context.XTraceId, context.EdgeId, aoTraceId };
            }

            string nonTraceId = Oboe.NonTraceId;
            if (!string.IsNullOrEmpty(nonTraceId))
            {
                return new List<string> { AbstractOboeManaged.GetEdgeId(nonTraceId), nonTraceId, aoTraceId };
            }
            return new List<string>();
        }

        /// <summary>
        /// Makes the given context the current one; without an edge id it is the id of a request
        /// that was not sampled.
        /// </summary>
        public Boolean SetXtraceContext(String traceId, String edgeId, Guid aoTraceId)
        {
            if (string.IsNullOrEmpty(traceId))
            {
                return false;
            }

            if (string.IsNullOrEmpty(edgeId))
            {
                Oboe.NonTraceId = traceId;
            }
            else
            {
                AbstractOboeManaged.Instance.SetContext(new XTraceContext(traceId, edgeId));
            }
            Oboe.AoTraceId = aoTraceId == Guid.Empty ? (Guid?)null : aoTraceId;
            return true;
        }

        ///<inheritdoc/>
        public Boolean DestroyContext()
        {
            return AbstractOboeManaged.Instance.DestroyContext();
        }

        ///<inheritdoc/>
        public String GetCurrentTraceId()
        {
            return Oboe.GetCurrentTraceId();
        }

        /// <summary>
        /// The log trace id with the request's AoTraceId appended; empty when there is none.
        /// </summary>
        public string GetCurrentLogTraceIdHelper(bool sampledOnly)
        {
            string logTraceId = Oboe.GetLogTraceId(sampledOnly);
            if (string.IsNullOrEmpty(logTraceId) || !Oboe.AoTraceId.HasValue)
            {
                return logTraceId;
            }
            return logTraceId + "-" + Oboe.AoTraceId;
        }
    }
}
