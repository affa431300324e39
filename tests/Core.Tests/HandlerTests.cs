/*
 * Drives the instrumentation handler directly and checks what it writes by reading events and
 * metrics back from the collector, by trace id or by a property value. Each test starts or
 * continues a trace, adds events, ends it, and then compares the labels, edges and key/value pairs
 * of the recorded events. The handler keeps the current trace context between calls, so tests end
 * or destroy the trace they start and then check that no context is left. Incoming ids come from
 * Id, whose fixed op id lets the tests recognise the edge back to the caller.
 */
using System.Text.RegularExpressions;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Handler;
using ValvaVio.Instrumentation.Internal;
using static Core.Tests.CoreFixture;
using static ValvaVio.Tests.Collector;

namespace Core.Tests
{
    /// <summary>
    /// The handler that HandlerFactory gives once the agent runs.
    /// </summary>
    public class HandlerTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test runs CreateHandler for
        /// itself.
        /// </summary>
        private readonly IInstrumentationAPI handler = HandlerFactory.CreateHandler();

        /// <summary>
        /// Builds a 60-character id: "2B", the 32 upper-case hex digits of a new Guid, eight zeros,
        /// the fixed op id and the two flag characters. Substring(2, 40) is the Guid plus zeros,
        /// which the tests compare as the task part. Substring(42, 16) is "1234567890ABCDEF", which
        /// later appears as the Edge of the first recorded event. The tests pass "01" for an id the
        /// handler traces and "00" for one it does not.
        /// </summary>
        private static string Id(string flags) => "2B" + Guid.NewGuid().ToString("N").ToUpper() + "00000000" + "1234567890ABCDEF" + flags;

        [Fact]
        public void TraceWithEntryInfoAndExitEventsEndsOnTheRootSpanExitId()
        {
            Assert.IsType<ValvaVio.Instrumentation.Implementation.Handler.RealHandler>(handler);
            // The null Note value still reaches the first event, as an empty string.
            Assert.True(handler.StartTrace("core-job", "http://localhost/orders/7", new Dictionary<string, object> { { "Customer", "ada" }, { "Note", null } }, false));
            // Read right after the start, before any exit is written; the last assertions show
            // that the final exit event and the end call both carry this same id.
            string rootSpanExitId = handler.GetRootSpanExitId();
            Assert.True(handler.CreateEntryEvent("core-db", new Dictionary<string, object> { { "Query", "select 1" } }, true));
            Assert.True(handler.CreateInfoEvent("core-db", new Dictionary<string, object> { { "Rows", 1 } }, false));
            Assert.True(handler.CreateExitEvent("core-db", null, false));
            string endId = handler.EndTraceAndReturnTraceId("core-job", null, false);

            var events = Events(rootSpanExitId);
            Assert.Equal(new[] { "entry", "entry", "info", "exit", "exit" }, events.Select(e => e.GetProperty("Label").GetString()));
            // The root entry starts the trace, so it has no Edge to an earlier event.
            Assert.False(events[0].TryGetProperty("Edge", out _));
            AssertChained(events);
            Assert.Equal(("ada", ""), (events[0].GetProperty("Customer").GetString(), events[0].GetProperty("Note").GetString()));
            Assert.Equal("select 1", events[1].GetProperty("Query").GetString());
            // The true flag on the entry call adds a backtrace, and its text includes this test
            // class.
            Assert.Contains("HandlerTests", events[1].GetProperty("Backtrace").GetString());
            Assert.Equal("1", events[2].GetProperty("Rows").GetString());
            Assert.Equal(rootSpanExitId, events[4].GetProperty("X-Trace").GetString());
            Assert.Equal(rootSpanExitId, endId);
            // Ending the trace clears the current context.
            Assert.Empty(handler.GetCurrentXTraceContext());
        }

        [Fact]
        public void ContinuedTraceKeepsTheIncomingTaskAndAnUnsampledIdIsOnlyPassedOn()
        {
            string incoming = Id("01");
            Assert.True(handler.ContinueTrace(incoming, incoming, "core-continue", "http://localhost/continue", null, false));
            string endId = handler.EndTraceAndReturnTraceId("core-continue", null, false);
            // Only the task part, characters 2 to 41, carries over; the returned id has a new op
            // id.
            Assert.Equal(incoming.Substring(2, 40), endId.Substring(2, 40));
            Assert.Equal("1234567890ABCDEF", Events(incoming)[0].GetProperty("Edge").GetString());

            string unsampled = Id("00");
            // With "00" flags ContinueTrace returns false and records nothing, yet the incoming id
            // stays current so it can be passed on unchanged.
            Assert.False(handler.ContinueTrace(unsampled, unsampled, "core-continue", "http://localhost/continue", null, false));
            Assert.False(handler.GetIsTraced());
            Assert.Equal(unsampled, handler.GetCurrentTraceId());
            // For the unsampled id, the first two context entries are the incoming op id and the
            // whole incoming id.
            Assert.Equal(new[] { "1234567890ABCDEF", unsampled }, handler.GetCurrentXTraceContext().Take(2));
            Assert.False(handler.CreateInfoEvent("core-continue", null, false));
            Assert.False(handler.EndTrace("core-continue", null, false));
            // Neither call above wrote an event, so the collector has none for the unsampled id.
            Assert.Empty(Events(unsampled, 0));
        }

        [Fact]
        public void ReportExceptionWritesAnErrorEventWithTheExceptionsClassAndMessage()
        {
            handler.StartTrace("core-error", "http://localhost/error", null, false);
            Assert.True(handler.ReportException(new InvalidOperationException("boom")));
            // Index 1 is the event right after the root entry.
            var error = Events(handler.EndTraceAndReturnTraceId("core-error", null, false))[1];

            Assert.Equal("error", error.GetProperty("Label").GetString());
            Assert.Equal("System.InvalidOperationException", error.GetProperty("ErrorClass").GetString());
            Assert.Equal("boom", error.GetProperty("ErrorMsg").GetString());
        }

        [Fact]
        public void CustomMetricsReachTheCollectorAndAnEmptyNameIsRefused()
        {
            Assert.True(handler.SummaryMetric("core.summary", 2.5, 2, false, new Dictionary<string, string> { { "region", "eu" } }));
            Assert.True(handler.IncrementMetric("core.increment", 3));
            // An empty or null metric name makes the call return false.
            Assert.False(handler.SummaryMetric("", 1));
            Assert.False(handler.IncrementMetric(null));

            var summary = Metric("Name", "core.summary");
            Assert.Equal(2.5, summary.GetProperty("Value").GetDouble());
            Assert.Equal(2, summary.GetProperty("Count").GetInt32());
            Assert.Equal("eu", summary.GetProperty("Tags").GetProperty("region").GetString());
            Assert.Equal(3, Metric("Name", "core.increment").GetProperty("Count").GetInt32());
        }

        [Fact]
        public void TransactionNameSetDuringTheTraceNamesItsHttpSpanMetric()
        {
            handler.StartTrace("core-http", "http://localhost/orders/9", null, false);
            Assert.True(handler.SetCustomTransactionName("Orders.Show"));
            // The trailing arguments give a URL, status 503 and method POST; the assertions below
            // show this 503 run marked as an error.
            var ids = handler.EndTraceAndReturnTraceId("core-http", null, false, true, true, "http://localhost/orders/9", 503, "POST");

            var metric = Metric("TransactionName", "Orders.Show");
            Assert.Equal("HttpSpan", metric.GetProperty("Metric").GetString());
            Assert.Equal(503, metric.GetProperty("Status").GetInt32());
            Assert.True(metric.GetProperty("HasError").GetBoolean());
            Assert.Equal("Orders.Show", Events(ids[0]).Last().GetProperty("TransactionName").GetString());

            handler.StartTrace("core-http", "http://localhost/orders/10", null, false);
            // No transaction name is set here, so the metric takes the URL's path, "/orders/10",
            // without the query string.
            handler.EndTraceAndReturnTraceId("core-http", null, false, false, true, "http://localhost/orders/10?page=2", 200, "GET");
            Assert.Equal(200, Metric("TransactionName", "/orders/10").GetProperty("Status").GetInt32());
        }

        [Fact]
        public void LogTraceIdHasTheDocumentedForm()
        {
            Assert.Equal(string.Empty, handler.GetCurrentLogTraceId());

            handler.StartTrace("core-log", "http://localhost/log", null, false);
            var context = handler.GetCurrentXTraceContext();
            // The log id is "ao.", the current id without its first two characters, "-s-" for a
            // sampled trace, then the third context entry.
            Assert.Equal($"ao.{context[0].Substring(2)}-s-{context[2]}", handler.GetCurrentLogTraceId());
            // With true the form is the same: 58 hex digits are a 60-character id less its prefix,
            // and the tail matches a Guid string.
            Assert.Matches(new Regex("^ao\\.[0-9A-F]{58}-s-[0-9a-f-]{36}$"), handler.GetCurrentLogTraceId(true));
            handler.EndTraceAndReturnTraceId("core-log", null, false);

            string unsampled = Id("00");
            handler.ContinueTrace(unsampled, unsampled, "core-log", "http://localhost/log", null, false);
            // An unsampled trace uses "-u-", and with true its log trace id is empty.
            Assert.StartsWith($"ao.{unsampled.Substring(2)}-u-", handler.GetCurrentLogTraceId());
            Assert.Equal(string.Empty, handler.GetCurrentLogTraceId(true));
        }

        public interface IEchoApi
        {
            string Say(string text);
        }

        /// <summary>
        /// Does not implement IEchoApi; its int and string overloads of Say let the proxy test see
        /// which one the generated proxy calls.
        /// </summary>
        public class EchoHandler
        {
            public string Say(int number) => "number";
            public string Say(string text) => text;
        }

        [Fact]
        public void ProxyCallsTheOverloadWithTheInterfacesParameterTypes()
        {
            // The proxy has to pick Say(string), whose parameters match the interface method, not
            // the int overload.
            Assert.Equal("text", ValvaVio.Instrumentation.Internals.ProxyGenerator.CreateProxy<IEchoApi>(new EchoHandler()).Say("text"));
        }

        [Fact]
        public void AgentIsReadyAfterInit()
        {
            Assert.True(handler.IsAgentAvailable());
            Assert.True(handler.WaitUntilAgentReady(1000, out int status));
            Assert.Equal((int)ValvaVioServerResponse.Ok, status);
            // A negative timeout makes the wait return false.
            Assert.False(handler.WaitUntilAgentReady(-1));
        }

        [Fact]
        public void ContextSetAsCurrentIsWhatTheCoreReadsAndWhatDestroyContextClears()
        {
            string id = Id("01");
            // Shares the task part of id but carries another op id, so the Edge of the next event
            // shows which of the two the core chains from.
            string edge = "2B" + id.Substring(2, 40) + "FEDCBA0987654321" + "01";
            Guid aoTraceId = Guid.NewGuid();
            Assert.True(handler.SetXtraceContext(id, edge, aoTraceId));

            // The context the core reads is the very object held in XTraceContext.Current.
            Assert.Same(AbstractOboeManaged.Instance.GetContext(), XTraceContext.Current);
            Assert.Equal(edge, XTraceContext.Current.EdgeId);
            Assert.Equal(new[] { id, edge, aoTraceId.ToString() }, handler.GetCurrentXTraceContext());
            Assert.True(handler.CreateInfoEvent("core-context", null, false));
            // The new event hangs off the op id of edge, not of id.
            Assert.Equal("FEDCBA0987654321", Events(id).Single().GetProperty("Edge").GetString());

            Assert.True(handler.DestroyContext());
            // DestroyContext leaves no current context, so the handler reports an empty one.
            Assert.Null(XTraceContext.Current);
            Assert.Empty(handler.GetCurrentXTraceContext());
        }
    }
}
