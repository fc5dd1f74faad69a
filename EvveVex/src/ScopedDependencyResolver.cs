using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace EvveVex {
    /// <summary>
    /// The default <see cref="IDependencyResolver"/>: a thread-safe map of factories with an optional parent.
    /// </summary>
    internal sealed class ScopedDependencyResolver : IDependencyResolver {

        private readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();
        private readonly ScopedDependencyResolver _parent;

        /// <summary>
        /// Creates a resolver that falls back to <paramref name="parent"/> (may be <see langword="null"/>).
        /// </summary>
        internal ScopedDependencyResolver(ScopedDependencyResolver parent) {
            _parent = parent;
        }

        /// <inheritdoc />
        public void Register(Type serviceType, Func<object> factory) {
            _factories[serviceType ?? throw new ArgumentNullException(nameof(serviceType))] = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <inheritdoc />
        public void RegisterService<T>(T service) {
            Register(typeof(T), () => service);
        }

        /// <inheritdoc />
        public T Resolve<T>() {
            for (var r = this; r != null; r = r._parent) {
                if (r._factories.TryGetValue(typeof(T), out var factory)) {
                    return (T)factory();
                }
            }
            return default(T);
        }

        /// <inheritdoc />
        public IDependencyResolver CreateScope() {
            return new ScopedDependencyResolver(this);
        }

        /// <summary>
        /// Resolves every service registered here or in a parent under a type assignable to
        /// <typeparamref name="T"/>; a scope's registration hides its parent's for the same type.
        /// </summary>
        internal IEnumerable<T> ResolveAll<T>() {
            var seen = new HashSet<Type>();
            for (var r = this; r != null; r = r._parent) {
                foreach (var pair in r._factories.Where(x => typeof(T).IsAssignableFrom(x.Key) && seen.Add(x.Key)).ToArray()) {
                    if (pair.Value() is T component) {
                        yield return component;
                    }
                }
            }
        }
    }
}
