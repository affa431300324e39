using System;
using System.Reflection;
using System.Threading.Tasks;
using ValvaVio.Instrumentation.Handler;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// Extension method used to add the middleware to the AppSPi pipeline.
   /// </summary>
   public static class ValvaVioApmExtensions
   {
      /// <summary>
      /// Adds APM middleware to the ASP.Net core pipeline.
      /// </summary>
      /// <returns>Object by reference to support chaining.</returns>
      public static IApplicationBuilder UseValvavioApm(this IApplicationBuilder app)
      {
         // Any failure here falls back to a pass-through middleware, so the request pipeline is
         // never broken.
         try
         {
            if (TraceManager.NoOperationMode)
               return app.UseMiddleware<ValvaVioMiddlewareNoOp>();
            var helper = TraceManager.GetOboeManagedAssembly().GetType("ValvaVio.Instrumentation.ExternalHelper", false);
            var setupMethod = helper?.GetRuntimeMethod("SetupValvaVioMiddleware", new Type[] { app.GetType() });
            // If the core has no setup hook, no middleware is added at all, not even the no-op
            // one.
            if (setupMethod == null)
               return app;
            setupMethod.Invoke(null, new object[] { app });
            return app;
         }
         // ignore middleware errors
         catch (Exception)
         {
            return app.UseMiddleware<ValvaVioMiddlewareNoOp>();
         }
      }
   }
}
