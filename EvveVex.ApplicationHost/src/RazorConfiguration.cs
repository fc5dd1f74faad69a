/*
 * Tells Nancy's Razor view engine which assemblies to reference and which namespaces to import
 * when compiling views, and to import each view model's namespace automatically.
 */
using System.Collections.Generic;
using Nancy.ViewEngines.Razor;

namespace EvveVex.ApplicationHost
{
    /// <summary>
    /// <see cref="IRazorConfiguration"/> implementation.
    /// </summary>
    public sealed class RazorConfiguration : IRazorConfiguration
    {
        /// <inheritdoc />
        public bool AutoIncludeModelNamespace => true;

        /// <inheritdoc />
        public IEnumerable<string> GetAssemblyNames()
        {
            // Framework assemblies are named by full strong name, while the two application
            // assemblies are named by simple name only.
            yield return "System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
            yield return "System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
            yield return "EvveVex";
            yield return "EvveVex.ApplicationHost";
        }

        /// <inheritdoc />
        public IEnumerable<string> GetDefaultNamespaces()
        {
            // Imported into every view, so views can use LINQ and the host's model types without
            // using directives.
            yield return "System";
            yield return "System.Collections.Generic";
            yield return "System.Linq";
            yield return "EvveVex.ApplicationHost";
            yield return "EvveVex.ApplicationHost.Model";
        }
    }
}
