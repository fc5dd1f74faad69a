using System;
using System.Collections.Generic;
using System.Net.Http;

namespace BrimeVel.Http {
    /// <summary>
    /// Creates <see cref="HttpClient"/> objects from named handler configurations. Each name's
    /// handler is built once and shared by all the clients created for that name.
    /// </summary>
    public class HttpClientFactory {

        /// <summary>
        /// The factory shared by the whole process.
        /// </summary>
        public static HttpClientFactory Default { get; } = new HttpClientFactory();

        /// <summary>
        /// Guards both dictionaries.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// The registered configurations by name.
        /// </summary>
        private readonly Dictionary<string, Action<HttpMessageHandlerBuilder>> _configurations = new Dictionary<string, Action<HttpMessageHandlerBuilder>>();

        /// <summary>
        /// The handlers built so far by name.
        /// </summary>
        private readonly Dictionary<string, HttpMessageHandler> _handlers = new Dictionary<string, HttpMessageHandler>();


        /// <summary>
        /// Registers or replaces the handler configuration for <paramref name="name"/>. Clients
        /// created afterwards use a handler built from the new configuration.
        /// </summary>
        /// <param name="name">
        /// The configuration name.
        /// </param>
        /// <param name="configure">
        /// Configures the <see cref="HttpMessageHandlerBuilder"/> each time the handler is built.
        /// </param>
        public void AddOrUpdateConfiguration(string name, Action<HttpMessageHandlerBuilder> configure) {
            lock (_lock) {
                _configurations[name] = configure;
                // Clients already created keep the old handler, so it is dropped but not disposed.
                _handlers.Remove(name);
            }
        }


        /// <summary>
        /// Creates a client that uses the handler of the named configuration; an unregistered name
        /// gets a default <see cref="HttpClientHandler"/>.
        /// </summary>
        /// <param name="name">
        /// The configuration name.
        /// </param>
        /// <returns>
        /// A new <see cref="HttpClient"/>; disposing it leaves the shared handler open.
        /// </returns>
        public HttpClient CreateClient(string name) {
            HttpMessageHandler handler;
            lock (_lock) {
                if (!_handlers.TryGetValue(name, out handler)) {
                    var builder = new HttpMessageHandlerBuilder();
                    Action<HttpMessageHandlerBuilder> configure;
                    if (_configurations.TryGetValue(name, out configure)) {
                        configure?.Invoke(builder);
                    }
                    handler = _handlers[name] = builder.Build();
                }
            }
            return new HttpClient(handler, false);
        }
    }
}
