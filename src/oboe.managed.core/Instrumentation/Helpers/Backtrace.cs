using System.Collections.Generic;
using System.Diagnostics;

namespace ValvaVio.Instrumentation.Helpers
{
    public static class Backtrace
    {
        /// <summary>
        /// Adds the caller's stack trace as "Backtrace:..." to the event's key/value pairs,
        /// leaving out the given number of frames above this method.
        /// </summary>
        public static void SetBackTrace(List<string> kvs, int skipFrames)
        {
            kvs.Add("Backtrace:" + new StackTrace(skipFrames + 1, true).ToString());
        }
    }
}
