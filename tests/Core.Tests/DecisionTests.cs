/*
 * Tests the core's sampling decision against the rules and settings that CoreFixture wrote: URL
 * and transaction-name rules, the configured defaults, trigger-trace options and the ids a
 * decision leaves on the core. The class initializes the core once with a shared scope. Two tests
 * instead load a fresh core through InFreshCore to try a sample rate of zero and a missing service
 * key.
 */
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumentation.Internal;
using static Core.Tests.CoreFixture;
using static ValvaVio.Tests.Collector;

namespace Core.Tests
{
    /// <summary>
    /// The sampling decision from agent.config, its transaction rules and the trace options.
    /// </summary>
    public class DecisionTests
    {
        private static readonly TracingScope scope = new TracingScope("DecisionTests", 0);

        /// <summary>
        /// Initialization must succeed before any decision is asked for; if it fails, the first
        /// test that touches the class fails.
        /// </summary>
        static DecisionTests()
        {
            Assert.True(OboeInit.Init(scope, "DecisionTests"));
        }

        /// <summary>
        /// Every input not under test is an empty string, and response starts null for the decision
        /// to fill.
        /// </summary>
        private static bool Decide(string url, string transactionName, string options, out bool isMetricEnabled, out XTraceOptionsResponse response)
        {
            response = null;
            return TraceDecisions.TraceThisRequest(scope, false, string.Empty, string.Empty, string.Empty, url, string.Empty, transactionName,
                options, string.Empty, out _, out _, out isMetricEnabled, out _, out _, ref response);
        }

        [Fact]
        public void TransactionRulesDecideTracingAndMetrics()
        {
            // The /untraced/ rule turns tracing off but leaves metrics on.
            Assert.False(Decide("http://localhost/untraced/report", "", "", out bool metrics, out _));
            Assert.True(metrics);
            // The .png rule matches the uppercase extension even with a query string, while .svg
            // falls through to the defaults.
            Assert.False(Decide("http://localhost/images/logo.PNG?v=2", "", "", out _, out _));
            Assert.True(Decide("http://localhost/images/logo.svg", "", "", out metrics, out _));
            Assert.True(metrics);

            string quiet = "Quiet.Ping", loud = "Loud.Ping";
            // The ^Quiet\. rule turns off the metric for that name, so only Loud.Ping is reported.
            Assert.False(AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref quiet, "http://localhost/ping", 10, 200, "GET", false, ""));
            Assert.True(AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref loud, "http://localhost/ping", 10, 200, "GET", false, ""));
        }

        [Fact]
        public void WithoutAMatchingRuleTheConfiguredDefaultsApply()
        {
            // No rule matches, so each check returns false and its out values are agent.config's
            // TracingMode and SampleRate.
            Assert.False(OboeInit.CheckTransactionSettingUrlConfigs(scope, "http://localhost/plain", "", out bool custom, out TracingModes mode, out bool metrics, out int rate));
            Assert.Equal((false, TracingModes.Enabled, true, 1000000), (custom, mode, metrics, rate));
            Assert.False(OboeInit.CheckTransactionSettingTransactionNameConfigs(scope, "Loud.Ping", out metrics));
            Assert.False(OboeInit.CheckUrlSampleRate(scope, "http://localhost/plain", out custom, out mode, out rate));
            Assert.Equal((false, TracingModes.Enabled, 1000000), (custom, mode, rate));
        }

        [Fact]
        public void TriggerTraceIsProvisionedAndUnknownOptionsAreListedAsIgnored()
        {
            // lorem has no value and foo is unknown, so both are listed as ignored, while pd-keys
            // and custom-team are accepted.
            Assert.True(Decide("http://localhost/trigger", "", "trigger-trace;custom-team=core;pd-keys=lo:se;foo=bar;lorem", out _, out var response));
            Assert.Equal((int)RequestType.Trigger, response.RequestProvisioned);
            Assert.Equal("trigger-trace=ok;ignored=foo,lorem", response.ResponseHeader);

            var kvs = new List<string>();
            TraceDecisions.UpdateEventWithTriggerTraceData(scope, response, kvs);
            Assert.Equal(new[] { "TriggeredTrace:true", "PDKeys:lo:se", "custom-team:core" }, kvs);

            // Options without trigger-trace still get a response header, and the request is still
            // traced.
            Assert.True(Decide("http://localhost/options", "", "custom-team=core", out _, out response));
            Assert.Equal("trigger-trace=not-requested", response.ResponseHeader);
        }

        [Fact]
        public void DecisionSetsTheRequestsIdsOnTheCoresContext()
        {
            var oboe = (OboeManaged)AbstractOboeManaged.Instance;
            XTraceOptionsResponse response = null;
            string untraced = "http://localhost/untraced/ids";
            // Even an untraced request gets an X-Trace and an AoTraceId, which are set on the core
            // singleton and on XTraceContext, and the X-Trace is marked not sampled.
            Assert.False(TraceDecisions.TraceThisRequest(scope, false, "", "", "", untraced, "", "", "", "", out _, out _, out _, out string xtrace, out Guid aoTraceId, ref response));

            Assert.Equal(aoTraceId, oboe.AoTraceId);
            Assert.Equal(xtrace, XTraceContext.CurrentTraceId());
            Assert.True(AbstractOboeManaged.TraceIdNotSampled(xtrace));

            // A third string argument that is not a GUID still leaves a non-empty AoTraceId on the
            // core.
            Assert.False(TraceDecisions.TraceThisRequest(scope, false, "", "", "not-a-guid", untraced, "", "", "", "", out _, out _, out _, out _, out aoTraceId, ref response));
            Assert.NotEqual(Guid.Empty, aoTraceId);
            Assert.Equal(aoTraceId, oboe.AoTraceId);
        }

        [Fact]
        public void SampleRateZeroInAgentConfigTracesNothingButStillReportsMetrics()
        {
            try
            {
                InFreshCore("<add key=\"SampleRate\" value=\"0\" />", "test-token:rate-zero", core =>
                {
                    // The handler belongs to the fresh core's load context, so it is created by
                    // reflection and used through dynamic.
                    dynamic handler = Call(core, "ValvaVio.Instrumentation.Handler.HandlerFactory", "CreateHandler", new object[] { null });
                    Assert.False(handler.StartTrace("rate-zero", "http://localhost/rate-zero", null, false));
                    Assert.True(AbstractOboeManaged.TraceIdNotSampled(handler.GetCurrentTraceId()));
                    handler.EndTraceAndReturnTraceId("rate-zero", null, false, false, true, "http://localhost/rate-zero", 200, "GET");
                });
                // A zero rate stopped the trace, but the request's metric still reached the shared
                // collector file with status 200.
                Assert.Equal(200, Metric("TransactionName", "/rate-zero").GetProperty("Status").GetInt32());
            }
            finally
            {
                // The main core's rate is set back to the value CoreFixture configured, so later
                // tests keep sampling.
                AbstractOboeManaged.Instance.SetSampleRate(1000000);
            }
        }

        [Fact]
        public void WithoutAServiceKeyTheAgentStaysInNoOperationModeWithTheDummyHandler()
        {
            InFreshCore("", null, core =>
            {
                object handler = Call(core, "ValvaVio.Instrumentation.Handler.HandlerFactory", "CreateHandler", new object[] { null });
                // The fresh core's types differ from this context's, so the handler is checked by
                // its full name.
                Assert.Equal("ValvaVio.Instrumentation.Handler.DummyHandler", handler.GetType().FullName);
                Assert.True((bool)Call(core, "ValvaVio.Instrumentation.Internal.OboeInit", "NoOperationMode"));
            });
        }
    }
}
