/*
 * Declares the calls a tracing and metrics backend exposes: setup and log file settings, tracing
 * mode and sample rate, sampling decisions, trace start and end, span enter and leave events,
 * error and info reports, metric reports, and reading or replacing the current trace context. The
 * context members exchange XTraceContext values; XTraceContext.Current reads through GetContext on
 * OboeManaged.Instance.
 */
using System.Collections.Generic;

namespace ValvaVio.Instrumentation.Internal
{
	public interface IOboeManaged
    {
        bool IsBVT { get; }

        bool ReportMetric(string transactionName,  string url, long duration, int statusCode, string method, bool error);

        bool ReportCustomMetricSummary(string name, double value, int count, bool hostTag, IDictionary<string, string> tags);

        bool ReportCustomMetricIncrement(string name, int count, bool hostTag, IDictionary<string, string> tags);

        bool Init(string serviceKey, string hostnameAlias, int logLevel, string baseLogFilePath, string layer, string[] parameters);

        bool UpdateLogFileName(string baseLogFilePath);

        bool SetTracingMode(TracingModes tracingMode);

        bool SetSampleRate(int newRate);

        /// <summary>
        /// Beside its bool result, hands back a sample rate, a sample source and a trace id through
        /// out parameters; the custom rate and tracing mode are passed with the sampleCustom flag.
        /// </summary>
        bool SampleLayer(string layer, bool destroyContext, string xtrace, bool sampleCustom, int customSampleRate, TracingModes customTracingMode, 
                         out int sampleRate, out int sampleSource, out string outXTraceId);

        bool Enter(bool startTraceEnter, bool calledFromStartTrace, string layer, string[] parameters);

        /// <summary>
        /// exitEventOpId defaults to an empty string, so callers may omit it.
        /// </summary>
        bool Leave(string layer, string[] parameters, string exitEventOpId = "");

        bool ProfileEnter(string layer, string[] parameters);

        bool ProfileLeave(string layer, string[] parameters);

        /// <summary>
        /// Both continue ids default to empty strings, so a trace can start without ids to
        /// continue.
        /// </summary>
        bool StartTrace(string layer, string[] parameters, string continueTraceId="", string continueEdgeId="");

        bool EndTrace(string layer, string[] parameters, bool destroyContext);

        bool ReportError(string layer, string[] parameters);

        bool ReportInfo(string layer, string[] parameters);

        XTraceContext GetContext();

        void SetContext(XTraceContext context);

        void SetNonTraceContext(string nonTraceId);

        string GetRootSpanExitId();

        void DestroyContext(bool checkRootSpan);
    }
}
