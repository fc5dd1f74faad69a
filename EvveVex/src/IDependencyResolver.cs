using System;

namespace EvveVex {
    /// <summary>
    /// Registers and resolves services.
    /// </summary>
    public interface IDependencyResolver {

        /// <summary>
        /// Registers a factory for <paramref name="serviceType"/>, replacing any earlier registration.
        /// The factory is invoked on every resolve.
        /// </summary>
        void Register(Type serviceType, Func<object> factory);

        /// <summary>
        /// Registers <paramref name="service"/> as the single instance of <typeparamref name="T"/>.
        /// </summary>
        void RegisterService<T>(T service);

        /// <summary>
        /// Resolves <typeparamref name="T"/>, or returns the default value when nothing is registered.
        /// </summary>
        T Resolve<T>();

        /// <summary>
        /// Creates a scope whose registrations stay out of this resolver and which falls back to it
        /// when resolving.
        /// </summary>
        IDependencyResolver CreateScope();
    }
}
