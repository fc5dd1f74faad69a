using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVex {
    /// <summary>
    /// The environment that an application runs in: its shutdown signal and its background work.
    /// </summary>
    public interface IHostingEnvironment {

        /// <summary>
        /// Gets the token that is cancelled when the environment shuts down.
        /// </summary>
        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Starts the services added to the environment.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Runs <paramref name="work"/> in the background with the environment's token; a failure is logged under <paramref name="name"/>.
        /// </summary>
        void RegisterBackgroundTask(string name, Func<CancellationToken, Task> work);

        /// <summary>
        /// Runs <paramref name="work"/> in the background with the environment's token; a failure is logged under <paramref name="name"/>.
        /// </summary>
        void RegisterBackgroundTask(string name, Action<CancellationToken> work);
    }
}
