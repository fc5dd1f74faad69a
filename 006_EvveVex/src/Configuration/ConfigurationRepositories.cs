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
    /// A repository kept in a <see cref="SharedConfiguration"/>.
    /// </summary>
    public abstract class ConfigurationRepository {

        /// <summary>
        /// Creates a repository kept in <paramref name="configuration"/>.
        /// </summary>
        protected ConfigurationRepository(SharedConfiguration configuration) {
            Configuration = configuration;
        }

        /// <summary>
        /// Gets the configuration the repository is kept in.
        /// </summary>
        protected SharedConfiguration Configuration { get; }
    }

    /// <summary>
    /// The web hosts of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationWebHostRepository : ConfigurationRepository, IWebHostRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationWebHostRepository(SharedConfiguration configuration) : base(configuration) { }
    }

    /// <summary>
    /// The data sources of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationDataSourceRepository : ConfigurationRepository, IDataSourceRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationDataSourceRepository(SharedConfiguration configuration) : base(configuration) { }
    }

    /// <summary>
    /// The event sources of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationEventSourceRepository : ConfigurationRepository, IEventSourceRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationEventSourceRepository(SharedConfiguration configuration) : base(configuration) { }
    }

    /// <summary>
    /// The event sinks of a <see cref="SharedConfiguration"/>.
    /// </summary>
    public class ConfigurationEventSinkRepository : ConfigurationRepository, IEventSinkRepository {

        /// <summary>
        /// Creates the repository for <paramref name="configuration"/>.
        /// </summary>
        public ConfigurationEventSinkRepository(SharedConfiguration configuration) : base(configuration) { }
    }
}
