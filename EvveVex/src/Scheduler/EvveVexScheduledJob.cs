using System.Collections.Generic;
using Common.Logging;

namespace EvveVex.Scheduler {
    /// <summary>
    /// The base of a job run by the <see cref="JobScheduler"/>. Derived types need a public parameterless constructor.
    /// </summary>
    public abstract class EvveVexScheduledJob {

        /// <summary>
        /// Creates the job.
        /// </summary>
        protected EvveVexScheduledJob() {
            Log = LogManager.GetLogger(GetType());
        }

        /// <summary>
        /// Gets the job's log.
        /// </summary>
        protected ILog Log { get; }

        /// <summary>
        /// Runs the job.
        /// </summary>
        /// <param name="parameters">The run's parameters; never <see langword="null"/>.</param>
        protected abstract object Execute(IDictionary<string, object> parameters);

        /// <summary>
        /// Runs the job with <paramref name="parameters"/>, or with no parameters when it is <see langword="null"/>.
        /// </summary>
        internal object Run(IDictionary<string, object> parameters) {
            return Execute(parameters ?? new Dictionary<string, object>());
        }
    }
}
