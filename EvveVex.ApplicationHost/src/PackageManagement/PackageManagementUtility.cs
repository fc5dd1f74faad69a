using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Model;
using EvveVex.ApplicationHost.Properties;

using log4net;

using NuGet;

namespace EvveVex.ApplicationHost.PackageManagement {
    /// <summary>
    /// Package management utility class. Wraps NuGet functionality.
    /// </summary>
    internal static class PackageManagementUtility {

        private static readonly ILog Log = LogManager.GetLogger(typeof(PackageManagementUtility));

        /// <summary>
        /// Read once when the type initializes, so a log level changed later does not switch debug
        /// logging on or off here.
        /// </summary>
        private static readonly bool CanLogDebug = Log.IsDebugEnabled;


        /// <summary>
        /// The name for the "local" repository.
        /// </summary>
        internal const string DefaultLocalRepositoryName = "Local";


        /// <summary>
        /// The name for the default application store repository.
        /// </summary>
        internal const string DefaultAppStoreRepositoryName = "BrimeVel App Store";


        /// <summary>
        /// Static constructor.
        /// </summary>
        static PackageManagementUtility() {
            // Set globally for NuGet, so every repository created after this point shares the same
            // credential provider.
            HttpClient.DefaultCredentialProvider = new CredentialProvider();

            // Every repository the default factory creates gets its HTTP client from here, so the
            // URI must match the address of a configured repository exactly or creation fails.
            PackageRepositoryFactory.Default.HttpClientFactory = (repositoryUri) => {
#pragma warning disable CS0618 // 'ApplicationRepository.GetNuGetHttpClient()' is obsolete
                // Find the configured repository that matches the URI.
                var repositoryManagerService = ApplicationHostUtility.GetService<IRepositoryManager>(true);
                // The async lookup is run on the thread pool and blocked on, because the factory
                // delegate is synchronous; any fault in the lookup surfaces here as an
                // AggregateException.
                var repository = Task.Run(() => repositoryManagerService.GetRepositories()).Result.FirstOrDefault(repo => repo.Address.Equals(repositoryUri));
                if (repository == null) {
                    throw new ArgumentException(Resources.ApplicationHostEngine_UnknownRepositoryUrl, nameof(repositoryUri));
                }
                // The client comes from the matching configured repository, so per-repository
                // settings carried by that client apply to its requests.
                var nugetHttpClient = repository.GetNuGetHttpClient();
                // Each request is logged at debug level with its method and URI.
                nugetHttpClient.SendingRequest += (sender, args) => {
                    if (CanLogDebug) {
                        Log.Debug($"{args.Request.Method} {args.Request.RequestUri}");
                    }
                };
                return nugetHttpClient;
#pragma warning restore CS0618
            };
        }


        /// <summary>
        /// Configure the local package repository folder.
        /// </summary>
        /// <param name="repositoryManager">
        ///   The repository manager.
        /// </param>
        /// <param name="deleteDownloadedPackages">
        ///   True to delete all previously downloaded packages, or false to keep.
        /// </param>
        internal static void ConfigureLocalPackageRepository(IRepositoryManager repositoryManager, bool deleteDownloadedPackages = false) {
            // Create is a no-op when the folder already exists, so the folder is always present
            // even when nothing is deleted.
            var di = new System.IO.DirectoryInfo(ApplicationHostUtility.DownloadedPackagesPath);
            di.Create();

            // Only direct children are enumerated; each sub-folder is deleted recursively, which
            // clears the whole tree.
            if (deleteDownloadedPackages) {
                // Empty folder.
                var dirs = di.GetDirectories();
                var files = di.GetFiles("*", System.IO.SearchOption.TopDirectoryOnly);
                // The info message is logged only when there is something to delete, so an empty
                // folder leaves no log entry.
                if (dirs.Any() || files.Any()) {
                    Log.Info("Deleting downloaded packages.");
                }
                foreach (var dir in dirs) {
                    dir.Delete(true);
                }
                foreach (var file in files) {
                    file.Delete();
                }
            }
        }


        /// <summary>
        /// Get the package repository instance.
        /// </summary>
        /// <param name="repository">
        ///   The package repository, or <c>null</c> to get the local repository.
        /// </param>
        /// <param name="progress">
        ///   An optional callback that receives progress updates as packages are installed.
        /// </param>
        /// <returns>
        ///   An <see cref="IPackageRepository"/> that provides access to the repository.
        /// </returns>
        internal static IPackageRepository GetPackageRepository(ApplicationRepository repository, Action<string, int> progress) {
            // If repository == null then we're installing packages from the local "downloaded 
            // packages" folder.
            var source = repository == null ? ApplicationHostUtility.DownloadedPackagesPath : Convert.ToString(repository.Address);
            // With a null repository the source is a file path, so the factory returns a local
            // repository rather than a remote one.
            var repo = PackageRepositoryFactory.Default.CreateRepository(source);

            // Progress events exist only on the data service repository type; for a local folder,
            // or when progress is null, no updates are reported.
            if (repo is DataServicePackageRepository ds && progress != null) {
                ds.ProgressAvailable += (sender, args) => {
                    // Hook up events here so that we can provide progress notifications to a 
                    // client via SignalR.
                    progress(args.Operation, args.PercentComplete);
                };
            }
            return repo;
        }


        /// <summary>
        /// Get the package manager instance.
        /// </summary>
        /// <param name="name">
        ///   The name of the sub-folder of the "downloaded packages" folder to install packages to.
        /// </param>
        /// <param name="packageRepository">
        ///   The source package repository.
        /// </param>
        /// <returns>
        ///   An <see cref="IPackageManager"/> that provides access to the relevant repository.
        /// </returns>
        internal static IPackageManager GetPackageManager(string name, IPackageRepository packageRepository) {
            // Each repository installs into its own sub-folder named after it, so packages from
            // different repositories do not share a folder.
            var packageManager = new PackageManager(packageRepository, System.IO.Path.Combine(ApplicationHostUtility.DownloadedPackagesPath, name));
            packageManager.PackageInstalling += (sender, args) => {
                if (CanLogDebug) {
                    // The source repository is read when the event fires, so the message names the
                    // repository in use at that moment.
                    Log.DebugFormat(CultureInfo.InvariantCulture, "Installing package {0} from repository {1}.", args.Package, packageManager.SourceRepository.Source);
                }
            };
            packageManager.PackageInstalled += (sender, args) => {
                Log.InfoFormat(CultureInfo.InvariantCulture, "Installed package {0} from repository {1}.", args.Package, packageManager.SourceRepository.Source);
            };
            packageManager.PackageUninstalling += (sender, args) => {
                if (CanLogDebug) {
                    Log.DebugFormat(CultureInfo.InvariantCulture, "Uninstalling package {0} from repository {1}.", args.Package, packageManager.SourceRepository.Source);
                }
            };
            packageManager.PackageUninstalled += (sender, args) => {
                Log.InfoFormat(CultureInfo.InvariantCulture, "Uninstalled package {0} from repository {1}.", args.Package, packageManager.SourceRepository.Source);
            };
            return packageManager;
        }


        /// <summary>
        /// Get a list of all available packages in the repository.
        /// </summary>
        /// <param name="packageManager">
        ///   The package manager instance.
        /// </param>
        /// <returns>
        ///   A 'queryable' list of all packages.
        /// </returns>
        internal static IQueryable<IPackage> GetPackages(IPackageManager packageManager, bool useLocalRepository = false) {
            if (!useLocalRepository) {
                // Only packages flagged as the latest version are returned, so older versions of
                // the same package are left out.
                return packageManager.SourceRepository.GetPackages().Where(p => p.IsLatestVersion);
            }
            else {
                return packageManager.LocalRepository.GetPackages().Where(p => p.IsLatestVersion);
            }
        }


        /// <summary>
        /// Get a specific package from the package source.
        /// </summary>
        /// <param name="packageManager">
        ///   The package manager instance.
        /// </param>
        /// <param name="id">
        ///   The package ID.
        /// </param>
        /// <param name="version">
        ///   The package version instance.
        /// </param>
        /// <param name="allowPreReleasePackages">
        ///   True to allow pre-release packages.
        /// </param>
        /// <returns>
        ///   The <see cref="IPackage"/>.
        /// </returns>
        private static IPackage GetPackage(IPackageManager packageManager, string id, SemanticVersion version, bool allowPreReleasePackages) {
            // Local packages are only a fallback; when the source has the package, the local copy
            // is never consulted.
            var package = packageManager.SourceRepository.FindPackage(id, version, null, allowPreReleasePackages, false);
            if (package == null) {
                // Check local repository too. We might have the package available for offline use.
                package = packageManager.LocalRepository.FindPackage(id, version, null, allowPreReleasePackages, false);
            }
            return package;
        }


        /// <summary>
        /// Get information about a specific package.
        /// </summary>
        /// <param name="packageManager">
        ///   The package manager instance.
        /// </param>
        /// <param name="id">
        ///   The application package name.
        /// </param>
        /// <param name="version">
        ///   The package version.
        /// </param>
        /// <param name="allowPreReleasePackages">
        ///   <c>true</c> to allow pre-release packages.
        /// </param>
        /// <returns>
        ///   The <see cref="IPackage"/>.
        /// </returns>
        internal static IPackage GetPackage(IPackageManager packageManager, string id, string version, bool allowPreReleasePackages) {
            // A version that does not parse is rejected here rather than treated as a request for
            // any version.
            if (!SemanticVersion.TryParse(version, out var ver)) {
                throw new ArgumentException(Resources.ApplicationHostEngine_PackageVersionIsInvalid, nameof(version));
            }
            return GetPackage(packageManager, id, ver, allowPreReleasePackages);
        }


        /// <summary>
        /// Get information about a specific package.
        /// </summary>
        /// <param name="packageManager">
        ///   The package manager instance.
        /// </param>
        /// <param name="id">
        ///   The application package name.
        /// </param>
        /// <param name="allowPreReleasePackages">
        ///   <c>true</c> to allow pre-release packages.
        /// </param>
        /// <returns>
        ///   The <see cref="IPackage"/>.
        /// </returns>
        internal static IPackage GetPackage(IPackageManager packageManager, string id, bool allowPreReleasePackages) {
            // A null version leaves the choice of version to the repository, and the local
            // repository is not searched.
            return packageManager.SourceRepository.FindPackage(id, (SemanticVersion)null, null, allowPreReleasePackages, false);
        }


        /// <summary>
        /// Install all available packages.
        /// </summary>
        /// <param name="packageManager">
        ///   The package manager instance.
        /// </param>
        private static Task InstallPackages(IPackageManager packageManager) {
            return Task.Run(() => {
                var packages = PackageManagementUtility.GetPackages(packageManager);
                foreach (var package in packages) {
                    // Dependencies are skipped (second argument true) and pre-release versions are
                    // not allowed (third argument false).
                    packageManager.InstallPackage(package, true, false);
                }
            });
        }


        /// <summary>
        /// Install all available packages from the specified repository.
        /// </summary>
        /// <param name="repository">
        ///   The repository.
        /// </param>
        /// <param name="progress">
        ///   An optional callback that receives progress updates as packages are installed.
        /// </param>
        internal static async Task InstallPackages(ApplicationRepository repository, Action<string, int> progress) {
            // Failures are logged and swallowed, so one bad repository does not stop the others
            // running in parallel or fault the combined task.
            try {
                Log.InfoFormat(CultureInfo.InvariantCulture, "Installing packages from repository {0}.", repository.Address);
                var packageRepository = GetPackageRepository(repository, progress);
                await InstallPackages(GetPackageManager(repository.Name, packageRepository)).ConfigureAwait(false);
            }
            catch (Exception e) {
                Log.Error(string.Format(CultureInfo.InvariantCulture, "An error occurred while installing packages from repository {0}.", repository.Address), e);
            }
        }


        /// <summary>
        /// Install all available packages from the specified repository.
        /// </summary>
        /// <param name="repositoryManager">
        ///   The repository manager service.
        /// </param>
        /// <param name="progress">
        ///   An optional callback that receives progress updates as packages are installed.
        /// </param>
        internal static async Task InstallPackages(IRepositoryManager repositoryManager, Action<string, int> progress) {
            // A null manager means nothing to install, and this is not treated as an error.
            if (repositoryManager == null) {
                return;
            }
            // All repositories install at the same time; the returned task completes once each has
            // finished or logged its failure.
            await Task.WhenAll((await repositoryManager.GetRepositories().ConfigureAwait(false)).Select(x => InstallPackages(x, progress))).ConfigureAwait(false);
        }


        /// <summary>
        /// Get the package associated with a hosted application instance.
        /// </summary>
        /// <param name="application">
        ///   The <see cref="EvveVexApplication"/>.
        /// </param>
        /// <param name="packageManager">
        ///   The <see cref="IPackageManager"/>.
        /// </param>
        /// <param name="useLatestVersion">
        ///   True to attempt to use the latest package version regardless of what version is 
        ///   specified in the <see cref="EvveVexApplication"/> object.
        /// </param>
        /// <returns>
        ///   The <see cref="IPackage"/> that was retrieved.
        /// </returns>
        /// <exception cref="ArgumentException">
        ///   <para><paramref name="application"/> is not valid.</para>
        /// </exception>
        internal static IPackage GetPackageForApplication(EvveVexApplication application, IPackageManager packageManager, bool useLatestVersion) {
            // Only null is rejected; an empty package name passes through to the lookup.
            if (application.PackageName == null) {
                throw new ArgumentException(Resources.ApplicationHostEngine_PackageNameIsInvalid, nameof(application));
            }
            SemanticVersion ver;
            if (useLatestVersion) {
                // A null version asks for whichever version the lookup picks, ignoring the stored
                // version.
                ver = null;
            }
            else if (!SemanticVersion.TryParse(application.PackageVersion, out ver)) {
                throw new ArgumentException(Resources.ApplicationHostEngine_PackageVersionIsInvalid, nameof(application));
            }

            return PackageManagementUtility.GetPackage(packageManager, application.PackageName, ver, application.AllowPreReleasePackages);
        }
    }
}
