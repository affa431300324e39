/*
 * Sends HTTP requests to one shared example site with profiling on and checks the events and
 * metrics the agent wrote: entry and exit chaining, a continued incoming X-Trace, trigger-trace
 * options and a failing page. The constructor points the static Collector.FilePath at this site's
 * collector file, which is why tests in the assembly can't run in parallel. A second class starts
 * its own site with profiling off.
 */
using System.Net;
using System.Text.Json;
using static ValvaVio.Tests.Collector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests
{
    /// <summary>
    /// Requests through HttpInstrumentationModule in the example site.
    /// </summary>
    public class ModuleTests : IClassFixture<ModuleTests.TracedSite>
    {
        /// <summary>
        /// Started once and shared by every test of ModuleTests through IClassFixture; xUnit
        /// disposes it after the class's last test.
        /// </summary>
        public class TracedSite : Site
        {
            public TracedSite() : base("<add key=\"ProfilingEnabled\" value=\"true\" />")
            {
            }
        }

        private readonly Site site;

        public ModuleTests(TracedSite site)
        {
            this.site = site;
            FilePath = site.CollectorPath;
        }

        private static string Get(JsonElement e, string key) => e.GetProperty(key).GetString();

        [Fact]
        public void RequestIsTracedWithItsHttpKeysAndReportsTheInboundMetric()
        {
            var response = site.Get("/orders/show");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string xtrace = response.Headers.GetValues("X-Trace").Single();

            // Waits up to ten seconds for two lines with the response's task id, because the exit
            // line may be written after the answer has left.
            var events = Events(xtrace, 2);
            Assert.Equal(new[] { "entry", "exit" }, events.Select(e => Get(e, "Label")));
            Assert.All(events, e => Assert.Equal("IIS", Get(e, "Layer")));
            AssertChained(events);
            Assert.Equal("/orders/show", Get(events[0], "Request-Orig-URI"));
            var exit = events[1];
            Assert.Equal(xtrace, Get(exit, "X-Trace"));
            Assert.Equal(("127.0.0.1", "GET", "200", "http", "Orders.show"),
                (Get(exit, "HTTP-Host"), Get(exit, "Method"), Get(exit, "Status"), Get(exit, "Proto"), Get(exit, "TransactionName")));
            Assert.EndsWith("/orders/show", Get(exit, "URL"));
            // Status is stored as a JSON number, so its raw text is compared; GetString would
            // throw on it.
            Assert.Equal("200", Metric("TransactionName", "Orders.show").GetProperty("Status").GetRawText());
        }

        [Fact]
        public void IncomingXTraceIsContinued()
        {
            // Builds a 60-character id: two leading characters, a 40-character task id (a new GUID
            // plus eight zeros), the 16-character op id that Op reads at offset 42, and two
            // trailing characters.
            string incoming = "2B" + Guid.NewGuid().ToString("N").ToUpper() + "00000000" + "1234567890ABCDEF" + "01";
            var response = site.Get("/Default.aspx", "X-Trace", incoming);

            // Only the task id is compared, since the response carries its own op id.
            Assert.Equal(incoming.Substring(2, 40), response.Headers.GetValues("X-Trace").Single().Substring(2, 40));
            // The entry's Edge must be the incoming op id, so the site's trace continues from the
            // caller's event.
            Assert.Equal("1234567890ABCDEF", Get(Events(incoming, 2)[0], "Edge"));
        }

        [Fact]
        public void TriggerTraceRequestGetsTheOptionsResponse()
        {
            var response = site.Get("/Default.aspx", "X-Trace-Options", "trigger-trace;custom-team=web;foo=bar");

            // foo is not a known option, so it comes back as ignored, while custom-team is kept
            // and shows up on the entry event.
            Assert.Equal("trigger-trace=ok;ignored=foo", response.Headers.GetValues("X-Trace-Options-Response").Single());
            var entry = Events(response.Headers.GetValues("X-Trace").Single())[0];
            Assert.Equal(("true", "web"), (Get(entry, "TriggeredTrace"), Get(entry, "custom-team")));
        }

        [Fact]
        public void PageThatThrowsGivesAnErrorEventAndAMetricWithTheError()
        {
            var response = site.Get("/Fail.aspx");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);

            // The entry line is found by its URI, and its X-Trace then selects the trace; Last
            // takes the newest match if the page was requested before.
            var entry = Lines(e => e.TryGetProperty("Request-Orig-URI", out var uri) && uri.GetString() == "/Fail.aspx", 1).Last();
            // Three lines are awaited so the error event is present before Single requires exactly
            // one.
            var error = Events(Get(entry, "X-Trace"), 3).Single(e => Get(e, "Label") == "error");
            Assert.Equal(("System.InvalidOperationException", "example page failure"), (Get(error, "ErrorClass"), Get(error, "ErrorMsg")));
            Assert.True(Metric("TransactionName", "/Fail.aspx").GetProperty("HasError").GetBoolean());
        }
    }

    public class ProfilingDisabledTests
    {
        [Fact]
        public void WithProfilingDisabledTheModuleAttachesNothing()
        {
            using (var site = new Site("<add key=\"ProfilingEnabled\" value=\"false\" />"))
            {
                var response = site.Get("/orders/show");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.False(response.Headers.Contains("X-Trace"));
                // The collector file must not even exist, so the module wrote no event or metric.
                Assert.False(File.Exists(site.CollectorPath));
            }
        }
    }
}
