using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using ValvaVio.Instrumentation;
using ValvaVio.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sdk.Tests
{
    internal static class SdkFixture
    {
        /// <summary>
        /// The home folder comes from VALVAVIO_HOME_APM_DOTNET; the service key and the collector
        /// file are set here, before the SDK loads the core.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUp()
        {
            string home = Environment.GetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET");
            if (string.IsNullOrEmpty(home))
            {
                throw new InvalidOperationException("Set VALVAVIO_HOME_APM_DOTNET to a home folder (./build.sh publishes the core into one).");
            }
            Collector.FilePath = Path.Combine(home, "collector-" + Guid.NewGuid().ToString("N") + ".json");
            Home.WriteAgentConfig(home, "<add key=\"TracingMode\" value=\"Enabled\" /><add key=\"SampleRate\" value=\"1000000\" />");
            Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", "test-token:sdk-tests");
            Environment.SetEnvironmentVariable("VALVAVIO_REPORTER", "file");
            Environment.SetEnvironmentVariable("VALVAVIO_COLLECTOR", Collector.FilePath);
        }

        /// <summary>
        /// A web app on Kestrel at 127.0.0.1 with the ValvaVio middleware: an endpoint per
        /// controller and action that reports an info event, and /fail that throws. An outer
        /// middleware keeps what the pipeline throws.
        /// </summary>
        public static async Task<WebApplication> StartApp(List<Exception> thrown)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Use(async (context, next) =>
            {
                try
                {
                    await next(context);
                }
                catch (Exception e)
                {
                    thrown.Add(e);
                    context.Response.StatusCode = 500;
                }
            });
            app.UseValvavioApm();
            app.MapGet("/fail", string () => throw new InvalidOperationException("pipeline failure"));
            app.MapGet("/{controller}/{action}", () =>
            {
                Trace.CreateInfoEvent("sdk-endpoint").Report();
                return Trace.GetCurrentTraceId();
            });
            await app.StartAsync();
            return app;
        }
    }
}
