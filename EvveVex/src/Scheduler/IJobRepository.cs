using System.Collections.Generic;
using System.Linq;

namespace EvveVex.Scheduler {
    /// <summary>
    /// Keeps job definitions.
    /// </summary>
    public interface IJobRepository {

        /// <summary>
        /// Gets every job definition.
        /// </summary>
        IEnumerable<JobDefinition> GetJobDefinitions();

        /// <summary>
        /// Adds <paramref name="definition"/>, or replaces the one with its ID.
        /// </summary>
        void SaveJobDefinition(JobDefinition definition);
    }

    /// <summary>
    /// An <see cref="IJobRepository"/> in memory.
    /// </summary>
    internal sealed class MemoryJobRepository : IJobRepository {

        private readonly List<JobDefinition> _definitions = new List<JobDefinition>();

        /// <inheritdoc />
        public IEnumerable<JobDefinition> GetJobDefinitions() {
            lock (_definitions) {
                return _definitions.ToArray();
            }
        }

        /// <inheritdoc />
        public void SaveJobDefinition(JobDefinition definition) {
            lock (_definitions) {
                _definitions.RemoveAll(x => x.ID == definition.ID);
                _definitions.Add(definition);
            }
        }
    }
}
