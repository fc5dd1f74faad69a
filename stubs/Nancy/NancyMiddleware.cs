// Stand-in for Nancy.Owin (UseNancy, NancyOptions) and Nancy's request engine: only the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Security;

namespace Nancy.Owin {
    /// <summary>
    /// Options of <see cref="AppBuilderExtensions.UseNancy"/>.
    /// </summary>
    public sealed class NancyOptions {
        /// <summary>
        /// The bootstrapper.
        /// </summary>
        public INancyBootstrapper Bootstrapper { get; set; }
    }

    /// <summary>
    /// Adds Nancy to an OWIN pipeline.
    /// </summary>
    public static class AppBuilderExtensions {
        /// <summary>
        /// Serves every request that reaches it with the <see cref="NancyModule"/>s of the loaded assemblies (404 if no route matches).
        /// </summary>
        public static global::Owin.IAppBuilder UseNancy(this global::Owin.IAppBuilder app, Action<NancyOptions> configuration) {
            var options = new NancyOptions();
            configuration(options);
            var engine = new NancyEngine(options.Bootstrapper, (string)app.Properties["host.BasePath"]);
            return app.Use((context, next) => engine.Handle(context));
        }
    }

    /// <summary>
    /// Routes requests to new module instances and writes their responses.
    /// </summary>
    internal sealed class NancyEngine {
        private readonly INancyBootstrapper _bootstrapper;
        private readonly string _basePath;
        private readonly Lazy<List<(Type Type, int Index, Route Route)>> _routes = new Lazy<List<(Type, int, Route)>>(FindRoutes);

        /// <summary>
        /// Creates an engine serving below <paramref name="basePath"/>.
        /// </summary>
        internal NancyEngine(INancyBootstrapper bootstrapper, string basePath) {
            _bootstrapper = bootstrapper;
            _basePath = basePath;
        }

        /// <summary>
        /// Serves one request; a failing handler answers 500 with the error.
        /// </summary>
        internal async Task Handle(HttpListenerContext http) {
            var context = new NancyContext(new Request(http.Request, _basePath), _bootstrapper);
            if (_bootstrapper.CsrfEnabled) {
                if (!context.Request.Cookies.TryGetValue(CsrfToken.DEFAULT_CSRF_KEY, out var token) || token == "") {
                    var bytes = new byte[32];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                    token = BitConverter.ToString(bytes).Replace("-", "");
                    http.Response.AppendHeader("Set-Cookie", CsrfToken.DEFAULT_CSRF_KEY + "=" + token + "; path=/; HttpOnly");
                }
                context.CsrfToken = token;
            }
            Response response;
            try {
                response = await Dispatch(context, http.Request).ConfigureAwait(false);
            }
            catch (Exception e) {
                response = new Response { StatusCode = HttpStatusCode.InternalServerError, ContentType = "text/plain; charset=utf-8", Contents = e.ToString() };
            }
            http.Response.StatusCode = (int)response.StatusCode;
            http.Response.ContentType = response.ContentType;
            foreach (var header in response.Headers) http.Response.AddHeader(header.Key, header.Value);
            var body = Encoding.UTF8.GetBytes(response.Contents ?? "");
            http.Response.ContentLength64 = body.Length;
            await http.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }

        // Runs the first route matching the path below the base path in a new module instance.
        private async Task<Response> Dispatch(NancyContext context, HttpListenerRequest request) {
            var path = request.Url.AbsolutePath;
            if (path.StartsWith(_basePath, StringComparison.OrdinalIgnoreCase)) path = path.Substring(_basePath.Length);
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            foreach (var (type, index, route) in _routes.Value) {
                var parameters = route.Match(request.HttpMethod, segments);
                if (parameters == null) continue;
                _bootstrapper.RequestStartup(context);
                var module = (NancyModule)Activator.CreateInstance(type);
                module.Context = context;
                var result = await module.Routes[index].Handler(parameters, CancellationToken.None).ConfigureAwait(false);
                return result as Response ?? new Response { Contents = (string)result };
            }
            return new Response { StatusCode = HttpStatusCode.NotFound, ContentType = "text/plain; charset=utf-8", Contents = "Not found." };
        }

        // Collects the routes of every module type in the loaded assemblies that reference Nancy.
        private static List<(Type, int, Route)> FindRoutes() =>
            (from assembly in AppDomain.CurrentDomain.GetAssemblies()
             where !assembly.IsDynamic && assembly.GetReferencedAssemblies().Any(name => name.Name == "Nancy")
             from type in assembly.GetTypes()
             where type.IsSubclassOf(typeof(NancyModule)) && !type.IsAbstract
             let module = (NancyModule)Activator.CreateInstance(type)
             from index in Enumerable.Range(0, module.Routes.Count)
             select (type, index, module.Routes[index])).ToList();
    }
}
