/*
 * Exposes details of the ASP.NET request being handled through IHttpContextResolver. Every
 * property reads HttpContext.Current again on each access, with nothing cached, so values reflect
 * the moment of the call. Outside a request HttpContext.Current is null, and every property except
 * HttpContextInstance then throws NullReferenceException.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using ValvaVio.Agent;

namespace ValvaVio.Instrumentation
{
    class DefaultHttpContextResolver : IHttpContextResolver
    {
        public object HttpContextInstance
        {
            // Outside a request this returns null rather than throwing.
            get { return HttpContext.Current; }
        }
        public NameValueCollection RequestHeaders
        {
            get { return HttpContext.Current.Request.Headers; }
        }
        public NameValueCollection ResponseHeaders
        {
            get { return HttpContext.Current.Response.Headers; }
        }
        public string RawUrl
        {
             // RawUrl holds the path and query as the client sent them, while AbsoluteUri adds
             // scheme and host.
             get { return HttpContext.Current.Request.RawUrl; }
        }
        public string AbsoluteUri
        {
            get { return HttpContext.Current.Request.Url.AbsoluteUri; }
        }
        public System.Uri RequestUrl
        {
            get { return HttpContext.Current.Request.Url; }
        }
        public string CurrentExecutionFilePath
        {
            get { return HttpContext.Current.Request.CurrentExecutionFilePath; }
        }
        public IDictionary ContextItems
        {
            // Items lives for one request, so anything stored here is discarded when that request
            // ends.
            get { return HttpContext.Current.Items; }
        }
        public string HttpMethod
        {
            get { return HttpContext.Current.Request.HttpMethod; }
        }
        public string UserHostAddress
        {
            get { return HttpContext.Current.Request.UserHostAddress; }
        }
        public int StatusCode
        {
            // This is the status set so far, and it can still change until the response is sent.
            get { return HttpContext.Current.Response.StatusCode; }
        }
        public string ContentType
        {
            get { return HttpContext.Current.Response.ContentType; }
        }
    }
}
