using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Managed tracing context kept in AsyncLocal storage, so the trace context follows a request
    /// across awaits and tasks instead of staying on one thread.
    /// </summary>
    public class OboeManaged : AbstractOboeManaged, IOboeManaged
    {
        public OboeManaged() : base()
        {
            // Every context get and set in this class goes through this AsyncLocal-backed object.
            _oboeManagedContext = new OboeManagedContextAsyncLocalContext();
        }

        #region Implementation
        /// <summary>
        /// Gets the current OboeManagedContext<see cref="IOboeManagedContext"/>. When using AsyncContext - this call will account for the task Id of the thread and flow the tracecontext across the tasks.
        /// </summary>
        /// <returns></returns>
        public override XTraceContext GetContext()
        {
            return OboeManagedContext.XTraceContext;
        }

        ///  Sets the managed tracing context
        public override bool SetContext(XTraceContext context)
        {
            OboeManagedContext.XTraceContext = context;
            return true;
        }

        ///   Destroys the tracing context being used - prevents the resources leaks
        public override bool DestroyContext(bool endTrace = false, bool asyncEnd = false)
        {
            // With endTrace set, only the unmanaged context is destroyed and the managed state
            // here is left untouched.
            if (endTrace)
                return DestroyUnmanagedContext();

            // RootSpanEnabled is always true for the AsyncLocal context, so this block always runs
            // with it.
            if (OboeManagedContext.RootSpanEnabled)
            {
                // While root spans are still open the context is kept; it is torn down only once
                // the count is back to zero.
                if (OboeManagedContext.RootSpanCount != 0)
                    return true;

                // Redundant with the check above but keeps the reset explicit alongside the exit
                // id and trace id map.
                OboeManagedContext.RootSpanCount = 0;
                OboeManagedContext.RootSpanExitId = null;
                ScopeHelper.ClearTraceIdMap();
            }

            // Clearing the value only affects this async flow and the ones it flows into later;
            // tasks already started keep their copy.
            OboeManagedContext.XTraceContext = null;
            return true;
        }

        protected override bool UpdateUnmanagedContext()
        {
            return SetUnmanagedContext(XTraceContext.Current);
        }

        protected override bool UpdateManagedContext()
        {
            string xTraceId, edgeId;
            // The managed context is rebuilt from the unmanaged ids; on failure the current
            // managed context is left as it was.
            if (!GetUnmanagedContext(out xTraceId, out edgeId))
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_METHOD_TRACE, "OboeManaged.Instance.UpdateManagedContext unable to get unmanaged context for updating managed context");
                return false;
            }

            OboeManagedContext.XTraceContext = new XTraceContext(xTraceId, edgeId);
            return true;
        }

        protected override void SetOboeManageContext()
        {
            // this is the point at which a managed implimentation would change the context if the tracing environment changes
            // for instance based on the framework, async handling, etc...
        }
        #endregion

        // just a place to do the loading of the oboe library without affecting other code
        #region Static

        static OboeManaged()
        {
            try
            { 
                 // do not execute for x86/amd64 .net core - only .net core from anycpu package
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // get the folder that's currently executing
                    string assemblyFolder = Path.GetDirectoryName(new Uri(typeof(OboeManaged).Assembly.CodeBase).LocalPath);
                    // Read before the change so the native folders are appended after the existing
                    // PATH entries.
                    string path = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
                    // Pointer size picks the native folder: 8 bytes gives win-x64, 4 bytes gives
                    // win-x86.
                    bool is64BitProcess = IntPtr.Size == 8;
                    string subPathToValvaVioLibs = Path.Combine("runtimes", is64BitProcess ? "win-x64" : "win-x86", "native");
                    // Build output folder two levels above the assembly, e.g.
                    // bin/Debug/../../build/runtimes/win-x64/native.
                    string subPathToBuildLibs = Path.Combine(assemblyFolder, "..", "..", "build", subPathToValvaVioLibs);
                    string subPathToBinLibs = Path.Combine(assemblyFolder, subPathToValvaVioLibs);

                    // look in build output binaries first, then the binaries embedded in the apm assembly
                    Environment.SetEnvironmentVariable("PATH", path + ";" + subPathToBuildLibs + ";" + subPathToBinLibs + ";", EnvironmentVariableTarget.Process);
                    // The file name is fixed; a library with another name is not loaded by this
                    // code.
                    string oboe_name = "oboe_4_0_0.dll";
                    var dllPath = Path.Combine(subPathToBuildLibs, oboe_name);
                    // Only a missing build copy skips loading entirely; the bin copy is tried only
                    // when the build copy exists but fails to load.
                    if (File.Exists(dllPath))
                    {
                        IntPtr oboeInstance = LoadLibrary(dllPath);
                        // LoadLibrary returns IntPtr.Zero on failure, which triggers the fallback
                        // to the bin folder.
                        if (oboeInstance == IntPtr.Zero)
                        {
                            //perhaps this is a nuget build rather than one from our agent - using embedded dlls
                            dllPath = Path.Combine(subPathToBinLibs, oboe_name);
                            if (File.Exists(dllPath))
                            {
                                LoadLibrary(dllPath);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a failed native load never makes the type
                // initializer throw.
                Scope.TraceFormat(TracingScope.LogLevel.Error, 0, "issue loading unmanaged assemblies: {0}", ex.Message);
                Scope.TraceFormat(TracingScope.LogLevel.Error, 0, "issue loading unmanaged assemblies: stack trace: {0}", ex.StackTrace);
            }
        }

        #endregion

    }

    // OboeManagedAsyncLocalContext
    // allows separate contexts across threads in the case of await/async usage
    // when this class is not being used (which is default) all threads use the OboeManagedContext context per thread
    public class OboeManagedContextAsyncLocalContext : IOboeManagedContext
    {
        /// <summary>
        /// Each AsyncLocal value is copied into child tasks and awaits, and writes made in a child
        /// do not flow back to the caller.
        /// </summary>
        AsyncLocal<XTraceContext> _xTraceContext = new AsyncLocal<XTraceContext>();
        AsyncLocal<string> _rootSpanExitId = new AsyncLocal<string>();
        AsyncLocal<int> _rootSpanCount = new AsyncLocal<int>();
        AsyncLocal<string> _customServiceName = new AsyncLocal<string>();
        AsyncLocal<Guid?> _aoTraceId = new AsyncLocal<Guid?>();

        // asynccontext stuff
        AsyncLocal<string> _asyncContext = new AsyncLocal<string>();
        AsyncLocal<string> _asyncEndContext = new AsyncLocal<string>();

        // timers used for calculating tracing time to adjust time on the spans to subtract out tracing time
        AsyncLocal<Nullable<DateTime>> _traceStartRequest = new AsyncLocal<Nullable<DateTime>>();
        AsyncLocal<Nullable<DateTime>> _traceEndRequest = new AsyncLocal<Nullable<DateTime>>();

        AsyncLocal<int?> _asyncTaskContext = new AsyncLocal<int?>();

        public bool AsyncContextEnabled
        {
            get { return true; }
        } // no setter 

        private bool SetTaskRunning()
        {
            // Outside a running task there is no id, so nothing is stored and callers get false or
            // an empty string.
            if (!Task.CurrentId.HasValue)
                return false;

            _asyncTaskContext.Value = Task.CurrentId;

            return true;
        }

        /// <summary>
        /// This method is used by the OboeManaged context as well. There can be two points at which the agent requests the context value.
        /// The first if AsyncContext is being used and the second is for reporting the Roles/Version etc.
        /// </summary>
        /// <returns></returns>
        public bool CheckAsyncTaskContext()
        {
            // A task id stored earlier in this flow counts even when running on a different task
            // now.
            if (_asyncTaskContext.Value != null)
                return true;

            return SetTaskRunning();
        }

        public string GetAsyncTaskContext()
        {
            if (!SetTaskRunning())
                return string.Empty;

            return _asyncTaskContext.Value.ToString();
        }

        /// <summary>
        /// RootSpanCount, RootSpanExitId and the async contexts are not reset here.
        /// </summary>
        public void ClearContext()
        {
            //When running tests asynclocalcontext needs to be reset or it tracks to within the next test since tests may use the same managed thread but not AsyncContext
            _xTraceContext.Value = null;
            _customServiceName.Value = null;
            _aoTraceId.Value = null;
            _traceEndRequest.Value = null;
            _traceStartRequest.Value = null;
        }

        public bool RootSpanEnabled
        {
            get { return true; }
        } // no setter  

        public string RootSpanExitId
        {
            get => _rootSpanExitId.Value;
            set => _rootSpanExitId.Value = value;
        }

        public int RootSpanCount
        {
            get => _rootSpanCount.Value;
            set => _rootSpanCount.Value = value;
        }

        public bool IsTracing
        {
            // False both when no context is set and when a context exists that is not tracing,
            // such as one holding only a non-trace id.
            get => _xTraceContext.Value != null && _xTraceContext.Value.IsTracing;
        }

        public XTraceContext XTraceContext
        {
            get => _xTraceContext.Value;
            set => _xTraceContext.Value = value;
        }

        public string GetXtraceId()
        {
            if (_xTraceContext.Value != null)
                return _xTraceContext.Value.XTraceId;

            return string.Empty; // return empty string i.e. no root trace id has been created;
        }

        public string GetXtraceEdgeId()
        {
            if (_xTraceContext.Value != null)
                return _xTraceContext.Value.EdgeId;

            return string.Empty; // return empty string i.e. no root trace id has been created;
        }

        public void SetTraceEdgeId(string edgeId)
        {
        }

        public void SetNonTraceContext(string nonTraceId)
        {
            // Cleared first so a null or empty id leaves no context at all.
            _xTraceContext.Value = null;
            if (!string.IsNullOrEmpty(nonTraceId))
                _xTraceContext.Value = new XTraceContext(nonTraceId);
        }

        public string GetNonTraceContext()
        {
            if (_xTraceContext.Value == null)
                return string.Empty;
            return _xTraceContext.Value.NonTraceId;
        }

        public Guid? GetAoTraceId()
        { 
            if (_aoTraceId.Value == null)
                return null;

            return _aoTraceId.Value;
        }

        public void SetAoTraceId(Guid? aoTraceId)
        {
            if (aoTraceId.HasValue)
            {
                _aoTraceId.Value = aoTraceId;
                return;
            }

            _aoTraceId.Value = null;
        }

        public string GetCustomServiceName()
        {
            if (_customServiceName.Value == null)
                return string.Empty;
            return _customServiceName.Value;
        }

        public void SetCustomServiceName(string customServiceName)
        {
            // Stored as empty for null input, so the getter returns an empty string rather than
            // null.
            _customServiceName.Value = string.Empty;
            if (!string.IsNullOrEmpty(customServiceName))
                _customServiceName.Value = customServiceName;
        }

        public string GetAsyncContext()
        {
            if (_asyncContext.Value == null)
                return string.Empty;
            return _asyncContext.Value;
        }

        public void PersistAsync(string xTraceId)
        {
            // Null or empty input is stored as an empty string, which GetAsyncContext returns
            // unchanged.
            _asyncContext.Value = string.Empty;
            if (!string.IsNullOrEmpty(xTraceId))
                _asyncContext.Value = xTraceId;
        }

        public string GetAsyncEndContext()
        {
            if (_asyncEndContext.Value == null)
                return string.Empty;

            return _asyncEndContext.Value;
        }

        public void PersistAsyncEnd(string xTraceId)
        {
            _asyncEndContext.Value = string.Empty;
            if (!string.IsNullOrEmpty(xTraceId))
                _asyncEndContext.Value = xTraceId;
        }


        public Nullable<DateTime> GetTraceStartRequest()
        {
            return _traceStartRequest.Value;
        }

        public void PersistTraceStartRequest(Nullable<DateTime> startTime)
        {
            _traceStartRequest.Value = startTime;
        }


        public Nullable<DateTime> GetTraceEndRequest()
        {
            return _traceEndRequest.Value;
        }

        public void PersistTraceEndRequest(Nullable<DateTime> endTime)
        {
            _traceEndRequest.Value = endTime;
        }
    }
}
