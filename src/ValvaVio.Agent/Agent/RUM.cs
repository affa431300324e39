/*
 * Produces a URL-safe identifier for real user monitoring from the client id in tracelyzer.conf,
 * under the directory named by VALVAVIO_HOME_APM_DOTNET. The first GetRumId call runs Initialize
 * under a lock, which reads the id through GetClientId and hashes it through ClientIdToRUMId. The
 * result is cached in a static field for later calls. Read and format failures are traced and
 * yield an empty string.
 */
using System;
using System.Text;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Agent
{
    public class RUM
    {
        static TracingScope scope = new TracingScope("RUM", TracingScope.EVENT_ID_TYPE_RUM);
        /// <summary>
        /// Stays null when no client id is found, and becomes empty when the id fails the format
        /// check in ClientIdToRUMId.
        /// </summary>
        private static string rumId = null;
        private static bool rumInitialized = false;
        private static object lockObject = new object();

        static void Initialize()
        {
            string clientId = GetClientId();
            if (!String.IsNullOrEmpty(clientId))
            {
                rumId = ClientIdToRUMId(clientId);
            }
        }
        public static string ClientIdToRUMId(string clientId)
        {
            // Anchored only at the end with \Z, so any text may precede a GUID-shaped tail, and
            // letters match in either case.
            if (!Regex.IsMatch(clientId, "[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}\\Z", RegexOptions.IgnoreCase))
            { 
               return string.Empty;
            }
            try
            {
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                // Hashes the ASCII bytes of "RUM" followed by the id, so a given client id always
                // yields the same 28-character Base64 text before ToURLSafe rewrites it.
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(string.Format("RUM{0}", clientId))))
                    .ToURLSafe();
            }
            catch (Exception e)
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_CLIENT_ID_INVALID, String.Format("Failed to encode ClientID={0}. Error message={1}", clientId, e.Message));
                return string.Empty;
            }
        }
        public static string GetClientId()
        {
            string apmHomeDir = Environment.GetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET");
            if (string.IsNullOrEmpty(apmHomeDir))
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_SOLSARIX_HOME_REQUIRED, "VALVAVIO_HOME_APM_DOTNET environment variable is missing. RUM is disabled.");
                return System.String.Empty;
            }
            
            string tracelyzerConfigPath = Path.Combine(apmHomeDir, "tracelyzer.conf");
            try
            {
                // The true argument lets a byte order mark choose the encoding.
                using (var sr = new StreamReader(tracelyzerConfigPath, true))
                {
                    string line = "";
                    do
                    {
                        line = sr.ReadLine();
                        if (line != null)
                        {
                            string[] splits = line.Split('=');
                            // Keys are compared case-sensitively without trimming, lines holding
                            // more than one '=' are skipped, and the first match wins.
                            if (splits.Length == 2 && splits[0] == "clientid")
                            { 
                                return splits[1];
                            }
                        }
                    } while (line != null);
                }
            }
            catch (IOException e)
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_ACCESS_KEY_REQUIRED, String.Format("No access key found in {0} or Agent configuration, RUM is disabled. {1}", tracelyzerConfigPath, e.Message));
            }
            return System.String.Empty;
        }
        public static string GetRumId()
        {
            lock (lockObject)
            {
                if (!rumInitialized)
                {
                    Initialize();
                    // Set only after Initialize returns, so an exception from it leaves the flag
                    // false and the next call tries again.
                    rumInitialized = true;
                }
            }
            return rumId;
        }
    }
}
