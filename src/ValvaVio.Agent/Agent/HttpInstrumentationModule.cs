using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using System.Web;
using System.Web.UI;
using System.Web.Hosting;
using System.Web.Routing;

using System.Configuration.Install;
using System.Security.Principal;
using System.Security;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Internal;


namespace ValvaVio.Agent
{
    /// <summary>
    /// Helper class required to mirror KeyValuePair of the oboe c-sharp library.
    /// This is required because during late configuration, the oboe reference is not yet resolved
    /// against this class.
    /// </summary>
    class KeyValue
    {
        /// <summary>
        /// Holds plain strings only, so it can be built before the oboe library reference resolves.
        /// </summary>
        private string key;
        private string value;

        public KeyValue(string k, string v)
        {
            key = k;
            value = v;
        }

        public override string ToString()
        {
            // Formats as "key:value", for example KeyValue("a","b") gives "a:b".
            return key + ":" + value;
        }
    }

    public partial class HttpInstrumentationModule : IHttpModule
    {
        private static readonly TracingScope scope = new TracingScope("ValvaVio.Agent.HttpInstrumentationModule", TracingScope.EVENT_ID_TYPE_HTTP_INSTRUMENTATION_MODULE);

        public string ModuleName
        {
            get { return "ValvaVioInstrumentationModule"; }
        }

        private static bool _httpRuntimeInstrumentationEnabled = false;

        /// <summary>
        /// Gets the directory path for the currently executing directory.
        /// Here rather than the HttpModuleHelper class becuase HttpModuleHelper's usage
        /// of protected DLLs depends on the assumption of callers being
        /// in the DLL execution directory.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI with escaped characters, so the path is unescaped before
                // taking its directory; a space arrives as %20 and must become a space again.
                var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        // Uses the global HttpContext so no need for seperate ASP.NET MVC nuget packages
        // To use another handler,
        // See http://stackoverflow.com/questions/2961194/httpcontext-current-is-null-when-routetable-routes-rewritepath-is-used
        public void Init(HttpApplication httpApp)
        {
            try
            {
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpInstrumentationModule.Init(): Invoked.");

                // This becomes necesary when Integrated Pipeline mode is configured
                // at runtime in Application_Start (because HttpRuntime.UsingIntegratedPipeline
                // is false during module Init() in both whole and integrated modes).
                if (_httpRuntimeInstrumentationEnabled == true)
                {
                    return;
                }
                // Settings must be loaded before the profiling check, which reads them.
                OboeInit.LoadSettings(scope, false, "");

                if (HttpModuleHelper.IsProfilingEnabled(scope) == false)
                {
                    scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROFILING_DISABLED,
                        "Profiling disabled; Not activating the HttpInstrumentationModule module.");
                    return;
                }

                // Check remote configuration parameters.
                // 1. Does remote config have profiling flag set to true?
                // 2. Is the App Pool running in integrated mode?
                //    If so, activate HttpRuntime Instrumentation instead.
                if (HttpRuntime.UsingIntegratedPipeline &&
                    OboeInit.ValvaVioHttpModuleEnabled == false)
                {
                    // Enable the Application_Start handler;
                    // this will later initialize HttpRuntime instrumentation at runtime,
                    // when App_Start handler is called.
                    _httpRuntimeInstrumentationEnabled = true;

                    // Force a reload of the settings.
                    OboeInit.ResetSettingsLoaded();

                    scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE,
                        "HttpInstrumentationModule.Init() Application Pool is using Integrated Mode");

                    return;
                }

                // Handlers are attached per HttpApplication instance, since ASP.NET calls Init
                // once for each pooled instance.
                httpApp.PreRequestHandlerExecute += this.OnPreRequestHandlerExecute;
                httpApp.BeginRequest += this.OnBeginRequest;
                httpApp.EndRequest += this.OnEndRequest;
                httpApp.Error += application_Error;

                // Initialization runs only after the handlers are attached, so a throw here is
                // caught below while the handlers stay attached.
                OboeInit.Init(scope, "IIS");
            }
            catch (Exception e)
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR, String.Format(
                    "HttpInstrumentationModule.Init(): Unexpected exception occurred {0}", e.Message));
                scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        }

        public void Dispose()
        {
        }

        public void OnBeginRequest(Object obj, EventArgs arguments)
        {
            try
            {
                // The hash code only pairs Begin and End log lines for the same context; it is not
                // a unique request id.
                scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "Begin:{0}", (HttpContext.Current != null) ? HttpContext.Current.GetHashCode().ToString() : "HttpContext.Current=NULL;");

                //Just to be safe
                if (HttpContext.Current == null)
                {
                    return;
                }

                // Code that runs on each HTTP request goes here
                HttpModuleHelper.BeginRequest(scope);
            }
            catch (Exception ex)
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, String.Format("HttpInstrumentationModule.OnBeginRequest(): exception {0} thrown", ex.Message));
                // May be too much to log in release, but helps visibility for now
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }

        public void OnEndRequest(Object obj, EventArgs arguments)
        {
            try
            {
                //Just to be safe
                if (HttpContext.Current == null)
                {
                    return;
                }

                scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "OnEndRequest {0}", HttpContext.Current.GetHashCode());

                // No exception is passed here; errors reach the helper separately through
                // application_Error.
                HttpModuleHelper.EndRequest(scope, null);
            }
            catch (Exception ex)
            {
                scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, "HttpInstrumentationModule.OnEndRequest(): exception {0} thrown", ex.Message);
                // May be too much to log in release, but helps visibility for now
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }

        //When an Exception object arrives at the module
        public void application_Error(Object sender, EventArgs e)
        {
            try
            {
                // HttpContext Output: Applications generally use the Response property of the Page object to output text to the browser.
                // However, if the text output is generated in a component such as an HTTP module, 
                // you can use the Response property of the HttpContext class instead.
                HttpContext ctx = HttpContext.Current;

                //Just to be safe
                //Don't think null happens, but IIS had no valid way of reproducing a minidump failure
                //Which caused the agent to stop running under IIS
                if (ctx == null)
                {
                    return;
                }

                // This runs inside the Error event, so any throw is caught below and logged as a
                // warning rather than raising a second error during error handling.
                HttpModuleHelper.ReportError(scope, ctx);
            }
            catch (Exception ex)
            {
                scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_PROLOGUE_ERROR, "HttpApplicationInstrumenter.OnError: Failed while attempting to initialize non-critical tasks. {0}", ex.Message);
                // May be too much to log in release, but helps visibility for now
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }
    }
}
