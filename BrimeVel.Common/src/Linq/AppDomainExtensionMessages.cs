namespace BrimeVel.Common.Linq {
    /// <summary>
    /// Message texts used by <see cref="AppDomainExtensions"/>.
    /// </summary>
    internal static class AppDomainExtensionMessages {

        /// <summary>
        /// The folder path is missing.
        /// </summary>
        internal const string FolderNameCannotBeNullOrWhiteSpace = "The folder name cannot be null, empty, or consist only of white space characters.";

        /// <summary>
        /// The folder does not exist; <c>{0}</c> is the folder path.
        /// </summary>
        internal const string FolderDoesNotExist = "The folder '{0}' does not exist.";

        /// <summary>
        /// An assembly file could not be loaded; <c>{0}</c> is the file path.
        /// </summary>
        internal const string AssemblyLoadException = "The assembly '{0}' could not be loaded.";

        /// <summary>
        /// One or more assembly files could not be loaded.
        /// </summary>
        internal const string AssemblyLoadAggregateException = "One or more assemblies could not be loaded.";
    }
}
