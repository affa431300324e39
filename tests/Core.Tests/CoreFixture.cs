/*
 * Sets up what the core reads when it starts: a temporary home with agent.config and transaction
 * rules, a service key, a file reporter, and a collector file shared with the Collector helpers.
 * InFreshCore loads a second copy of the core under other settings. Call reaches that copy's
 * static members by reflection, because its types are not this context's types.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using ValvaVio.Instrumentation.Internal;
using ValvaVio.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// The agent's home folder, service key and collector file, set before the core's static state
    /// is first touched.
    /// </summary>
    internal static class CoreFixture
    {
        /// <summary>
        /// Used by DecisionTests: URLs matching /untraced/ or ending in .png are not traced, and
        /// transaction names starting with Quiet. get no metrics.
        /// </summary>
        public const string Rules = @"
  <transactionSettings>
    <transaction type=""Url"" regex=""/untraced/"" tracing=""false"" />
    <transaction type=""Url"" extensionList="".png"" tracing=""false"" />
    <transaction type=""TransactionName"" regex=""^Quiet\."" metricsEnabled=""false"" />
  </transactionSettings>";

        /// <summary>
        /// Runs when the test assembly loads, before any test class's static constructor, so the
        /// core's first read of these variables sees them.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUp()
        {
            string root = Directory.CreateTempSubdirectory("valvavio-core-tests").FullName;
            Collector.FilePath = Path.Combine(root, "collector.json");
            Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET",
                WriteHome("<add key=\"TracingMode\" value=\"Enabled\" /><add key=\"SampleRate\" value=\"1000000\" />", Rules));
            Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", "test-token:Core Tests");
            Environment.SetEnvironmentVariable("VALVAVIO_REPORTER", "file");
            Environment.SetEnvironmentVariable("VALVAVIO_COLLECTOR", Collector.FilePath);
        }

        public static string WriteHome(string appSettings, string rules = "")
        {
            string home = Directory.CreateTempSubdirectory("home").FullName;
            Home.WriteAgentConfig(home, appSettings, rules);
            return home;
        }

        /// <summary>
        /// Loads another copy of the core, with its own static state, from a home folder with the
        /// given settings and runs the action with it. The native library stays the one of the process.
        /// </summary>
        public static void InFreshCore(string appSettings, string serviceKey, Action<Assembly> action)
        {
            string home = Environment.GetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET");
            string key = Environment.GetEnvironmentVariable("VALVAVIO_SERVICE_KEY");
            try
            {
                Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET", WriteHome(appSettings));
                Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", serviceKey);
                // A new load context gives the core's types and static fields their own copies, so
                // the settings read at its startup come from the swapped variables.
                var context = new AssemblyLoadContext("fresh core " + Guid.NewGuid());
                action(context.LoadFromAssemblyPath(typeof(OboeInit).Assembly.Location));
            }
            finally
            {
                // The variables are restored even when the action's assertions fail, so later
                // tests see the original home and key.
                Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET", home);
                Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", key);
            }
        }

        public static object Call(Assembly core, string type, string member, params object[] arguments)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            MethodInfo method = core.GetType(type, true).GetMethod(member, flags);
            // If a static method with this name exists it is invoked; otherwise the member is read
            // as a static property, as NoOperationMode is. An overloaded method name makes
            // GetMethod throw.
            return method != null ? method.Invoke(null, arguments) : core.GetType(type).GetProperty(member, flags).GetValue(null);
        }
    }
}
