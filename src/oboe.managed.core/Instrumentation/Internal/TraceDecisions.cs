using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Instrumentation.Internal
{
    /// <summary>
    /// Decides whether a request is traced and builds the trace-options response header. Every
    /// member is static and keeps no state between calls.
    /// </summary>
    public class TraceDecisions
    {
        public const string X_TRACE_OPTIONS = "X-Trace-Options";
        public const string X_TRACE_OPTIONS_SIGNATURE = "X-Trace-Options-Signature";
        public const string X_TRACE_OPTIONS_RESPONSE = "X-Trace-Options-Response";

        public const string TT_OPTION_TRIGGER_TRACE = "trigger-trace";
        public const string TT_OPTION_TIMESTAMP = "ts";
        public const string TT_OPTION_PD_KEYS = "pd-keys";
        public const string TT_OPTION_CUSTOM_KEY_PREFIX = "custom-";

        /// <summary>
        /// Option names are matched after lowercasing, so these entries must stay lowercase.
        /// </summary>
        public static readonly ReadOnlyCollection<string> XTraceKnownKeyOptions = new ReadOnlyCollection<string>(new[]
        {
            TT_OPTION_TIMESTAMP,
            TT_OPTION_PD_KEYS
        });

        public static readonly ReadOnlyCollection<string> XTraceKnownFlagOptions = new ReadOnlyCollection<string>(new[]
        {
            TT_OPTION_TRIGGER_TRACE
        });




        /// <summary>
        /// Determines whether a request should be traced or not. This decision
        /// is based on the specified custom transaction settings and filePath.
        /// </summary>
        /// <param name="scope">ValvaVio Userspace Tracelyzer.</param>
        /// <param name="destroyContext">Destroy obligation.</param>
        /// <param name="serviceName">Custom service name to use, if applicable.</param>
        /// <param name="xtraceId">The X-Trace ID present in the request, if
        /// applicable.</param>
        /// <param name="aotraceId">The AO Trace ID (aotraceId) present in the request,
        /// if applicable. This GUID identify a request regardless of X-Trace ID.</param>
        /// <param name="url">The URL of the request.</param>
        /// <param name="filePath">The filePath of the request.</param>
        /// <param name="transactionName">The transaction name of the request.</param>
        /// <param name="layerSampleSource">Log sampling source.</param>
        /// <param name="layerSampleRate">Sample rate set from central dashboard settings.</param>
        /// <param name="isMetricEnabled">MVP option to enable metrics on SPAN entry/exit messages.</param>
        /// <param name="outXTraceId">An empty X-Trace ID in case the request is
        /// untraced or the new X-Trace ID that's been assigned.</param>
        /// <param name="outAoTraceId">An empty GUID in case the request is untraced
        /// or the unique GUID that's been assigned.</param>
        /// <param name="xtraceOptionsResponse">An instance of XtraceOptionsResponse to send b ack to the client.</param>
        /// <returns>true if the layer should be traced, otherwise false.</returns>
        public static bool TraceThisRequest(TracingScope scope, bool destroyContext, string serviceName, string xtraceId, string aotraceId,
           string url, string filePath, string transactionName, string xtraceOptionsHeader, string xtraceOptionsSignatureHeader,
           out int layerSampleSource, out int layerSampleRate, out bool isMetricEnabled, out String outXTraceId, out Guid outAoTraceId,
           ref XTraceOptionsResponse xtraceOptionsResponse)
        {
            // These out values are set before the no-op check, so callers always get them even
            // when the method returns false early.
            isMetricEnabled = false;
            layerSampleRate = 300000;
            layerSampleSource = 2;
            outXTraceId = String.Empty;
            outAoTraceId = Guid.Empty;

            if (OboeInit.NoOperationMode)
            {
                return false;
            }

            // Extract X-Trace-Options and X-Trace-Options-Signature
            XTraceOptions xtraceOptions = null;
            // When no option header and no signature header arrive, xtraceOptions stays null and
            // the response passed in is left as it was. When either header is present, a new
            // response object replaces the caller's.
            bool xtraceOptionsReceived = ExtractTraceOptions(scope, xtraceOptionsHeader, xtraceOptionsSignatureHeader, out xtraceOptions,
                ref xtraceOptionsResponse);

            if (xtraceOptionsReceived && !string.IsNullOrEmpty(xtraceId))
            {
                // xtraceOptions is only non-null when options were received, so this flag is set
                // only inside that check.
                xtraceOptions.HasXtraceHeader = true;
            }


            // Get the default config
            TracingModes configTracingMode = OboeInit.ConfigTracingMode;
            int configSampleRate = OboeInit.ConfigSampleRate;
            bool metricTimingConfig = (OboeInit.MetricTimingConfig != MetricTiming.NoTiming);

            bool doPerformanceMeasurements = false;
            int doMetrics = -1;      // Default is no setting

            // At first check if there is a setting for the transaction name
            // If not, check if there is a setting for the URL
            // If none the default will be used
            if (!String.IsNullOrEmpty(url) || !String.IsNullOrEmpty(transactionName))
            {

                bool gotSettings = false;

                if (!String.IsNullOrEmpty(transactionName))
                {
                    gotSettings = OboeInit.CheckTransactionSettingTransactionNameConfigs(scope, transactionName, out doPerformanceMeasurements, out configTracingMode, out metricTimingConfig, out configSampleRate);
                }

                if (!String.IsNullOrEmpty(url) && !gotSettings)
                {
                    gotSettings = OboeInit.CheckTransactionSettingUrlConfigs(scope, url, filePath, out doPerformanceMeasurements, out configTracingMode, out metricTimingConfig, out configSampleRate);
                }


                // Calculate metric rollup setting
                if (gotSettings && metricTimingConfig)
                {
                    // doMetrics stays -1 when no setting matched. It is 1 when the matched setting
                    // has metric timing, and 0 when it does not.
                    doMetrics = 1;
                }
                else if (gotSettings)
                {
                    doMetrics = 0;
                }

                // If no filter matched yet, check for a standard filter based on the URL
                if (!String.IsNullOrEmpty(url) && !gotSettings)
                {
                    OboeInit.CheckUrlSampleRate(scope, url, out doPerformanceMeasurements, out configTracingMode,
                        out configSampleRate);
                }
            }

            // Sample this request
            bool isSampled = AbstractOboeManaged.Instance.SampleLayer(
                serviceName, destroyContext,
                xtraceId, doPerformanceMeasurements,
                configSampleRate, configTracingMode, doMetrics,
                xtraceOptions, out layerSampleRate,
                out layerSampleSource, out outXTraceId, out isMetricEnabled, ref xtraceOptionsResponse);

            // Check if aotraceId was set on request or if we should generate one
            if (!String.IsNullOrEmpty(aotraceId))
            {
                // A malformed incoming id gets a fresh one instead.
                outAoTraceId = Guid.TryParse(aotraceId, out Guid parsedAoTraceId) ? parsedAoTraceId : Guid.NewGuid();
            }
            else
            {
                outAoTraceId = Guid.NewGuid();
            }

            OboeManaged oboeManaged = (OboeManaged)AbstractOboeManaged.Instance;
            oboeManaged.AoTraceId = outAoTraceId;

            if (xtraceOptionsReceived)
            {
                // This runs after SampleLayer because the header reads the AuthStatus,
                // StatusMessage and RequestProvisioned values that sampling fills in.
                PrepareResponseHeader(xtraceOptions, xtraceOptionsResponse, doPerformanceMeasurements);
            }

            if (!isSampled)
            {
                scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "SampleLayer() returned false. Not tracing this request.");
                // The unsampled X-Trace ID is kept so that later code can still propagate it.
                oboeManaged.NonTraceId = outXTraceId;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the header from ';'-separated members, for example
        /// "auth=ok;trigger-trace=not-requested;ignored=foo,bar". The trailing ';' is trimmed at
        /// the end.
        /// </summary>
        private static bool PrepareResponseHeader(XTraceOptions xtraceOptions,
            XTraceOptionsResponse xtraceOptionsResponse, bool customSampleConfig)
        {
            if (xtraceOptions == null || xtraceOptionsResponse == null)
            {
                return false;
            }

            string members = string.Empty;

            bool xtraceSignatureProvided = !string.IsNullOrEmpty(xtraceOptions.Signature);
            bool authOk = false;

            // Sig provided? Check for error conditions or continue
            if (xtraceSignatureProvided && !string.IsNullOrEmpty(xtraceOptionsResponse.AuthMessage))
            {
                members = string.Format("auth={0};", xtraceOptionsResponse.AuthMessage);
                // A positive AuthStatus, a failed auth, ends the header at the auth member alone.
                if (xtraceOptionsResponse.AuthStatus > 0)
                {
                    xtraceOptionsResponse.ResponseHeader = members.TrimEnd(';');
                    return true;
                }
                else if (xtraceOptionsResponse.AuthStatus == AbstractOboeManaged.OBOE_TRACING_DECISIONS_AUTH_OK)
                {
                    authOk = true;
                }
            }

            // StatusMessage is dereferenced here without a null check, so it must be set whenever
            // HasXtraceHeader is true and the request is provisioned Normal.
            bool traceTriggered = (xtraceOptions.HasXtraceHeader && xtraceOptionsResponse.RequestProvisioned == (int)RequestType.Normal && xtraceOptionsResponse.StatusMessage.Equals("ok"));
            bool optionsProvided = !string.IsNullOrEmpty(xtraceOptions.Options);
            if (traceTriggered)
            {
                if (optionsProvided)
                {
                    // A trigger flag sent together with an existing X-Trace header is reported as
                    // "ignored", because the trace continues instead.
                    if (xtraceOptions.RequestType == RequestType.Trigger)
                    {
                        members += string.Format("{0}={1};", TT_OPTION_TRIGGER_TRACE, "ignored");
                    }
                    else
                    {
                        members += string.Format("{0}={1};", TT_OPTION_TRIGGER_TRACE, "not-requested");
                    }
                }
            }
            else
            {
                if (optionsProvided)
                {
                    if (xtraceOptions.RequestType != RequestType.Trigger && !customSampleConfig)
                    {
                        members += string.Format("{0}={1};", TT_OPTION_TRIGGER_TRACE, "not-requested");
                    }
                    else if (!string.IsNullOrEmpty(xtraceOptionsResponse.StatusMessage))
                    {
                        // With a signature, the status is only echoed when it was checked and ok, or
                        // not checked.
                        if (!xtraceSignatureProvided || authOk || xtraceOptionsResponse.AuthStatus == AbstractOboeManaged.OBOE_TRACING_DECISIONS_AUTH_NOT_CHECKED)
                        {
                            members += string.Format("{0}={1};", TT_OPTION_TRIGGER_TRACE, xtraceOptionsResponse.StatusMessage);
                        }
                    }
                }
            }

            // Ignored keys and flags are only listed when there is no signature or its auth is ok.
            if (!xtraceSignatureProvided || authOk)
            {
                if (xtraceOptions.IgnoredOptions.Count > 0 || xtraceOptions.IgnoredFlags.Count > 0)
                {
                    // Keys come first, then flags, all comma-separated with no trailing comma.
                    members += "ignored=";
                    foreach (var key in xtraceOptions.IgnoredOptions)
                    {
                        members += key.Key + ",";
                    }

                    foreach (var key in xtraceOptions.IgnoredFlags)
                    {
                        members += key + ",";
                    }

                    members = members.TrimEnd(',');
                }
            }

            xtraceOptionsResponse.ResponseHeader = members.TrimEnd(';');

            return true;
        }

        /// <summary>
        /// Parses "key=value;flag;custom-x=y" into known options, flags, custom keys and ignored
        /// entries. Returns false only when both headers are empty.
        /// </summary>
        private static bool ExtractTraceOptions(TracingScope scope, string xtraceOptionsHeader,
            string xtraceOptionsSignatureHeader, out XTraceOptions xtraceOptions,
            ref XTraceOptionsResponse xtraceOptionsResponse)
        {
            if (string.IsNullOrEmpty(xtraceOptionsHeader) && string.IsNullOrEmpty(xtraceOptionsSignatureHeader))
            {
                xtraceOptions = null;
                return false;
            }

            xtraceOptionsResponse = new XTraceOptionsResponse();
            xtraceOptions = new XTraceOptions();

            if (!string.IsNullOrEmpty(xtraceOptionsSignatureHeader))
            {
                xtraceOptions.Signature = xtraceOptionsSignatureHeader;
            }

            if (string.IsNullOrEmpty(xtraceOptionsHeader))
            {
                // A signature without an options header still counts as received, with Options
                // left empty.
                return true;
            }

            xtraceOptions.Options = xtraceOptionsHeader;

            string[] options;
            if (!xtraceOptionsHeader.Contains(";"))
            {
                options = new string[] { xtraceOptionsHeader };
            }
            else
            {
                // The split only happens when a ';' is present. An empty segment like "a;;b" is
                // dropped, but a lone header without ';' is kept whole.
                options = xtraceOptionsHeader.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            foreach (var option in options)
            {
                // IsTrace with value - "ts=1234567890"
                int index = option.IndexOf('=');
                if (index != -1)
                {
                    string key = option.Substring(0, index).Trim();
                    // Only the first '=' splits the segment, so "custom-a=b=c" gives the value
                    // "b=c".
                    string value = option.Substring(index + 1).Trim();

                    if (string.IsNullOrEmpty(key))
                    {
                        scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found empty key with value {0}. Ignore key.", value);
                        continue;
                    }

                    if (IsXTraceKeyOption(key))
                    {
                        // Known keys are kept lowercase, so "TS" is found as "ts" and is a
                        // duplicate of it.
                        key = key.ToLower();
                        if (xtraceOptions.ParsedOptions.ContainsKey(key))
                        {
                            scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found duplicate key {0} with value {1}. Keep first occurence.", key, value);
                        }
                        else
                        {
                            xtraceOptions.ParsedOptions[key] = value;
                        }
                    }
                    else if (IsXTraceCustomKey(key))
                    {
                        // Custom keys are recorded in the response object, not the options object,
                        // so they reach trace events via UpdateEventWithTriggerTraceData.
                        if (key.Contains(" "))
                        {
                            scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found invalid custom key {0} with value {1}. Spaces are not allowed in key name.", key, value);
                            xtraceOptions.IgnoredOptions[key] = value;
                        }
                        else
                        {
                            if (xtraceOptionsResponse.CustomKeys.ContainsKey(key))
                            {
                                scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found duplicate key {0} with value {1}. Keep first occurence.", key, value);
                            }
                            else
                            {
                                xtraceOptionsResponse.CustomKeys[key] = value;
                            }
                        }
                    }
                    else
                    {
                        scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: found unknown key {0} with value {1}.", key, value);
                        xtraceOptions.IgnoredOptions[key] = value;
                    }
                }
                // Flag (without value) -  "trigger trace"
                else
                {
                    string key = option.Trim();

                    if (IsXTraceFlagOption(key))
                    {
                        // Repeated flags are added each time they appear. A flag segment that
                        // trims to empty is recorded as an ignored empty flag.
                        xtraceOptions.ParsedFlags.Add(key.ToLower());
                    }
                    else
                    {
                        scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: found unknown flag {0}.", key);
                        xtraceOptions.IgnoredFlags.Add(key);
                    }
                }
            }

            long timestamp;
            // A non-numeric ts value leaves Timestamp untouched without any log entry.
            if (xtraceOptions.ParsedOptions.ContainsKey(TT_OPTION_TIMESTAMP) && Int64.TryParse(xtraceOptions.ParsedOptions[TT_OPTION_TIMESTAMP], out timestamp))
            {
                xtraceOptions.Timestamp = timestamp;
            }

            // Known flags are kept lowercase, so a flag like "Trigger-Trace" sets Trigger too.
            if (xtraceOptions.ParsedFlags.Contains(TT_OPTION_TRIGGER_TRACE))
            {
                xtraceOptions.RequestType = RequestType.Trigger;
            }
            else
            {
                xtraceOptions.RequestType = RequestType.Normal;
            }

            if (xtraceOptions.ParsedOptions.ContainsKey(TT_OPTION_PD_KEYS))
            {
                xtraceOptionsResponse.PDKeys = xtraceOptions.ParsedOptions[TT_OPTION_PD_KEYS];
            }

            return true;
        }

        /// <summary>
        /// Whether a traced request continues its incoming trace: the decision kept the incoming
        /// X-Trace id. An id it could not continue gets a new trace instead.
        /// </summary>
        public static bool ContinuesIncomingTrace(string xtraceId, string outXTraceId)
        {
            return !string.IsNullOrEmpty(xtraceId) && string.Equals(xtraceId, outXTraceId, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsXTraceKeyOption(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            return XTraceKnownKeyOptions.Contains(key.ToLower());
        }

        public static bool IsXTraceFlagOption(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            return XTraceKnownFlagOptions.Contains(key.ToLower());
        }

        public static bool IsXTraceCustomKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            int prefixlen = TT_OPTION_CUSTOM_KEY_PREFIX.Length;
            // The key needs at least one character after the prefix, so a bare "custom-" is
            // rejected. The prefix match is case-sensitive, unlike the known options.
            if (key.Length < prefixlen + 1)
            {
                return false;
            }

            return key.Substring(0, prefixlen).Equals(TT_OPTION_CUSTOM_KEY_PREFIX);
        }

        /// <summary>
        /// Appends TriggeredTrace, PDKeys and custom keys to kvps. Any exception is logged and
        /// swallowed, so the event is still sent with whatever pairs were already added.
        /// </summary>
        public static void UpdateEventWithTriggerTraceData(TracingScope scope, XTraceOptionsResponse xtraceOptionsResponse, List<string> kvps)
        {
            scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): Invoked.");

            if (xtraceOptionsResponse == null)
                return;

            /* handle triggered trace events */
            try
            {
                if (xtraceOptionsResponse.RequestProvisioned == (int)Helpers.RequestType.Trigger)
                {
                    scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): added TriggeredTrace=true.");
                    kvps.Add(new Agent.KeyValue("TriggeredTrace", "true").ToString());
                }
                if (!string.IsNullOrEmpty(xtraceOptionsResponse.PDKeys))
                {
                    scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, $"HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): added PDKeys={xtraceOptionsResponse.PDKeys}.");
                    kvps.Add(new Agent.KeyValue("PDKeys", xtraceOptionsResponse.PDKeys).ToString());
                }
                foreach (var customKey in xtraceOptionsResponse.CustomKeys)
                {
                    scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, $"HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): added custom key {customKey.Key}={customKey.Value}.");
                    kvps.Add(new Agent.KeyValue(customKey.Key, customKey.Value).ToString());
                }
            }
            catch (Exception e)
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_CREATE_EVENT_ERROR, $"HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): Failed while aggregating event data. {e.Message}");
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        }
    }
}
