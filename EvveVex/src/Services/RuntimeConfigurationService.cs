using System.Collections.Specialized;
using System.Configuration;

namespace EvveVex.Services {
    /// <summary>
    /// Gives access to the runtime configuration of the AppDomain.
    /// </summary>
    public static class RuntimeConfigurationService {

        /// <summary>
        /// Gets the AppDomain's application settings; a missing key reads as <see langword="null"/>.
        /// </summary>
        public static NameValueCollection AppSettings => ConfigurationManager.AppSettings;
    }
}
