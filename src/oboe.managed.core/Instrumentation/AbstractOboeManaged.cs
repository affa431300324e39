using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using ValvaVio.Agent;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// ValvaVio Managed Instance object.
    /// </summary>
    public abstract class AbstractOboeManaged : IOboeManaged
    {
        /// <summary>
        /// ValvaVio Profiler dll filename. It is used on diagnostic command.
        /// </summary>
        public const string ValvaVioProfilerDllName = "ValvaVioProfiler.dll";

        /// <summary>
        /// AO native lib name.
        /// </summary>
        public const string OboeDllName = "oboe_4_0_0";

#pragma warning disable 1591
        /// <summary>
        /// Header names under which the trace context is carried.
        /// </summary>
        public const string X_TRACE_ID = "X-Trace";
        public const string AO_TRACE_ID = "AO-Trace";
#pragma warning restore 1591

        /// <summary>
        /// Shared OboeManaged instance.
        /// </summary>
        protected static readonly OboeManaged _instance = new OboeManaged();

        /// <summary>
        /// Tracing scope.
        /// </summary>
        private static TracingScope _scope = new TracingScope("ValvaVio.Instrumentation.OboeManaged", TracingScope.EVENT_ID_TYPE_OBOE_MANAGED);

        /// <summary>
        /// The oboe_init() was called successfully.
        /// </summary>
        protected static bool _oboeInitialized = false;

        /// <summary>
        /// OboeManagedContext
        /// </summary>
        protected IOboeManagedContext _oboeManagedContext = null;

#pragma warning disable 1591
        /// <summary>
        /// -1 passed to oboe means "not set, use the native default".
        /// </summary>
        public const int OBOE_SETTINGS_UNSET = -1;

        protected const int OBOE_SUCCESS = 0;
        protected const int OBOE_ERROR = -1;

#pragma warning restore 1591

        /// <summary>
        /// Tracing Decisions Auth Ok.
        /// </summary>
        public const int OBOE_TRACING_DECISIONS_AUTH_OK = 0;

        /// <summary>
        /// Tracing Decisions Auth Not Checked.
        /// </summary>
        public const int OBOE_TRACING_DECISIONS_AUTH_NOT_CHECKED = -2;

        /// <summary>
        /// Loads a library into the address space of process.
        /// </summary>
        /// <param name="dllToLoad">dll to be loaded.</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Global lock unmanaged (win32).
        /// </summary>
        /// <param name="hMem">memory handle</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>Loads a Linux shared library.</summary>
        /// <param name="filename">Linux shared library to be loaded.</param>
        /// <param name="flags">The mode of how the dll loaded.</param>
        /// <returns>Handle of the loaded library.</returns>
        [DllImport("libdl.so", SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern IntPtr dlopen(string /*cstr*/ filename, int flags);

        /// <summary>
        /// Reports an HTTP span timing metric.
        /// </summary>
        /// <param name="transaction">transaction</param>
        /// <param name="duration">duration</param>
        /// <param name="method">method (GET/POST/PUT/DELETE)</param>
        /// <param name="url">url can be NULL</param>
        /// <param name="status">status (e.g. 200/500)</param>
        /// <param name="has_error">0 OK, 1 ERROR</param>
        /// <param name="service_name">service name</param>
        /// <param name="domain">domain</param>
        /// <param name="updated_transaction">updated transaction which contains special characters</param>
        /// <param name="updated_length">updated_transaction max size</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_settings_timing_metric(
            [MarshalAs(UnmanagedType.LPStr)] string transaction,
            long duration,
            [MarshalAs(UnmanagedType.LPStr)] string method,
            [MarshalAs(UnmanagedType.LPStr)] string url,
            int status,
            int has_error,
            [MarshalAs(UnmanagedType.LPStr)] string service_name,
            [MarshalAs(UnmanagedType.LPStr)] string domain,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder updated_transaction,
            int updated_length);

        /// <summary>
        /// Reports a span timing metric and fills the transaction name field used in the metric.
        /// </summary>
        /// <param name="transaction">transaction</param>
        /// <param name="duration">duration</param>
        /// <param name="domain">domain</param>
        /// <param name="service_name">service name</param>
        /// <param name="updated_length">updated_transaction max size</param>
        /// <param name="updated_transaction">updated transaction which contains special characters</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_timing_span(
            [MarshalAs(UnmanagedType.LPStr)] string transaction,
            long duration,
            [MarshalAs(UnmanagedType.LPStr)] string domain,
            [MarshalAs(UnmanagedType.LPStr)] string service_name,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder updated_transaction,
            int updated_length);

        /// <summary>
        /// Reports a custom summary metric with up to ten tags.
        /// </summary>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_custom_metric_summary(
                [MarshalAs(UnmanagedType.LPStr)] string name,
                double value,
                int count,
                int host_tag,
                [MarshalAs(UnmanagedType.LPStr)] string service_name,
                int tag_count,

                [MarshalAs(UnmanagedType.LPStr)] string key1,
                [MarshalAs(UnmanagedType.LPStr)] string val1,
                [MarshalAs(UnmanagedType.LPStr)] string key2,
                [MarshalAs(UnmanagedType.LPStr)] string val2,
                [MarshalAs(UnmanagedType.LPStr)] string key3,
                [MarshalAs(UnmanagedType.LPStr)] string val3,
                [MarshalAs(UnmanagedType.LPStr)] string key4,
                [MarshalAs(UnmanagedType.LPStr)] string val4,
                [MarshalAs(UnmanagedType.LPStr)] string key5,
                [MarshalAs(UnmanagedType.LPStr)] string val5,

                [MarshalAs(UnmanagedType.LPStr)] string key6,
                [MarshalAs(UnmanagedType.LPStr)] string val6,
                [MarshalAs(UnmanagedType.LPStr)] string key7,
                [MarshalAs(UnmanagedType.LPStr)] string val7,
                [MarshalAs(UnmanagedType.LPStr)] string key8,
                [MarshalAs(UnmanagedType.LPStr)] string val8,
                [MarshalAs(UnmanagedType.LPStr)] string key9,
                [MarshalAs(UnmanagedType.LPStr)] string val9,
                [MarshalAs(UnmanagedType.LPStr)] string key10,
                [MarshalAs(UnmanagedType.LPStr)] string val10);

        /// <summary>
        /// Reports a custom increment metric with up to ten tags.
        /// </summary>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_custom_metric_increment(
                [MarshalAs(UnmanagedType.LPStr)] string name,
                int count,
                int host_tag,
                [MarshalAs(UnmanagedType.LPStr)] string service_name,
                int tag_count,

                [MarshalAs(UnmanagedType.LPStr)] string key1,
                [MarshalAs(UnmanagedType.LPStr)] string val1,
                [MarshalAs(UnmanagedType.LPStr)] string key2,
                [MarshalAs(UnmanagedType.LPStr)] string val2,
                [MarshalAs(UnmanagedType.LPStr)] string key3,
                [MarshalAs(UnmanagedType.LPStr)] string val3,
                [MarshalAs(UnmanagedType.LPStr)] string key4,
                [MarshalAs(UnmanagedType.LPStr)] string val4,
                [MarshalAs(UnmanagedType.LPStr)] string key5,
                [MarshalAs(UnmanagedType.LPStr)] string val5,

                [MarshalAs(UnmanagedType.LPStr)] string key6,
                [MarshalAs(UnmanagedType.LPStr)] string val6,
                [MarshalAs(UnmanagedType.LPStr)] string key7,
                [MarshalAs(UnmanagedType.LPStr)] string val7,
                [MarshalAs(UnmanagedType.LPStr)] string key8,
                [MarshalAs(UnmanagedType.LPStr)] string val8,
                [MarshalAs(UnmanagedType.LPStr)] string key9,
                [MarshalAs(UnmanagedType.LPStr)] string val9,
                [MarshalAs(UnmanagedType.LPStr)] string key10,
                [MarshalAs(UnmanagedType.LPStr)] string val10);

        /// <summary>
        /// Initializes oboe.
        /// </summary>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_init(
            [MarshalAs(UnmanagedType.LPStr)] string access_key,
            [MarshalAs(UnmanagedType.LPStr)] string hostname_alias,
            int log_level,
            [MarshalAs(UnmanagedType.LPStr)] string log_file_path,
            int max_transactions,
            int max_flush_wait_time,
            int events_flush_interval,
            int events_flush_batch_size,
            [MarshalAs(UnmanagedType.LPStr)] string reporter,
            [MarshalAs(UnmanagedType.LPStr)] string host,
            [MarshalAs(UnmanagedType.LPStr)] string trusted_path,
            int buffer_size,
            int trace_metrics,
            int histogram_precision,
            int token_bucket_capacity,
            int token_bucket_rate,
            int file_single,
            int ec2_metadata_timeout,
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            IntPtr[] parameters,
            int count,
            [MarshalAs(UnmanagedType.LPStr)] string proxy);

        /// <summary>
        /// Setup diagnostic mode
        /// </summary>
        /// <param name="access_key">access_key</param>
        /// <param name="hostname_alias">hostname_alias</param>
        /// <param name="log_level">log_level: from 0 (LOG_EMERG) to 7 (LOG_DEBUG)</param>
        /// <param name="log_file_path">log_file_path</param>
        /// <param name="layer">layer</param>
        /// <param name="parameters">parameters</param>
        /// <param name="count">count</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_diagnostic(
            [MarshalAs(UnmanagedType.LPStr)] string access_key,
            [MarshalAs(UnmanagedType.LPStr)] string hostname_alias,
            int log_level,
            [MarshalAs(UnmanagedType.LPStr)] string log_file_path,
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            IntPtr[] parameters,
            int count);

        /// <summary>
        /// Initialize a context.
        /// </summary>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_context_init();

        /// <summary>
        /// ValvaVio managed custom layer shutdown.
        /// </summary>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_shutdown();

        /// <summary>
        /// To get profile interval config
        /// </summary>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_get_profiling_interval();

        /// <summary>
        /// Sets xtrace and edge
        /// </summary>
        /// <param name="context_as_string">xtrace</param>
        /// <param name="edge_as_string">edge id</param>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_context_set(
            [MarshalAs(UnmanagedType.LPStr)] string context_as_string, [MarshalAs(UnmanagedType.LPStr)] string edge_as_string);

        /// <summary>
        /// Resets an unmanaged context.
        /// </summary>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_context_reset();

        /// <summary>
        /// Create an unmanaged Enter event:
        /// label = "entry"
        /// </summary>
        /// <param name="label">Label to be used in the enter event record.</param>
        /// <param name="layer">Layer to be included in the event record.</param>
        /// <param name="parameters">parameters</param>
        /// <param name="count">count</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_enter(
            [MarshalAs(UnmanagedType.LPStr)] string label,
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] parameters,
            IntPtr count);

        /// <summary>
        /// Create an events Exit event.
        /// </summary>
        /// <param name="label">Label to be used in the exit event record.</param>
        /// <param name="layer">Layer to be included in the event record.</param>
        /// <param name="parameters">parameters</param>
        /// <param name="count">count</param>
        /// <param name="exit_op_id">exit span event op id</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_leave(
            [MarshalAs(UnmanagedType.LPStr)] string label,
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] parameters,
            IntPtr count,
            [MarshalAs(UnmanagedType.LPStr)] string exit_op_id);

        /// <summary>
        /// Sets AppOptis tracing mode.
        /// </summary>
        /// <param name="new_mode">New mode</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_settings_mode_set(int new_mode);

        /// <summary>
        /// Sets ValvaVio sample rate.
        /// </summary>
        /// <param name="new_rate">New sample rate</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_settings_rate_set(int new_rate);

        /// <summary>
        /// Sets ValvaVio sample trigger.
        /// </summary>
        /// <param name="new_rate">New trigger sample rate</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_settings_trigger_set(int new_rate);

        /// <summary>
        /// Gets the status of ValvaVio Auto RUM.
        /// </summary>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_settings_get_auto_rum_enabled();

        /// <summary>
        /// Gets the context from oboe.
        /// </summary>
        /// <param name="layer">layer name</param>
        /// <param name="xtraceID">oboe context</param>
        /// <param name="xtraceIDLength">oboe context length</param>
        /// <param name="edgeID">edge</param>
        /// <param name="edgeIDLength">edge length</param>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_composite_context_as_string(
            [MarshalAs(UnmanagedType.LPStr)] string layer,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder xtraceID, int xtraceIDLength,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder edgeID, int edgeIDLength);

        /// <summary>
        /// Gets the context from oboe.
        /// </summary>
        /// <param name="layer">layer name</param>
        /// <param name="str">oboe context</param>
        /// <param name="length">oboe context length</param>
        /// <returns></returns>
        [Obsolete("Following 1.2 release 'clr_oboe_context_as_string' will be removed. Use 'clr_oboe_composite_context_as_string' instead.")]
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_context_as_string([MarshalAs(UnmanagedType.LPStr)] string layer, [MarshalAs(UnmanagedType.LPStr)] StringBuilder str, int length);

        /// <summary>
        /// Reports an error.
        /// </summary>
        /// <param name="layer">layer name</param>
        /// <param name="parameters">parameters</param>
        /// <param name="count">count</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_report_error([MarshalAs(UnmanagedType.LPStr)] string layer, IntPtr[] parameters, int count);

        /// <summary>
        /// Reports an info.
        /// </summary>
        /// <param name="layer">layer name</param>
        /// <param name="parameters">parameters</param>
        /// <param name="count">count</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_report_info([MarshalAs(UnmanagedType.LPStr)] string layer, IntPtr[] parameters, int count);

        /// <summary>
        /// To update oboe log file
        /// </summary>
        /// <param name="log_file_path">base file name of log file</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_debug_update_log_file([MarshalAs(UnmanagedType.LPStr)] string log_file_path);

        /// <summary>
        /// Gets the next trace id based on a xtraceid
        /// </summary>
        /// <param name="context_as_string">context as string</param>
        /// <param name="buffer">buffer</param>
        /// <param name="length">length</param>
        /// <returns>0 success; -1 error</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_context_generate_event_id(
            [MarshalAs(UnmanagedType.LPStr)] string context_as_string, [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer, int length);

        /// <summary>
        /// Checks that oboe is initialized and we can connect to the ValvaVioService.
        /// </summary>
        /// <param name="timeout">Connection timeout (sec)</param>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int clr_oboe_is_ready(uint timeout);

        /// <summary>
        ///  Validates and transform service name.
        /// </summary>
        /// <param name="updated_service_name">Updated service name.</param>
        /// <param name="service_name_length">Service name length.</param>
        /// <returns>0 success; -1 error; 1 updated</returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_validate_transform_service_name(
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder updated_service_name,
            int service_name_length);

        /// <summary>
        /// Report ProfileSnapshot
        /// </summary>
        /// <param name="updated_service_name">Service name.</param>
        /// <param name="service_name_length">Service name length.</param>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_send_profile_raw_event([MarshalAs(UnmanagedType.LPStr)] StringBuilder updated_service_name, int service_name_length);

        /// <summary>
        /// Report ProfileSnapshot
        /// </summary>
        /// <param name="label">label</param>
        /// <param name="add_timestamp">add_timestamp</param>
        /// <param name="context_as_string">context_as_string</param>
        /// <param name="edge_as_string">edge_as_string</param>
        /// <param name="parameters">parameters</param>
        /// <param name="count">parameters count</param>
        /// <param name="snap_shots_omitted">snap_shots_omitted</param>
        /// <param name="snap_shot_count">snap_shot_count</param>
        /// <param name="new_frames">new_frames</param>
        /// <param name="new_frame_count">new_frame_count</param>
        /// <param name="xtraceID">xtraceID</param>
        /// <param name="xtraceIDLength">xtraceIDLength</param>
        /// <param name="edgeID">edgeID</param>
        /// <param name="edgeIDLength">edgeIDLength</param>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_send_profile_raw_event(
            [MarshalAs(UnmanagedType.LPStr)] string label,
            int add_timestamp,
            [MarshalAs(UnmanagedType.LPStr)] string context_as_string,
            [MarshalAs(UnmanagedType.LPStr)] string edge_as_string,
            IntPtr[] parameters,
            int count,
            IntPtr[] snap_shots_omitted,
            int snap_shot_count,
            IntPtr[] new_frames,
            int new_frame_count,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder xtraceID,
            int xtraceIDLength,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder edgeID,
            int edgeIDLength);

        /// <summary>
        /// Gets the tracing decisions using the xtrace options.
        /// </summary>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_tracing_decisions(
            [MarshalAs(UnmanagedType.LPStr)] string service_name,
            int destroyContext,
            [MarshalAs(UnmanagedType.LPStr)] string xtrace,
            int custom_sample_rate,
            int custom_tracing_mode,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder xtraceid_buffer,
            int xtraceid_buffer_len,
            int custom_trigger_mode,
            int request_type,
            [MarshalAs(UnmanagedType.LPStr)] string header_options,
            [MarshalAs(UnmanagedType.LPStr)] string header_signature,
            long header_timestamp,
            out int sampleRate,
            out int sampleSource,
            out int doSample,
            out int doMetrics,
            out int request_provisioned,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder status_message,
            int status_message_len,
            out int auth_status,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder auth_message,
            int auth_message_len);

        /// <summary>
        /// Gets the tracing decisions without xtrace options.
        /// </summary>
        /// <returns></returns>
        [DllImport(OboeDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        protected static extern int clr_oboe_tracing_decisions_no_options(
            [MarshalAs(UnmanagedType.LPStr)] string service_name,
            int destroyContext,
            [MarshalAs(UnmanagedType.LPStr)] string xtrace,
            int custom_sample_rate,
            int custom_tracing_mode,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder xtraceid_buffer,
            int xtraceid_buffer_len,
            out int sampleRate,
            out int sampleSource,
            out int doSample,
            out int doMetrics);

        /// <summary>
        /// Sets the managed context.
        /// </summary>
        protected abstract void SetOboeManageContext();

        /// <summary>
        /// Updates the managed context from the unmanaged one.
        /// </summary>
        /// <returns>true: success; false: fail</returns>
        protected abstract bool UpdateManagedContext();

        /// <summary>
        /// Updates the unmanaged context from the managed one.
        /// </summary>
        /// <returns>true: success; false: fail</returns>
        protected abstract bool UpdateUnmanagedContext();

        /// <summary>
        /// Destroys the context.
        /// </summary>
        /// <param name="endTrace">endTrace flag</param>
        /// <param name="asyncEnd">asyncEnd flag</param>
        /// <returns>true: success; false: fail</returns>
        public abstract bool DestroyContext(bool endTrace = false, bool asyncEnd = false);

        /// <summary>
        /// Gets the current context.
        /// </summary>
        /// <returns>current context</returns>
        public abstract XTraceContext GetContext();

        /// <summary>
        /// Sets the current context.
        /// </summary>
        /// <param name="context">context</param>
        /// <returns>true: success; false: fail</returns>
        public abstract bool SetContext(XTraceContext context);

        /// <summary>
        /// Copies a double value into newly allocated unmanaged memory.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static IntPtr ToPtr(double value)
        {
            // The buffer holds exactly the 8 bytes of a double. The caller owns it and must free
            // it with the matching global free.
            IntPtr doublePtr = Marshal.AllocHGlobal(8);
            byte[] doubleByte = BitConverter.GetBytes(value);
            Marshal.Copy(doubleByte, 0, doublePtr, doubleByte.Length);
            return doublePtr;
        }

        /// <summary>
        /// Extend IntPtr to gives ability to increment pointers.
        /// </summary>
        /// <param name="pointer"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static IntPtr Increment(IntPtr pointer, int value)
        {
            // Pointer arithmetic goes through the native word size. Using ToInt32 on a 64-bit
            // process would throw for high addresses, so the 64-bit path uses ToInt64.
            if (IntPtr.Size == 4)
            {
                return new IntPtr(pointer.ToInt32() + value);
            }

            return new IntPtr(pointer.ToInt64() + value);
        }

        /// <summary>
        /// Gets OboeManagedContext.
        /// </summary>
        protected IOboeManagedContext OboeManagedContext
        {
            get { return _oboeManagedContext; }
        }

        /// <summary>
        /// Adds custom service name to parameters list.
        /// </summary>
        /// <param name="parameters">parameters</param>
        private void AddCustomServiceName(List<string> parameters)
        {
            // An empty custom service name adds no "SN" entry at all.
            if (string.IsNullOrEmpty(CustomServiceName) == true)
            {
                // There is no custom service name to report.
                return;
            }

            SetCustomServiceName(parameters, CustomServiceName);
        }

        /// <summary>
        /// Sets custom service name into the parameters list.
        /// </summary>
        /// <param name="parameters">parameters</param>
        /// <param name="customServiceName">customServiceName</param>
        private void SetCustomServiceName(List<string> parameters, string customServiceName)
        {
            if (parameters == null)
            {
                parameters = new List<string>();
            }

            // The service name travels as an "SN" key/value entry in the event parameters.
            parameters.Add(new KeyValue("SN", customServiceName).ToString());
        }

        /// <summary>
        /// Starts a trace (overload method).
        /// </summary>
        /// <param name="layer">layer</param>
        /// <param name="parameters">parameters</param>
        /// <param name="continueTraceId">continueTraceId</param>
        /// <param name="continueEdgeId">continueEdgeId</param>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        public virtual bool StartTrace(string layer, List<string> parameters, string continueTraceId = "", string continueEdgeId = "")
        {
            Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "< StartTrace({0})", layer);

            bool createContextCall = true;
            string traceId;
            string edgeId;

            // The cached managed context is cleared before anything else. If an early return
            // happens below, no stale XTraceContext from a previous trace remains visible.
            OboeManagedContext.XTraceContext = null;

            // When continueTraceId and continueEdgeId are passed parameters,
            // set current context to continueTraceId and continueEdgeId
            if ((string.IsNullOrEmpty(continueTraceId) == false) &&
                (string.IsNullOrEmpty(continueEdgeId) == false))
            {
                // Unmanaged and managed context are going to be updated.
                SetContext(new XTraceContext(continueTraceId, continueEdgeId));
                // A continued trace keeps the caller's trace and edge, so the rewrite of traceId
                // to edgeId further down must not run for it.
                createContextCall = false;
            }
            else
            {
                // Create the unmanaged context.
                string xtraceid;
                // Without an incoming trace and edge, a new unmanaged context must exist before
                // the entry event. Enter is then called with startTraceEnter set, so
                // SendEnterEvent does not overwrite this new context from the managed side.
                if (CreateAndSetUnmanagedContext(layer, out xtraceid) == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "OboeManaged.Instance.CreateContext() has failed.");
                    return false;
                }

                if (string.IsNullOrEmpty(xtraceid) == false)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.Instance.StartTrace context xtraceid: {0}.", xtraceid);
                }
            }

            // Create Enter event that handles the trace decision.
            // Unmanaged and managed context are going to be updated
            // oboe_init must be called before invoking this method.
            if (Enter(layer, parameters, startTraceEnter: createContextCall) == false)
            {
                // Log the error, and exit the tracing logic.
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "clr_oboe_enter() returned error ({0})");
                return false;
            }

            // After entry span event is created, get back the unmanaged context
            if (GetUnmanagedContext(out traceId, out edgeId) == false)
            {
                Scope.Trace(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.Instance.StartTrace unable to get unmanaged context after creating enter event");
                return false;
            }

            // StartTrace will overwrite traceId with edgeId when a new context was created.
            // So it handles an incoming request with or without an valid xtraceid.
            // Incoming request without valid xtraceId: replacement needed in order
            // to have non-sampled case handled correctly
            if (createContextCall == true)
            {
                // For a freshly created context, both halves of the context are set to the edge
                // produced by the entry event. A later call therefore sees the entry event as both
                // trace and edge, and this also covers a request that arrived without a usable
                // x-trace, including the non-sampled case.
                traceId = edgeId;
                SetUnmanagedContext(new XTraceContext(traceId, traceId));
            }

            // Reset the trace asynchronously if it's enabled.
            if (OboeManagedContext.RootSpanEnabled == true)
            {
                // The first root span of this context gets a pre-generated exit event id, and the
                // count starts at 1. Later StartTrace calls on the same context only raise the
                // count and reuse the same exit id.
                if (string.IsNullOrEmpty(OboeManagedContext.RootSpanExitId) == true)
                {
                    string eventId;

                    // Force a new trace id to be used by Exit event.
                    if (GenerateEventId(traceId, out eventId) == false)
                    {
                        Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.Instance.StartTrace unable to generate the next event id.");
                        return false;
                    }

                    OboeManagedContext.RootSpanExitId = eventId;
                    OboeManagedContext.RootSpanCount = 1;
                }
                else
                {
                    // Reset the trace asynchronously.
                    OboeManagedContext.RootSpanCount += 1;
                }
            }

            Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.Instance.StartTrace after enter context xtraceid: {0}. edgeid: {1}", traceId, edgeId);

            XTraceContext context = new XTraceContext(traceId, edgeId);

            // Cache the current XTraceContext. The managed context has the flag isTracing configured.
            OboeManagedContext.XTraceContext = context;

            // Delete the unmanaged context when async context is enabled (managed context is implemented).
            if (OboeManagedContext.AsyncContextEnabled == true)
            {
                DestroyUnmanagedContext();
            }

            return true;
        }

        /// <summary>
        /// Invokes oboe Enter operation.
        /// </summary>
        /// <param name="layer">layer name</param>
        /// <param name="parameters">parameters</param>
        /// <param name="async">async flag</param>
        /// <param name="startTraceEnter">startTraceEnter flag</param>
        /// <param name="calledFromStartTraceRealHandler">calledFromStartTraceRealHandler flag</param>
        /// <returns></returns>
        public virtual bool Enter(string layer, List<string> parameters, bool async = false, bool startTraceEnter = false, bool calledFromStartTraceRealHandler = false)
        {
            if (SendEnterEvent("entry", layer, async, parameters, startTraceEnter) == true)
            {
                // Only entries raised from the real start-trace handler add to the root span
                // count. Ordinary nested entries leave the count used by EndTrace untouched.
                if (calledFromStartTraceRealHandler == true)
                {
                    // Increment the trace reset count.
                    OboeManagedContext.RootSpanCount += 1;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Report a Imported javaagent metrics: latency, overall latency, errors and overall errors.
        /// Report http status code.
        /// </summary>
        /// <param name="transactionName">transactionName</param>
        /// <param name="url">url</param>
        /// <param name="duration">duration</param>
        /// <param name="statusCode">statusCode</param>
        /// <param name="method">method</param>
        /// <param name="error">error</param>
        /// <param name="domain">domain</param>
        /// <returns>true: success; false otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool ReportHttpSpanMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT, "OboeManaged.ReportHttpSpanMetric()");

            try
            {
                int has_error = 0;
                if (error == true)
                {
                    has_error = 1;
                }

                // Check for custom transaction name
                string customTransactionName = this.GetCustomTransactionName();
                if (string.IsNullOrEmpty(customTransactionName) == false)
                {
                    transactionName = customTransactionName;
                }

                // Allow for individual transactions to be inspected
                if (!string.IsNullOrEmpty(transactionName) && OboeInit.CheckTransactionSettingTransactionNameConfigs(Scope, transactionName, out bool isMetricEnabled) && !isMetricEnabled)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "metrics are disabled for the transaction: {0}", transactionName);
                    return false;
                }

                // The native side writes the normalized transaction name into this 256-character
                // buffer. The ref parameter is then replaced with it even when the call fails, so
                // on failure it may come back empty.
                StringBuilder updated_transaction = new StringBuilder(256);
                bool result = clr_oboe_settings_timing_metric(
                    transactionName,
                    duration,
                    method,
                    url,
                    statusCode,
                    has_error,
                    this.CustomServiceName,
                    domain,
                    updated_transaction,
                    updated_transaction.Capacity) == OBOE_SUCCESS;

                transactionName = updated_transaction.ToString();
                return result;
            }
            catch (Exception ex)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR, "OboeManaged.ReportHttpSpanMetric(): Failed. " + "{0};", ex.Message);
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Report a Latency javaagent metric.
        /// This api is used to report latency for Mongo, Kafka, Iron, RocketMQ, RabbitMQ and possibly other instrumentation types.
        /// </summary>
        /// <param name="transactionName">transactionName</param>
        /// <param name="duration">duration</param>
        /// <param name="domain">domain</param>
        /// <returns>true: success; false otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool ReportSpanMetric(ref string transactionName, long duration, string domain)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT, "OboeManaged.ReportSpanMetric()");

            try
            {
                // Check for custom transaction name
                string customTransactionName = this.GetCustomTransactionName();
                if (string.IsNullOrEmpty(customTransactionName) == false)
                {
                    transactionName = customTransactionName;
                }

                // Allow for individual transactions to be inspected
                if (!string.IsNullOrEmpty(transactionName) && OboeInit.CheckTransactionSettingTransactionNameConfigs(Scope, transactionName, out bool isMetricEnabled) && !isMetricEnabled)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "metrics are disabled for the transaction: {0}", transactionName);
                    return false;
                }

                StringBuilder updated_transaction = new StringBuilder(256);
                bool result = clr_oboe_timing_span(
                    transactionName,
                    duration,
                    domain,
                    this.CustomServiceName,
                    updated_transaction,
                    updated_transaction.Capacity) == OBOE_SUCCESS;
                // As in the HTTP variant, the caller's name is overwritten with the buffer
                // contents regardless of the native result.
                transactionName = updated_transaction.ToString();
                return result;
            }
            catch (Exception ex)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR, "OboeManaged.ReportSpanMetric(): Failed. " + "{0};", ex.Message);
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

       /// <summary>
       /// Get custom transaction name from configuration/code
       /// </summary>
       /// <returns></returns>
        public virtual string GetCustomTransactionName() {
            string customTransactionName;
            // Without an AoTraceId on the managed context no lookup is possible. An empty string
            // means "no custom name" to the callers.
            if(this.AoTraceId != null) {
                if (TraceIdMap.TryFind((Guid)this.AoTraceId, "customtransaction", out customTransactionName))
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT, "OboeManaged.ReportMetric custom transaction name set {0}", customTransactionName);
                    return customTransactionName;
                }
            }
            return string.Empty;
        }

       /// <summary>
       /// Report custom metrics summary 
       /// </summary>
       /// <param name="name">name</param>
       /// <param name="value">value</param>
       /// <param name="count">count</param>
       /// <param name="hostTag">hostTag</param>
       /// <param name="tags">key value dimension tags</param>
       /// <returns>true on success else fale</returns>
        [SecuritySafeCritical]
        public virtual bool ReportCustomMetricSummary(string name, double value, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT, "OboeManaged.ReportCustomMetricSummary()");

            try
            {
                int has_host_tag = 0;
                if (hostTag == true)
                {
                    has_host_tag = 1;
                }

                // The native API takes tags as ten fixed key/value pairs, so the dictionary is
                // flattened into these locals first.
                string key1, value1, key2, value2, key3, value3, key4, value4, key5, value5,
                       key6, value6, key7, value7, key8, value8, key9, value9, key10, value10;
                int tags_count;

                SetTagKeyValues(tags,
                                out tags_count, out key1, out value1,
                                out key2, out value2, out key3, out value3, out key4, out value4,
                                out key5, out value5, out key6, out value6, out key7, out value7,
                                out key8, out value8, out key9, out value9, out key10, out value10);

                return clr_oboe_custom_metric_summary(
                    name,
                    value,
                    count,
                    has_host_tag,
                    this.CustomServiceName,
                    tags_count,

                    key1, value1,
                    key2, value2,
                    key3, value3,
                    key4, value4,
                    key5, value5,

                    key6, value6,
                    key7, value7,
                    key8, value8,
                    key9, value9,
                    key10, value10) == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR, "OboeManaged.ReportCustomMetricSummary(): Failed. " + "{0};", ex.Message);
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

       /// <summary>
       /// Report custom/application metrics increment
       /// </summary>
       /// <param name="name">name</param>
       /// <param name="count">count</param>
       /// <param name="hostTag">hostTag</param>
       /// <param name="tags">key value dimension tags</param>
       /// <returns>true on success else false</returns>
        [SecuritySafeCritical]
        public virtual bool ReportCustomMetricIncrement(string name, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT, "OboeManaged.ReportCustomMetricIncrement()");

            try
            {
                int has_host_tag = 0;
                if (hostTag == true)
                {
                    has_host_tag = 1;
                }

                string key1, value1, key2, value2, key3, value3, key4, value4, key5, value5,
                       key6, value6, key7, value7, key8, value8, key9, value9, key10, value10;
                int tags_count;

                SetTagKeyValues(tags,
                                out tags_count, out key1, out value1,
                                out key2, out value2, out key3, out value3, out key4, out value4,
                                out key5, out value5, out key6, out value6, out key7, out value7,
                                out key8, out value8, out key9, out value9, out key10, out value10);

                return clr_oboe_custom_metric_increment(
                    name,
                    count,
                    has_host_tag,
                    this.CustomServiceName,
                    tags_count,

                    key1, value1,
                    key2, value2,
                    key3, value3,
                    key4, value4,
                    key5, value5,

                    key6, value6,
                    key7, value7,
                    key8, value8,
                    key9, value9,
                    key10, value10) == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR, $"OboeManaged.ReportCustomMetricIncrement(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

       /// <summary>
       /// Helper functions to set custom metrics tags key value pairs
       /// </summary>
       /// <param name="tags">key value dimension tags</param>
       /// <param name="tagsCount">tags count</param>
       /// <param name="key1">key 1</param>
       /// <param name="value1">value 1</param>
       /// <param name="key2">key 2</param>
       /// <param name="value2">value 2</param>
       /// <param name="key3">key 3</param>
       /// <param name="value3">value 3</param>
       /// <param name="key4">key 4</param>
       /// <param name="value4">value 4</param>
       /// <param name="key5">key 5</param>
       /// <param name="value5">value 5</param>
       /// <param name="key6">key 6</param>
       /// <param name="value6">value 6</param>
       /// <param name="key7">key 7</param>
       /// <param name="value7">value 7</param>
       /// <param name="key8">key 8</param>
       /// <param name="value8">value 8</param>
       /// <param name="key9">key 9</param>
       /// <param name="value9">value 9</param>
       /// <param name="key10">key 10</param>
       /// <param name="value10">value 10</param>
        private static void SetTagKeyValues(IDictionary<string, string> tags,
                out int tagsCount, out string key1, out string value1,
                out string key2, out string value2, out string key3, out string value3, out string key4, out string value4, out string key5, out string value5,
                out string key6, out string value6, out string key7, out string value7, out string key8, out string value8, out string key9, out string value9,
                out string key10, out string value10)
        {
            key1 = null; value1 = null; key2 = null; value2 = null; key3 = null; value3 = null; key4 = null; value4 = null; key5 = null; value5 = null;
            key6 = null; value6 = null; key7 = null; value7 = null; key8 = null; value8 = null; key9 = null; value9 = null; key10 = null; value10 = null;

            tagsCount = 0;

            // Tags are assigned to slots 1..10 in the dictionary's enumeration order. Slots
            // without a tag stay null.
            int i = 1;
            if (tags != null && tags.Count > 0)
            {
                // tagsCount is the full dictionary count, while only the first ten pairs are
                // placed in slots. Null or empty tags give a count of 0 and all slots null.
                tagsCount = tags.Count;
                foreach (KeyValuePair<string, string> kvp in tags)
                {
                    switch (i)
                    {
                        case 1: key1 = kvp.Key; value1 = kvp.Value; break;
                        case 2: key2 = kvp.Key; value2 = kvp.Value; break;
                        case 3: key3 = kvp.Key; value3 = kvp.Value; break;
                        case 4: key4 = kvp.Key; value4 = kvp.Value; break;
                        case 5: key5 = kvp.Key; value5 = kvp.Value; break;

                        case 6: key6 = kvp.Key; value6 = kvp.Value; break;
                        case 7: key7 = kvp.Key; value7 = kvp.Value; break;
                        case 8: key8 = kvp.Key; value8 = kvp.Value; break;
                        case 9: key9 = kvp.Key; value9 = kvp.Value; break;
                        case 10: key10 = kvp.Key; value10 = kvp.Value; break;
                    }

                    i++;
                }
            }
        }

        /// <summary>
        /// Samples a layer.
        /// </summary>
        /// <param name="serviceName">service name</param>
        /// <param name="destroyContext">destroy context flag</param>
        /// <param name="xtrace">xtrace</param>
        /// <param name="sampleCustom">sample using custom values</param>
        /// <param name="customSampleRate">custom sample rate</param>
        /// <param name="customTracingMode">custom tracing mode</param>
        /// <param name="customDoMetrics">Custom doMetrics returned</param>
        /// <param name="xtraceOptions">xtrace options</param>
        /// <param name="sampleRate">sample rate</param>
        /// <param name="sampleSource">sample source</param>
        /// <param name="outXTraceId">xtrace id</param>
        /// <param name="doMetrics">do metrics flag</param>
        /// <param name="xtraceOptionsResponse">xtrace options response</param>
        /// <returns>true: success; false: otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool SampleLayer(
            string serviceName, bool destroyContext, string xtrace, bool sampleCustom, int customSampleRate, TracingModes customTracingMode, int customDoMetrics,
            XTraceOptions xtraceOptions, out int sampleRate, out int sampleSource, out string outXTraceId, out bool doMetrics, ref XTraceOptionsResponse xtraceOptionsResponse)
        {
            Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.SampleLayerCustom(): Invoked (Layer={0});", serviceName);

            // The out values are preset so that every early return and caught exception leaves
            // defined results: no metrics, rate and source 0, empty id.
            doMetrics = false; // by default no metric for this request
            sampleRate = sampleSource = 0;
            outXTraceId = String.Empty;

            try
            {
                // The destroy-context flag sent to the native decision call: 1 when destroying, 0
                // otherwise.
                int destroy_context = 0;

                // Destroy entire context prior to sampling for a new trace (no incoming xtrace).
                if (destroyContext == true)
                {
                    // Sampling a new trace with no incoming x-trace starts from an empty managed
                    // context. The same flag tells the native call to destroy its context, passed
                    // as the value 1.
                    OboeManagedContext.ClearContext();
                    destroy_context = 1;
                }

                // Allocated buffer for the outgoing XTrace
                StringBuilder xtraceid_buffer = new StringBuilder(256);

                int doSample;
                int doMetricsInt;
                // ret is overwritten by whichever decision call runs. Only negative values count
                // as failure.
                int ret = OBOE_SUCCESS;

                // The tracing mode and sample rate are sent as -1 when no custom sampling is
                // requested, which defers both to the native defaults or configuration.
                int mode = (int)customTracingMode;
                if (sampleCustom == false)
                {
                    // Use auto/default configuration
                    mode = OBOE_SETTINGS_UNSET;
                    customSampleRate = OBOE_SETTINGS_UNSET;
                }
                else
                {
                    // disabled mode takes precedence
                    if (customTracingMode == TracingModes.Disabled)
                        customSampleRate = OBOE_SETTINGS_UNSET;
                }

                // The options-aware native call is used only when an options or signature header
                // is present. Otherwise the cheaper no-options variant is used, and the response
                // object is left untouched.
                if (xtraceOptions != null && (!string.IsNullOrEmpty(xtraceOptions.Options) || !string.IsNullOrEmpty(xtraceOptions.Signature)))
                {
                    int auth_status, request_provisioned;
                    StringBuilder status_message = new StringBuilder(256);
                    StringBuilder auth_message = new StringBuilder(256);
                    // Oboe Tracing Decisions with options
                    ret = clr_oboe_tracing_decisions(
                        serviceName, destroy_context, xtrace, customSampleRate, mode, xtraceid_buffer, xtraceid_buffer.Capacity,
                        xtraceOptions.CustomTriggerMode, (int)xtraceOptions.RequestType, xtraceOptions.Options, xtraceOptions.Signature, xtraceOptions.Timestamp,
                        out sampleRate, out sampleSource, out doSample, out doMetricsInt, out request_provisioned,
                        status_message, status_message.Capacity, out auth_status, auth_message, auth_message.Capacity);

                    // The response fields are filled before the return code is checked. The caller
                    // sees the status and auth messages even when the decision fails.
                    xtraceOptionsResponse.RequestProvisioned = request_provisioned;
                    xtraceOptionsResponse.StatusMessage = status_message.ToString();
                    xtraceOptionsResponse.AuthStatus = auth_status;
                    xtraceOptionsResponse.AuthMessage = auth_message.ToString();
                    if (ret < 0)
                    {
                        Scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "OboeManaged.SampleLayerCustom(): Request couldn't be sampled. clr_oboe_tracing_decisions failed with {0}.", ret);
                        return false;
                    }
                    else if (xtraceOptions.RequestType == RequestType.Trigger && xtraceOptionsResponse.RequestProvisioned != (int)xtraceOptions.RequestType)
                    {
                        Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "OboeManaged.SampleLayerCustom(): Trigger request couldn't be fulfilled. StatusMessage={0}, AuthStatus={1}, AuthMessage={2}.", xtraceOptionsResponse.StatusMessage, xtraceOptionsResponse.AuthStatus, xtraceOptionsResponse.AuthMessage);
                        return false;
                    }
                }
                else
                {
                    // no options header included
                    ret = clr_oboe_tracing_decisions_no_options(
                        serviceName, destroy_context, xtrace, customSampleRate, mode, xtraceid_buffer, xtraceid_buffer.Capacity,
                        out sampleRate, out sampleSource, out doSample, out doMetricsInt);
                    if (ret < 0)
                    {
                        Scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "OboeManaged.SampleLayerCustom(): Request couldn't be sampled. clr_oboe_tracing_decisions failed with {0}.", ret);
                        return false;
                    }
                }

                // The outgoing x-trace is copied whether or not the request ends up sampled, so a
                // non-sampled decision still yields an id to propagate.
                outXTraceId = xtraceid_buffer.ToString();

                if (doMetricsInt == 1)
                {
                    doMetrics = true;
                }

                // discard doMetrics in case of custom values for sampling
                if (customDoMetrics == 0)
                {
                    doMetrics = false;
                }
                else if (customDoMetrics == 1)
                {
                    doMetrics = true;
                }

                // Only doSample == 1 returns true. Every other value, including a successful call
                // that decided not to sample, falls through to false with the metrics flag and
                // xtrace id already set.
                if (doSample == 1)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, $"OboeManaged.SampleLayerCustom(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Invokes oboe Exit operation.
        /// <param name="layer">layer name</param>
        /// <param name="parameters">parameters</param>
        /// <param name="exitEventOpId">id of scope bounded</param>
        /// </summary>
        /// <returns>true: success; false otherwise.</returns>
        public virtual bool Leave(string layer, List<string> parameters, string exitEventOpId = "")
        {
            return SendLeaveEvent("exit", layer, parameters, exitEventOpId);
        }

        /// <summary>
        /// Sends an Entry event to TV.
        /// </summary>
        /// <param name="label">label</param>
        /// <param name="layer">layer</param>
        /// <param name="async">async flag</param>
        /// <param name="parameters">parameters</param>
        /// <param name="startTraceEnter">startTraceEnter flag</param>
        /// <returns>true: success; false otherwise</returns>
        [SecuritySafeCritical]
        protected bool SendEnterEvent(string label, string layer, bool async, List<string> parameters, bool startTraceEnter = false)
        {
            try
            {
                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER, "OboeManaged.Enter(): Invoked (Label={0} Layer={1});", label, layer);

                // Sets the unmanaged context after changed by .NET
                if (startTraceEnter == false && UpdateUnmanagedContext() == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METHOD_TRACE, "SendEnterEvent - Setting unmanaged context returned false.");
                    return false;
                }

                // Add custom service name to parameter list
                this.AddCustomServiceName(parameters);

                // Check for async TaskId
                if (async || _instance.CheckAsyncTaskContext)
                {
                    parameters.Add(new KeyValue("Async", true.ToString()).ToString());

                    if( OboeInit.AddTaskId )
                    {
                        parameters.Add(new KeyValue("AsyncTaskId", _instance.AsyncTaskContext).ToString());
                    }
                }

                // The list is mutated above (service name, async keys) before being copied.
                // Callers therefore see these extra entries in their own list afterwards, and a
                // null list throws and is reported as a failure.
                string[] parametersPass = parameters.ToArray();

                // The element count is passed as an IntPtr to match the native size type. Passing
                // an int here would break the call on 64-bit processes.
                bool retVal = clr_oboe_enter(label, layer, parametersPass, (IntPtr)parametersPass.Length) == OBOE_SUCCESS;

                if (retVal == false)
                {
                    return retVal;
                }

                // Since when start trace, oboe_enter calls oboe_context_init which will be regarded
                // that the above context is not being changed outside the .NET execution flow, we will skip
                // it to call UpdateManagedContext to pull xtraceid from unmanaged.
                if (startTraceEnter)
                {
                    // This method will be called back from StartTrace/StartTraceReal to avoid recursive blocking issue
                    return retVal;
                }

                // The native call advanced the unmanaged context, so the managed copy is refreshed
                // from it. A failed refresh reports the whole Enter as failed even though the
                // event was sent.
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR, $"OboeManaged.Enter(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Sends an Exit event to TV.
        /// </summary>
        /// <param name="label">label</param>
        /// <param name="layer">layer</param>
        /// <param name="parameters">parameters</param>
        /// <param name="exitEventOpId">id of scope bounded</param>
        /// <returns></returns>
        [SecuritySafeCritical]
        protected bool SendLeaveEvent(string label, string layer, List<string> parameters, string exitEventOpId = "")
        {
            try
            {
                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.Leave(): Invoked (Label={0} Layer={1});", label, layer);

                // Sets the unmanaged context after changed by .NET
                if (UpdateUnmanagedContext() == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METHOD_TRACE, "SendLeaveEvent - Setting unmanaged context returned false.");
                    return false;
                }

                // Check if we cross an Async TaskId boundary
                if (OboeInit.AddTaskId && _instance.CheckAsyncTaskContext)
                {
                    parameters.Add(new KeyValue("AsyncTaskId", _instance.AsyncTaskContext).ToString());
                }

                // Add custom service name to parameter list
                this.AddCustomServiceName(parameters);

                // Prepare Unmanaged Parameters
                string[] parametersPass = parameters.ToArray();

                bool retVal = clr_oboe_leave(label, layer, parametersPass, (IntPtr)parametersPass.Length, exitEventOpId) == OBOE_SUCCESS;

                if (retVal == false)
                {
                    return retVal;
                }

                // After the exit, the unmanaged context holds the exit edge, and this copies it
                // back so later events chain from it.
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, $"OboeManaged.Leave(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Ends a trace.
        /// </summary>
        /// <param name="layer">layer</param>
        /// <param name="parameters">parameters</param>
        /// <param name="destroyContext">destroy context flag</param>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        public virtual bool EndTrace(string layer, List<string> parameters, bool destroyContext)
        {
            try
            {
                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE, "> EndTrace({0})", layer);

                string exitEventOpId = string.Empty;

                // The pre-generated root span exit id is used only when this is the last open root
                // span (count 1). With parallel traces still open, the exit event gets an empty op
                // id.
                if (OboeManagedContext.RootSpanCount == 1)
                {
                    // Check if Root Span (XTrace) is enabled.
                    if (OboeManagedContext.RootSpanExitId != null && string.IsNullOrEmpty(OboeManagedContext.RootSpanExitId) == false)
                    {
                        exitEventOpId = OboeManagedContext.RootSpanExitId;
                    }
                }

                if (Leave(layer, parameters, exitEventOpId) == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, "OboeManaged.Instance.Leave() has failed.");
                    return false;
                }

                // Decrement overall count of parallel traces.
                OboeManagedContext.RootSpanCount -= 1;
            }
            finally
            {
                // Release the context eventually.
                if (destroyContext == true)
                {
                    this.DestroyContext(true);
                }
            }

            // Exceptions from Leave are not caught here. They propagate to the caller after the
            // finally block has run.
            return true;
        }

        /// <summary>
        /// Initialized oboe.
        /// </summary>
        /// <param name="serviceKey">service key</param>
        /// <param name="hostnameAlias">hostname alias</param>
        /// <param name="baseLogFilePath">base log file path</param>
        /// <param name="ec2MetadataTimeout">ec2 timeout</param>
        /// <param name="layer">layer</param>
        /// <param name="parameters">parameters</param>
        /// <param name="proxyUrl">proxy url</param>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        public virtual bool Init(string serviceKey, string hostnameAlias, string baseLogFilePath, int ec2MetadataTimeout, string layer, string[] parameters, string proxyUrl)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, string.Format("OboeManaged.Init(): Invoked (Layer={0});", layer));

            IntPtr[] parametersPass = null;
            try
            {
                // Protect parameter array (transform managed string vector to unmanaged char pointer vector).
                parametersPass = UnmanagedPointers.Allocate(parameters);

                string oboeLogFileName = string.Empty;

                // Oboe logs at the agent's own level into a file named after the base path, for
                // example "<base>_oboe_<datetime>.log". When agent logging is disabled, the level
                // is -1 and the file name stays empty.
                int log_level = TracingScope.TracingLevel;
                if (TracingScope.IsLoggingDisabled == false)
                {
                    oboeLogFileName = string.Format("{0}_oboe_{1}.log", baseLogFilePath, TracingScope.GetDateTime());
                }
                else
                {
                    log_level = -1;
                }

                // LoadEnvironmentVariableIntValue reads integer value from env. variable.
                // If the conversion is fail, -1 is returned.
                int max_transactions = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_MAX_TRANSACTIONS", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int max_flush_wait_time = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_FLUSH_MAX_WAIT_TIME", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int events_flush_interval = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_EVENTS_FLUSH_INTERVAL", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int events_flush_batch_size = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_EVENTS_FLUSH_BATCH_SIZE", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int buffer_size = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_BUFSIZE", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int trace_metrics = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_TRACE_METRICS", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int histogram_precision = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_HISTOGRAM_PRECISION", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int token_bucket_capacity = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_TOKEN_BUCKET_CAPACITY", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int token_bucket_rate = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_TOKEN_BUCKET_RATE", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                int file_single = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_REPORTER_FILE_SINGLE", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);

                // String environment variables
                string reporter = OboeInit.LoadEnvironmentVariable("VALVAVIO_REPORTER");
                string host = OboeInit.LoadEnvironmentVariable("VALVAVIO_COLLECTOR");
                string trusted_path = OboeInit.LoadEnvironmentVariable("VALVAVIO_TRUSTEDPATH");
                string hostname_alias_env = OboeInit.LoadEnvironmentVariable("VALVAVIO_HOSTNAME_ALIAS");

                int ec2_metadata_timeout = OboeInit.LoadEnvironmentVariableIntValue(Scope, "VALVAVIO_EC2_METADATA_TIMEOUT", defaultValue: OBOE_SETTINGS_UNSET, lowerBound: OBOE_SETTINGS_UNSET, upperBound: OBOE_SETTINGS_UNSET);
                string proxy_url = OboeInit.LoadEnvironmentVariable("VALVAVIO_PROXY");

                // The case that the user changed VALVAVIO_HOSTNAME_ALIAS
                if (string.IsNullOrEmpty(hostname_alias_env) == false)
                {
                    hostnameAlias = hostname_alias_env;
                }

                // The case that the user changed VALVAVIO_EC2_METADATA_TIMEOUT
                if (ec2_metadata_timeout == OBOE_SETTINGS_UNSET)
                {
                    ec2_metadata_timeout = ec2MetadataTimeout;
                }

                // VALVAVIO_PROXY env var overwrites the configured proxy url.
                if (string.IsNullOrEmpty(proxy_url) == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "OboeManaged.Init(): Overwrite ProxyUrl config variable with VALVAVIO_PROXY environment variable.");
                    proxyUrl = proxy_url;
                }

                if (string.IsNullOrEmpty(proxyUrl) == false)
                {
                    // Any URL containing "https", in any case and anywhere in the string, is
                    // rejected and initialization stops before oboe is called.
                    if (proxyUrl.ToLower().IndexOf("https") != -1)
                    {
                        Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "Using a HTTPS protocol for proxy is not supported. " + "ProxyUrl schema must be set to \'http://\'.");
                        return false;
                    }
                    else
                    {
                        // The scheme is kept in the masked log text.
                        int schemeSeparator = proxyUrl.IndexOf("//");
                        int at = proxyUrl.IndexOf("@");
                        if (at > 0)
                        {
                            // hide user and password at logging
                            string proxyMasked = string.Format("{0}***@{1}", proxyUrl.Substring(0, schemeSeparator + 2), proxyUrl.Substring(at + 1));
                            Scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, string.Format("Using a HTTP proxy with basic authentication. ProxyUrl={0}.", proxyMasked));
                        }
                        else
                        {
                            Scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, string.Format("Using a HTTP proxy with no authentication. ProxyUrl={0}.", proxyUrl));
                        }
                    }
                }
                else
                {
                    Scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "Direct connection. Not using a HTTP proxy.");
                }

                // The static flag records success, and Shutdown and UpdateLogFileName rely on it
                // to decide whether the native library may be called.
                _oboeInitialized = clr_oboe_init(
                    serviceKey,
                    hostnameAlias,
                    log_level,
                    oboeLogFileName,
                    max_transactions,
                    max_flush_wait_time,
                    events_flush_interval,
                    events_flush_batch_size,
                    reporter,
                    host,
                    trusted_path,
                    buffer_size,
                    trace_metrics,
                    histogram_precision,
                    token_bucket_capacity,
                    token_bucket_rate,
                    file_single,
                    ec2_metadata_timeout,
                    layer,
                    parametersPass,
                    parametersPass.Length,
                    proxyUrl) == OBOE_SUCCESS;

                // Set managed context only if required by async.
                // By default, managed context is disabled.
                if ((_oboeInitialized == true) && OboeInit.IsAsyncLocalContextEnabled == true)
                {
                    // Sets the managed context.
                    SetOboeManageContext();
                }

                return _oboeInitialized;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR, $"Init(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
            finally
            {
                UnmanagedPointers.Release(parametersPass);
            }

            return false;
        }

        /// <summary>
        /// Gets ValvaVio profile interval.
        /// </summary>
        /// <param name="profileInterval">profileInterval</param>
        /// <returns>true: success; false otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool ProfilingInteval(out int profileInterval)
        {
            profileInterval = -1;

            try
            {
                Scope.Trace(TracingScope.LogLevel.Trace, 0, "OboeManaged.ProfilingInteval()");
                int value = clr_oboe_get_profiling_interval();

                // Negative native values mean "no interval" and leave -1. The method returns true
                // whenever the native call itself did not throw.
                if (value >= 0)
                {
                    profileInterval = value;
                }

                return true;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, 0, $"OboeManaged.ProfilingInteval(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Invokes oboe shutdown.
        /// </summary>
        /// <returns>true: success; false: otherwise.</returns>
        [SecuritySafeCritical]
        public virtual bool Shutdown()
        {
            Scope.Trace(TracingScope.LogLevel.Info, 0, "OboeManaged.Shutdown()");

            try
            {
                bool retVal = false;

                // Without a successful init, Shutdown does nothing and returns false.
                if (_oboeInitialized == true)
                {
                    retVal = clr_oboe_shutdown() == OBOE_SUCCESS;
                }

                return retVal;
            }
            catch (Exception ex)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Shutdown(): Failed. " + "{0};", ex.Message);
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Sets ValvaVio Diagnostic mode.
        /// </summary>
        /// <param name="serviceKey">service key</param>
        /// <param name="hostnameAlias">hostname alias</param>
        /// <param name="logLevel">diagnostic log level (from 0 to 7)</param>
        /// <param name="baseLogFilePath">base log file path</param>
        /// <param name="layer">layer</param>
        /// <param name="parameters">parameters</param>
        /// <returns>true: setup diagnostic mode; false otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool Diagnostic(string serviceKey, string hostnameAlias, int logLevel, string baseLogFilePath, string layer, string[] parameters)
        {
            _scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, string.Format("OboeManaged.Diagnostic(): Invoked (Layer={0});", layer));

            try
            {
                // Protect parameter array (transform managed string vector to unmanaged char pointer vector).
                IntPtr[] parametersPass = UnmanagedPointers.Allocate(parameters);
                // The log file name always includes the date and time. Diagnostic mode ignores
                // whether agent logging is disabled.
                string oboeLogFileName = string.Format("{0}_oboe_{1}.log", baseLogFilePath, TracingScope.GetDateTime());

                // A successful diagnostic setup also sets the initialized flag, so Shutdown and
                // log-file updates treat diagnostic mode as initialized.
                _oboeInitialized = clr_oboe_diagnostic(
                    serviceKey,
                    hostnameAlias,
                    logLevel,
                    oboeLogFileName,
                    layer,
                    parametersPass,
                    parametersPass.Length) == OBOE_SUCCESS;

                // Release the unmanaged pointers
                UnmanagedPointers.Release(parametersPass);

                return _oboeInitialized;
            }
            catch (Exception ex)
            {
                _scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR, $"Diagnostic(): Failed. " + $"{ex.Message};");
                _scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Update the Log file name.
        /// </summary>
        /// <param name="baseLogFilePath">baseLogFilePath</param>
        /// <returns>true: success; false otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool UpdateLogFileName(string baseLogFilePath)
        {
            // Before init, the native log file is not touched and false is returned, so callers
            // can retry later.
            if (_oboeInitialized == false)
            {
                // Not initialized yet
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE, "Bypassing log file update on oboe because oboe is not initialized yet");
                return false;
            }

            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE, string.Format("OboeManaged.UpdateLogFileName(): Invoked (baseLogFilePath={0});", baseLogFilePath));

            try
            {
                string oboeLogFileName = string.Format("{0}_oboe_{1}.log", baseLogFilePath, TracingScope.GetDateTime());
                return clr_oboe_debug_update_log_file(oboeLogFileName) == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE_ERROR, $"UpdateLogFileName(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Reports the error.
        /// </summary>
        /// <param name="layer">layer name</param>
        /// <param name="parameters">list of operation parameters</param>
        /// <returns></returns>
        [SecuritySafeCritical]
        public bool ReportError(string layer, List<string> parameters)
        {
            IntPtr[] parametersPass = null;
            try
            {
                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.ReportError(): Invoked (Layer={0});", layer);

                // It's mandatory to have a valid context.
                // Managed code case: UpdateManagedContext() was called by OnExceptionHandled().
                // Unmanaged code case (HTTP module/handler): OnExceptionHandled() is called.
                if (_instance.HasTracingContext == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.ReportError(): No context");
                    return true;
                }

                // Creates a Unmanaged context to reflect the current state of the Managed context, in this case HttpContext.
                // It implies that the unmanaged context was not changed outside the .NET execution flow.
                if (UpdateUnmanagedContext() == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METHOD_TRACE, "ReportError - Setting unmanaged context returned false.");
                    return false;
                }

                // Add custom service name to parameter list
                this.AddCustomServiceName(parameters);

                // Prepare Unmanaged Parameters
                parametersPass = UnmanagedPointers.Allocate(parameters.ToArray());

                // Call Core API Log: HttpError
                bool retVal = clr_oboe_report_error(layer, parametersPass, parametersPass.Length) == OBOE_SUCCESS;

                if (retVal == false)
                {
                    return retVal;
                }

                // Retrieve from unmanaged and update the managed context.
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_ERROR_ERROR, $"OboeManaged.ReportError(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
            finally
            {
                UnmanagedPointers.Release(parametersPass);
            }

            return false;
        }


        /// <summary>
        /// Reports the info.
        /// </summary>
        /// <param name="layer">layer name</param>
        /// <param name="parameters">list of operation parameters</param>
        /// <returns>true: success; false: fail </returns>
        [SecuritySafeCritical]
        public virtual bool ReportInfo(string layer, List<string> parameters)
        {
            IntPtr[] parametersPass = null;
            try
            {
                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.ReportInfo(): Invoked (Layer={0});", layer);

                // Creates a Unmanaged context to reflect the current state of the Managed context, in this case HttpContext.
                // It implies that the unmanaged context was not changed outside the .NET execution flow.
                if (UpdateUnmanagedContext() == false)
                {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METHOD_TRACE, "setting unmanaged context returned false");
                    return false;
                }

                // Add custom service name to parameter list
                this.AddCustomServiceName(parameters);

                // Prepare Unmanaged Parameters
                parametersPass = UnmanagedPointers.Allocate(parameters.ToArray());

                // Call Core API Log: HttpInfo
                bool retVal = clr_oboe_report_info(layer, parametersPass, parametersPass.Length) == OBOE_SUCCESS;

                if (retVal == false)
                {
                    return retVal;
                }

                // Retrieve from unmanaged and update the managed context.
                return UpdateManagedContext();
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_INFO_ERROR, $"OboeManaged.ReportError(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
            finally
            {
                UnmanagedPointers.Release(parametersPass);
            }

            return false;
        }
        /// <summary>
        /// Reports a ProfileSnapshot entry.
        /// </summary>
        /// <param name="xtraceContext">xtrace context</param>
        /// <param name="customServiceName">Service name used for reporting metrics</param>
        /// <param name="parameters">list of operation parameters</param>
        /// <param name="outXtraceContext">updated x-trace context</param>
        /// <returns>true: success; false: fail </returns>
        [SecuritySafeCritical]
        public virtual bool ReportProfileSnapshotEntry(XTraceContext xtraceContext, string customServiceName, List<string> parameters, out XTraceContext outXtraceContext)
        {
            return ReportProfileSnapshot("entry", false, xtraceContext, customServiceName, parameters, null, null, out outXtraceContext);
        }

        /// <summary>
        /// Reports a ProfileSnapshot info.
        /// </summary>
        /// <param name="xtraceContext">xtrace context</param>
        /// <param name="customServiceName">Service name used for reporting metrics</param>
        /// <param name="parameters">list of operation parameters</param>
        /// <param name="snapshotsOmitted">list of omitted parameters</param>
        /// <param name="frames">new frames list</param>
        /// <param name="outXtraceContext">updated x-trace context</param>
        /// <returns>true: success; false: fail </returns>
        public virtual bool ReportProfileSnapshotInfo(XTraceContext xtraceContext, string customServiceName, List<string> parameters, List<string> snapshotsOmitted, List<string> frames, out XTraceContext outXtraceContext)
        {
            return ReportProfileSnapshot("info", false, xtraceContext, customServiceName, parameters, snapshotsOmitted, frames, out outXtraceContext);
        }

        /// <summary>
        /// Reports a ProfileSnapshot exit.
        /// </summary>
        /// <param name="xtraceContext">xtrace context</param>
        /// <param name="customServiceName">Service name used for reporting metrics</param>
        /// <param name="parameters">list of operation parameters</param>
        /// <param name="snapshotsOmitted">list of omitted operation parameters</param>
        /// <param name="outXtraceContext">updated x-trace context</param>
        /// <returns>true: success; false: fail </returns>
        public virtual bool ReportProfileSnapshotExit(XTraceContext xtraceContext, string customServiceName, List<string> parameters, List<string> snapshotsOmitted, out XTraceContext outXtraceContext)
        {
            return ReportProfileSnapshot("exit", true, xtraceContext, customServiceName, parameters, snapshotsOmitted, null, out outXtraceContext);
        }

        /// <summary>
        /// Reports a ProfileSnapshot.
        /// </summary>
        /// <param name="label">entry|info|exit</param>
        /// <param name="reportTimestamp">when set to 'true', oboe overwrite the timestamp with the current time.</param>
        /// <param name="xtraceContext">xtrace context</param>
        /// <param name="customServiceName">Service name used for reporting metrics</param>
        /// <param name="parameters">list of operation parameters</param>
        /// <param name="snapshotsOmitted">list of omitted parameters</param>
        /// <param name="frames">new frames list</param>
        /// <param name="outXtraceContext">updated x-trace context</param>
        /// <returns>true: success; false: fail </returns>
        [SecuritySafeCritical]
        private bool ReportProfileSnapshot(string label, bool reportTimestamp, XTraceContext xtraceContext, string customServiceName, List<string> parameters, List<string> snapshotsOmitted, List<string> frames, out XTraceContext outXtraceContext)
        {
            outXtraceContext = null;
            string xtraceId = string.Empty, edgeId = string.Empty;

            try
            {
                // xtraceContext is dereferenced here before the try body does anything else. A
                // null context ends up in the catch block and returns false.
                Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.ReportProfileSnapshot(): Invoked; label:{0}, xtraceid:{1} edgeid{2}", label, xtraceContext.XTraceId, xtraceContext.EdgeId);

                // A service name given for this snapshot is added to the parameters. Otherwise no
                // service name entry is added, and the context's custom name is not used here.
                if (string.IsNullOrEmpty(customServiceName) == false)
                {
                    this.SetCustomServiceName(parameters, customServiceName);
                }

                int has_timestamp = 0;
                // Only exit snapshots pass reportTimestamp = true, which asks oboe to stamp them
                // with the current time.
                if (reportTimestamp == true)
                {
                    has_timestamp = 1;
                }

                // allocate buffers
                StringBuilder xtraceID = new StringBuilder(256);
                StringBuilder edgeID = new StringBuilder(256);

                // Prepare Unmanaged Parameters
                IntPtr[] parametersPass = UnmanagedPointers.Allocate(parameters.ToArray());

                // Omitted snapshots and frames are optional. When they are null, a null array with
                // count 0 is passed.
                IntPtr[] snapShotOmittedParametersPass = null;
                int snapShotOmittedParametersPassCount = 0;
                if (snapshotsOmitted != null)
                {
                    snapShotOmittedParametersPass = UnmanagedPointers.Allocate(snapshotsOmitted.ToArray());
                    snapShotOmittedParametersPassCount = snapshotsOmitted.Count;
                }

                IntPtr[] framesPass = null;
                int framesPassCount = 0;
                if (frames != null)
                {
                    framesPass = UnmanagedPointers.Allocate(frames.ToArray());
                    framesPassCount = frames.Count;
                }

                // Call Core API clr_oboe_send_profile_raw_event
                int retVal = clr_oboe_send_profile_raw_event(
                    label, has_timestamp, xtraceContext.XTraceId, xtraceContext.EdgeId,
                    parametersPass, parametersPass.Length,
                    snapShotOmittedParametersPass, snapShotOmittedParametersPassCount, framesPass, framesPassCount,
                    xtraceID, xtraceID.Capacity, edgeID, edgeID.Capacity);

                // Release the unmanaged pointers
                UnmanagedPointers.Release(parametersPass);
                parametersPass = null;

                if (framesPass != null)
                {
                    UnmanagedPointers.Release(framesPass);
                    framesPass = null;
                }

                if (snapShotOmittedParametersPass != null)
                {
                    UnmanagedPointers.Release(snapShotOmittedParametersPass);
                    snapShotOmittedParametersPass = null;
                }

                // Only positive values are treated as failure. Zero and negative values continue
                // and build the output context from whatever the buffers hold.
                if (retVal > 0)
                {
                    // old agents (2.11) return always more than one
                    Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "clr_oboe_send_profile_raw_event returned false");
                    return false;
                }

                // The returned ids are what the caller must pass to the next snapshot call, so the
                // snapshot chain continues from them.
                xtraceId = xtraceID.ToString();
                edgeId = edgeID.ToString();
                outXtraceContext = new XTraceContext(xtraceId, edgeId);

                return true;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, 0, $"OboeManaged.ReportProfileSnapshot(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Sets ValvaVio tracing mode.
        /// </summary>
        /// <param name="tracingMode">tracing mode</param>
        /// <returns>true: success; otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool SetTracingMode(TracingModes tracingMode)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRACING_MODE, string.Format("OboeManaged.SetTracingMode(): Invoked (Tracing={0});", tracingMode));

            try
            {
                return clr_oboe_settings_mode_set((int)tracingMode) == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRACING_MODE_ERROR, $"OboeManaged.SetTracingMode(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Sets ValvaVio sample rate.
        /// </summary>
        /// <param name="newRate">new rate</param>
        /// <returns>true: success; otherwise</returns>
        [SecuritySafeCritical]
        public virtual bool SetSampleRate(int newRate)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_SAMPLE_RATE, string.Format("OboeManaged.SetSampleRate(): Invoked (SamlingRate={0});", newRate));

            try
            {
                return clr_oboe_settings_rate_set(newRate) == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_SAMPLE_RATE_ERROR, $"OboeManaged.SetSampleRate(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Sets ValvaVio Trigger Trace Mode.
        /// </summary>
        /// <param name="triggerTraceMode">TriggerTraceModes</param>
        /// <returns></returns>
        public virtual bool SetTriggerTraceMode(TriggerTraceModes triggerTraceMode)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRIGGER_TRACE_MODE, string.Format("OboeManaged.SetTriggerTraceMode(): Invoked (TriggerTraceMode={0});", triggerTraceMode));

            try
            {
                return clr_oboe_settings_trigger_set((int)triggerTraceMode) == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRIGGER_TRACE_MODE_ERROR, $"OboeManaged.SetTriggerTraceMode(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Get the next trace Id.
        /// </summary>
        /// <param name="traceId">traceId</param>
        /// <param name="eventId">eventId</param>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        protected bool GenerateEventId(string traceId, out string eventId)
        {
            eventId = string.Empty;

            try
            {
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.GenerateEventId(): Invoked.");

                StringBuilder newEventId = new StringBuilder(256);
                // A buffer of 256 characters receives the next event id derived from the given
                // trace id. On failure, eventId stays empty.
                if (clr_oboe_context_generate_event_id(traceId, newEventId, newEventId.Capacity) == OBOE_SUCCESS)
                {
                    eventId = newEventId.ToString();
                    return true;
                }

                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "clr_oboe_context_generate_event_id() failed");
                return false;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, $"OboeManaged.GenerateEventId(): Failed to generate next trace id {ex.Message}");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Create and sets an empty context.
        /// </summary>
        /// <param name="layer">layer</param>
        /// <param name="xtraceId">xtraceId</param>
        /// <returns>true: success; false: fail </returns>
        [SecuritySafeCritical]
        protected bool CreateAndSetUnmanagedContext(string layer, out string xtraceId)
        {
            xtraceId = string.Empty;

            try
            {
                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.CreateContext(): Invoked (Layer={0});", layer);

                StringBuilder unmanagedTraceId = new StringBuilder(256);
                // The new context is read through the string-only API with an empty layer. Both
                // calls must succeed for xtraceId to be set.
                if (clr_oboe_context_init() == OBOE_SUCCESS &&
                    clr_oboe_context_as_string(string.Empty, unmanagedTraceId, unmanagedTraceId.Capacity) == OBOE_SUCCESS)
                {
                    xtraceId = unmanagedTraceId.ToString();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, $"OboeManaged.CreateContext(): Failed to create a new context. {ex.Message}");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Get the unmanaged context.
        /// </summary>
        /// <param name="xtraceId">xtraceId</param>
        /// <param name="edgeId">edgeId</param>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        protected bool GetUnmanagedContext(out string xtraceId, out string edgeId)
        {
            xtraceId = string.Empty;
            edgeId = string.Empty;

            try
            {
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.GetContext(): Invoked.");

                StringBuilder unmanagedTraceId = new StringBuilder(256);
                StringBuilder unmanagedEdgeId = new StringBuilder(256);

                // Return codes: 0 fills both ids, -1 is a failure and 1 means no context exists.
                // Every non-zero code leaves both ids empty.
                int retVal = clr_oboe_composite_context_as_string(string.Empty, unmanagedTraceId, unmanagedTraceId.Capacity, unmanagedEdgeId, unmanagedEdgeId.Capacity);

                if (retVal == OBOE_SUCCESS)
                {
                    xtraceId = unmanagedTraceId.ToString();
                    edgeId = unmanagedEdgeId.ToString();
                    return true;
                }
                else
                {
                    if(OBOE_ERROR == retVal) {
                        Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, $"OboeManaged.GetContext(): Failed to retrieve context. clr_oboe_composite_context_as_string() failed with return {retVal}.");
                    } else if (1==retVal) {
                        Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, $"OboeManaged.GetContext(): No context found.");
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, $"OboeManaged.GetContext(): Failed to retrieve context. {ex.Message}");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
                return false;
            }
        }


        /// <summary>
        /// Sets the unmanaged context.
        /// </summary>
        /// <param name="context">context</param>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        protected bool SetUnmanagedContext(XTraceContext context)
        {
            // Contexts without both ids are refused before the native call, so the unmanaged
            // context is never set from a partial pair.
            if (XTraceContext.IsTraceIdsNotSet(context) == true)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "OboeManaged.SetContext(): XTraceContext cannot be NULL or empty.");
                return false;
            }

            Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_CONTEXT, "OboeManaged.SetContext(): Invoked ({0},{1}).", string.IsNullOrEmpty(context.XTraceId) == true ? "NULL" : context.XTraceId, string.IsNullOrEmpty(context.EdgeId) == true ? "NULL" : context.EdgeId);

            try
            {
                // Pull the context from .NET
                return clr_oboe_context_set(context.XTraceId, context.EdgeId) == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_CONTEXT_ERROR, $"OboeManaged.SetContext(): Failed to set context. {ex.Message}");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Destroys the unmanaged context.
        /// </summary>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        protected bool DestroyUnmanagedContext()
        {
            try
            {
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_DESTROY_CONTEXT, "DestroyContext(): Invoked.");

                return clr_oboe_context_reset() == OBOE_SUCCESS;
            }
            catch (Exception ex)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_DESTROY_CONTEXT_ERROR, $"DestroyContext(): Failed. " + $"{ex.Message};");
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Checks that oboe is initialized and we can connect to the ValvaVioService
        /// </summary>
        /// <param name="timeout">timeout</param>
        /// <returns>ValvaVioServerResponse</returns>
        [SecuritySafeCritical]
        public virtual ValvaVioServerResponse IsReady(int timeout)
        {
            _scope.TraceFormat(TracingScope.LogLevel.Trace, 0, "OboeManaged.IsReady(): Invoked (timeout={0});", timeout);

            try
            {
                // Negative timeouts cannot convert to the unsigned native parameter, so they
                // return Unknown without calling it. Zero is passed through.
                if (timeout < 0)
                {
                    _scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Timeout must be greater than zero: {0}", timeout);
                    return ValvaVioServerResponse.Unknown;
                }

                int returnValue = clr_oboe_is_ready(Convert.ToUInt32(timeout));
                _scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT, "clr_oboe_is_ready returned {0})", returnValue);
                // The native return code is cast directly to ValvaVioServerResponse, so its
                // values must match that enum.
                return (ValvaVioServerResponse)returnValue;
            }
            catch (Exception ex) 
            {
                _scope.TraceFormat(TracingScope.LogLevel.Error, 100000, "OboeManaged.IsReady(): Failed. " + "{0};", ex.Message);
                _scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return ValvaVioServerResponse.Unknown;
        }

        /// <summary>
        /// Set the custom trace name for the current Request context
        /// </summary>
        /// <param name="transactionName">transactionName</param>
        /// <returns>true: success; false: fail</returns>
        public bool SetCustomTransactionName(string transactionName)
        {
            try
            {
                if (string.IsNullOrEmpty(transactionName))
                {
                    return false;
                }

                // The name is stored under the current AoTraceId, so it applies only while that id
                // is on the managed context. Without one, nothing is stored and false is returned.
                var traceId = this.AoTraceId;
                if (traceId == null)
                {
                    return false;
                }

                _scope.TraceFormat(TracingScope.LogLevel.Debug,
                                   100000,
                                   "OboeManaged.SetCustomTransactionName(): custom transaction name {0};",
                                   transactionName);

                return TraceIdMap.TryAddorUpdate((Guid)traceId, "customtransaction", transactionName);
            }
            catch (Exception ex)
            {
                _scope.TraceFormat(TracingScope.LogLevel.Error, 100000, "OboeManaged.SetCustomTransactionName(): Failed. " + "{0};", ex.Message);
                _scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Validates and transforms service key (service name).
        /// This method is called before oboe_init.
        /// </summary>
        /// <param name="serviceKey">Service key to be transformed and validated.</param>
        /// <returns>true: success; false: fail</returns>
        [SecuritySafeCritical]
        public virtual bool ValidateTransformServiceKey(ref string serviceKey)
        {
            Scope.Trace(TracingScope.LogLevel.Trace, 100000, "ValidateTransformServiceKey()");

            try
            {
                // The buffer starts with the key and its current length as the size, so the native
                // side can only shorten or rewrite characters in place.
                StringBuilder updatedServiceKey = new StringBuilder(serviceKey);
                int ret = clr_oboe_validate_transform_service_name(updatedServiceKey, updatedServiceKey.Length);

                // Return codes: negative is a failure, 0 means unchanged and 1 means transformed.
                // Only the transformed case replaces the caller's key.
                if (ret < 0)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Error, 100000, "OboeManaged.ValidateTransformServiceKey(): Failed. clr_oboe_validate_transform_service_name returned {0};", ret);
                    return false;
                }
                else if (1 == ret)
                {
                    // service name transformed
                    Scope.TraceFormat(TracingScope.LogLevel.Warning, 100000, "OboeManaged.ValidateTransformServiceKey(): updated service name because of special characters from {0} to {1};", serviceKey, updatedServiceKey.ToString());
                    serviceKey = updatedServiceKey.ToString();
                }

                // Both 0 (unchanged) and 1 (transformed) are success.
                return (ret == OBOE_SUCCESS || (1 == ret)); // 0 and 1 success cases
            }
            catch (Exception ex)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, 100000, "OboeManaged.ValidateTransformServiceKey(): Failed. " + "{0};", ex.Message);
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Gets the current trace Id.
        /// </summary>
        /// <returns>The current Xtrace Id.</returns>
        public string GetCurrentTraceId()
        {
            // With the async managed context, the managed trace id (or non-trace id) is used.
            // Otherwise a non-trace id takes precedence over XTraceContext.Current.
            if (_instance.AsyncContextEnabled)
            {
                return _instance.CurrentManagedTraceId();
            }

            string nonTraceId = _instance.NonTraceId;
            if (!string.IsNullOrEmpty(nonTraceId)) 
            {
                return nonTraceId;
            }

            return XTraceContext.Current.XTraceId;
        }

        /// <summary>
        /// Gets the current trace id from the managed context.
        /// </summary>
        /// <returns></returns>
        public string CurrentManagedTraceId()
        {
            if (HasTracingContext)
            {
                return OboeManagedContext.GetXtraceId();
            }

            // Outside a tracing context, the non-trace id is returned when present, and empty
            // otherwise.
            if (string.IsNullOrEmpty(NonTraceId) == false)
            {
                return NonTraceId;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the formatted trace id for logging
        /// </summary>
        /// <param name="sampledOnly">Passing true allows only sampled requests to be returned.</param>
        /// <returns>Formated trace id string. (which is: layer specifier + '-' + xtraceid)</returns>
        public string GetLogTraceId(bool sampledOnly)
        {
            // Attempt to retrieve an xtraceid
            XTraceContext xtraceContext = XTraceContext.Current;
            string nonTraceId = _instance.NonTraceId;
            
            // A warning is logged and empty is returned only when there is neither a current
            // context nor a non-trace id.
            if ((xtraceContext == null || XTraceContext.IsTraceIdsNotSet(xtraceContext)) && string.IsNullOrEmpty(nonTraceId)) {
                Scope.Trace(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "ValvaVio.Trace.XTraceContext.Current(): Failed to get current trace Id.");
                return string.Empty;
            }

            bool isTracing = false;
            string traceId = string.Empty;

            // A non-trace id always counts as not tracing, so with sampledOnly it yields an empty
            // result.
            if (!string.IsNullOrEmpty(nonTraceId))
            {
                traceId = nonTraceId;
                isTracing = false;
            }
            else
            {
                traceId = xtraceContext.XTraceId;
                isTracing = xtraceContext.IsTracing;
            }
            
            // If the log is not sampled and @sampledOnly is true, don't return any trace id
            if (sampledOnly && isTracing == false) {
                return string.Empty;
            }

            // The result is the formatted id built by the "{0}-{1}" pattern together with the
            // tracing flag.
            return Constants.GetFormattedLogTraceId(traceId, isTracing, "{0}-{1}");
        }

        /// <summary>
        /// Clears the OboeManaged.Context.
        /// </summary>
        public void ClearOboeManagedContext()
        {
            OboeManagedContext.ClearContext();
        }

        /// <summary>
        /// Gets or sets Non-Trace context.
        /// </summary>
        public string NonTraceId
        {
            get { return OboeManagedContext.GetNonTraceContext(); }
            set { OboeManagedContext.SetNonTraceContext(value); }
        }

        /// <summary>
        /// To retrieve/assign the custom service name.
        /// </summary>
        public string CustomServiceName
        {
            get { return OboeManagedContext.GetCustomServiceName(); }
            set { OboeManagedContext.SetCustomServiceName(value); }
        }

        /// <summary>
        /// To get/assign custom trace Guid Id. 
        /// </summary>
        public Guid? AoTraceId
        {
            get { return OboeManagedContext.GetAoTraceId(); }
            set { OboeManagedContext.SetAoTraceId(value); }
        }

        /// <summary>
        /// To retrieve a RootSpanExitId.
        /// </summary>
        /// <returns>exitOpId</returns>
        public string GetRootSpanExitId()
        {
            // Null and empty exit ids both come back as empty, so callers never receive null.
            if (string.IsNullOrEmpty(OboeManagedContext.RootSpanExitId))
            {
                return string.Empty;
            }

            return OboeManagedContext.RootSpanExitId;
        }

        /// <summary>
        /// Indicates if the current request has a tracing context.
        /// </summary>
        public bool HasTracingContext
        {
            get
            {
                // To indicate that the incoming request has an x-trace header.
                return OboeManagedContext.IsTracing;
            }
        }

        /// <summary>
        /// Overridden by Instances.  Used so bootstrapper
        /// can use OBOE_SETTINGS_UNSET if it's BVT
        /// </summary>
        public virtual bool IsBVT
        {
            get { return false; }
        }

        /// <summary>
        ///  Validates that a traceId is tracing or not tracing (the flags "00" mean not sampled).
        /// </summary>
        /// <param name="traceId">traceId</param>
        /// <returns>true: not sampled false: if traceId is sampled</returns>
        public static bool TraceIdNotSampled(string traceId)
        {
            if (string.IsNullOrEmpty(traceId))
            {
                // Null or empty ids also return false, which reads as "sampled"; callers that need
                // to reject missing ids must check that themselves.
                return false;
            }

            // x-trace header (hex chars): 2 version + 40 task id + 16 op id + 2 flags
            if (traceId.Length < 60)
            {
                // A string shorter than 60 characters has no flags field, so it is reported as
                // "sampled" (false) rather than "not sampled". Callers cannot tell a malformed id
                // from a sampled one by this result alone.
                return false;
            }

            // The flags are the last two hex characters of a 60-character x-trace: 2 version + 40
            // task id + 16 op id = 58, so the flags sit at index 58 and 59. Any value other than
            // "00" counts as sampled here, and only the first 60 characters are inspected, so a
            // longer id still yields a result.
            return traceId.Substring(58, 2) == "00";
        }

        /// <summary>
        /// Extracts the edge Id from xtraceId.
        /// </summary>
        /// <param name="xTraceId">xTraceId</param>
        /// <returns></returns>
        public static string GetEdgeId(string xTraceId)
        {
            if (string.IsNullOrEmpty(xTraceId))
            {
                return string.Empty;
            }

            // x-trace header (hex chars): 2 version + 40 task id + 16 op id + 2 flags
            if (xTraceId.Length < 58)
            {
                // The edge id ends at index 57, so at least 58 characters are needed for
                // Substring(42, 16) to succeed. Anything shorter returns empty instead of
                // throwing.
                return string.Empty;
            }

            // The op id starts after 2 version and 40 task id characters, at index 42, and runs 16
            // characters to index 57. For example, a 60-character id yields characters 42..57, and
            // the trailing two flag characters are never part of the result.
            return xTraceId.Substring(42, 16);
        }

        /// <summary>
        /// Sets/gets the manage context for xtrace edge.
        /// </summary>
        public string TraceEdgeIdManaged
        {
            get
            {
                // Only this getter guards against a missing managed context. The setter and the
                // other accessors dereference it directly.
                if (OboeManagedContext != null)
                {
                    return OboeManagedContext.GetXtraceEdgeId();
                }

                return string.Empty;
            }

            set
            {
                OboeManagedContext.SetTraceEdgeId(value);
            }
        }

        /// <summary>
        /// Sets/gets the managed context for the end request time.
        /// </summary>
        public DateTime? TraceEndRequest
        {
            get
            {
                return OboeManagedContext.GetTraceEndRequest();
            }

            set
            {
                OboeManagedContext.PersistTraceEndRequest(value);
            }
        }

        /// <summary>
        /// Sets/gets the managed context for the begin request time.
        /// </summary>
        public DateTime? TraceStartRequest
        {
            get
            {
                return OboeManagedContext.GetTraceStartRequest();
            }

            set
            {
                OboeManagedContext.PersistTraceStartRequest(value);
            }
        }

        /// <summary>
        /// Sets/gets the managed context for the async end.
        /// </summary>
        public string AsyncEndContext
        {
            get
            {
                return OboeManagedContext.GetAsyncEndContext();
            }

            set
            {
                OboeManagedContext.PersistAsyncEnd(value);
            }
        }

        /// <summary>
        /// Sets/gets the managed context for the async call.
        /// </summary>
        public string AsyncContext
        {
            get
            {
                return OboeManagedContext.GetAsyncContext();
            }

            set
            {
                OboeManagedContext.PersistAsync(value);
            }
        }

        /// <summary>
        /// Gets the managed task id for the current task.
        /// </summary>
        public string AsyncTaskContext
        {
            get
            {
                return OboeManagedContext.GetAsyncTaskContext();
            }
        }

        /// <summary>
        /// Checks the managed task id for the current task.
        /// </summary>
        public bool CheckAsyncTaskContext
        {
            get
            {
                return OboeManagedContext.CheckAsyncTaskContext();
            }
        }

        /// <summary>
        /// Checks if async context is enabled.
        /// </summary>
        public bool AsyncContextEnabled
        {
            get
            {
                return OboeManagedContext.AsyncContextEnabled;
            }
        }

        /// <summary>
        /// Tracing scope.
        /// </summary>
        protected static TracingScope Scope
        {
            get { return _scope; }
        }

        /// <summary>
        /// Indicates that the oboe initialization succeded or failed.
        /// </summary>
        public static bool OboeInitialized
        {
            get { return _oboeInitialized; }
        }

        /// <summary>
        /// Used for exposing the same instance of OboeManaged across the App for lookups.
        /// </summary>
        public static IOboeManaged Instance
        {
            get { return _instance; }
        }
    }
}
