using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrimeVel.Common.Linq;
using Common.Logging;

namespace EvveVex.Scheduler {
    /// <summary>
    /// Runs <see cref="EvveVexScheduledJob">jobs</see> at the intervals of their definitions, and when triggered.
    /// </summary>
    public static class JobScheduler {

        private static readonly ILog Log = LogManager.GetLogger(typeof(JobScheduler));
        private static readonly object Sync = new object();
        private static readonly IJobRepository MemoryRepository = new MemoryJobRepository();
        private static readonly Dictionary<Guid, Timer> Timers = new Dictionary<Guid, Timer>();
        private static IHostingEnvironment _environment;
        private static IJobRepository _repository = MemoryRepository;
        private static CancellationTokenRegistration _shutdown;

        /// <summary>
        /// Gets a value indicating whether the scheduler is running.
        /// </summary>
        public static bool IsRunning { get; private set; }

        /// <summary>
        /// Starts the scheduler: the jobs run as background tasks of <paramref name="environment"/> until
        /// <see cref="Stop"/> or the environment's shutdown.
        /// </summary>
        /// <param name="environment">The environment running the jobs.</param>
        /// <param name="repository">The job definitions, or <see langword="null"/> to keep them in memory.</param>
        /// <param name="cancellationToken">Cancels the start.</param>
        public static Task Start(IHostingEnvironment environment, IJobRepository repository, CancellationToken cancellationToken = default(CancellationToken)) {
            cancellationToken.ThrowIfCancellationRequested();
            lock (Sync) {
                if (IsRunning) {
                    throw new InvalidOperationException("The job scheduler is already running.");
                }
                _environment = environment ?? throw new ArgumentNullException(nameof(environment));
                _repository = repository ?? MemoryRepository;
                IsRunning = true;
                foreach (var definition in _repository.GetJobDefinitions()) {
                    Schedule(definition);
                }
            }
            _shutdown = environment.CancellationToken.Register(Stop);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops the scheduler.
        /// </summary>
        public static void Stop() {
            lock (Sync) {
                IsRunning = false;
                foreach (var timer in Timers.Values) {
                    timer.Dispose();
                }
                Timers.Clear();
            }
            _shutdown.Dispose();
        }

        /// <summary>
        /// Adds <paramref name="definition"/>, replacing the job of the same name (whose ID it takes), and schedules it when the scheduler runs.
        /// </summary>
        public static void AddScheduledJob(JobDefinition definition) {
            lock (Sync) {
                var existing = _repository.GetJobDefinitions().FirstOrDefault(x => string.Equals(x.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
                definition.ID = existing?.ID ?? Guid.NewGuid();
                _repository.SaveJobDefinition(definition);
                if (IsRunning) {
                    Schedule(definition);
                }
            }
        }

        /// <summary>
        /// Runs the job <paramref name="id"/> now, unless it is disabled.
        /// </summary>
        public static void TriggerJob(Guid id, IDictionary<string, object> parameters) {
            lock (Sync) {
                if (!IsRunning) {
                    throw new InvalidOperationException("The job scheduler is not running.");
                }
                Run(_repository.GetJobDefinitions().FirstOrDefault(x => x.ID == id) ?? throw new ArgumentException($"There is no job with ID {id}.", nameof(id)), parameters);
            }
        }

        /// <summary>
        /// (Re)creates the timer of <paramref name="definition"/>: none when it is disabled or has no schedule.
        /// </summary>
        private static void Schedule(JobDefinition definition) {
            if (Timers.TryGetValue(definition.ID, out var timer)) {
                timer.Dispose();
                Timers.Remove(definition.ID);
            }
            if (definition.IsEnabled && definition.Schedule != null) {
                var interval = definition.Schedule.ToTimeSpan();
                Timers[definition.ID] = new Timer(_ => {
                    lock (Sync) {
                        if (IsRunning) {
                            Run(definition, null);
                        }
                    }
                }, null, interval, interval);
            }
        }

        /// <summary>
        /// Runs an enabled job as a background task, creating it from its <see cref="JobDefinition.TypeName"/>.
        /// </summary>
        private static void Run(JobDefinition definition, IDictionary<string, object> parameters) {
            if (!definition.IsEnabled) {
                return;
            }
            _environment.RegisterBackgroundTask(definition.Name, ct => {
                if (!definition.DisableLogging) {
                    Log.Info($"Running job {definition.Name}.");
                }
                var job = (EvveVexScheduledJob)Activator.CreateInstance(Type.GetType(definition.TypeName, true));
                job.Run(parameters);
            });
        }
    }
}
