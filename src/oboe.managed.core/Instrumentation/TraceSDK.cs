/*
 * Loads the trace handler the first time TraceSDK is used, unless TraceManager reports no-op mode.
 */
using System;
using System.Reflection;
using ValvaVio.Instrumentation.Handler;
using ValvaVio.Instrumentation.Internals;

namespace ValvaVio.Instrumentation
{
    public class TraceSDK : Trace
    {

        static TraceSDK()
        {
            if (TraceManager.NoOperationMode)
            {
                return;
            }

            var localHandlerVersion = new Version("4.1.1.0");
            var minimumHandlerVersion = new Version("3.0.0.0");
            Assembly oboeAssembly = ExternalHelper.GetOboeManageAssembly();
            TraceBase.LoadHandler(localHandlerVersion, minimumHandlerVersion, oboeAssembly);
        }

        /// <summary>
        /// The body is empty, so calling this only forces the static constructor, and with it the
        /// handler load, to run.
        /// </summary>
        public static void LoadSDK()
        {

        }
    }
}
