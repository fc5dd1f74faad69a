using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;

namespace EvveVex {
    /// <summary>
    /// The default <see cref="IHostingEnvironment"/>: background work on the thread pool.
    /// </summary>
    public class DefaultHostingEnvironment : IHostingEnvironment {

        private static readonly ILog Log = LogManager.GetLogger<DefaultHostingEnvironment>();
        private readonly List<Action> _services = new List<Action>();

        /// <summary>
        /// Creates an environment that shuts down when <paramref name="shutdownToken"/> is cancelled.
        /// </summary>
        public DefaultHostingEnvironment(CancellationToken shutdownToken) {
            CancellationToken = shutdownToken;
        }

        /// <inheritdoc />
        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Adds a service start that runs at <see cref="Initialize"/> (at once if it already ran).
        /// </summary>
        internal void AddService(Action start) {
            lock (_services) {
                if (_isInitialized) {
                    start();
                }
                else {
                    _services.Add(start);
                }
            }
        }

        /// <summary>
        /// Whether <see cref="Initialize"/> has run.
        /// </summary>
        private bool _isInitialized;

        /// <inheritdoc />
        public void Initialize() {
            lock (_services) {
                if (_isInitialized) {
                    return;
                }
                _isInitialized = true;
                _services.ForEach(x => x());
                _services.Clear();
            }
        }

        /// <inheritdoc />
        public void RegisterBackgroundTask(string name, Func<CancellationToken, Task> work) {
            Task.Run(async () => {
                try {
                    await work(CancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested) {
                    Log.Debug($"Background task '{name}' was cancelled.");
                }
                catch (Exception e) {
                    Log.Error($"Background task '{name}' failed.", e);
                }
            });
        }

        /// <inheritdoc />
        public void RegisterBackgroundTask(string name, Action<CancellationToken> work) {
            RegisterBackgroundTask(name, ct => {
                work(ct);
                return Task.CompletedTask;
            });
        }
    }
}
