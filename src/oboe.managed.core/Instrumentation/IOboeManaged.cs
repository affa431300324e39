using ValvaVio.Instrumentation.Helpers;
using System.Collections.Generic;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Managed facade over the native tracing library. Most methods return false on failure instead
    /// of throwing.
    /// </summary>
    public interface IOboeManaged
    {
        // Two metric methods that will append metric data to the outbound messages, or if that fails, create internal messages.
        // These are used for HTTP and SPAN specific metrics, not XTrace context messages.
        // Both rely on the stored context on the thread when the message is appended.
        // Ideally, these would be moved to IOboeManagedContext, but the messageSuffix storage and entry/exit publish methods do not exist in this managed code component.
        bool ReportHttpSpanMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain);
        bool ReportSpanMetric(ref string transactionName, long duration, string domain);

        bool Shutdown();

        bool ProfilingInteval(out int profileInterval);

        string GetCustomTransactionName();
        bool ReportCustomMetricSummary(string name, double value, int count, bool hostTag = false, IDictionary<string, string> tags = null);
        bool ReportCustomMetricIncrement(string name, int count, bool hostTag = false, IDictionary<string, string> tags = null);

        bool Init(string serviceKey, string hostnameAlias, string baseLogFilePath, int ec2MetadataTimeout, string layer, string[] parameters, string proxyUrl);

        bool UpdateLogFileName(string baseLogFilePath);

        bool SetTracingMode(TracingModes tracingMode);

        bool SetSampleRate(int newRate);

        /// <summary>
        /// sampleCustom, customSampleRate, customTracingMode and customDoMetrics carry per-request
        /// transaction settings. customDoMetrics is -1 for no setting, 0 for off and 1 for on. The
        /// response object may be updated with auth and trigger status.
        /// </summary>
        bool SampleLayer(string serviceName, bool destroyContext,
            string xtrace, bool sampleCustom, int customSampleRate,
            TracingModes customTracingMode, int customDoMetrics, XTraceOptions xtraceOptions, out int sampleRate, out int sampleSource,
            out string outXTraceId, out bool doMetrics, ref XTraceOptionsResponse xtraceOptionsResponse);

        /// <summary>
        /// Enter and Leave must be paired per layer on the same context. exitEventOpId lets a
        /// caller tie an exit to a specific operation.
        /// </summary>
        bool Enter(string layer, List<string> parameters, bool async = false, bool startTraceEnter = false, bool calledFromStartTrace = false);

        bool Leave(string layer, List<string> parameters, string exitEventOpId = "");

        bool StartTrace(string layer, List<string> parameters, string continueTraceId = "", string continueEdgeId = "");

        bool EndTrace(string layer, List<string> parameters, bool destroyContext);

        bool ReportError(string layer, List<string> parameters);

        bool ReportInfo(string layer, List<string> parameters);

        bool ReportProfileSnapshotEntry(XTraceContext xtraceContext, string customServiceName, List<string> parameters, out XTraceContext outXtraceContext);

        bool ReportProfileSnapshotInfo(XTraceContext xtraceContext, string customServiceName, List<string> parameters,
            List<string> snapshotsOmitted, List<string> frames, out XTraceContext outXtraceContext);

        bool ReportProfileSnapshotExit(XTraceContext xtraceContext, string customServiceName, List<string> parameters,
            List<string> snapshotsOmitted, out XTraceContext outXtraceContext);

        bool SetContext(XTraceContext context);

        XTraceContext GetContext();

        /// <summary>
        /// The endTrace and asyncEnd flags tell the native side how the context is being ended.
        /// </summary>
        bool DestroyContext(bool endTrace = false, bool asyncEnd = false);

        string GetRootSpanExitId();

        bool IsBVT { get; }

        ValvaVioServerResponse IsReady(int timeout);

        bool Diagnostic(string serviceKey, string hostnameAlias, int logLevel, string baseLogFilePath, string layer,
            string[] parameters);

        bool SetCustomTransactionName(string transactionName);

        bool ValidateTransformServiceKey(ref string serviceKey);

        bool SetTriggerTraceMode(TriggerTraceModes triggerTraceMode);
    }
}
