namespace EvveVex {
    /// <summary>
    /// Extension methods for <see cref="IDependencyResolver"/>.
    /// </summary>
    public static class DependencyResolverExtensions {

        /// <summary>
        /// Resolves the registered <see cref="IHostingEnvironment"/>.
        /// </summary>
        public static IHostingEnvironment GetHostingEnvironment(this IDependencyResolver resolver) {
            return resolver.Resolve<IHostingEnvironment>();
        }
    }
}
