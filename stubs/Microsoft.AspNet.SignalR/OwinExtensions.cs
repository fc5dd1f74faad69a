// Stand-in for the Microsoft.AspNet.SignalR package (MapSignalR): only the members this program calls.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Owin {
    /// <summary>
    /// Adds SignalR to the middleware chain.
    /// </summary>
    public static class OwinExtensions {
        private static readonly ConcurrentDictionary<string, Type> HubTypes = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serves &lt;base&gt;/signalr/events (server-sent events, one <c>data:</c> line of {Hub, Method, Args} per push)
        /// and &lt;base&gt;/signalr/invoke (POST {Hub, Method, Args}: calls the hub method, answers its JSON result).
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app) {
            var root = (string)app.Properties["host.BasePath"] + "/signalr/";
            // Only these two paths are served, as a plain server-sent event stream and a JSON
            // POST. Microsoft.AspNet.SignalR instead serves its own connection protocol under
            // /signalr (negotiate, connect, start, send, over transports such as WebSockets,
            // server-sent events and long polling), so its JavaScript and .NET clients cannot talk
            // to this stub.
            return app.Use((context, next) => {
                var path = context.Request.Url.AbsolutePath;
                var method = context.Request.HttpMethod;
                if (string.Equals(path, root + "events", StringComparison.OrdinalIgnoreCase) && method == "GET") {
                    return Events(context.Response);
                }
                if (string.Equals(path, root + "invoke", StringComparison.OrdinalIgnoreCase) && method == "POST") {
                    return Invoke(context);
                }
                return next();
            });
        }

        // Streams the pushes to one client until it goes away; a comment line every 15 s finds a dead connection.
        private static async Task Events(HttpListenerResponse response) {
            response.ContentType = "text/event-stream";
            response.AddHeader("Cache-Control", "no-cache");
            response.SendChunked = true;
            using (var client = Connections.Connect()) {
                try {
                    await Write(response, ": connected\n\n").ConfigureAwait(false);
                    while (true) {
                        if (!await client.Signal.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false)) {
                            await Write(response, ": keep-alive\n\n").ConfigureAwait(false);
                        }
                        else if (client.Queue.TryDequeue(out var json)) {
                            await Write(response, "data: " + json + "\n\n").ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException || e is InvalidOperationException) {
                    // The client or the host closed the connection.
                }
            }
        }

        private static async Task Write(HttpListenerResponse response, string text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await response.OutputStream.FlushAsync().ConfigureAwait(false);
        }

        // Calls the hub method matched by name (case-insensitive) and argument count on a new hub; 404 when none.
        private static async Task Invoke(HttpListenerContext context) {
            var serializer = Connections.Serializer;
            JObject call;
            using (var reader = new JsonTextReader(new StreamReader(context.Request.InputStream, Encoding.UTF8))) {
                call = serializer.Deserialize<JObject>(reader);
            }
            var args = call?["Args"] as JArray ?? new JArray();
            var hubType = FindHub((string)call?["Hub"]);
            var target = hubType?.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.DeclaringType != typeof(object) && string.Equals(m.Name, (string)call["Method"], StringComparison.OrdinalIgnoreCase)
                    && m.GetParameters().Length == args.Count);
            if (target == null) {
                context.Response.StatusCode = 404;
                return;
            }
            var values = target.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType, serializer)).ToArray();
            object result;
            try {
                // The hub is made with its public parameterless constructor.
                // Microsoft.AspNet.SignalR instead creates hubs through its hub activator and
                // dependency resolver, falling back to this only when nothing is registered.
                var hub = Activator.CreateInstance(hubType);
                result = target.Invoke(hub, values);
            }
            catch (TargetInvocationException e) when (e.InnerException != null) {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            if (result is Task task) {
                await task.ConfigureAwait(false);
                var returnType = target.ReturnType;
                result = returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>) ? returnType.GetProperty("Result").GetValue(task) : null;
            }
            var bytes = Encoding.UTF8.GetBytes(Connections.Serialize(result));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        // Finds a Hub subclass by simple name in the loaded assemblies; only found types are cached.
        private static Type FindHub(string name) {
            if (name == null) {
                return null;
            }
            if (HubTypes.TryGetValue(name, out var found)) {
                return found;
            }
            found = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                })
                .FirstOrDefault(t => !t.IsAbstract && t.IsSubclassOf(typeof(Hub)) && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : HubTypes[name] = found;
        }
    }
}
