// Stand-in for Nancy's NancyModule: routes, ViewBag, Request, Response and View in the forms this program uses.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy {
    /// <summary>
    /// A group of routes below a module path; a new instance serves each request.
    /// </summary>
    public abstract class NancyModule {
        /// <summary>
        /// The routes in the order the constructor added them.
        /// </summary>
        internal readonly List<Route> Routes = new List<Route>();

        /// <summary>
        /// Creates a module whose routes are relative to <paramref name="modulePath"/>.
        /// </summary>
        protected NancyModule(string modulePath) {
            ModulePath = modulePath;
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            View = new ViewRenderer(this);
        }

        /// <summary>
        /// The path the routes are relative to.
        /// </summary>
        internal string ModulePath { get; }

        /// <summary>
        /// GET routes.
        /// </summary>
        public RouteBuilder Get { get; }

        /// <summary>
        /// POST routes.
        /// </summary>
        public RouteBuilder Post { get; }

        /// <summary>
        /// Renders views of this module.
        /// </summary>
        public ViewRenderer View { get; }

        /// <summary>
        /// The current request's context.
        /// </summary>
        public NancyContext Context { get; set; }

        /// <summary>
        /// The current request.
        /// </summary>
        public Request Request => Context.Request;

        /// <summary>
        /// The current request's bag of view values.
        /// </summary>
        public dynamic ViewBag => Context.ViewBag;

        /// <summary>
        /// Makes responses (<c>AsRedirect</c>, <c>AsText</c>).
        /// </summary>
        public IResponseFormatter Response => Context;
    }

    /// <summary>
    /// Adds routes of one HTTP method to a module.
    /// </summary>
    public sealed class RouteBuilder {
        private readonly string _method;
        private readonly NancyModule _module;

        /// <summary>
        /// Creates a builder for <paramref name="method"/> routes of <paramref name="module"/>.
        /// </summary>
        internal RouteBuilder(string method, NancyModule module) {
            _method = method;
            _module = module;
        }

        /// <summary>
        /// Adds a synchronous route.
        /// </summary>
        public Func<dynamic, dynamic> this[string path] {
            set {
                Func<object, object> handler = value;
                this[path, true] = (parameters, ct) => Task.FromResult(handler((object)parameters));
            }
        }

        /// <summary>
        /// Adds an asynchronous route.
        /// </summary>
        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync] {
            set { _module.Routes.Add(new Route(_method, _module.ModulePath + "/" + path, value)); }
        }
    }

    /// <summary>
    /// A route: method, path segments (<c>{name}</c> captures, <c>{name?}</c> optional captures) and handler.
    /// </summary>
    internal sealed class Route {
        private readonly string _method;
        private readonly string[] _segments;

        /// <summary>
        /// Creates a route for <paramref name="path"/>.
        /// </summary>
        internal Route(string method, string path, Func<object, CancellationToken, Task<object>> handler) {
            _method = method;
            _segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Handler = handler;
        }

        /// <summary>
        /// Runs the route with its parameters.
        /// </summary>
        internal Func<object, CancellationToken, Task<object>> Handler { get; }

        /// <summary>
        /// Returns the captured parameters if the route matches, otherwise null; literals compare case-insensitively.
        /// </summary>
        internal DynamicDictionary Match(string method, string[] path) {
            if (method != _method || path.Length > _segments.Length) return null;
            var parameters = new DynamicDictionary();
            for (var i = 0; i < _segments.Length; i++) {
                var segment = _segments[i];
                var capture = segment.StartsWith("{") && segment.EndsWith("}");
                if (i >= path.Length) {
                    if (capture && segment.EndsWith("?}")) continue;
                    return null;
                }
                if (capture) parameters[segment.Trim('{', '}', '?')] = path[i];
                else if (!string.Equals(segment, path[i], StringComparison.OrdinalIgnoreCase)) return null;
            }
            return parameters;
        }
    }

    /// <summary>
    /// Renders <c>Views/&lt;module name without "Module"&gt;/&lt;name&gt;</c> through the bootstrapper's view engine.
    /// </summary>
    public sealed class ViewRenderer {
        private readonly NancyModule _module;

        /// <summary>
        /// Creates a renderer for <paramref name="module"/>.
        /// </summary>
        internal ViewRenderer(NancyModule module) {
            _module = module;
        }

        /// <summary>
        /// Renders a view without a model.
        /// </summary>
        public Response this[string viewName] => this[viewName, null];

        /// <summary>
        /// Renders a view with <paramref name="model"/>.
        /// </summary>
        public Response this[string viewName, object model] {
            get {
                var name = _module.GetType().Name;
                if (name.EndsWith("Module")) name = name.Substring(0, name.Length - 6);
                var engine = _module.Context.Bootstrapper.ViewEngine ?? throw new InvalidOperationException("The bootstrapper has no view engine.");
                return new Response { Contents = engine.RenderView(name + "/" + viewName, model, _module.Context) };
            }
        }
    }
}
