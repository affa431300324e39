/*
 * Exercises the SDK's public Trace and TraceContext calls and checks what the core writes to the
 * collector. Tests build traces by hand, continue an incoming X-Trace, pass a context to a flow
 * that does not inherit it, and send metrics. One test runs a Kestrel app through
 * SdkFixture.StartApp and follows each request's X-Trace header to its recorded events and HTTP
 * span metric. A separate test, tagged NoOperationMode and run in its own setup, checks that every
 * call still returns a default value and that the app still answers when no core is loaded.
 */
using System.Net.Http;
using System.Text.Json;
using ValvaVio.Instrumentation;
using static ValvaVio.Tests.Collector;

namespace Sdk.Tests
{
    /// <summary>
    /// The SDK through its public API, with the core that it loads from the home folder.
    /// </summary>
    public class SdkTests
    {
        /// <summary>
        /// Same layout as in the core tests: "2B", 32 hex digits of a Guid, eight zeros, the fixed
        /// op id "1234567890ABCDEF" and two flag characters, with "01" for a traced id.
        /// </summary>
        private static string Id(string flags) => "2B" + Guid.NewGuid().ToString("N").ToUpper() + "00000000" + "1234567890ABCDEF" + flags;

        /// <summary>
        /// Lists the Label of each event in the order the collector returns them.
        /// </summary>
        private static List<string> Labels(List<JsonElement> events) => events.Select(e => e.GetProperty("Label").GetString()).ToList();

        [Fact]
        public void TraceByHandLandsInTheCollectorWithItsEdges()
        {
            Trace.StartTrace("sdk-job").Report();
            var entry = Trace.CreateEntryEvent("sdk-step");
            entry.AddInfo("Step", "load");
            entry.AddBackTrace();
            entry.Report();
            var info = Trace.CreateInfoEvent("sdk-step");
            info.AddInfo(new Dictionary<string, object> { { "Rows", 2 } });
            info.Report();
            Trace.CreateExitEvent("sdk-step").Report();
            // The id returned on ending is the one carried by the final exit event.
            string traceId = Trace.EndTrace("sdk-job").ReportAndReturnTraceId();

            var events = Events(traceId);
            Assert.Equal(new[] { "entry", "entry", "info", "exit", "exit" }, Labels(events));
            AssertChained(events);
            Assert.Equal("load", events[1].GetProperty("Step").GetString());
            Assert.Contains(nameof(TraceByHandLandsInTheCollectorWithItsEdges), events[1].GetProperty("Backtrace").GetString());
            Assert.Equal("2", events[2].GetProperty("Rows").GetString());
            Assert.Equal(traceId, events[4].GetProperty("X-Trace").GetString());
            // Once the trace has ended, no trace id is current.
            Assert.Equal(string.Empty, Trace.GetCurrentTraceId());
        }

        [Fact]
        public void TransactionNameNamesTheHttpSpanMetricOfAnHttpService()
        {
            Trace.StartTrace("sdk-http", "http://localhost/sdk/orders/3").Report();
            Assert.True(Trace.SetTransactionName("Sdk.Orders"));
            // The transaction name set during the trace names the HTTP span metric, which also
            // records the status and method passed here.
            string traceId = Trace.EndTraceHttpService("sdk-http", "PUT", 201, "http://localhost/sdk/orders/3").ReportAndReturnTraceId();

            var metric = Metric("TransactionName", "Sdk.Orders");
            Assert.Equal((201, "PUT"), (metric.GetProperty("Status").GetInt32(), metric.GetProperty("Method").GetString()));
            Assert.Equal("Sdk.Orders", Events(traceId).Last().GetProperty("TransactionName").GetString());
        }

        [Fact]
        public void ContinueTraceGoesOnFromTheIncomingXTrace()
        {
            string incoming = Id("01");
            Trace.ContinueTrace("sdk-continue", incoming).Report();
            string traceId = Trace.EndTrace("sdk-continue").ReportAndReturnTraceId();

            // The trace keeps the task part of the incoming id, characters 2 to 41.
            Assert.Equal(incoming.Substring(2, 40), traceId.Substring(2, 40));
            // The first event's Edge points back to the incoming op id.
            Assert.Equal("1234567890ABCDEF", Events(incoming)[0].GetProperty("Edge").GetString());
        }

        [Fact]
        public void ReportExceptionWritesAnErrorEvent()
        {
            Trace.StartTrace("sdk-error").Report();
            Trace.ReportException(new TimeoutException("too slow"));
            // Index 1 is the event right after the root entry.
            var error = Events(Trace.EndTrace("sdk-error").ReportAndReturnTraceId())[1];

            Assert.Equal("error", error.GetProperty("Label").GetString());
            Assert.Equal(("System.TimeoutException", "too slow"), (error.GetProperty("ErrorClass").GetString(), error.GetProperty("ErrorMsg").GetString()));
        }

        [Fact]
        public async Task ContextPassedToAnotherFlowContinuesTheTraceAndItsExitIsJoinedByAnEdge()
        {
            Trace.StartTrace("sdk-context").Report();
            TraceContext context = TraceContext.GetCurrent();
            // Kept so the worker can check that it picked up the same trace, and so the assertions
            // can find its op id at characters 42 to 57.
            string forkId = Trace.GetCurrentTraceId();

            Task<string> worker;
            // With flow suppressed, Task.Run does not carry the ambient context, so the worker
            // starts with none. The using block has to end before the await, because flow
            // suppression must be undone on the thread that started it.
            using (ExecutionContext.SuppressFlow())
            {
                worker = Task.Run(() =>
                {
                    Assert.Null(TraceContext.GetCurrent());
                    // Installs the captured context in the worker, which then adds its own entry
                    // and exit events to the trace.
                    context.SetAsCurrent();
                    Assert.Equal(forkId, Trace.GetCurrentTraceId());
                    Trace.CreateEntryEvent("sdk-worker").Report();
                    Trace.CreateExitEvent("sdk-worker").Report();
                    string workerExitId = Trace.GetCurrentTraceId();
                    // Clears the worker's context; the exit id read just before is handed back for
                    // the join.
                    TraceContext.ClearCurrentContext();
                    Assert.Null(TraceContext.GetCurrent());
                    return workerExitId;
                });
            }
            string workerExit = await worker;

            Trace.CreateEntryEvent("sdk-join").Report();
            var join = Trace.CreateExitEvent("sdk-join");
            // Adds a second edge from the join's exit to the worker's exit event.
            join.AddEdge(workerExit);
            join.Report();
            var events = Events(Trace.EndTrace("sdk-context").ReportAndReturnTraceId());

            // The worker's entry, at index 1, is chained to the op id current when the context was
            // captured.
            Assert.Equal(forkId.Substring(42, 16), events[1].GetProperty("Edge").GetString());
            // The join's exit has two edges: the join entry before it and the worker's exit.
            Assert.Equal(new[] { Op(events[3]), workerExit.Substring(42, 16) }, events[4].GetProperty("Edge").EnumerateArray().Select(e => e.GetString()));
        }

        [Fact]
        public void CustomMetricsReachTheCollector()
        {
            Trace.SummaryMetric("sdk.summary", 1.5, 3);
            // The false argument and the tag dictionary are both accepted; the assertions below
            // check only the tags.
            Trace.IncrementMetric("sdk.increment", 2, false, new Dictionary<string, string> { { "kind", "test" } });

            Assert.Equal((1.5, 3), (Metric("Name", "sdk.summary").GetProperty("Value").GetDouble(), Metric("Name", "sdk.summary").GetProperty("Count").GetInt32()));
            Assert.Equal("test", Metric("Name", "sdk.increment").GetProperty("Tags").GetProperty("kind").GetString());
        }

        [Fact]
        public void AgentIsAvailableAndReady()
        {
            Assert.True(Trace.IsAgentAvailable());
            Assert.True(Trace.WaitUntilAgentReady(1000, out int status));
            // Once the agent is ready, the status it reports is 1.
            Assert.Equal(1, status);
        }

        [Fact]
        public async Task MiddlewareTracesRequestsAndReportsWhatThePipelineThrows()
        {
            var thrown = new List<Exception>();
            await using var app = await SdkFixture.StartApp(thrown);
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

            // The route values Orders and Show reach the endpoint, which reports an info event and
            // returns the current trace id as the body.
            var response = await client.GetAsync("/Orders/Show?id=4");
            // The middleware adds an X-Trace header holding the id of the request's exit event.
            string xtrace = response.Headers.GetValues("X-Trace").Single();
            var events = Events(xtrace, 3);
            Assert.Equal(new[] { "entry", "info", "exit" }, Labels(events));
            AssertChained(events);
            // The body is the trace id that was current inside the endpoint, which is the info
            // event's own id.
            Assert.Equal(await response.Content.ReadAsStringAsync(), events[1].GetProperty("X-Trace").GetString());
            var exit = events[2];
            Assert.Equal(xtrace, exit.GetProperty("X-Trace").GetString());
            // The transaction name is built from the controller and action in the path,
            // "Orders.Show".
            Assert.Equal(("GET", "200", "127.0.0.1", "Orders.Show"), (exit.GetProperty("Method").GetString(), exit.GetProperty("Status").GetString(),
                exit.GetProperty("HTTP-Host").GetString(), exit.GetProperty("TransactionName").GetString()));
            Assert.EndsWith("/Orders/Show?id=4", exit.GetProperty("URL").GetString());
            Assert.Equal(200, Metric("TransactionName", "Orders.Show").GetProperty("Status").GetInt32());

            string incoming = Id("01");
            var request = new HttpRequestMessage(HttpMethod.Get, "/Orders/List");
            // With an incoming X-Trace header the middleware continues that trace instead of
            // starting a new one.
            request.Headers.Add("X-Trace", incoming);
            response = await client.SendAsync(request);
            Assert.Equal(incoming.Substring(2, 40), response.Headers.GetValues("X-Trace").Single().Substring(2, 40));
            // The request's first event links back to the incoming op id.
            Assert.Equal("1234567890ABCDEF", Events(incoming, 2)[0].GetProperty("Edge").GetString());

            response = await client.GetAsync("/fail");
            Assert.Equal(500, (int)response.StatusCode);
            // The outer middleware in StartApp catches the exception once the ValvaVio middleware
            // has seen it, and sets status 500.
            Assert.Equal("pipeline failure", Assert.Single(thrown).Message);
            // The error event carries the message of the exception the pipeline threw.
            var error = Events(response.Headers.GetValues("X-Trace").Single(), 3).Single(e => e.GetProperty("Label").GetString() == "error");
            Assert.Equal("pipeline failure", error.GetProperty("ErrorMsg").GetString());
            // Without a controller and action the metric is named by the path and marked as an
            // error.
            Assert.True(Metric("TransactionName", "/fail").GetProperty("HasError").GetBoolean());
        }

        /// <summary>
        /// Runs in its own process with automatic instrumentation on (CORECLR_ENABLE_PROFILING=1), or
        /// with no core in the home folder (./build.sh).
        /// </summary>
        [Fact]
        [Trait("Category", "NoOperationMode")]
        public async Task InNoOperationModeEveryCallStillWorksAndTheAppStillAnswers()
        {
            // With no core, every call below must complete without throwing and return a default
            // value.
            Trace.StartTrace("noop").Report();
            var entry = Trace.CreateEntryEvent("noop");
            entry.AddInfo("Key", "value");
            entry.Report();
            Trace.CreateInfoEvent("noop").Report();
            Trace.CreateExitEvent("noop").Report();
            Trace.ReportException(new Exception("ignored"));
            Trace.SummaryMetric("noop.summary", 1);
            Trace.IncrementMetric("noop.increment");
            // Setting a transaction name still returns true in this mode.
            Assert.True(Trace.SetTransactionName("Noop"));
            Assert.Null(TraceContext.GetCurrent());
            TraceContext.ClearCurrentContext();
            Assert.Equal(string.Empty, Trace.GetCurrentTraceId());
            Assert.Equal(string.Empty, Trace.GetCurrentLogTraceId());
            // Ending a trace returns an empty id.
            Assert.Equal(string.Empty, Trace.EndTraceHttpService("noop", "GET", 200).ReportAndReturnTraceId());
            // The agent is reported unavailable, and waiting returns false with status 0.
            Assert.False(Trace.IsAgentAvailable());
            Assert.False(Trace.WaitUntilAgentReady(10, out int status));
            Assert.Equal(0, status);

            var thrown = new List<Exception>();
            await using var app = await SdkFixture.StartApp(thrown);
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            var response = await client.GetAsync("/Orders/Show");
            Assert.Equal(200, (int)response.StatusCode);
            // The middleware adds no X-Trace header without a core.
            Assert.False(response.Headers.Contains("X-Trace"));
            Assert.Equal(500, (int)(await client.GetAsync("/fail")).StatusCode);
            // Failures still pass through to the outer middleware, which turns them into status
            // 500.
            Assert.Single(thrown);
            // Nothing was reported, so the collector file set up by SdkFixture is never created.
            Assert.False(File.Exists(ValvaVio.Tests.Collector.FilePath));
        }
    }
}
