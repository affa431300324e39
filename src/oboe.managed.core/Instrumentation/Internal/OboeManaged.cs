/*
 * Wraps a native tracing library behind P/Invoke calls and keeps the trace context for each
 * asynchronous call flow on the managed side. Event calls follow one round trip: the current
 * managed context is pushed into the library's native context, the native call runs, and the trace
 * and edge ids it produces are read back into an AsyncLocal field. StartTrace opens a trace from
 * supplied ids or from a fresh native context, saves one exit event id for the root span and
 * counts root spans; EndTrace sends the exit event and can reset the native context. Metric,
 * sampling and settings calls go straight to native code, and most wrappers turn a native return
 * code or a caught exception into a bool. The static constructor extends PATH and preloads the
 * native library before any import runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;

namespace ValvaVio.Instrumentation.Internal
{
    /// <summary>
    /// Per-flow state lives in instance fields of one static instance, so every caller of Instance
    /// shares the same AsyncLocal slots, each of which still holds a separate value per async flow.
    /// Most public methods are virtual so a derived type can replace the native behaviour.
    /// </summary>
    public class OboeManaged : IOboeManaged
    {
        /// <summary>
        /// Used both as the DllImport target for every native call in this class and as the file
        /// name the static constructor loads from the platform folder.
        /// </summary>
        public const string OboeDllName = "oboe.3.1.0.dll";

        /// <summary>
        /// Trace and edge ids for the current async flow; AsyncLocal values flow into awaited
        /// continuations and child tasks, and a value set inside a child flow does not flow back to
        /// its parent.
        /// </summary>
        private AsyncLocal<XTraceContext> _xTraceContext = new AsyncLocal<XTraceContext>(); 
        /// <summary>
        /// Exit event id generated once for the root span by StartTrace and handed to the native
        /// leave call when EndTrace closes the last root span; null or empty means none is saved
        /// yet.
        /// </summary>
        private AsyncLocal<string> _rootSpanExitId = new AsyncLocal<string>();
        /// <summary>
        /// Count of open root spans in this flow, 0 by default: StartTrace sets it to 1 when it
        /// saves a new exit id and increments it otherwise, Enter increments it when
        /// calledFromStartTrace is true, EndTrace decrements it after a successful leave, and
        /// DestroyContext(true) clears nothing while it is nonzero.
        /// </summary>
        private AsyncLocal<int> _rootSpanCount = new AsyncLocal<int>();

        /// <summary>
        /// Assigned only by Init from the native init result; UpdateLogFileName does nothing until
        /// it is true.
        /// </summary>
        private bool _oboeInitialized;
        /// <summary>
        /// Built by the static field initializer before the static constructor body runs; Instance
        /// returns it.
        /// </summary>
        private static readonly OboeManaged _instance = new OboeManaged();
        /// <summary>
        /// Static fields initialise in textual order, so this is assigned after _instance is built
        /// but before the static constructor body, which lets that constructor's catch block trace
        /// load failures.
        /// </summary>
        private static TracingScope _scope = new TracingScope("ValvaVio.Instrumentation.OboeManaged", TracingLayerId.TraceEditorBroker);

        /// <summary>
        /// Reads a flag from fixed positions of the trace id string: true only when the id has at
        /// least 60 characters and the characters at indexes 58 and 59 are "00". Null, empty and
        /// shorter ids return false, so such an id is never reported as not sampled.
        /// </summary>
        public static bool TraceIdNotSampled(string traceId)
        {
            if (string.IsNullOrEmpty(traceId))
                return false;

            // Guard for Substring(58, 2), which needs at least 60 characters; a 59-character id
            // would otherwise throw ArgumentOutOfRangeException.
            if (traceId.Length < 60)
                return false;

            // For a 60-character id this compares its last two characters: one ending in "00"
            // gives true, one ending in "01" gives false. string.Equals(string) compares ordinally
            // and exactly.
            return traceId.Substring(58, 2).Equals("00");
        }

        /// <summary>
        /// Maps both null and empty to string.Empty, so callers never receive null for the saved
        /// root exit id.
        /// </summary>
        public string GetRootSpanExitId()
        {
            if (string.IsNullOrEmpty(_rootSpanExitId.Value))
                return string.Empty;

            return _rootSpanExitId.Value;
        }

        /// <summary>
        /// Returns the current flow's managed context, or null when none has been set or
        /// SampleLayer or DestroyContext cleared it.
        /// </summary>
        public XTraceContext GetContext()
        {
            return _xTraceContext.Value;
        }

        /// <summary>
        /// Replaces the managed context for this flow only; it does not touch the native context.
        /// </summary>
        public void SetContext(XTraceContext context)
        {
            _xTraceContext.Value = context;
        }

        /// <summary>
        /// Stores a context built from the single given id with XTraceContext's one-argument
        /// constructor; like SetContext it leaves the native context alone.
        /// </summary>
        public void SetNonTraceContext(string nonTraceId)
        {
            _xTraceContext.Value = new XTraceContext(nonTraceId);
        }

        /// <summary>
        /// False when no context is set; otherwise the result is the context's own IsTracing flag,
        /// so a context can be present and still report false.
        /// </summary>
        public bool HasTracingContext
        {
            get
            {
                if (_xTraceContext.Value == null)
                    return false;

                return _xTraceContext.Value.IsTracing;
            }
        }

        #region Unmanaged Native Methods

        // https://stackoverflow.com/questions/10156308/why-is-writing-to-a-buffer-allocated-by-pinvoke-causing-memory-corruption
        // need to take the unmanaged code out of the equation for now. Allocate buffers on managed side.

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_settings_timing_metric(
            [MarshalAs(UnmanagedType.LPStr)] string transaction,
            long duration, 
            [MarshalAs(UnmanagedType.LPStr)] string method,
            [MarshalAs(UnmanagedType.LPStr)] string url,
            int status, 
            int has_error
            );

        /// <summary>
        /// Sends a summary value for a named custom metric with up to ten tag pairs in fixed
        /// positional slots; unused slots receive null strings, and the wrapper treats a return of
        /// 0 as success.
        /// </summary>
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_custom_metric_summary(
            [MarshalAs(UnmanagedType.LPStr)] string name,
            double value,
            int count,
            int host_tag,
            int tag_count,
            [MarshalAs(UnmanagedType.LPStr)] string key1, [MarshalAs(UnmanagedType.LPStr)] string val1,
            [MarshalAs(UnmanagedType.LPStr)] string key2, [MarshalAs(UnmanagedType.LPStr)] string val2,
            [MarshalAs(UnmanagedType.LPStr)] string key3, [MarshalAs(UnmanagedType.LPStr)] string val3,
            [MarshalAs(UnmanagedType.LPStr)] string key4, [MarshalAs(UnmanagedType.LPStr)] string val4,
            [MarshalAs(UnmanagedType.LPStr)] string key5, [MarshalAs(UnmanagedType.LPStr)] string val5,
            [MarshalAs(UnmanagedType.LPStr)] string key6, [MarshalAs(UnmanagedType.LPStr)] string val6,
            [MarshalAs(UnmanagedType.LPStr)] string key7, [MarshalAs(UnmanagedType.LPStr)] string val7,
            [MarshalAs(UnmanagedType.LPStr)] string key8, [MarshalAs(UnmanagedType.LPStr)] string val8,
            [MarshalAs(UnmanagedType.LPStr)] string key9, [MarshalAs(UnmanagedType.LPStr)] string val9,
            [MarshalAs(UnmanagedType.LPStr)] string key10, [MarshalAs(UnmanagedType.LPStr)] string val10
        );

        /// <summary>
        /// Same slot layout as the summary import but carries only a count;
        /// ReportCustomMetricIncrement is its caller.
        /// </summary>
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_custom_metric_increment(
            [MarshalAs(UnmanagedType.LPStr)] string name,
            int count,
            int host_tag,
            int tag_count,
            [MarshalAs(UnmanagedType.LPStr)] string key1, [MarshalAs(UnmanagedType.LPStr)] string val1,
            [MarshalAs(UnmanagedType.LPStr)] string key2, [MarshalAs(UnmanagedType.LPStr)] string val2,
            [MarshalAs(UnmanagedType.LPStr)] string key3, [MarshalAs(UnmanagedType.LPStr)] string val3,
            [MarshalAs(UnmanagedType.LPStr)] string key4, [MarshalAs(UnmanagedType.LPStr)] string val4,
            [MarshalAs(UnmanagedType.LPStr)] string key5, [MarshalAs(UnmanagedType.LPStr)] string val5,
            [MarshalAs(UnmanagedType.LPStr)] string key6, [MarshalAs(UnmanagedType.LPStr)] string val6,
            [MarshalAs(UnmanagedType.LPStr)] string key7, [MarshalAs(UnmanagedType.LPStr)] string val7,
            [MarshalAs(UnmanagedType.LPStr)] string key8, [MarshalAs(UnmanagedType.LPStr)] string val8,
            [MarshalAs(UnmanagedType.LPStr)] string key9, [MarshalAs(UnmanagedType.LPStr)] string val9,
            [MarshalAs(UnmanagedType.LPStr)] string key10, [MarshalAs(UnmanagedType.LPStr)] string val10
        );

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_init(
            [MarshalAs(UnmanagedType.LPStr)] string access_key,
            [MarshalAs(UnmanagedType.LPStr)] string hostname_alias,
            int log_level,
            [MarshalAs(UnmanagedType.LPStr)] string log_file_path,
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            // IntPtr parameters should be an aray of strings converted.
            IntPtr[] parameters, int count);

        //  Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_context_init();

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_context_set(
            [MarshalAs(UnmanagedType.LPStr)] string context_as_string, 
            [MarshalAs(UnmanagedType.LPStr)] string edge_as_string
            );

        /// <summary>
        /// Resets the native context; DestroyUnmanagedContext calls it after StartTrace has copied
        /// the context into managed state and, on request, at the end of EndTrace.
        /// </summary>
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_context_reset();


        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_enter(
            //Label is "entry", "exit"
            [MarshalAs(UnmanagedType.LPStr)] string label,
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] parameters,
            IntPtr count);

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_leave(
            //Label is "entry", "exit"
            [MarshalAs(UnmanagedType.LPStr)] string label,
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] parameters,
            IntPtr count,
            [MarshalAs(UnmanagedType.LPStr)] string exit_op_id);

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_sample_layer(
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            int destroyContext,
            [MarshalAs(UnmanagedType.LPStr)] string xtrace,
            int custom_sample_rate, 
            int custom_tracing_mode,
            StringBuilder str, 
            int length, out int sampleRate, out int sampleSource);

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_settings_mode_set(int new_mode);

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_settings_rate_set(int new_rate);

        // Functional
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_settings_get_auto_rum_enabled();

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_composite_context_as_string(
            [MarshalAs(UnmanagedType.LPStr)] string layer, 
            StringBuilder xtraceID, 
            int xtraceIDLength, 
            StringBuilder edgeID,
            int edgeIDLength);

        /// <summary>
        /// Single-buffer form that CreateAndSetUnmanagedContext uses to read the new trace id right
        /// after clr_oboe_context_init; every other read back in this class uses the composite
        /// call.
        /// </summary>
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [Obsolete("Following 1.2 release 'clr_oboe_context_as_string' will be removed. Use 'clr_oboe_composite_context_as_string' instead.")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_context_as_string(
            [MarshalAs(UnmanagedType.LPStr)] string layer, StringBuilder str, int length);

        /// <summary>
        /// Takes the same layer, buffer and length arguments as clr_oboe_context_as_string.
        /// </summary>
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [Obsolete("Following 1.2 release 'clr_oboe_event_metadata_as_string' will be removed. Use 'clr_oboe_composite_context_as_string' instead.")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_event_metadata_as_string(
            [MarshalAs(UnmanagedType.LPStr)] string layer, StringBuilder str, int length);


        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_report_error(
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            IntPtr[] parameters,
            int count);

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_report_info(
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            IntPtr[] parameters,
            int count);

        /// <summary>
        /// Points native logging at a new file; UpdateLogFileName builds the path with the same
        /// pattern as Init.
        /// </summary>
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_debug_update_log_file(
            [MarshalAs(UnmanagedType.LPStr)] string log_file_path);

        // Required
        [DllImport(OboeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_context_generate_event_id(
            [MarshalAs(UnmanagedType.LPStr)] string context_as_string,
            StringBuilder buffer,
            int length
        );

        #endregion

        /// <summary>
        /// Report a request metric
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool ReportMetric(string transactionName, string url, long duration, int statusCode, string method, bool error)
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.OboeManaged, "OboeManaged.ReportMetric()");

            try
            {
                // The native call takes the error flag as an int: true becomes 1, false stays 0.
                int iError = 0;
                if (error == true)
                    iError = 1;
 
                // only call native code once
                int rc = clr_oboe_settings_timing_metric(transactionName, duration, method, url, statusCode, iError);
                // Any return code other than 0 gives false, and so does an exception such as
                // DllNotFoundException or EntryPointNotFoundException, which the catch logs with
                // its stack trace.
                return rc == 0;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeManagedExceptions, $"OboeManaged.ReportMetric(): Failed. {ex.Message};");
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.UtilException, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Flattens up to ten tags into positional arguments and forwards name, value, count and
        /// host flag in one native call. count defaults to 1 and hostTag to false; a null tags
        /// dictionary sends every slot as null with a tag count of 0. True only for native code 0;
        /// exceptions are logged and give false.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool ReportCustomMetricSummary(string name, double value, int count = 1, bool hostTag = false,
            IDictionary<string, string> tags = null)
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.OboeManaged, "OboeManaged.ReportCustomMetricSummary()");

            try
            {
                int iHostTag = 0;
                // The host flag crosses the boundary as 1 or 0.
                if (hostTag)
                    iHostTag = 1;

                string key1, value1, key2, value2, key3, value3, key4, value4, key5, value5, key6, value6, key7, value7, key8, value8, key9, value9, key10, value10;
                SetTagKeyValues(tags, out key1, out value1, out key2, out value2, out key3, out value3, out key4, out value4, out key5, out value5, out key6, out value6, out key7,
                    out value7, out key8, out value8, out key9, out value9, out key10, out value10);

                // tag_count is the dictionary's Count, or 0 when tags is null through the
                // null-conditional and coalescing operators.
                int rc = clr_oboe_custom_metric_summary(name, value, count, iHostTag, tags?.Count ?? 0, key1, value1, key2,
                    value2, key3, value3, key4, value4, key5, value5, key6, value6, key7, value7, key8, value8, key9, value9, key10, value10);
                return rc == 0;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeManagedExceptions, $"OboeManaged.ReportCustomMetricSummary(): Failed. {ex.Message};");
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.UtilException, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Same flow as ReportCustomMetricSummary without a value: only the count, defaulting to 1,
        /// goes with the host flag and the ten tag slots.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool ReportCustomMetricIncrement(string name, int count = 1, bool hostTag = false,
            IDictionary<string, string> tags = null)
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.OboeManaged, "OboeManaged.ReportCustomMetricIncrement()");

            try
            {
                int iHostTag = 0;
                if (hostTag)
                    iHostTag = 1;

                string key1, value1, key2, value2, key3, value3, key4, value4, key5, value5, key6, value6, key7, value7, key8, value8, key9, value9, key10, value10;
                SetTagKeyValues(tags, out key1, out value1, out key2, out value2, out key3, out value3, out key4, out value4, out key5, out value5, out key6, out value6, out key7,
                    out value7, out key8, out value8, out key9, out value9, out key10, out value10);

                int rc = clr_oboe_custom_metric_increment(name, count, iHostTag, tags?.Count ?? 0, key1, value1, key2,
                    value2, key3, value3, key4, value4, key5, value5, key6, value6, key7, value7, key8, value8, key9, value9, key10, value10);
                return rc == 0;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeManagedExceptions, $"OboeManaged.ReportCustomMetricIncrement(): Failed. {ex.Message};");
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.UtilException, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Copies the dictionary's pairs into ten numbered key and value outputs in the
        /// dictionary's enumeration order. Pairs after the tenth match no case and are not placed.
        /// Example: tags {region: east, tier: web} enumerated in that order give key1 = region,
        /// value1 = east, key2 = tier, value2 = web, and key3 through value10 null.
        /// </summary>
        private static void SetTagKeyValues(IDictionary<string, string> tags,
            out string key1, out string value1,
            out string key2, out string value2,
            out string key3, out string value3,
            out string key4, out string value4,
            out string key5, out string value5,
            out string key6, out string value6,
            out string key7, out string value7,
            out string key8, out string value8,
            out string key9, out string value9,
            out string key10, out string value10)
        {
            // Every output starts as null because out parameters must be assigned on all paths,
            // and slots beyond the number of pairs keep that null.
            key1 = null;
            value1 = null;
            key2 = null;
            value2 = null;
            key3 = null;
            value3 = null;
            key4 = null;
            value4 = null;
            key5 = null;
            value5 = null;
            key6 = null;
            value6 = null;
            key7 = null;
            value7 = null;
            key8 = null;
            value8 = null;
            key9 = null;
            value9 = null;
            key10 = null;
            value10 = null;
            // Null or empty tags skip the loop and leave all twenty outputs null.
            if (tags != null && tags.Count > 0)
            {
                // The counter is 1-based to match the numbered outputs, and it increments for
                // every pair, including those past the tenth.
                int i = 1;
                foreach (var pair in tags)
                {
                    switch (i)
                    {
                        case 1:
                            key1 = pair.Key;
                            value1 = pair.Value;
                            break;
                        case 2:
                            key2 = pair.Key;
                            value2 = pair.Value;
                            break;
                        case 3:
                            key3 = pair.Key;
                            value3 = pair.Value;
                            break;
                        case 4:
                            key4 = pair.Key;
                            value4 = pair.Value;
                            break;
                        case 5:
                            key5 = pair.Key;
                            value5 = pair.Value;
                            break;
                        case 6:
                            key6 = pair.Key;
                            value6 = pair.Value;
                            break;
                        case 7:
                            key7 = pair.Key;
                            value7 = pair.Value;
                            break;
                        case 8:
                            key8 = pair.Key;
                            value8 = pair.Value;
                            break;
                        case 9:
                            key9 = pair.Key;
                            value9 = pair.Value;
                            break;
                        case 10:
                            key10 = pair.Key;
                            value10 = pair.Value;
                            break;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Sends an "entry" event; only when that succeeds and calledFromStartTrace is true does it
        /// increment the root span count for this flow. startTraceEnter passes through to
        /// SendEnterEvent, where it decides whether the context is pushed before and pulled back
        /// after the native call.
        /// </summary>
        public virtual bool Enter(bool startTraceEnter, bool calledFromStartTrace, string layer, string[] parameters)
        {
            if (SendEnterEvent(startTraceEnter, "entry", layer, parameters))
            {
                if (calledFromStartTrace)
                {
                    _rootSpanCount.Value++;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends an "exit" event; exitEventOpId reaches native code unchanged, and EndTrace uses it
        /// to pass the saved root exit id or an empty string.
        /// </summary>
        public virtual bool Leave(string layer, string[] parameters, string exitEventOpId = "")
        {
            return SendLeaveEvent("exit", layer, parameters, exitEventOpId);
        }

        /// <summary>
        /// Profile entry passes startTraceEnter as false, so it always pushes the current context
        /// first and pulls the updated context back afterwards.
        /// </summary>
        public virtual bool ProfileEnter(string layer, string[] parameters)
        {
            return SendEnterEvent(false, "profile_entry", layer, parameters);
        }

        /// <summary>
        /// Profile exit runs the same push, native call and pull-back sequence as Leave, with an
        /// empty exit id.
        /// </summary>
        public virtual bool ProfileLeave(string layer, string[] parameters)
        {
            return SendLeaveEvent("profile_exit", layer, parameters);
        }

        /// <summary>
        /// Shared body of Enter and ProfileEnter. Unless startTraceEnter is set, the current
        /// context is pushed into native code first, and a failed push returns false before any
        /// event is sent. A native code other than 0 returns false without touching the managed
        /// context. A null parameters array throws on Length inside the try and also ends in false.
        /// </summary>
        [SecuritySafeCritical]
        private bool SendEnterEvent(bool startTraceEnter, string label, string layer, string[] parameters)
        {
            try
            {
                _scope.TraceFormat(TracingScope.LogLevel.Trace, TracingLayerId.OboeEnter, "OboeManaged.Enter(): Invoked (Label={0} Layer={1});", label, layer);

                if (!startTraceEnter)
                {
                    if (!SetUnmanagedContext())
                    {
                        _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ExtAPI, "SendEnterEvent - Setting unmanaged context returned false.");
                        return false;
                    }
                }
                
                // The array is marshalled as an array of ANSI strings, and its length is passed as
                // a pointer-sized count to match the native signature.
                bool success = clr_oboe_enter(label, layer, parameters, new IntPtr(parameters.Length)) == 0;
                
                if (!success)
                {
                    return success;
                }
                
                // If we are going to do startTrace Enter, we don't want to execute the code below.

                // Starttrace enter does pull a copy of the context into destination and send Enter but it doesn't pull the updated context
                // because entry event of an outer span isn't going to create a new context or event, so .net doesn't need to know any new context generated.
                if (startTraceEnter)
                {
                    return success;
                }

                //unmanaged code has generated values that need to get propagated. 
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeEnterException, $"OboeManaged.Enter(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Shared body of Leave and ProfileLeave. It has no flag to skip the push, so it always
        /// pushes XTraceContext.Current into native code, sends the event with the given exit id
        /// and, on native code 0, copies the resulting trace and edge ids back into the managed
        /// context.
        /// </summary>
        [SecuritySafeCritical]
        private bool SendLeaveEvent(string label, string layer, string[] parameters, string exitEventOpId = "")
        {
            try
            {
                _scope.TraceFormat(TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "OboeManaged.Leave(): Invoked (Label={0} Layer={1});", label, layer);

                // A null or non-tracing current context makes the push fail, and no exit event is
                // sent.
                if (!SetUnmanagedContext())
                {
                    _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ExtAPI, "SendLeaveEvent - Setting unmanaged context returned false.");
                    return false;
                }
                
                bool success = clr_oboe_leave(label, layer, parameters, new IntPtr(parameters.Length), exitEventOpId) == 0;
                
                if (!success)
                {
                    return success;
                }
                
                //unmanaged code has generated values that need to get propagated. 
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeLeaveException, $"OboeManaged.Leave(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Initialises the native library with the service key, host alias, log level, a dated log
        /// path and the parameters converted into unmanaged string pointers for the duration of the
        /// call. The native result is stored in _oboeInitialized, which gates UpdateLogFileName; an
        /// exception before the native call leaves the field unchanged.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool Init(string serviceKey, string hostnameAlias, int logLevel, string baseLogFilePath, 
            string layer, string[] parameters)
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.OboeInit, $"OboeManaged.Init(): Invoked (Layer={layer});");

            // Declared outside the try so the finally block can reach it whether init succeeds,
            // fails or throws.
            IntPtr[] arr = null;
            try
            {
                // the following allocates a char** on the heap
                arr = UnmanagedPointers.Allocate(parameters);
                // Example: a base path of logs\app gives logs\app_oboe_yyyy-MM-dd.log with the
                // current local date filled in, so each day maps to its own file.
                var logFilePath = $"{baseLogFilePath}_oboe_{DateTime.Now.ToString("yyyy-MM-dd")}.log";
                // arr.Length is the number of pointers Allocate produced, passed as the count
                // alongside the pointer array.
                _oboeInitialized = clr_oboe_init(serviceKey, hostnameAlias, logLevel, logFilePath, layer, arr, arr.Length) == 0;

                return _oboeInitialized;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeInitException, $"Init(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
            }
            finally
            {
                // Runs on every exit path, including the return of the success value, so the
                // pointers are released once the native call has returned.
                UnmanagedPointers.Release(arr);
            }
            return false;
        }

	    /// <summary>
	    /// Re-points native logging to a new dated file built as in Init; until Init has succeeded
	    /// it returns false without calling native code, since _oboeInitialized is set only there.
	    /// </summary>
	    [SecuritySafeCritical]
        public virtual bool UpdateLogFileName(string baseLogFilePath)
	    {
	        if (!_oboeInitialized)
	        {
	            _scope.Trace(TracingScope.LogLevel.Debug, TracingLayerId.OboeLog, "Bypassing log file update on oboe because oboe is not initialized yet");
	            return false;
	        }
	        _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.OboeLog, $"OboeManaged.UpdateLogFileName(): Invoked (baseLogFilePath={baseLogFilePath});");

	        try
	        {
	            // Same pattern as Init, so calling it after midnight local time yields the next
	            // day's file name.
	            return clr_oboe_debug_update_log_file($"{baseLogFilePath}_oboe_{DateTime.Now.ToString("yyyy-MM-dd")}.log") == 0;
	        }
	        catch (Exception ex)
	        {
	            _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeLogException, $"UpdateLogFileName(): Failed. {ex.Message};");
	            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
            }
	        return false;
	    }

        /// <summary>
        /// Sends an error event: pushes XTraceContext.Current into native code, converts parameters
        /// into unmanaged string pointers, and on native code 0 copies the updated trace and edge
        /// ids back into the managed context. Unlike most wrappers here it is not virtual.
        /// </summary>
        [SecuritySafeCritical]
        public bool ReportError(string layer, string[] parameters)
        {
            IntPtr[] arr = null;
            try
            {
                _scope.TraceFormat(TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "OboeManaged.ReportError(): Invoked (Layer={0});", layer);

                // The push happens before allocation, so a failed push returns without allocating
                // and arr is still null when the finally block passes it to Release.
                if (!SetUnmanagedContext())
                {
                    _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ExtAPI, "ReportError - Setting unmanaged context returned false.");
                    return false;
                }

                // the following allocates a char** on the heap
                arr = UnmanagedPointers.Allocate(parameters);
                bool success = clr_oboe_report_error(layer, arr, arr.Length) == 0;
                if (!success)
                {
                    return success;
                }

                //unmanaged code has generated values that need to get propagated. 
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ReportErrorException, $"OboeManaged.ReportError(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
			}
            finally
            {
                UnmanagedPointers.Release(arr);
            }
            return false;
        }

        /// <summary>
        /// Same sequence as ReportError for an informational event, using the info import.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool ReportInfo(string layer, string[] parameters)
        {
            IntPtr[] arr = null;
            try
            {
                _scope.TraceFormat(TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "OboeManaged.ReportInfo(): Invoked (Layer={0});", layer);

                if (!SetUnmanagedContext())
                {
                    _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ExtAPI, "setting unmanaged context returned false");
                    return false;
                }

                // the following allocates a char** on the heap
                arr = UnmanagedPointers.Allocate(parameters);
                bool success = clr_oboe_report_info(layer, arr, arr.Length) == 0;
                if(!success)
                {
                    return success;
                }

                //unmanaged code has generated values that need to get propagated. 
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ReportInfoException, $"OboeManaged.ReportError(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
            }
            finally
            {
                UnmanagedPointers.Release(arr);
            }
            return false;
        }

        /// <summary>
        /// Asks native code for a sampling decision on the layer, optionally with a custom rate and
        /// mode, and returns the resulting x-trace id, rate and source through out parameters that
        /// start as empty and zero. True only when the native call returns 1; any other code stores
        /// a new managed context built from the returned id and gives false, and an exception is
        /// logged and gives false.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool SampleLayer(string layer, bool destroyContext, string xtrace, bool sampleCustom, 
            int customSampleRate, TracingModes customTracingMode, out int sampleRate, out int sampleSource, out string outXTraceId)
        {
            _scope.TraceFormat(TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "OboeManaged.SampleLayerCustom(): Invoked (Layer={0});", layer);

            sampleRate = sampleSource = 0;
            outXTraceId = String.Empty;

            try
            {
                // Destroying clears this flow's managed context before the native call and passes
                // 1 as the native destroy flag.
                int destroyInt = 0;
                if (destroyContext)
                {
                    _xTraceContext.Value = null;
                    destroyInt = 1;
                }

                int inTracingMode = (int)customTracingMode;

                // Without a custom request both mode and rate are sent as -1 whatever the
                // arguments hold; example: sampleCustom false with customSampleRate 500 still
                // sends -1 and -1. With sampleCustom true the enum's integer value and the given
                // rate are sent.
                if (sampleCustom == false)
                {
                    inTracingMode = -1;
                    customSampleRate = -1;
                }

                // 256-character managed buffer; its capacity is passed as the buffer length, and
                // ToString afterwards reads what native code wrote.
                StringBuilder outXTraceID = new StringBuilder(256);
                int clrOboe = clr_oboe_sample_layer(layer, destroyInt, xtrace, 
                    customSampleRate, inTracingMode, outXTraceID, outXTraceID.Capacity, 
                    out sampleRate, out sampleSource);

                // The out id is filled before the return code is checked, so callers receive it on
                // both the true and the false path.
                outXTraceId = outXTraceID.ToString();

                // A return of 1 skips the context update, so the managed context stays as it was,
                // which is null when destroyContext was true.
                if (clrOboe == 1)
                    return true;

                _xTraceContext.Value = new XTraceContext(outXTraceId);
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.SampleLayerException, $"OboeManaged.SampleLayerCustom(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
			}
            return false;
        }

        /// <summary>
        /// Sends the enum's integer value as the new tracing mode; true only for native code 0.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool SetTracingMode(TracingModes tracingMode)
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.TraceMode, $"OboeManaged.SetTracingMode(): Invoked (TracingMode={tracingMode});");

            try
            {
                return clr_oboe_settings_mode_set((int)tracingMode) == 0;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.TraceModeException, $"OboeManaged.SetTracingMode(): Failed. {ex.Message};");
                _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Passes the rate to native code unchanged; true only for native code 0.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool SetSampleRate(int newRate)
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.SamplingRate, $"OboeManaged.SetSampleRate(): Invoked (SamlingRate={newRate});");

            try
            {
                return clr_oboe_settings_rate_set(newRate) == 0;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.SamplingRateException, $"OboeManaged.SetSampleRate(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
			}
            return false;
        }

        // Agnostic
        #region Managed Context Methods

        // Required
        [SecuritySafeCritical]
        public virtual bool StartTrace(string layer, string[] parameters,
            string continueTraceId = "", string continueEdgeId = "" )
        {
            // Opens a trace in one of two ways. With both continue ids non-empty they become the
            // managed context and the entry event pushes the current context into native code;
            // with either id missing a fresh native context is created and the entry is sent
            // against it with no push or pull. Afterwards it reads the native context back, saves
            // a root exit id on first use, stores the new context and resets the native context.
            _scope.Trace( TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "< StartTrace(" + layer + ")");

            // Only a supplied pair of continue ids switches this off; example: continueTraceId set
            // but continueEdgeId empty still starts a new trace.
            bool startTraceEnter = true;
            if( string.IsNullOrEmpty(continueTraceId) == false && string.IsNullOrEmpty(continueEdgeId) == false )
            {
                // if tracing metadata supplied, use it!
                SetContext(new XTraceContext(continueTraceId, continueEdgeId));
                // With startTraceEnter false, SendEnterEvent pushes XTraceContext.Current into
                // native code before the entry and pulls the result back after it.
                startTraceEnter = false;
            } 
            else
            {
                // create xtrace header and edge for new trace
                // CreateAndSetUnmanagedContext initializes the unmanaged context
                if (!CreateAndSetUnmanagedContext(layer, out var xtraceId))
                {
                    _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.StartTraceException, "OboeManaged.Instance.CreateContext() has failed.");
                    return false;
                }

                // The id is only logged; an empty id still counts as success because
                // CreateAndSetUnmanagedContext returned true.
                if (!string.IsNullOrEmpty(xtraceId))
                {
                    _scope.TraceFormat(TracingScope.LogLevel.Debug, TracingLayerId.ExtAPI, "OboeManaged.Instance.StartTrace context xtraceid: {0}.", xtraceId);
                }
            }
 
            // calledFromStartTrace is false, so Enter never changes the root span count here; the
            // counting happens further down.
            if (!Enter(startTraceEnter, false, layer, parameters))
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.StartTraceException, "clr_oboe_enter() returned error ({0})");
                return false;
            }

            // At this point, managed context should have been updated with new event id. 
            // We need to pull the context into the updated managed context from unmanaged because
            // we need to get the edge id to generate a new event id.

            // Everytime we are going into this function with enter event, new event is generated. 
            // We need to pull out this new event out to new managed context. 
            if (!GetUnmanagedContext(out var traceId, out var edgeId))
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ExtAPI, "OboeManaged.Instance.StartTrace unable to get unmanaged context after creating enter event");
                return false;
            }

            // If root span ExitEvent hasn't been saved yet , we need to genereate and save the next eventId .
            if (string.IsNullOrEmpty(_rootSpanExitId.Value))
            {
                // The exit id is derived from the trace id read after the entry. Example: two
                // StartTrace calls in one flow leave the count at 2 and keep the exit id generated
                // by the first.
                if (!GenerateEventId(traceId, out var eventId))
                {
                    _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ExtAPI, "OboeManaged.Instance.StartTrace unable to generate the next event id.");
                    return false;
                }

                // Saving the id and setting the count to 1 together lets EndTrace pass this id
                // only when the count is back at 1.
                _rootSpanExitId.Value = eventId;
                _rootSpanCount.Value = 1;
            }
            else
            {
                _rootSpanCount.Value++;
            }

            _scope.TraceFormat(TracingScope.LogLevel.Debug, TracingLayerId.ExtAPI, "OboeManaged.Instance.StartTrace after enter context xtraceid: {0}. edgeid: {1}", traceId, edgeId);

            // managed context saves the updated value.    
            _xTraceContext.Value = new XTraceContext(traceId, edgeId);

            // The managed context now holds the post-entry ids, so the native context is reset;
            // later event calls push the context back in before each native call.
            DestroyUnmanagedContext();
            return true;
        }

        /// <summary>
        /// Sends the exit event for a span and decrements the root span count only when the leave
        /// succeeds; a failed leave returns false without decrementing. When destroyContext is true
        /// the finally block resets the native context whether the leave succeeded or not, and its
        /// result is not checked.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool EndTrace(string layer, string[] parameters, bool destroyContext)
        {
            try
            {
                _scope.TraceFormat(TracingScope.LogLevel.Trace, TracingLayerId.WebResponse, "> EndTrace({0})", layer);

                // Example: after two nested StartTrace calls the count is 2, so the first EndTrace
                // sends an empty exit id and drops the count to 1, and the second sends the saved
                // root exit id and drops it to 0.
                String spanExitId = String.Empty;
                
                // If it's the only span of root, get the saved exit id. 
                if (_rootSpanCount != null && _rootSpanCount.Value == 1 && _rootSpanExitId.Value != null && !string.IsNullOrEmpty(_rootSpanExitId.Value))
                {
                    // this is the last span of root
                    spanExitId = _rootSpanExitId.Value;
                }

                // We are doing a leave event, and when we are doing leave event, we generate an oboe reporter (internally where it generates an event id)
                if (!Leave(layer, parameters, spanExitId))
                {
                    _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.WebResponseException, "OboeManaged.Instance.Leave() has failed.");
                    return false;
                }

                // Reaching 0 is what lets DestroyContext(true) clear the flow's state.
                _rootSpanCount.Value--;
            }
            finally
            {
                if (destroyContext)
                {
                    DestroyUnmanagedContext();
                }
            }


            return true;
        }

        /// <summary>
        ///  create and set the unmanaged context. 
        /// </summary>
        [SecuritySafeCritical]
        private bool CreateAndSetUnmanagedContext(string layer, out string xtraceId)
        {
            _scope.TraceFormat(TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "OboeManaged.CreateContext(): Invoked (Layer={0});", layer);

            // xtraceId stays empty unless both native calls return 0; failure of either gives
            // false, and an exception is logged and gives false.
            xtraceId = string.Empty;
            try
            {
                //
                // create the new unmanaged context
                //
                int initRC = clr_oboe_context_init();
                if (initRC == 0)
                {
                    // get the unmanaged xtraceid out!
                    StringBuilder outXTrace = new StringBuilder(256);
                    // Read back with an empty layer string into a 256-character managed buffer;
                    // StartTrace uses the result only for logging.
                    int asRC = clr_oboe_context_as_string(string.Empty, outXTrace, outXTrace.Capacity);

                    if (asRC == 0)
                    {
                        xtraceId = outXTrace.ToString();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeContextExceptions, $"OboeManaged.CreateContext(): Failed to create a new context. {ex.Message}");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Updates the managed context with the unmanaged context
        /// </summary>
        /// <returns>True if successfully updated managed context, false otherwise</returns>
        private bool UpdateManagedContext()
        {
            // Reads the native trace and edge ids after an event call and replaces the managed
            // context with them. If the read fails the managed context is left unchanged and the
            // caller reports false even though the native event call returned 0.
            bool success = GetUnmanagedContext(out string traceId, out string edgeId);
            if (!success)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.ExtAPI, "OboeManaged.Instance.UpdateManagedContext unable to get unmanaged context for updating managed context");
                return false;
            }

            XTraceContext context = new XTraceContext(traceId, edgeId);
            _xTraceContext.Value = context;

            return true;
        }

        /// <summary>
        /// After doing the enter event, our trace Id stays the same but edge id changes,
        /// so we need to generate a new event id. 
        /// </summary>
        [SecuritySafeCritical]
        private bool GenerateEventId(string traceId, out string eventId )
        {
            // Asks native code for a new event id derived from the given trace id string, using a
            // 256-character managed buffer; the out value stays empty on failure or exception.
            eventId = string.Empty;

            try
            {
                _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "OboeManaged.GenerateEventId(): Invoked.");

                StringBuilder outEventId = new StringBuilder(256);

                if (clr_oboe_context_generate_event_id(traceId, outEventId, outEventId.Capacity) == 0)
                {
                    eventId = outEventId.ToString();
                    return true;
                }
                else
                {
                    _scope.Trace(TracingScope.LogLevel.Debug, TracingLayerId.OboeContextExceptions, $"clr_oboe_context_generate_event_id() failed");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeContextExceptions, $"OboeManaged.GenerateEventId(): Failed to generate next trace id {ex.Message}");
                _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
                return false;
            }
        }

        [SecuritySafeCritical]
        private bool GetUnmanagedContext(out string xtraceId, out string edgeId)
        {
            xtraceId = string.Empty;
            edgeId = string.Empty;
            try
            {
                _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.ExtAPI, "OboeManaged.GetContext(): Invoked.");

                StringBuilder xtraceID = new StringBuilder(256);
                StringBuilder edgeID = new StringBuilder(256);

                // Reads both ids in one call into two 256-character managed buffers with an empty
                // layer string; both outs stay empty unless the native call returns 0.
                if (clr_oboe_composite_context_as_string(string.Empty, xtraceID, xtraceID.Capacity, edgeID, edgeID.Capacity) == 0)
                {
                    xtraceId = xtraceID.ToString();
                    edgeId = edgeID.ToString();
                    return true;
                }
                else
                {
                    _scope.Trace(TracingScope.LogLevel.Debug, TracingLayerId.OboeContextExceptions, $"clr_oboe_composite_context_as_string() failed");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeContextExceptions, $"OboeManaged.GetContext(): Failed to retrieve context. {ex.Message}");
                _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
                return false;
            }
        }

        [SecuritySafeCritical]
        private bool SetUnmanagedContext()
        {
            // Pushes XTraceContext.Current, not the _xTraceContext field of this class, into
            // native code as trace and edge id strings. A null or non-tracing context is rejected
            // before any native call, and only native code 0 counts as success.
            XTraceContext context = XTraceContext.Current;

            // At this point, there is either XTraceID or EdgeXTraceID in the object. 
            if (context == null)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeContextExceptions, "OboeManaged.SetContext(): XTraceContext cannot be NULL or empty.");
                return false;
            }

            if (!context.IsTracing)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeContextExceptions, "OboeManaged.SetContext(): XTraceContext is not tracing.");
                return false;
            }

            // Empty ids are written to the log as NULL; the values actually sent are unchanged.
            _scope.TraceFormat(TracingScope.LogLevel.Debug, TracingLayerId.SetContext, "OboeManaged.SetContext(): Invoked ({0},{1}).", 
                String.IsNullOrEmpty(context.XTraceId) ? "NULL" : context.XTraceId, 
                String.IsNullOrEmpty(context.EdgeId) ? "NULL" : context.EdgeId );

            try
            {
                return clr_oboe_context_set(context.XTraceId, context.EdgeId) == 0;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.SetContextException, $"OboeManaged.SetContext(): Failed to set context. {ex.Message}");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
			}
            return false;
        }

        /// <summary>
        /// Resets the native context and reports whether native code returned 0; its callers in
        /// this class ignore the result.
        /// </summary>
        [SecuritySafeCritical]
        private bool DestroyUnmanagedContext()
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.OboeContext, "DestroyContext(): Invoked.");

            try
            {
                return clr_oboe_context_reset() == 0;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingLayerId.OboeContextException, $"DestroyContext(): Failed. {ex.Message};");
				_scope.Trace(TracingScope.LogLevel.Trace, TracingLayerId.UtilException, ex.StackTrace);
			}
            return false;
        }
        #endregion Managed Context Methods

        /// <summary>
        /// Runs once before the type is first used, after the static field initializers. It appends
        /// the x64 or x86 folder beside this assembly to the process PATH and loads the native DLL
        /// from there by full path, so later DllImport calls by file name can resolve through the
        /// loaded module or the extended PATH. Any exception is caught and traced, so type
        /// initialisation itself does not fail.
        /// </summary>
        static OboeManaged()
        {
            try
            {
                // CodeBase is a URI, so it is converted to a local file path before the directory
                // is taken.
                string assemblyFile = (new Uri(typeof(OboeManaged).Assembly.CodeBase)).LocalPath;
                string assemblyDir = System.IO.Path.GetDirectoryName(assemblyFile);
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one; example: an assembly
                // in C:\app\bin gives C:\app\bin\x64\ in a 64-bit process.
                string platformPath = IntPtr.Size == 8 ? "\\x64\\" : "\\x86\\";

                string envPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
                // The folder is appended after the existing PATH with a trailing semicolon, and
                // only for this process.
                string unmanagedAssemblyPath = assemblyDir + platformPath; 
                    
                // Need to add the extended path first.
                Environment.SetEnvironmentVariable("PATH", $"{envPath};{unmanagedAssemblyPath};",
                    EnvironmentVariableTarget.Process);

                // This preloads the unmanaged dlls so they don't have to get done on each request.
                LoadLibrary(unmanagedAssemblyPath + OboeDllName);
            }
            catch(Exception ex) // Throwing exceptions in static constructors kills our ability to catch it in the handler constructor.
            {
                _scope.TraceFormat(TracingScope.LogLevel.Error, TracingLayerId.None, "issue loading unmanaged assemblies: {0}", ex.Message);
                _scope.TraceFormat(TracingScope.LogLevel.Error, TracingLayerId.None, "issue loading unmanaged assemblies: stack trace: {0}", ex.StackTrace);
            }            
        }

        /// <summary>
        /// Windows loader call used only by the static constructor; the returned module handle is
        /// not kept.
        /// </summary>
        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        static extern IntPtr LoadLibrary(string dllToLoad);

        // call this function to kill the rootspan when any of the following conditions
        // 1. rootspancount equals to 0 (prevent situation that incomplete child span containing rootspan). 
        // 2. child isn't writing traces.
        public void DestroyContext(bool checkRootSpan)
        {
            // at the time of clearing the context, we want to know if we have started a root span that was used
            // in a context but not entered. Or we have done whatever right thing.

            if (checkRootSpan && _rootSpanCount != null && _rootSpanCount.Value != 0)
            {
                // we are in trouble here since we are killing a context of a root span...
                // Not sure how we can get here. 
                return;
            }

            // Clears all three per-flow values for the current async flow only; the native context
            // is not reset here.
            _rootSpanCount.Value = 0;
            _rootSpanExitId.Value = null;
            _xTraceContext.Value = null;
        }

        /// <summary>
        /// Exposes the single instance through the interface, so all callers share its AsyncLocal
        /// fields.
        /// </summary>
        public static IOboeManaged Instance { get { return _instance; } }

        /// <summary>
        /// Always false in this class; virtual so a derived type can return another value.
        /// </summary>
        public virtual bool IsBVT => false;
    }
}
