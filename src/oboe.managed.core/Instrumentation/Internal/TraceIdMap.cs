using System;
using System.Collections.Concurrent;

namespace ValvaVio.Instrumentation.Internal
{
    /// <summary>
    /// Per-request values (such as the custom transaction name) kept under the request's AoTraceId.
    /// Safe to use from several threads.
    /// </summary>
    public static class TraceIdMap
    {
        private static readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, string>> _map =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<string, string>>();

        public static bool TryFind(Guid aoTraceId, string key, out string value)
        {
            value = null;
            return _map.TryGetValue(aoTraceId, out var values) && values.TryGetValue(key, out value);
        }

        public static bool TryAddorUpdate(Guid aoTraceId, string key, string value)
        {
            _map.GetOrAdd(aoTraceId, id => new ConcurrentDictionary<string, string>())[key] = value;
            return true;
        }

        /// <summary>
        /// Drops every value of the request; a null id removes nothing.
        /// </summary>
        public static bool TryRemove(Guid? aoTraceId)
        {
            return aoTraceId.HasValue && _map.TryRemove(aoTraceId.Value, out _);
        }
    }
}
