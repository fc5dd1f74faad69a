using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace EvveVex.Model {
    /// <summary>
    /// Information about an application and its licence.
    /// </summary>
    [Serializable]
    public class ApplicationInformation {

        /// <summary>
        /// Creates an empty instance.
        /// </summary>
        public ApplicationInformation() { }

        /// <summary>
        /// Creates an instance with the given values.
        /// </summary>
        public ApplicationInformation(string name, string operatingSystem, string kind, string version, IDictionary<string, string> additionalInformation, LicenceInformation licence) {
            Name = name;
            OperatingSystem = operatingSystem;
            Kind = kind;
            Version = version;
            AdditionalInformation = additionalInformation;
            Licence = licence;
        }

        /// <summary>
        /// Gets the application's name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the operating system the application runs on.
        /// </summary>
        public string OperatingSystem { get; private set; }

        /// <summary>
        /// Gets the kind (type name) of the application.
        /// </summary>
        public string Kind { get; private set; }

        /// <summary>
        /// Gets the application's version.
        /// </summary>
        public string Version { get; private set; }

        /// <summary>
        /// Gets additional information, such as the display name.
        /// </summary>
        public IDictionary<string, string> AdditionalInformation { get; private set; }

        /// <summary>
        /// Gets the licence information.
        /// </summary>
        public LicenceInformation Licence { get; private set; }

        /// <summary>
        /// Gets a description of the operating system.
        /// </summary>
        public static string GetOperatingSystem() {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Gets the DNS host name of the machine, or <paramref name="fallback"/> when it cannot be found.
        /// </summary>
        public static string GetDnsHostName(string fallback) {
            try {
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (SocketException) {
                return fallback;
            }
        }
    }
}
