namespace EvveVex.Properties {
    /// <summary>
    /// Texts of the EvveVex library.
    /// </summary>
    public static class EvveVexResources {

        /// <summary>
        /// Gets a text like "The service '{0}' could not be resolved.".
        /// </summary>
        public static string ServiceCouldNotBeResolved => "The service '{0}' could not be resolved.";
    }
}
