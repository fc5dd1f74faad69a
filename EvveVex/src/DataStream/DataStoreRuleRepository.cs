using System;

namespace EvveVex.DataStream {
    /// <summary>
    /// A repository of data stream rules.
    /// </summary>
    public interface IRuleRepository { }

    /// <summary>
    /// The data stream rules kept in an <see cref="IDataStore"/>.
    /// </summary>
    public class DataStoreRuleRepository : IRuleRepository {

        /// <summary>
        /// Creates the repository kept in <paramref name="dataStore"/>.
        /// </summary>
        public DataStoreRuleRepository(IDataStore dataStore) {
            if (dataStore == null) {
                throw new ArgumentNullException(nameof(dataStore));
            }
        }
    }
}
