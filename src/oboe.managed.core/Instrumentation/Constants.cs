namespace ValvaVio.Instrumentation
{
    public static class Constants
    {
        /// <summary>
        /// The log trace id: "ao." and the X-Trace id without its 2-character version as {0}, "s"
        /// (sampled) or "u" (not sampled) as {1} of the format.
        /// </summary>
        public static string GetFormattedLogTraceId(string traceId, bool isTracing, string format)
        {
            string id = traceId.Length > 2 ? traceId.Substring(2) : traceId;
            return string.Format(format, "ao." + id, isTracing ? "s" : "u");
        }
    }
}
