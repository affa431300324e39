/*
 * Marks a method, at most once, with a layer name and two boolean switches that default to false.
 */
namespace ValvaVio.Instrumentation
{
    using System;
    using System.Runtime.CompilerServices;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class TraceAttribute : Attribute
    {
        public TraceAttribute(string layerName)
        {
            // A null or empty name is stored as "Unspecified"; the public setter below does not
            // apply this substitution.
            this.LayerName = string.IsNullOrEmpty(layerName) ? "Unspecified" : layerName;
        }

        public string LayerName { get; set; }

        public bool Backtrace { get; set; }

        public bool ReturnValue { get; set; }
    }
}
