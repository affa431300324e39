using System.Text.Json;

namespace ValvaVio.Tests
{
    /// <summary>
    /// Reads the collector file that the native stand-in appends to: one JSON line per event or metric.
    /// </summary>
    public static class Collector
    {
        public static string FilePath { get; set; }

        public static List<JsonElement> Lines()
        {
            return File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Select(line => JsonDocument.Parse(line).RootElement).ToList()
                : new List<JsonElement>();
        }

        /// <summary>
        /// The lines that match, once there are at least the given number of them: a server may write
        /// a request's last lines after its answer has left. Waits ten seconds at most.
        /// </summary>
        public static List<JsonElement> Lines(Func<JsonElement, bool> match, int atLeast)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
            {
                List<JsonElement> lines = Lines().Where(match).ToList();
                if (lines.Count >= atLeast || DateTime.UtcNow > until)
                {
                    return lines;
                }
            }
        }

        /// <summary>The events of the trace (task id) of the given X-Trace id, in order.</summary>
        public static List<JsonElement> Events(string xtraceId, int atLeast = 1)
        {
            return Lines(line => line.TryGetProperty("X-Trace", out var id) &&
                id.GetString().Substring(2, 40) == xtraceId.Substring(2, 40), atLeast);
        }

        /// <summary>The last metric whose property has the value.</summary>
        public static JsonElement Metric(string property, string value)
        {
            return Lines(line => line.TryGetProperty("Metric", out _) &&
                line.TryGetProperty(property, out var found) && found.GetString() == value, 1).Last();
        }

        public static string Op(JsonElement e) => e.GetProperty("X-Trace").GetString().Substring(42, 16);

        /// <summary>Each event's edge is the op id of the event before it.</summary>
        public static void AssertChained(List<JsonElement> events)
        {
            for (int i = 1; i < events.Count; i++)
            {
                JsonElement edge = events[i].GetProperty("Edge");
                string first = edge.ValueKind == JsonValueKind.Array ? edge[0].GetString() : edge.GetString();
                Assert.Equal(Op(events[i - 1]), first);
            }
        }
    }

    /// <summary>
    /// The agent's home folder: agent.config with the given settings and transaction rules.
    /// </summary>
    public static class Home
    {
        public static void WriteAgentConfig(string folder, string appSettings, string rules = "")
        {
            File.WriteAllText(System.IO.Path.Combine(folder, "agent.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""transactionSettings"" type=""System.Configuration.IgnoreSection"" />
  </configSections>
  <appSettings><add key=""LogLevel"" value=""Debug"" />{appSettings}</appSettings>{rules}
</configuration>");
        }
    }
}
