/*
 * Decides once per process whether managed tracing runs in no-op mode and exposes that flag. The
 * static constructor first checks the profiler environment variables: if automatic instrumentation
 * is detected, it stays no-op and skips initialization. Otherwise it calls Init and enters no-op
 * mode when that returns false.
 */
using System;
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation.Handler
{
    internal static class TraceManager
    {
        private static readonly TracingScope _scope;
        private static bool _noOperationMode;

        public static bool NoOperationMode
        {
            get
            {
                return _noOperationMode;
            }
        }

        static TraceManager()
        {
            _scope = new TracingScope(typeof(TraceManager).FullName, TracingScope.EVENT_ID_TYPE_OBOE_MANAGED);
            _noOperationMode = false;
            try
            {
                if (ExternalHelper.CheckProfilerEnvironmentVariables(_scope, true, false))
                {
                    _noOperationMode = true;
                    _scope.TraceFormat(TracingScope.LogLevel.Info, 0, "Automatic instrumentation is being used.");
                    return;
                }
                _noOperationMode = !ExternalHelper.Init(_scope, "DotnetAPI");
                _scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "OboeInit executed with no-op mode {0}", _noOperationMode);
            }
            catch (Exception ex)
            {
                // Any exception during startup is logged and forces no-op mode, so the type still
                // initializes instead of throwing a type initialization error to every caller.
                _scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Failed to start TraceManager {0}", ex.Message);
                _scope.Trace(TracingScope.LogLevel.Debug, 0, ex.StackTrace);
                _noOperationMode = true;
            }
        }
    }
}
