using System;

namespace ValvaVio.Instrumentation.Helpers
{
    public static class HttpEntryHelper
    {
        /// <summary>
        /// The port a request uses when its url names none: "80" for http, "443" for https, else
        /// empty.
        /// </summary>
        public static string DefaultPort(string scheme)
        {
            if (string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                return "443";
            }
            return string.Equals(scheme, "http", StringComparison.OrdinalIgnoreCase) ? "80" : string.Empty;
        }
    }
}
