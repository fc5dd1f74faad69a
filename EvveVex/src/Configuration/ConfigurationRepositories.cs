namespace EvveVex.Configuration {
    /// <summary>
    /// A repository of web hosts.
    /// </summary>
    public interface IWebHostRepository { }

    /// <summary>
    /// A repository of data sources.
    /// </summary>
    public interface IDataSourceRepository { }

    /// <summary>
    /// A repository of event sources.
    /// </summary>
    public interface IEventSourceRepository { }

    /// <summary>
    /// A repository of event sinks.
    /// </summary>
    public interface IEventSinkRepository { }

    /// <summary>
    /// The web hosts of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationWebHostRepository : IWebHostRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationWebHostRepository(SharedConfiguration configuration) { }
    }

    /// <summary>
    /// The data sources of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationDataSourceRepository : IDataSourceRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationDataSourceRepository(SharedConfiguration configuration) { }
    }

    /// <summary>
    /// The event sources of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationEventSourceRepository : IEventSourceRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationEventSourceRepository(SharedConfiguration configuration) { }
    }

    /// <summary>
    /// The event sinks of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationEventSinkRepository : IEventSinkRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationEventSinkRepository(SharedConfiguration configuration) { }
    }
}
