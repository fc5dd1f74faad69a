/*
 * Deletes the install folders of downloaded NuGet packages that no registered application still
 * uses. Execute only resolves the repository and application managers, hands the work to the
 * hosting environment as a background task, and returns null without waiting for it. The task
 * holds a static one-slot semaphore, builds a per-repository list of the package name and version
 * each application uses, then walks every non-local repository's local store and deletes each
 * package folder not on that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Model;
using EvveVex.ApplicationHost.PackageManagement;
using EvveVex.Model;
using EvveVex.Scheduler;

using NuGet;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// Scheduled job definition for removing unused packages.
  /// </summary>
  public sealed class PackageCleanupJob : EvveVexScheduledJob {

    #region [ Class: Static Methods ]

    /// <summary>
    /// Gets the <see cref="JobDefinition"/> for the job.
    /// </summary>
    /// <param name="schedule">
    ///   The job schedule.
    /// </param>
    /// <returns>
    ///   The job definition.
    /// </returns>
    internal static JobDefinition GetJobDefinition(string schedule = null) {
      // TypeName is the type's full name, a comma and the assembly's short name, the
      // assembly-qualified form Type.GetType accepts; Schedule stays null when the caller passes
      // none.
      return new JobDefinition() {
        Name = "Package Cleanup",
        Description = "Removes downloaded NuGet packages that are no longer required by the application host.",
        TypeName = typeof(PackageCleanupJob).FullName + ", " + typeof(PackageCleanupJob).Assembly.GetName().Name,
        IsEnabled = true,
        Schedule = schedule,
      };
    }

    #endregion

    #region [ Fields ]

    /// <summary>
    /// Static with one slot, so all job instances share it and an overlapping run waits for the
    /// current one instead of deleting from the same stores at the same time.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    #endregion

    #region [ Methods ]

    /// <inheritdoc/>
    protected override object Execute(IDictionary<string, object> parameters) {
      try {
        // A null result from either lookup ends the run with a warning, so no background task is
        // registered when a manager is missing.
        var repositoryManager = ApplicationHostUtility.GetService<IRepositoryManager>(true);
        if (repositoryManager == null) {
          Log.Warn("Unable to execute job: no IRepositoryManager is registered.");
          return null;
        }
        var applicationManager = ApplicationHostUtility.GetService<IApplicationManager>(true);
        if (applicationManager == null) {
          Log.Warn("Unable to execute job: no IApplicationManager is registered.");
          return null;
        }

        DataSourceManager.DependencyResolver.GetHostingEnvironment().RegisterBackgroundTask(
          "Package cleanup", 
          async ct => {
            // Awaited outside the try, so a cancellation during the wait leaves the task without
            // releasing a slot it never acquired.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try {
              var applications = await applicationManager.GetApplications().ConfigureAwait(false);
              // Groups the kept packages by repository name, ignoring case; applications in
              // repositories "Main" and "main" share one key.
              var packagesToKeep = applications
                .Select(x => new {
                  RepositoryName = x.RepositoryName,
                  PackageName = x.PackageName,
                  PackageVersion = x.GetSemanticVersion()
                })
                .ToArray()
                .ToLookup(x => x.RepositoryName, StringComparer.OrdinalIgnoreCase);

              ct.ThrowIfCancellationRequested();

              var repositories = (await repositoryManager.GetRepositories().ConfigureAwait(false))
                .Where(x => !x.IsLocalRepository)
                .ToArray();

              ct.ThrowIfCancellationRequested();

              foreach (var r in repositories) {
                ct.ThrowIfCancellationRequested();

                Log.InfoFormat(CultureInfo.InvariantCulture, "Cleaning up packages from repository {0} ({1}).", r.Name, r.Address);
                var repository = PackageManagementUtility.GetPackageRepository(r, null);
                var packageManager = PackageManagementUtility.GetPackageManager(r.Name, repository);
                // keep is null when no application uses this repository; then nothing is logged
                // and every package in its local store is deleted.
                var keep = packagesToKeep.Contains(r.Name) ? packagesToKeep[r.Name] : null;
                if (keep != null) {
                  Log.DebugFormat(CultureInfo.InvariantCulture, "The following packages will be kept: {0}", string.Join(", ", keep.Select(x => x.PackageName + " " + x.PackageVersion)));
                }

                foreach (var package in packageManager.LocalRepository.GetPackages().ToArray()) {
                  ct.ThrowIfCancellationRequested();

                  // A package is kept only when both its id, compared case-sensitively, and its
                  // version match an application's entry, so an application on 1.0 does not
                  // protect the same package's 2.0 folder.
                  if (keep != null && keep.Any(x => x.PackageName.Equals(package.Id) && x.PackageVersion.Equals(package.Version))) {
                    continue;
                  }

                  var dir = new DirectoryInfo(packageManager.PathResolver.GetInstallPath(package));
                  if (dir.Exists == false) {
                    continue;
                  }

                  // Each deletion has its own catch, so one failing folder is logged and the loop
                  // goes on to the next package.
                  try {
                    Log.InfoFormat(CultureInfo.InvariantCulture, "Deleting downloaded package {0}.", package.GetFullName());
                    dir.Delete(true);
                  }
                  catch (Exception e) {
                    Log.Error(string.Format(CultureInfo.InvariantCulture, "An error occurred while uninstalling downloaded package {0}.", package.GetFullName()), e);
                  }
                }
              }
            }
            catch (Exception e) {
              // Cancellation thrown by the ThrowIfCancellationRequested checks also lands here and
              // is logged as an error.
              Log.Error("An error occurred while uninstalling old packages.", e);
            }
            finally {
              _lock.Release();
            }
          }
        );
      }
      catch(Exception e) {
        // Only failures while resolving services or registering the task reach here; errors inside
        // the task are handled by its own catches.
        Log.Error("An error occurred while uninstalling old packages.", e);
      }
      return null;
    }

    #endregion

  }

}
