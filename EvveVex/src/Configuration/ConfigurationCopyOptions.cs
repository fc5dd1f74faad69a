namespace EvveVex.Configuration {
    /// <summary>
    /// What <see cref="DataSourceManager.CopyConfiguration"/> copies.
    /// </summary>
    public enum ConfigurationCopyOptions {

        /// <summary>
        /// Every collection of the EvveVex section.
        /// </summary>
        All
    }
}
