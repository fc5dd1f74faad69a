// Stand-in for the Microsoft.AspNet.WebApi.Owin package (UseWebApi): only the members this program calls.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;

namespace Owin {
    /// <summary>
    /// Adds Web API to the middleware chain.
    /// </summary>
    public static class WebApiAppBuilderExtensions {
        /// <summary>
        /// Hands each request to a Web API <see cref="HttpServer"/> for <paramref name="config"/> and copies its
        /// response back; requests that no route matched go on to the next middleware.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration config) {
            var invoker = new HttpMessageInvoker(new HttpServer(config), false);
            var path = (string)app.Properties["host.BasePath"];
            var basePath = path.Length > 0 ? Uri.UnescapeDataString(path) : "/";
            return app.Use(async (context, next) => {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody) {
                    request.Content = new StreamContent(context.Request.InputStream);
                }
                foreach (string name in context.Request.Headers) {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values)) {
                        request.Content?.Headers.TryAddWithoutValidation(name, values);
                    }
                }
                request.SetRequestContext(new HttpRequestContext {
                    Configuration = config,
                    VirtualPathRoot = basePath,
                    Principal = context.User,
                    IsLocal = context.Request.IsLocal,
                    Url = new UrlHelper(request)
                });
                // No cancellation is ever requested here. Microsoft.AspNet.WebApi.Owin instead
                // passes the OWIN request's call-cancelled token, so a client that disconnects
                // cancels the Web API request.
                var response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
                // The request (and the input stream it wraps) stays open for the next middleware.
                if (request.Properties.TryGetValue("MS_NoRouteMatched", out var noRoute) && noRoute is true) {
                    response.Dispose();
                    await next().ConfigureAwait(false);
                    return;
                }
                using (request)
                using (response) {
                    var target = context.Response;
                    target.StatusCode = (int)response.StatusCode;
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    foreach (var header in headers) {
                        if (header.Key == "Content-Length") {
                            target.ContentLength64 = long.Parse(header.Value.First());
                        }
                        else if (header.Key == "Transfer-Encoding") {
                            target.SendChunked = true;
                        }
                        else {
                            foreach (var item in header.Value) {
                                target.AppendHeader(header.Key, item);
                            }
                        }
                    }
                    if (response.Content != null && context.Request.HttpMethod != "HEAD") {
                        await response.Content.CopyToAsync(target.OutputStream).ConfigureAwait(false);
                    }
                }
            });
        }
    }
}
