/*
 * Contract for a trace event: collect info and a backtrace flag, then Report.
 */
using System.Collections.Generic;

namespace ValvaVio.Instrumentation
{
    public interface ITraceEvent
    {
        void AddInfo(string key, object value);
        void AddInfo(IDictionary<string, object> eventInfo);
        void AddBackTrace();
        void Report();
    }
}
