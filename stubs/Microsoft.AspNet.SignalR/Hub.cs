// Stand-in for the Microsoft.AspNet.SignalR package (Hub, GlobalHost, hub contexts): only the members this program calls.
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR {
    /// <summary>
    /// Base class of hubs; a new instance serves each invocation.
    /// </summary>
    public abstract class Hub {
    }

    /// <summary>
    /// Global SignalR services.
    /// </summary>
    public static class GlobalHost {
        /// <summary>
        /// The services used by SignalR (the <see cref="JsonSerializer"/>).
        /// </summary>
        public static DefaultDependencyResolver DependencyResolver { get; } = new DefaultDependencyResolver();

        /// <summary>
        /// Gives access to the clients connected to each hub.
        /// </summary>
        public static ConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    /// <summary>
    /// Resolves services from registered factories.
    /// </summary>
    public class DefaultDependencyResolver {
        private readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();

        /// <summary>
        /// Registers the factory of <paramref name="serviceType"/>, replacing an earlier one.
        /// </summary>
        public void Register(Type serviceType, Func<object> activator) {
            _factories[serviceType] = activator;
        }

        /// <summary>
        /// Returns the registered service, or null.
        /// </summary>
        public object GetService(Type serviceType) {
            return _factories.TryGetValue(serviceType, out var factory) ? factory() : null;
        }
    }

    /// <summary>
    /// Hands out hub contexts.
    /// </summary>
    public class ConnectionManager {
        /// <summary>
        /// Returns the context of hub <typeparamref name="T"/>.
        /// </summary>
        public HubContext GetHubContext<T>() where T : Hub {
            return new HubContext(typeof(T).Name);
        }
    }

    /// <summary>
    /// The clients of one hub.
    /// </summary>
    public class HubContext {
        /// <summary>
        /// Creates the context of the hub named <paramref name="hubName"/>.
        /// </summary>
        internal HubContext(string hubName) {
            Clients = new HubClients(hubName);
        }

        /// <summary>
        /// The connected clients.
        /// </summary>
        public HubClients Clients { get; }
    }

    /// <summary>
    /// Selects clients of a hub.
    /// </summary>
    public class HubClients {
        /// <summary>
        /// Creates the client selector of the hub named <paramref name="hubName"/>.
        /// </summary>
        internal HubClients(string hubName) {
            All = new ClientProxy(hubName);
        }

        /// <summary>
        /// All connected clients: <c>All.Method(args)</c> pushes the call to each of them.
        /// </summary>
        public dynamic All { get; }
    }

    /// <summary>
    /// Pushes any method called on it to every connected client as {Hub, Method, Args}.
    /// </summary>
    internal sealed class ClientProxy : DynamicObject {
        private readonly string _hubName;

        /// <summary>
        /// Creates a proxy for the hub named <paramref name="hubName"/>.
        /// </summary>
        internal ClientProxy(string hubName) {
            _hubName = hubName;
        }

        /// <inheritdoc />
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result) {
            Connections.Broadcast(new { Hub = _hubName, Method = binder.Name, Args = args });
            result = Task.CompletedTask;
            return true;
        }
    }

    /// <summary>
    /// The connected event-stream clients.
    /// </summary>
    internal static class Connections {
        private static readonly ConcurrentDictionary<Client, byte> Clients = new ConcurrentDictionary<Client, byte>();

        /// <summary>
        /// The registered <see cref="JsonSerializer"/>, or a default one.
        /// </summary>
        internal static JsonSerializer Serializer => GlobalHost.DependencyResolver.GetService(typeof(JsonSerializer)) as JsonSerializer ?? JsonSerializer.CreateDefault();

        /// <summary>
        /// Serializes <paramref name="value"/> to JSON with the <see cref="Serializer"/>.
        /// </summary>
        internal static string Serialize(object value) {
            var writer = new StringWriter();
            Serializer.Serialize(writer, value);
            return writer.ToString();
        }

        /// <summary>
        /// Serializes <paramref name="message"/> once and queues it for every client without waiting;
        /// nothing happens without clients and a serialization error drops the message.
        /// </summary>
        internal static void Broadcast(object message) {
            if (Clients.IsEmpty) {
                return;
            }
            string json;
            try {
                json = Serialize(message);
            }
            catch (Exception) {
                return;
            }
            foreach (var client in Clients.Keys) {
                client.Queue.Enqueue(json);
                client.Signal.Release();
            }
        }

        /// <summary>
        /// Registers a client until the returned object is disposed.
        /// </summary>
        internal static Client Connect() {
            var client = new Client();
            Clients[client] = 0;
            return client;
        }

        /// <summary>
        /// One event-stream client: its pending messages and a signal for each.
        /// </summary>
        internal sealed class Client : IDisposable {
            /// <summary>Messages not sent yet.</summary>
            internal readonly ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();

            /// <summary>Released once per queued message.</summary>
            internal readonly SemaphoreSlim Signal = new SemaphoreSlim(0);

            /// <inheritdoc />
            public void Dispose() {
                Clients.TryRemove(this, out _);
            }
        }
    }
}
