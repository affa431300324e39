/*
 * Builds the handler TraceBase uses. Given an agent assembly, it loads RealHandler by name,
 * creates it and wraps it in a proxy typed as IInstrumentationAPI. Otherwise it returns
 * DummyHandler.
 */
using System;
using System.Reflection;
using ValvaVio.Instrumentation.Handler;

namespace ValvaVio.Instrumentation.Internals
{
    internal class HandlerFactory
    {
        internal static IInstrumentationAPI CreateHandler(Assembly oboe = null)
        {
            if (oboe != null)
            {
                try
                {
                    var realHandlerType = oboe.GetType("ValvaVio.Instrumentation.Implementation.Handler.RealHandler", true);
                    var realHandlerInstance = Activator.CreateInstance(realHandlerType);
                    var proxy = ProxyGenerator.CreateProxy<IInstrumentationAPI>(realHandlerInstance);
                    // ProxyGenerator returns null when the handler lacks a matching public method
                    // for some interface member, and a missing type throws. Both cases fall
                    // through to DummyHandler.
                    if (proxy != null)
                        return proxy;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

            }
            return new DummyHandler();
        }
    }
}
