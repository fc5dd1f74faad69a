// Stand-in for the Owin package (IAppBuilder): only the members this program calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Owin.Hosting")]

namespace Owin {
    /// <summary>
    /// Builds the middleware chain of a web application.
    /// </summary>
    public interface IAppBuilder {
        /// <summary>
        /// Host values shared with the middleware ("System.Net.HttpListener", "host.BasePath").
        /// </summary>
        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// Adds a middleware; middleware runs in registration order and calls next() to pass the request on.
        /// </summary>
        IAppBuilder Use(Func<HttpListenerContext, Func<Task>, Task> middleware);
    }

    /// <summary>
    /// The <see cref="IAppBuilder"/> that the host fills and runs.
    /// </summary>
    internal sealed class AppBuilder : IAppBuilder {
        private readonly List<Func<HttpListenerContext, Func<Task>, Task>> _middleware = new List<Func<HttpListenerContext, Func<Task>, Task>>();

        /// <inheritdoc />
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <inheritdoc />
        public IAppBuilder Use(Func<HttpListenerContext, Func<Task>, Task> middleware) {
            _middleware.Add(middleware);
            return this;
        }

        /// <summary>
        /// Runs the chain from middleware <paramref name="index"/>; the last one answers every request it gets.
        /// </summary>
        internal Task Invoke(HttpListenerContext context, int index = 0) => _middleware[index](context, () => Invoke(context, index + 1));
    }
}
