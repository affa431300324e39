using System;
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// What other assemblies call in the core; the SDK reaches the members without parameters and
    /// SetupValvaVioMiddleware by reflection.
    /// </summary>
    public static class ExternalHelper
    {
        private static readonly TracingScope _scope = new TracingScope(typeof(ExternalHelper).FullName, TracingScope.EVENT_ID_TYPE_OBOE_MANAGED);

        /// <summary>
        /// Whether the profiler's environment variables say that automatic instrumentation is on:
        /// CORECLR_ENABLE_PROFILING (.NET) or COR_ENABLE_PROFILING (.NET Framework) set to a number
        /// other than 0.
        /// </summary>
        public static bool CheckProfilerEnvironmentVariables(TracingScope scope, bool coreClr, bool framework)
        {
            bool enabled = (coreClr && IsSet("CORECLR_ENABLE_PROFILING")) || (framework && IsSet("COR_ENABLE_PROFILING"));
            scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_COR_PROFILING_ENABLED_REGISTRY_ERROR, "ExternalHelper.CheckProfilerEnvironmentVariables(): profiling enabled {0}", enabled);
            return enabled;
        }

        public static bool CheckProfilerEnvironmentVariables()
        {
            return CheckProfilerEnvironmentVariables(_scope, true, false);
        }

        public static bool Init(TracingScope scope, string layer)
        {
            return OboeInit.Init(scope, layer);
        }

        public static bool InitDotNetApi()
        {
            return Init(_scope, "DotnetAPI");
        }

        public static Assembly GetOboeManageAssembly()
        {
            return typeof(ExternalHelper).Assembly;
        }

        public static IApplicationBuilder SetupValvaVioMiddleware(IApplicationBuilder app)
        {
            return app.UseValvavioApm();
        }

        private static bool IsSet(string name)
        {
            int.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
            return value != 0;
        }
    }
}
