// Stand-in for the Microsoft.Owin.Hosting package (WebApp.Start<T>): only the members this program calls.
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting {
    /// <summary>
    /// Starts web applications on an <see cref="HttpListener"/>.
    /// </summary>
    public static class WebApp {
        /// <summary>
        /// Listens on <paramref name="url"/>, lets a new <typeparamref name="T"/> configure the middleware
        /// through its <c>Configuration(IAppBuilder)</c> method and serves requests until disposed.
        /// </summary>
        /// <exception cref="HttpListenerException">The port is taken.</exception>
        public static IDisposable Start<T>(string url) {
            var uri = new Uri(url);
            var listener = new HttpListener();
            listener.Prefixes.Add(Uri.UnescapeDataString(url.TrimEnd('/')) + "/");
            listener.Start();
            var app = new AppBuilder();
            app.Properties["System.Net.HttpListener"] = listener;
            app.Properties["host.BasePath"] = uri.AbsolutePath.TrimEnd('/');
            try {
                var startup = Activator.CreateInstance(typeof(T), nonPublic: true);
                typeof(T).GetMethod("Configuration", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IAppBuilder) }, null)
                    .Invoke(startup, new object[] { app });
            }
            catch (Exception e) {
                listener.Close();
                ExceptionDispatchInfo.Capture(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Throw();
            }
            Task.Run(() => Listen(listener, app));
            return listener;
        }

        // Accepts requests until the listener stops and serves each one on its own task.
        private static async Task Listen(HttpListener listener, AppBuilder app) {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening) {
                    return;
                }
                catch (HttpListenerException) {
                    continue;
                }
                _ = Task.Run(() => Serve(context, app));
            }
        }

        // Runs the middleware chain; a failure answers 500. The response is closed after the chain.
        private static async Task Serve(HttpListenerContext context, AppBuilder app) {
            try {
                await app.Invoke(context).ConfigureAwait(false);
            }
            catch (Exception e) {
                Trace.TraceError("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, e);
                try { context.Response.StatusCode = 500; } catch (Exception) { }
            }
            try { context.Response.Close(); } catch (Exception) { }
        }
    }
}
