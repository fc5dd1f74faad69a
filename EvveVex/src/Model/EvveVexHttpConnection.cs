using System;
using System.Net;
using Newtonsoft.Json;

namespace EvveVex.Model {
    /// <summary>
    /// User credentials for an HTTP connection.
    /// </summary>
    public class EvveVexHttpCredentials {

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Converts to <see cref="ICredentials"/>; <see langword="null"/> when there is no user name.
        /// </summary>
        public ICredentials ToCredentials() {
            return string.IsNullOrEmpty(UserName) ? null : new NetworkCredential(UserName, Password, Domain);
        }
    }

    /// <summary>
    /// A proxy server for an HTTP connection.
    /// </summary>
    public class EvveVexHttpProxy {

        /// <summary>
        /// Gets or sets the proxy address.
        /// </summary>
        public Uri Address { get; set; }

        /// <summary>
        /// Gets or sets the proxy credentials.
        /// </summary>
        public EvveVexHttpCredentials Credentials { get; set; }
    }

    /// <summary>
    /// A named connection to an HTTP address.
    /// </summary>
    public class EvveVexHttpConnection {

        private Uri _address;

        /// <summary>
        /// Creates a connection.
        /// </summary>
        public EvveVexHttpConnection() {
            ValidateUriScheme = true;
        }

        /// <summary>
        /// Creates a copy of <paramref name="other"/> (may be <see langword="null"/>).
        /// </summary>
        public EvveVexHttpConnection(EvveVexHttpConnection other) : this() {
            if (other != null) {
                ValidateUriScheme = other.ValidateUriScheme;
                Name = other.Name;
                Address = other.Address;
                Credentials = other.Credentials;
                Proxy = other.Proxy;
            }
        }

        /// <summary>
        /// Gets or sets the connection name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the address; with <see cref="ValidateUriScheme"/> an absolute address must be http or https.
        /// </summary>
        public Uri Address {
            get => _address;
            set {
                if (ValidateUriScheme && value != null && value.IsAbsoluteUri && value.Scheme != Uri.UriSchemeHttp && value.Scheme != Uri.UriSchemeHttps) {
                    throw new ArgumentException($"The address '{value}' must use http or https.", nameof(value));
                }
                _address = value;
            }
        }

        /// <summary>
        /// Gets or sets the credentials.
        /// </summary>
        public EvveVexHttpCredentials Credentials { get; set; }

        /// <summary>
        /// Gets or sets the proxy.
        /// </summary>
        public EvveVexHttpProxy Proxy { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Address"/> must be http or https.
        /// </summary>
        [JsonIgnore]
        public bool ValidateUriScheme { get; protected set; }

        /// <summary>
        /// Gets the <see cref="ICredentials"/> of <see cref="Credentials"/>, or <see langword="null"/>.
        /// </summary>
        public ICredentials GetCredentials() => Credentials?.ToCredentials();
    }
}
