using ValvaVio.Instrumentation.Internal;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// This was created to abstract internals that weren't exposed to the client through the .config files/system.
    /// 
    /// </summary>
    public class ScopeHelper
    {
        /// <summary>
        /// TraceID Map object to clear in certain scenarios
        /// </summary>
        public static void ClearTraceIdMap() {
            TraceIdMap.TryRemove(((OboeManaged)AbstractOboeManaged.Instance).AoTraceId);
        }
    }
}
