using System;
using System.IO;
using System.Threading.Tasks;
using Common.Logging;

namespace EvveVex.Configuration {
    /// <summary>
    /// A configuration file shared between readers and writers, reloaded when the file changes.
    /// </summary>
    public class SharedConfiguration {

        private static readonly ILog Log = LogManager.GetLogger<SharedConfiguration>();
        private readonly object _lock = new object();
        private System.Configuration.Configuration _configuration;
        private DateTime _lastWriteTimeUtc;

        /// <summary>
        /// Creates a shared configuration for <paramref name="configuration"/>.
        /// </summary>
        public SharedConfiguration(System.Configuration.Configuration configuration) {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _lastWriteTimeUtc = File.GetLastWriteTimeUtc(configuration.FilePath);
        }

        /// <summary>
        /// Runs <paramref name="action"/> under the writer lock, which also holds off reloads.
        /// </summary>
        public void RunWithWriterLock(Action<SharedConfigurationContext> action) {
            lock (_lock) {
                action(new SharedConfigurationContext(this, _configuration));
            }
        }

        /// <summary>
        /// Checks the file every <paramref name="interval"/> and reloads it when it changed, until <paramref name="environment"/> shuts down.
        /// </summary>
        public void StartMonitor(TimeSpan interval, IHostingEnvironment environment) {
            environment.RegisterBackgroundTask("EvveVex configuration monitor", async ct => {
                while (true) {
                    await Task.Delay(interval, ct).ConfigureAwait(false);
                    RunWithWriterLock(ctx => {
                        var path = _configuration.FilePath;
                        if (File.GetLastWriteTimeUtc(path) != _lastWriteTimeUtc) {
                            Log.Info($"Reloading changed configuration file {path}.");
                            _configuration = DataSourceManager.GetConfiguration(path);
                            _lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Access to the configuration under the writer lock.
        /// </summary>
        public sealed class SharedConfigurationContext {

            private readonly SharedConfiguration _owner;

            internal SharedConfigurationContext(SharedConfiguration owner, System.Configuration.Configuration configuration) {
                _owner = owner;
                Configuration = configuration;
            }

            /// <summary>
            /// Gets the configuration.
            /// </summary>
            public System.Configuration.Configuration Configuration { get; }

            /// <summary>
            /// Saves the changes made to <see cref="Configuration"/>, logging <paramref name="description"/> under <paramref name="changeId"/>.
            /// </summary>
            public void SaveChanges(Guid changeId, string description) {
                Configuration.Save(System.Configuration.ConfigurationSaveMode.Modified, true);
                _owner._lastWriteTimeUtc = File.GetLastWriteTimeUtc(Configuration.FilePath);
                Log.Info($"Configuration change {changeId} saved: {description}");
            }
        }
    }
}
