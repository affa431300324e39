/*
 * Returns a RealHandler when TraceManager is not in no-operation mode and a DummyHandler
 * otherwise, so callers get one instrumentation interface either way.
 */
using System.Reflection;
using ValvaVio.Instrumentation.Implementation.Handler;

namespace ValvaVio.Instrumentation.Handler
{
    internal class HandlerFactory
    {
        internal static IInstrumentationAPI CreateHandler(Assembly notUsed = null)
        {
            if (!TraceManager.NoOperationMode)
            {
                return new RealHandler();
            }

            return new DummyHandler();
        }

        readonly static TracingScope _scope = new TracingScope(typeof(HandlerFactory).FullName, TracingScope.EVENT_ID_TYPE_SCOPE_NOT_SET);
    }
}
