using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVex {
    /// <summary>
    /// EvveVex extension methods.
    /// </summary>
    public static class EvveVexExtensions {

        /// <summary>
        /// Resolves the running components of type <typeparamref name="T"/>: every service registered
        /// in <paramref name="resolver"/> (or, when it is <see langword="null"/>,
        /// <see cref="DataSourceManager.DependencyResolver"/>) under a type assignable to <typeparamref name="T"/>.
        /// </summary>
        public static Task<IEnumerable<T>> ResolveComponents<T>(this IDependencyResolver resolver, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            var components = ((ScopedDependencyResolver)(resolver ?? DataSourceManager.DependencyResolver)).ResolveAll<T>().ToArray();
            return Task.FromResult<IEnumerable<T>>(components);
        }
    }
}
