using System.Configuration;
using System.Xml;
using System.Xml.Linq;

namespace EvveVex.Configuration {
    /// <summary>
    /// The EvveVex configuration section. It keeps its collections (such as <c>&lt;DataStores&gt;</c>) and their entries as they were written.
    /// </summary>
    public class EvveVexConfigurationSection : ConfigurationSection {

        private bool _modified;

        /// <summary>
        /// Gets the section's XML.
        /// </summary>
        internal XElement Xml { get; private set; } = new XElement(DataSourceManager.SectionName);

        /// <summary>
        /// Marks the section as changed, so that it is saved.
        /// </summary>
        internal void SetModified() => _modified = true;

        /// <inheritdoc />
        protected override void DeserializeSection(XmlReader reader) {
            reader.MoveToContent();
            Xml = (XElement)XNode.ReadFrom(reader);
        }

        /// <inheritdoc />
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode) {
            return new XElement(Xml) { Name = name }.ToString();
        }

        /// <inheritdoc />
        protected override bool IsModified() => _modified;

        /// <inheritdoc />
        protected override void ResetModified() => _modified = false;
    }
}
