using System;
using System.Reflection;

namespace EvveVex.Utilities {
    /// <summary>
    /// Version helpers.
    /// </summary>
    public static class VersionUtil {

        /// <summary>
        /// Gets the informational version of the assembly declaring <paramref name="type"/>, or else its version.
        /// </summary>
        public static string GetInformationalVersion(Type type) {
            var assembly = type.Assembly;
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly.GetName().Version.ToString();
        }
    }
}
