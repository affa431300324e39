using System.Collections.Generic;

namespace ValvaVio.Instrumentation.Helpers
{
    /// <summary>
    /// The X-Trace-Options and X-Trace-Options-Signature headers of a request, as TraceDecisions
    /// parses them for the sampling decision.
    /// </summary>
    public class XTraceOptions
    {
        public string Options { get; set; }
        public string Signature { get; set; }
        public long Timestamp { get; set; }
        public RequestType RequestType { get; set; } = RequestType.Normal;
        /// <summary>
        /// -1 means not set, so the configured trigger trace mode applies.
        /// </summary>
        public int CustomTriggerMode { get; set; } = -1;
        public bool HasXtraceHeader { get; set; }
        public Dictionary<string, string> ParsedOptions { get; } = new Dictionary<string, string>();
        public List<string> ParsedFlags { get; } = new List<string>();
        public Dictionary<string, string> IgnoredOptions { get; } = new Dictionary<string, string>();
        public List<string> IgnoredFlags { get; } = new List<string>();
    }

    /// <summary>
    /// What the sampling decision says of the trace options, and the X-Trace-Options-Response header
    /// built from it.
    /// </summary>
    public class XTraceOptionsResponse
    {
        public int RequestProvisioned { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public int AuthStatus { get; set; }
        public string AuthMessage { get; set; } = string.Empty;
        public string ResponseHeader { get; set; } = string.Empty;
        public string PDKeys { get; set; }
        public Dictionary<string, string> CustomKeys { get; } = new Dictionary<string, string>();
    }
}
