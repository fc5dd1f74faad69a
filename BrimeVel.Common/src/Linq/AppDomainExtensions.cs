using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BrimeVel.Common.Linq {
    /// <summary>
    /// Provides LINQ extension methods and helpers for <see cref="AppDomain">AppDomains</see>.
    /// </summary>
    public static class AppDomainExtensions {

        /// <summary>
        /// The default assembly name filter used by the <see cref="LoadAssemblies"/>
        /// method.
        /// </summary>
        public const string DefaultAssemblyNameFilter = "*.dll";

        /// <summary>
        /// Loads all assemblies from the specified directory into the <see cref="AppDomain"/>.
        /// </summary>
        /// <param name="appDomain">
        ///     The <see cref="AppDomain"/> to load the assemblies into.
        /// </param>
        /// <param name="folderPath">
        ///     The path to the folder containing the assemblies.
        /// </param>
        /// <param name="filter">
        ///     A filter string that can be used to restrict which files are actually 
        ///     loaded.
        /// </param>
        public static void LoadAssemblies(
            this AppDomain appDomain,
            string folderPath,
            string filter = null) {

            // An explicit check is needed because extension methods can be called on a null
            // receiver.
            if (appDomain == null) {
                throw new ArgumentNullException("appDomain");
            }

            if (string.IsNullOrWhiteSpace(folderPath)) {
                throw new ArgumentException(
                    AppDomainExtensionMessages.FolderNameCannotBeNullOrWhiteSpace,
                    "folderPath"
                );
            }

            if (!Path.IsPathRooted(folderPath)) {
                // Relative paths resolve against the application base directory, not the current
                // working directory.
                folderPath = Path.Combine(appDomain.BaseDirectory, folderPath);
            }

            var path = new DirectoryInfo(folderPath);

            if (!path.Exists) {
                throw new DirectoryNotFoundException(string.Format(
                    AppDomainExtensionMessages.FolderDoesNotExist,
                    folderPath));
            }

            var exceptions = new List<Exception>();

            // Only the top folder is scanned; subfolders are ignored.
            foreach (var file in path.EnumerateFiles(
                string.IsNullOrWhiteSpace(filter) ? DefaultAssemblyNameFilter : filter,
                SearchOption.TopDirectoryOnly)) {

                try {
                    // The assembly is loaded by its name, so the loader resolves it by identity
                    // instead of loading this exact file path.
                    appDomain.Load(AssemblyName.GetAssemblyName(file.FullName));
                }
                catch (Exception e) {
                    // One failing file does not stop the loop, and each failure is collected with
                    // its path.
                    exceptions.Add(new FileLoadException(
                        string.Format(
                            AppDomainExtensionMessages.AssemblyLoadException,
                            file.FullName),
                        file.FullName,
                        e));
                }
            }

            if (exceptions.Any()) {
                // All failures are reported together after every file has been tried. Assemblies
                // that loaded before the throw stay loaded.
                throw new AggregateException(
                    AppDomainExtensionMessages.AssemblyLoadAggregateException,
                    exceptions);
            }
        }
    }
}
