using System;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Thread-Static TraceContext storing state about the running trace in the
    /// current thread.
    /// </summary>
    public interface IOboeManagedContext
    {
        /// <summary>
        /// Async helpers read context that PersistAsync and PersistAsyncEnd stored earlier.
        /// </summary>
        bool CheckAsyncTaskContext();

        string GetAsyncTaskContext();

        // Uses Thread-Local Storage to store the task/thread context while
        // tracelyzing (start/stop/trace). This context can be transfered to
        // another thread using a special channel like HTTP.

        // For .NET the TaskStart/TaskEnd mecahanism is replaced by implementing
        // CLR CallContext and wrapping task with CallContext, so that before
        // processing task is run we populate context with previously stored
        // value and store new one before the task has completed its processing.

        bool AsyncContextEnabled { get; }

        bool RootSpanEnabled { get; }

        /// <summary>
        /// The root span count and exit id are kept with the context so nested entries can find the
        /// outermost span.
        /// </summary>
        string RootSpanExitId { get; set; }

        int RootSpanCount { get; set; }

        bool IsTracing { get; }

        XTraceContext XTraceContext { get; set; }

        void ClearContext();

        string GetXtraceId();

        string GetXtraceEdgeId();

        void SetTraceEdgeId(string edgeId);

        /// <summary>
        /// Holds the X-Trace ID of an unsampled request, so that the ID can be propagated without
        /// tracing.
        /// </summary>
        void SetNonTraceContext(string nonTraceId);

        string GetNonTraceContext();

        void SetCustomServiceName(string customServiceName);
        
        string GetCustomServiceName();

        /// <summary>
        /// A null value clears the id. The AoTraceId identifies a request independently of its
        /// X-Trace ID.
        /// </summary>
        void SetAoTraceId(Guid? aoTraceId);

        Guid? GetAoTraceId();

        string GetAsyncContext();

        void PersistAsync(string xTraceId);

        string GetAsyncEndContext();

        void PersistAsyncEnd(string xTraceId);

        DateTime? GetTraceStartRequest();

        void PersistTraceStartRequest(DateTime? startTime);

        DateTime? GetTraceEndRequest();

        void PersistTraceEndRequest(DateTime? endTime);
    }
}
