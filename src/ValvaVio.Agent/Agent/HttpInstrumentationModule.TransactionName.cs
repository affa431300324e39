/*
 * Names the current request's transaction from its MVC route values just before the handler runs,
 * and passes the name to HttpModuleHelper, which keeps it in the request's items until EndRequest
 * reports it.
 */
using System;
using System.Web;
using System.Web.Routing;
using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    public partial class HttpInstrumentationModule
    {
        /// <summary>
        /// Names the request's transaction after the route's controller and action, as the ASP.NET
        /// Core middleware does: "Controller.Action", or "Controller." without an action.
        /// </summary>
        public void OnPreRequestHandlerExecute(Object obj, EventArgs arguments)
        {
            try
            {
                HttpContext context = HttpContext.Current;
                RouteData route = context?.Request.RequestContext.RouteData;
                // Without route data or a controller value the transaction stays unnamed, and
                // EndRequest then falls back to the url.
                if (route == null || !route.Values.TryGetValue("controller", out object controller))
                {
                    return;
                }

                // Controller "Home" with action "Index" gives "Home.Index"; with no action value
                // it gives "Home.".
                string transactionName = route.Values.TryGetValue("action", out object action)
                    ? string.Format("{0}.{1}", controller, action)
                    : string.Format("{0}.", controller);
                HttpModuleHelper.SetTransactionName(transactionName);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so naming can never fail the request.
                scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PREREQUEST_HTTP_CONTEXT_ERROR, "HttpInstrumentationModule.OnPreRequestHandlerExecute(): exception {0} thrown", ex.Message);
            }
        }
    }
}
