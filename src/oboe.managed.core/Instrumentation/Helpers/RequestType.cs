/*
 * Marks a request as normal or trigger-traced; the integer values are compared with
 * RequestProvisioned.
 */
using ValvaVio.Agent;
using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation.Helpers
{
    public enum RequestType
    {
        Normal = 0,
        /// <summary>
        /// Chosen when the X-Trace-Options header carries the trigger-trace flag.
        /// </summary>
        Trigger = 1
    }
}
