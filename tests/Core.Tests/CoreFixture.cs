using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Json;
using ValvaVio.Instrumentation.Internal;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// The agent's home folder, service key and collector file, set before the core's static state
    /// is first touched.
    /// </summary>
    internal static class CoreFixture
    {
        public const string Rules = @"
  <transactionSettings>
    <transaction type=""Url"" regex=""/untraced/"" tracing=""false"" />
    <transaction type=""Url"" extensionList="".png"" tracing=""false"" />
    <transaction type=""TransactionName"" regex=""^Quiet\."" metricsEnabled=""false"" />
  </transactionSettings>";

        public static string CollectorPath { get; private set; }

        [ModuleInitializer]
        internal static void SetUp()
        {
            string root = Directory.CreateTempSubdirectory("valvavio-core-tests").FullName;
            CollectorPath = Path.Combine(root, "collector.json");
            Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET",
                WriteHome("<add key=\"TracingMode\" value=\"Enabled\" /><add key=\"SampleRate\" value=\"1000000\" />", Rules));
            Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", "test-token:Core Tests");
            Environment.SetEnvironmentVariable("VALVAVIO_REPORTER", "file");
            Environment.SetEnvironmentVariable("VALVAVIO_COLLECTOR", CollectorPath);
        }

        public static string WriteHome(string appSettings, string rules = "")
        {
            string home = Directory.CreateTempSubdirectory("home").FullName;
            File.WriteAllText(Path.Combine(home, "agent.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""transactionSettings"" type=""System.Configuration.IgnoreSection"" />
  </configSections>
  <appSettings><add key=""LogLevel"" value=""Debug"" />{appSettings}</appSettings>{rules}
</configuration>");
            return home;
        }

        public static List<JsonElement> Lines()
        {
            return File.ReadAllLines(CollectorPath).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        }

        /// <summary>The events of the trace (task id) of the given X-Trace id, in order.</summary>
        public static List<JsonElement> Events(string xtraceId)
        {
            return Lines().Where(line => line.TryGetProperty("X-Trace", out var id) &&
                id.GetString().Substring(2, 40) == xtraceId.Substring(2, 40)).ToList();
        }

        public static JsonElement Metric(string property, string value)
        {
            return Lines().Last(line => line.TryGetProperty("Metric", out _) &&
                line.TryGetProperty(property, out var found) && found.GetString() == value);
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
                var context = new AssemblyLoadContext("fresh core " + Guid.NewGuid());
                action(context.LoadFromAssemblyPath(typeof(OboeInit).Assembly.Location));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET", home);
                Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", key);
            }
        }

        public static object Call(Assembly core, string type, string member, params object[] arguments)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            MethodInfo method = core.GetType(type, true).GetMethod(member, flags);
            return method != null ? method.Invoke(null, arguments) : core.GetType(type).GetProperty(member, flags).GetValue(null);
        }
    }
}
