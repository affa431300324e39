using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ValvaVio.Instrumentation
{
   /// <summary>
   /// No operation middleware used when the observed application has not implemented OBOE.
   /// </summary>
   public class ValvaVioMiddlewareNoOp
   {
      private readonly RequestDelegate _next;

      /// <summary>
      /// Initialize middleware.
      /// </summary>
      public ValvaVioMiddlewareNoOp(RequestDelegate next)
      {
         _next = next;
      }

      /// <summary>
      /// Invocation function when no operation middleware is in effect.
      /// </summary>
      /// <param name="context">Context object for the web request.</param>
      public async Task Invoke(HttpContext context)
      {
         await _next.Invoke(context);
      }
   }

}
