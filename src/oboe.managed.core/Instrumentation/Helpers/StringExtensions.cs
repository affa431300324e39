namespace ValvaVio.Instrumentation.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// Makes a base64 string safe in a URL: '+' becomes '-', '/' becomes '_', and the '='
        /// padding is dropped.
        /// </summary>
        public static string ToURLSafe(this string base64)
        {
            return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}
