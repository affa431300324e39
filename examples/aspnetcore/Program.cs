// A minimal web app instrumented with the ValvaVio SDK: the middleware traces every request, and
// the endpoints use the Trace API the way an application would.
using ValvaVio.Instrumentation;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.UseValvavioApm();

app.MapGet("/", () => Results.Text("ValvaVio example: try /work, /checkout, /ids, /fail and /agent\n"));

// An entry and exit event around some work, with an info event in between.
app.MapGet("/work", async () =>
{
    var entry = Trace.CreateEntryEvent("inventory-lookup");
    entry.AddInfo("Sku", "A-100");
    entry.Report();

    await Task.Delay(20);
    var info = Trace.CreateInfoEvent("inventory-lookup");
    info.AddInfo("Found", 3);
    info.Report();

    var exit = Trace.CreateExitEvent("inventory-lookup");
    exit.AddBackTrace();
    exit.Report();
    return Results.Text("3 in stock\n");
});

// Names the transaction and reports custom metrics.
app.MapGet("/checkout", () =>
{
    Trace.SetTransactionName("Checkout");
    Trace.IncrementMetric("checkout.count");
    Trace.SummaryMetric("checkout.amount", 42.5, 1, false, new Dictionary<string, string> { { "currency", "EUR" } });
    return Results.Text("checked out\n");
});

// The ids of the current trace, to pass on or to put in the application's logs.
app.MapGet("/ids", () => Results.Json(new
{
    traceId = Trace.GetCurrentTraceId(),
    logTraceId = Trace.GetCurrentLogTraceId(),
    hasContext = TraceContext.GetCurrent() != null
}));

app.MapGet("/fail", string () => throw new InvalidOperationException("example failure"));

app.MapGet("/agent", () =>
{
    bool ready = Trace.WaitUntilAgentReady(1000, out int status);
    return Results.Json(new { available = Trace.IsAgentAvailable(), ready, status });
});

app.Run();
