/*
 * Declares a read-only view of one HTTP exchange: request and response headers, URL forms, method,
 * status code, client address and content type, plus the raw context object and its per-request
 * item dictionary.
 */
using System;
using System.Runtime;
using System.Collections;
using System.Collections.Specialized;

namespace ValvaVio.Agent {

    public interface IHttpContextResolver
    {
            /// <summary>
            /// Typed as object, so callers must cast it to whatever context type the implementation
            /// wraps.
            /// </summary>
            object HttpContextInstance { get; }
            NameValueCollection RequestHeaders { get; }
            NameValueCollection ResponseHeaders { get; }
            String RawUrl { get; }
            String AbsoluteUri { get; }
            Uri RequestUrl { get; }
            String CurrentExecutionFilePath { get; }
            IDictionary ContextItems { get; }
            String HttpMethod { get; }
            Int32 StatusCode { get; }
            String UserHostAddress { get; }
            String ContentType { get; }
    }
}
