using System;

namespace EvveVex.Scheduler {
    /// <summary>
    /// Describes a scheduled job.
    /// </summary>
    public class JobDefinition {

        /// <summary>
        /// Gets or sets the job's ID, given by <see cref="JobScheduler.AddScheduledJob"/>.
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// Gets or sets the job's name; it identifies the job in the scheduler.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the job's description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the assembly-qualified name of the <see cref="EvveVexScheduledJob"/> type.
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// Gets or sets the interval between runs, e.g. "30s" or "1h"; <see langword="null"/> when the job only runs when triggered.
        /// </summary>
        public string Schedule { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the job runs.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether runs are not logged.
        /// </summary>
        public bool DisableLogging { get; set; }
    }
}
