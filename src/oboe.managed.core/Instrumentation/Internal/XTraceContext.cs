/*
 * Holds an immutable trace context in one of two forms: a tracing form with a trace id and an edge
 * id, or a non-tracing form with only a non-trace id. Each constructor sets the fields of the
 * other form to empty strings and sets IsTracing to match. The static members read the current
 * context from OboeManaged.Instance and pick the id to report.
 */
using System;

namespace ValvaVio.Instrumentation.Internal
{
    public class XTraceContext
    {
        private readonly string _xTraceId;
        private readonly string _edgeId;
        private readonly bool _isTracing;
        private readonly string _nonTraceId;

        public string XTraceId => _xTraceId;
        public string EdgeId => _edgeId;
        public bool IsTracing => _isTracing;
        public string NonTraceId => _nonTraceId;

        private const int _TraceIDLength = 40;

        public XTraceContext(string xTraceId, string edgeId)
        {
            _xTraceId = xTraceId; 
            _edgeId = edgeId;
            _nonTraceId = string.Empty;
            _isTracing = true;
        }

        public XTraceContext(string nonTraceId)
        {
            _xTraceId = String.Empty;
            _edgeId = String.Empty;
            _nonTraceId = nonTraceId;
            _isTracing = false;
        }

        /// <summary>
        /// True only when both ids are null or empty, so a context built from a non-trace id always
        /// returns true.
        /// </summary>
        public static bool IsTraceIdsNotSet(XTraceContext context)
        {
            return String.IsNullOrEmpty(context.XTraceId) && String.IsNullOrEmpty(context.EdgeId);
        }

        public static XTraceContext Current => OboeManaged.Instance.GetContext();

        public static string CurrentTraceId()
        {
            XTraceContext current = Current;
            // A missing current context yields an empty string, not null.
            if (current == null) return string.Empty;
            // A non-empty non-trace id wins; a context built with ("abc", "e1") has an empty
            // NonTraceId, so "abc" is returned.
            return (string.IsNullOrEmpty(current.NonTraceId)) ? current.XTraceId :  current.NonTraceId;
        }
    }
}
