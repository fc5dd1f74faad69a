using System;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;
using EvveVex.Configuration;

namespace EvveVex {
    /// <summary>
    /// Gives access to the AppDomain's root <see cref="IDependencyResolver"/> and to EvveVex configuration files.
    /// </summary>
    public static class DataSourceManager {

        /// <summary>
        /// The name of the EvveVex configuration section.
        /// </summary>
        internal const string SectionName = "EvveVex";

        /// <summary>
        /// Gets the root dependency resolver of the AppDomain. An <see cref="IProtectedData"/> is registered by default.
        /// </summary>
        public static IDependencyResolver DependencyResolver { get; } = CreateRootResolver();

        private static IDependencyResolver CreateRootResolver() {
            var resolver = new ScopedDependencyResolver(null);
            resolver.RegisterService<IProtectedData>(new DefaultProtectedData());
            return resolver;
        }

        /// <summary>
        /// Opens the configuration file at <paramref name="path"/>.
        /// </summary>
        public static System.Configuration.Configuration GetConfiguration(string path) {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Opens the AppDomain's configuration file.
        /// </summary>
        /// <exception cref="ConfigurationErrorsException">The file has no EvveVex section.</exception>
        public static System.Configuration.Configuration GetConfiguration() {
            var path = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var configuration = GetConfiguration(path);
            if (!(configuration.GetSection(SectionName) is EvveVexConfigurationSection)) {
                throw new ConfigurationErrorsException($"The configuration file has no {SectionName} section.", path, 0);
            }
            return configuration;
        }

        /// <summary>
        /// Copies the entries of the EvveVex section of <paramref name="source"/> into <paramref name="destination"/>,
        /// replacing entries with the same element name and <c>name</c> attribute. An element with a
        /// <c>condition</c> attribute is copied only when <paramref name="conditionMet"/> returns true for it.
        /// </summary>
        /// <returns><see langword="true"/> if <paramref name="destination"/> changed.</returns>
        public static bool CopyConfiguration(System.Configuration.Configuration source, System.Configuration.Configuration destination, ConfigurationCopyOptions options, Func<string, bool> conditionMet) {
            if (!(source.GetSection(SectionName) is EvveVexConfigurationSection from)) {
                return false;
            }
            if (!(destination.GetSection(SectionName) is EvveVexConfigurationSection to)) {
                destination.Sections.Add(SectionName, to = new EvveVexConfigurationSection());
            }

            Func<XElement, bool> included = x => x.Attribute("condition") == null || conditionMet((string)x.Attribute("condition"));
            var changed = false;
            foreach (var collection in from.Xml.Elements().Where(included)) {
                var target = to.Xml.Element(collection.Name);
                if (target == null) {
                    to.Xml.Add(target = new XElement(collection.Name, collection.Attributes()));
                }
                foreach (var entry in collection.Elements().Where(included)) {
                    var existing = target.Elements(entry.Name).FirstOrDefault(x => (string)x.Attribute("name") == (string)entry.Attribute("name"));
                    if (existing == null) {
                        target.Add(new XElement(entry));
                    }
                    else if (!XNode.DeepEquals(existing, entry)) {
                        existing.ReplaceWith(new XElement(entry));
                    }
                    else {
                        continue;
                    }
                    changed = true;
                }
            }
            if (changed) {
                to.SetModified();
            }
            return changed;
        }
    }
}
