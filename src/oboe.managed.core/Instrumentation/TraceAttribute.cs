/*
 * Method attribute holding a layer name, with "Unspecified" used when the name is null or empty,
 * plus backtrace and return-value flags.
 */
using System;

namespace ValvaVio.Instrumentation
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class TraceAttribute : Attribute
    {
        public TraceAttribute(string layerName)
        {
            this.LayerName = string.IsNullOrEmpty(layerName) ? "Unspecified" : layerName;
        }
        public string LayerName { get; set; }
        public bool Backtrace { get; set; }
        public bool ReturnValue { get; set; }
    }
}
