using System;
using Common.Logging;

namespace EvveVex {
    /// <summary>
    /// The EvveVex engine service of an application; it runs from the environment's initialization until its shutdown.
    /// </summary>
    public sealed class EvveVexEngine {

        private static readonly ILog Log = LogManager.GetLogger<EvveVexEngine>();

        /// <summary>
        /// Creates the engine for <paramref name="environment"/>.
        /// </summary>
        internal EvveVexEngine(IHostingEnvironment environment) {
            _environment = environment;
        }

        /// <summary>
        /// The environment the engine runs in.
        /// </summary>
        private readonly IHostingEnvironment _environment;

        /// <summary>
        /// Starts the engine; it stops when the environment shuts down.
        /// </summary>
        internal void Start() {
            _environment.CancellationToken.Register(() => Log.Info("EvveVex engine stopped."));
            Log.Info("EvveVex engine started.");
        }
    }

    /// <summary>
    /// Extension methods adding services to an <see cref="IHostingEnvironment"/>.
    /// </summary>
    public static class HostingEnvironmentExtensions {

        /// <summary>
        /// Adds an <see cref="EvveVexEngine"/> to <paramref name="environment"/>; it starts at <see cref="IHostingEnvironment.Initialize"/>.
        /// </summary>
        public static EvveVexEngine AddEvveVexEngineService(this IHostingEnvironment environment) {
            var engine = new EvveVexEngine(environment ?? throw new ArgumentNullException(nameof(environment)));
            ((DefaultHostingEnvironment)environment).AddService(engine.Start);
            return engine;
        }
    }
}
