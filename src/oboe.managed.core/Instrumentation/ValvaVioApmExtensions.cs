/*
 * Adds the tracing middleware to an ASP.NET Core pipeline, or the no-op middleware when
 * TraceManager is in no-op mode.
 */
using ValvaVio.Instrumentation.Handler;
using Microsoft.AspNetCore.Builder;

namespace ValvaVio.Instrumentation
{
    public static class ValvaVioApmExtensions
    {
        public static IApplicationBuilder UseValvavioApm(this IApplicationBuilder app)
        {
            if (TraceManager.NoOperationMode == false)
            {
                return app.UseMiddleware<ValvaVioMiddleware>();
            }
            else
            {
                return app.UseMiddleware<ValvaVioMiddlewareNoOp>();
            }
        }
    }
}
