using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Common.Logging;

using EvveVex.ApplicationHost.Hubs;
using EvveVex.Model;
using EvveVex.ApplicationHost.Model;
using EvveVex.ApplicationHost.PackageManagement;
using EvveVex.ApplicationHost.Properties;
using EvveVex.Scheduler;

using Microsoft.Owin.Hosting;

using NuGet;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// The core component for the application host; used to start/stop the endpoint
  /// and individual EvveVex applications.
  /// </summary>
  internal static class ApplicationHostEngine {

    /// <summary>
    /// Gets the logger for the class.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationHostEngine));

    /// <summary>
    /// Indicates if trace logging is enabled.
    /// </summary>
    private static readonly bool CanLogDebug = Log.IsDebugEnabled;

    #region [ Fields / Properties ]

    /// <summary>
    /// Setting name for the schedule used to check for application updates.
    /// </summary>
    private const string CheckForUpdatesSchedule = "applicationHostEngine.checkForUpdatesSchedule";

    /// <summary>
    /// Setting name for the schedule used to clean up packages.
    /// </summary>
    private const string CleanupPackagesSchedule = "applicationHostEngine.cleanupPackagesSchedule";

    /// <summary>
    /// Setting name for the schedule used to report application status.
    /// </summary>
    private const string ReportStatusSchedule = "applicationHostEngine.reportStatusSchedule";

    /// <summary>
    /// Setting name that indicates if updates should be checked for on startup.
    /// </summary>
    private const string CheckForUpdatesOnStartupSettingName = "applicationHostEngine.checkForUpdatesOnStartup";

    /// <summary>
    /// Setting name that indicates if local packages should be deleted on startup.
    /// </summary>
    private const string DeleteLocalPackagesOnStartupSettingName = "applicationHostEngine.deleteLocalPackagesOnStartup";

    /// <summary>
    /// Setting name that indicates if all applications should be reinstalled on startup.
    /// </summary>
    private const string ForceReinstallOnStartupSettingName = "applicationHostEngine.reinstallAllApplicationsOnStartup";

    /// <summary>
    /// Setting name that indicates if repository packages should be downloaded when a repository is created or updated.
    /// </summary>
    private const string AutoDownloadRepositoryPackagesOnCreateOrUpdateSettingName = "applicationHostEngine.downloadRepositoryPackagesOnCreateOrUpdate";

    /// <summary>
    /// A semaphore that is used to coordinate changes to the application host.
    /// </summary>
    internal static SemaphoreSlim ApplicationLock { get; } = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Gets a list of the currently-running EvveVex applications.
    /// </summary>
    private static readonly List<RunningApplication> 
      RunningApplications = new List<RunningApplication>();

    /// <summary>
    /// Gets the local repository manager for the engine.
    /// </summary>
    private static IRepositoryManager _engineRepositoryManager;

    /// <summary>
    /// Gets the application manager for the engine.
    /// </summary>
    private static IApplicationManager _engineApplicationManager;

    /// <summary>
    /// Gets the global name of the mutex that is used to prevent concurrent instances of evvevex runtimes.
    /// </summary>
    private static readonly string MutexName = "Global\\EvveVex.ApplicationHost_" + ApplicationHostUtility.HostIdentifier;

    /// <summary>
    /// The application host's mutex.
    /// </summary>
    private static Mutex _applicationHostMutex;

    /// <summary>
    /// Indicates if ApplicationHost is running.
    /// </summary>
    private static bool _isRunning;

    /// <summary>
    /// Indicates if the App Store access token handler has been added.
    /// </summary>
    private static bool _isAppStoreTokenHandlerAdded;

    /// <summary>
    /// Indicates if debug mode is enabled.
    /// </summary>
    private static bool _debugMode;

    /// <summary>
    /// The admin web interface host.
    /// </summary>
    private static IDisposable _adminWebHost;

    /// <summary>
    /// The proxy passed to hosted applications.
    /// </summary>
    private static readonly IHostProxy _hostProxy = new HostProxy();

    /// <summary>
    /// Gets a flag indicating if the engine is running.
    /// </summary>
    internal static bool EngineIsRunning {
      get { return _isRunning; }
    }

    #endregion

    #region [ Events ]

    /// <summary>
    /// Raised when an application is about to start.
    /// </summary>
    internal static event EventHandler<ApplicationEventArgs> ApplicationStarting;

    /// <summary>
    /// Invokes the <see cref="ApplicationStarting"/> event.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    private static void OnApplicationStarting(EvveVexApplication application) {
      SendHubMessage(application, ApplicationState.Initialising, "Starting");
      if (ApplicationStarting != null)
        ApplicationStarting(null, new ApplicationEventArgs(application));
    }


    /// <summary>
    /// Raised when an application has started.
    /// </summary>
    internal static event EventHandler<ApplicationEventArgs> ApplicationStarted;

    /// <summary>
    /// Invokes the <see cref="ApplicationStarted"/> event.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    private static void OnApplicationStarted(EvveVexApplication application) {
      SendHubMessage(application, ApplicationState.Running, "Running");
      if (ApplicationStarted != null)
        ApplicationStarted(null, new ApplicationEventArgs(application));
    }


    /// <summary>
    /// Raised when an application is about to stop.
    /// </summary>
    internal static event EventHandler<ApplicationEventArgs> ApplicationStopping;

    /// <summary>
    /// Invokes the <see cref="ApplicationStopping"/> event.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    private static void OnApplicationStopping(EvveVexApplication application) {
      SendHubMessage(application, ApplicationState.Initialising, "Stopping");
      if (ApplicationStopping != null)
        ApplicationStopping(null, new ApplicationEventArgs(application));
    }


    /// <summary>
    /// Raised when an application has stopped.
    /// </summary>
    internal static event EventHandler<ApplicationEventArgs> ApplicationStopped;

    /// <summary>
    /// Invokes the <see cref="ApplicationStopped"/> event.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    private static void OnApplicationStopped(EvveVexApplication application) {
      if (application.IsEnabled) {
        SendHubMessage(application, ApplicationState.Stopped, "Stopped");
      }
      else {
        SendHubMessage(application, ApplicationState.Disabled, "Disabled");
      }
      if (ApplicationStopped != null)
        ApplicationStopped(null, new ApplicationEventArgs(application));
    }

    /// <summary>
    /// Raised when an application is about to be updated.
    /// </summary>
    internal static event EventHandler<ApplicationEventArgs> ApplicationUpdating;

    /// <summary>
    /// Invokes the <see cref="ApplicationUpdating"/> event.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    private static void OnApplicationUpdating(EvveVexApplication application) {
      SendHubMessage(application, ApplicationState.Initialising, "Updating");
      if (ApplicationUpdating != null)
        ApplicationUpdating(null, new ApplicationEventArgs(application));
    }


    /// <summary>
    /// Raised when an application has been updated.
    /// </summary>
    internal static event EventHandler<ApplicationEventArgs> ApplicationUpdated;

    /// <summary>
    /// Invokes the <see cref="ApplicationUpdated"/> event.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    private static void OnApplicationUpdated(EvveVexApplication application) {
      SendHubMessage(application, ApplicationState.Initialising, "Updated");
      if (ApplicationUpdated != null)
        ApplicationUpdated(null, new ApplicationEventArgs(application));
    }


    /// <summary>
    /// Raised when EvveVex application is informed that its licence details have been modified.
    /// </summary>
    internal static event EventHandler<ApplicationInformationEventArgs> ApplicationLicenceUpdated;

    /// <summary>
    /// Invokes the <see cref="ApplicationLicenceUpdated"/> event.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <param name="applicationInformation">
    ///   The application information.
    /// </param>
    private static void OnApplicationLicenceUpdated(EvveVexApplication application, ApplicationInformation applicationInformation) {
      if (ApplicationLicenceUpdated != null)
        ApplicationLicenceUpdated(null, new ApplicationInformationEventArgs(application, applicationInformation));
    }

    #endregion

    #region [ Utility Methods ]

    /// <summary>
    /// Gets the <see cref="RunningApplication"/> that is currently running in the specified application 
    /// domain.
    /// </summary>
    /// <param name="appDomain">
    ///   The target application domain.
    /// </param>
    /// <returns>
    ///   The <see cref="RunningApplication"/> that is running in the specified application domain, or 
    ///   <see langword="null"/> if no such application exists.
    /// </returns>
    private static RunningApplication GetRunningApplication(AppDomain appDomain) {

      return RunningApplication.FindByAppDomain(RunningApplications, appDomain);

    }


    /// <summary>
    /// Gets the <see cref="RunningApplication"/> that is currently running the specified EvveVex application.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <returns>
    ///   The <see cref="RunningApplication"/> that is running the specified EvveVex application, or <see 
    ///   langword="null"/> if no such application exists.
    /// </returns>
    private static RunningApplication GetRunningApplication(EvveVexApplication application) {

      return RunningApplication.FindByApplication(RunningApplications, application);

    }


    /// <summary>
    /// Sends a message to all connected clients indicating the EvveVex application's status.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <param name="state">
    ///   The EvveVex application state.
    /// </param>
    /// <param name="message">
    ///   The EvveVex application status message.
    /// </param>
    private static void SendHubMessage(EvveVexApplication application, ApplicationState state, string message) {

      // Status messages are skipped while the admin web host is not running, including during
      // startup and after Stop.
      if (_adminWebHost == null)
        return;

      SendHubMessage(new ApplicationStatusUpdate() {
        Name = application.Name,
        State = state,
        Message = message
      });

    }


    /// <summary>
    /// Sends a message to all connected clients indicating the EvveVex application's status.
    /// </summary>
    /// <param name="update">
    ///   The update to send.
    /// </param>
    private static void SendHubMessage(ApplicationStatusUpdate update) {

      if (_adminWebHost == null)
        return;

      StatusHub.SendApplicationStatusUpdate(update);

    }


    /// <summary>
    /// Gets the mutex that ensures that multiple hosts cannot be executed at the same time.
    /// </summary>
    private static void EnterMutex() {

      // Re-entering releases any mutex already held, so repeated calls never stack ownership on
      // the same handle.
      if (_applicationHostMutex != null)
        ExitMutex();

      bool hasAccess;
      // The initiallyOwned request only succeeds when no other handle already holds the named
      // mutex; hasAccess reports whether ownership was actually granted.
      _applicationHostMutex = new Mutex(true, MutexName, out hasAccess);

      if (!hasAccess) {
        // Did not get mutex on initial access: wait on mutex.  An 
        // AbandonedMutexException may be thrown would indicate that another 
        // process exited gracelessly while waiting for access to it.  Handling 
        // this error is handy if the application host crashes inexplicably, 
        // preventing the host from running on subsequent attempts.
        try {
          // Waits only one millisecond, so a live host holding the mutex makes startup fail almost
          // at once rather than block. An abandoned mutex is acquired by this wait and surfaces as
          // AbandonedMutexException, which is logged and then treated as success.
          if (!_applicationHostMutex.WaitOne(1)) {
            // Cleared before throwing so ExitMutex does not try to release a mutex this process
            // never owned.
            _applicationHostMutex = null;
            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, Resources.ApplicationHostEngine_MutexIsAlreadyTaken, MutexName));
          }
        }
        catch (AbandonedMutexException) {
          Log.WarnFormat(
            CultureInfo.InvariantCulture,
            "Another process abandoned mutex \"{0}\".  This can occur if an application host process did not exit cleanly.  Please review log files and the Windows Event Log for further details.",
            MutexName
          );
        }
      }
    }


    /// <summary>
    /// Releases resources associated with the host's exclusive mutex.
    /// </summary>
    private static void ExitMutex() {

      // ReleaseMutex must run on the thread that acquired the mutex; releasing from another thread
      // throws.
      if (_applicationHostMutex != null)
        _applicationHostMutex.ReleaseMutex();

    }


    /// <summary>
    /// Reports the progress of a long-running download operation.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <param name="operation">
    ///   The operation name.
    /// </param>
    /// <param name="percentageComplete">
    ///   The operation progress percentage.
    /// </param>
    private static void ReportDownloadProgress(EvveVexApplication application, string operation, int percentageComplete) {

      if (application != null) {
        SendHubMessage(application, ApplicationState.Downloading, $"{operation} ({percentageComplete}%)");
      }

    }


    /// <summary>
    /// Installs a package file to the application's installation directory.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <param name="packageManager">
    ///   The package manager to use to install the package.
    /// </param>
    /// <param name="package">
    ///   The package to install.
    /// </param>
    private static void InstallApplicationPackageFiles(EvveVexApplication application, IPackageManager packageManager, IPackage package) {
      Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Installing package {1}.", application.Name, package);

      // Simulate a package install so we don't automatically delete previously installed
      // components as we'd like to preserve installed package state as much as possible.

      var appLibDirectory = new DirectoryInfo(ApplicationHostUtility.GetBaseDirectory(application));
      appLibDirectory.Create();

      Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Install directory is {1}.", application.Name, appLibDirectory.FullName);

      // The package is installed into the package manager's own folder first and its files are
      // then copied, so files already in the application directory that are not in the package are
      // left in place.
      packageManager.InstallPackage(package, true, false);
      var packageInstallDirectory = packageManager.PathResolver.GetPackageDirectory(package);
      Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Copying package files to install directory.", application.Name);

      Exception installError = null;
      foreach (var fileMap in package.GetFiles().Select(f =>
        new {
          RelativePath = f.Path,
          FullPath = packageManager.FileSystem.GetFullPath(Path.Combine(packageInstallDirectory, f.Path))
        }
      )) {
        var packageFile = new FileInfo(fileMap.FullPath);
        // Files under lib\ (or lib/) are installed with that prefix removed; for example
        // lib\net48\App.dll becomes net48\App.dll. A path of exactly lib\ is copied unchanged.
        var relativePackageFilePath = (fileMap.RelativePath.IndexOf(@"lib\") == 0 || fileMap.RelativePath.IndexOf("lib/") == 0) && fileMap.RelativePath.Length > 4
          ? fileMap.RelativePath.Substring(4)
          : fileMap.RelativePath;

        if (CanLogDebug) {
          Log.DebugFormat(CultureInfo.InvariantCulture, "[{0}] Copying package file {1}.", application.Name, relativePackageFilePath);
        }
        try {
          var installTarget = new FileInfo(Path.Combine(appLibDirectory.FullName, relativePackageFilePath));
          Directory.CreateDirectory(installTarget.DirectoryName);
          packageFile.CopyTo(installTarget.FullName, true);
        }
        catch (Exception e) {
          installError = e;
          Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] An error occurred while copying package file {1}.  A rollback will be performed.", application.Name, relativePackageFilePath), e);
          // Copying stops at the first failure; files copied so far remain and the caller's
          // rollback restores the backup.
          break;
        }
      }

      if (installError != null)
        throw new ApplicationException(String.Format(CultureInfo.CurrentCulture, Resources.ApplicationHostEngine_ApplicationInstallError, application.Name, installError.Message));
    }


    /// <summary>
    /// Installs or updates a EvveVex application.
    /// </summary>
    /// <param name="application">
    ///   The EvveVex application.
    /// </param>
    /// <param name="repositoryManager">
    ///   The repository manager to use when querying for the latest available package.
    /// </param>
    /// <param name="cancellationToken">
    ///   A <see cref="CancellationToken"/> that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> representing the operation.
    /// </returns>
    private static async Task<bool> InstallApplication(EvveVexApplication application, IRepositoryManager repositoryManager, CancellationToken cancellationToken) {

      application.Validate();

      Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Starting application installation.", application.Name);

      try {

        // A null repository manager yields a null repository, which GetPackageRepository receives
        // as is.
        var serverRepository = repositoryManager == null
          ? null
          : await repositoryManager.GetRepository(application.RepositoryName)
            .ConfigureAwait(false);

        var serverPackageRepository = PackageManagementUtility.GetPackageRepository(serverRepository,
          (operation, percentageComplete) => {
            ReportDownloadProgress(application, operation, percentageComplete);
          });

        Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Repository source is {1}.", application.Name, serverPackageRepository.Source);

        var packageManager = PackageManagementUtility.GetPackageManager(application.RepositoryName, serverPackageRepository);
        var package = PackageManagementUtility.GetPackageForApplication(application, packageManager, true);

        // No package found means nothing is copied and false is returned; the application
        // directory is left untouched.
        if (package == null) {

          Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Unable to locate package {1} in repository {2}.", application.Name, application.PackageName, packageManager.SourceRepository.Source);
          Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Application installation cancelled.", application.Name);

          return false;
        }

        InstallApplicationPackageFiles(application, packageManager, package);

        Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Application installation completed.", application.Name);
        return true;

      }
      catch (Exception e) {

        Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] An error occurred during application installation.", application.Name), e);
        Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Application installation cancelled.", application.Name);

        return false;
      }
    }


    /// <summary>
    /// Create a relative path from one path to another.
    /// </summary>
    /// <param name="path1">
    ///   The directory based from.
    /// </param>
    /// <param name="path2">
    ///   The path to make relative.
    /// </param>
    /// <returns>
    ///   The relative path from path1 to path2.
    /// </returns>
    private static string MakeRelativePath(FileSystemInfo path1, FileSystemInfo path2) {
      if (path1 == null)
        throw new ArgumentNullException(nameof(path1));

      if (path2 == null)
        throw new ArgumentNullException(nameof(path2));

      string fullPath1 = path1.FullName;
      string fullPath2 = path2.FullName;

      // A trailing separator makes Uri treat the path as a directory, so MakeRelativeUri yields
      // "sub\file.txt" instead of a path that starts with the last directory name.
      if (path1 is DirectoryInfo && fullPath1[fullPath1.Length - 1] != Path.DirectorySeparatorChar)
        fullPath1 += Path.DirectorySeparatorChar;
      if (path2 is DirectoryInfo && fullPath2[fullPath2.Length - 1] != Path.DirectorySeparatorChar)
        fullPath2 += Path.DirectorySeparatorChar;

      Uri uri1 = new Uri(fullPath1);
      Uri uri2 = new Uri(fullPath2);

      // Unescaping restores characters such as spaces that Uri encodes, for example
      // "My%20File.txt" to "My File.txt".
      return Uri.UnescapeDataString(uri1.MakeRelativeUri(uri2).OriginalString);
    }


    /// <summary>
    /// Recursively copy files from one directory to the other.
    /// </summary>
    /// <param name="source">
    ///   The source dir to copy files from.
    /// </param>
    /// <param name="destination">
    ///   The destination dir to copy files to.
    /// </param>
    /// <returns>
    ///   The list of the files that were copied.
    /// </returns>
    private static FileInfo[] CopyFiles(DirectoryInfo source, DirectoryInfo destination) {
      // Missing source or null destination returns an empty array rather than throwing.
      if (source == null || !source.Exists || destination == null)
        return new FileInfo[0];

      var copiedFiles = new List<FileInfo>();

      foreach (var sourceFile in source.EnumerateFiles("*", SearchOption.AllDirectories)) {
        var relativePath = MakeRelativePath(source, sourceFile);
        var destinationFile = new FileInfo(Path.Combine(destination.FullName, relativePath));
        if (!destinationFile.Directory.Exists)
          destinationFile.Directory.Create();
        copiedFiles.Add(sourceFile.CopyTo(destinationFile.FullName, true));
      }

      return copiedFiles.ToArray();
    }


    /// <summary>
    /// Creates a backup of the application's files.
    /// </summary>
    /// <param name="application">
    ///   The EvveVex application.
    /// </param>
    /// <returns>
    ///   The backup directory.
    /// </returns>
    private static DirectoryInfo CreateApplicationBackup(EvveVexApplication application) {
      // A random name under the application's temp folder keeps concurrent or repeated backups
      // apart; the parent folder is what old backups are pruned from.
      var backup = new DirectoryInfo(Path.Combine(Path.GetTempPath(), application.Name, Path.GetRandomFileName()));
      try {
        if (!backup.Exists) {
          backup.Create();
          backup.Refresh();
        }
        Log.InfoFormat("Created backup folder '{0}'", backup.FullName);
        var appDir = new DirectoryInfo(ApplicationHostUtility.GetBaseDirectory(application));

        // An application with no install directory gets an empty backup, so rollback on a first
        // install leaves only empty folders.
        if (!appDir.Exists)
          return backup;

        CopyFiles(appDir, backup);
      }
      catch {
        // A partially written backup is removed before rethrowing so a failed backup leaves
        // nothing behind.
        if (backup.Exists)
          backup.Delete(true);

        throw;
      }

      return backup;
    }


    /// <summary>
    /// Restores an application backup.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <param name="backup">
    ///   The backup to restore from.
    /// </param>
    private static void RestoreApplicationBackup(EvveVexApplication application, DirectoryInfo backup) {
      if (backup == null || !backup.Exists)
        return;

      var appDir = new DirectoryInfo(ApplicationHostUtility.GetBaseDirectory(application));
      appDir.Create();

      // Files restored from the backup are kept and any other file, such as one added by the
      // failed install, is deleted; the comparison ignores case to match Windows paths. Empty
      // directories are not removed.
      var backedupFiles = CopyFiles(backup, appDir).Select(x => x.FullName).ToArray();
      foreach (var file in appDir.GetFiles("*", SearchOption.AllDirectories)) {
        if (!backedupFiles.Contains(file.FullName, StringComparer.OrdinalIgnoreCase))
          file.Delete();
      }
    }


    /// <summary>
    /// Checks for and installs updates to a EvveVex application.
    /// </summary>
    /// <param name="application">
    ///   The EvveVex application.
    /// </param>
    /// <param name="applicationManager">
    ///   The application manager that was used to pull the application definition.  If this is 
    ///   non-<see langword="null"/> the application definition will be updated once the update check is 
    ///   successfully completed.
    /// </param>
    /// <param name="repositoryManager">
    ///   The repository manager to use when querying for the latest available package.
    /// </param>
    /// <param name="cancellationToken">
    ///   A <see cref="CancellationToken"/> that can be used to cancel the operation.
    /// </param>
    /// <param name="force">
    ///   <see langword="true"/> to force the update check to occur regardless if application update
    ///   updates are disabled.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> representing the operation, wrapping a value that indicates if the
    ///   application was updated, or <see langword="false"/> if it did not need to be updated or
    ///   the update failed.
    /// </returns>
    internal static async Task<bool> UpdateApplication(EvveVexApplication application, IApplicationManager applicationManager, IRepositoryManager repositoryManager, CancellationToken cancellationToken, bool force = false) {

      application.Validate();

      Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Starting application update check.", application.Name);

      if (application.AllowPreReleasePackages) {
        Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Application is configured to allow pre-release packages.", application.Name);
      }

      try {

        var repository = repositoryManager == null
          ? null
          : await repositoryManager.GetRepository(application.RepositoryName)
            .ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();

        var serverPackageRepository = PackageManagementUtility.GetPackageRepository(repository,
          (operation, percentageComplete) => {
            ReportDownloadProgress(application, operation, percentageComplete);
          });

        try {
          Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Repository source is {1}.", application.Name, serverPackageRepository.Source);
        }
        catch (Exception e) {
          // Without a repository the source failure is fatal; with one, a source that cannot be
          // contacted is logged and the update check continues.
          if(repository == null)
            throw;

          // The connection test to the server source may fail if the other specified URL is offline.
          // It's not the end of the world, so log a message and carry on.
          Log.Info(String.Format(CultureInfo.InvariantCulture, "[{0}] Repository source is {1}, but the source could not be contacted due to an error.", application.Name, repository.Address), e);
        }

        var packageManager = PackageManagementUtility.GetPackageManager(application.RepositoryName, serverPackageRepository);
        SendHubMessage(application, ApplicationState.Initialising, "Verifying application");
        var installedPackage = PackageManagementUtility.GetPackageForApplication(application, packageManager, false);
        if (installedPackage == null) {
          Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Unable to locate package {1} v{2} in repository {3}.", application.Name, application.PackageName, application.PackageVersion, packageManager.SourceRepository.Source);
          force = true;
        }
        else {
          Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Installed package is {1}.", application.Name, installedPackage);
        }

        var appBaseDir = new DirectoryInfo(ApplicationHostUtility.GetBaseDirectory(application));
        bool wasUpdated = false;

        // force is also set when the installed package cannot be found, so a missing install
        // always triggers a lookup for the latest package.
        var updateFlags = (application.UpdateOnce || application.AutoUpdate) || force;
        if(updateFlags)
          SendHubMessage(application, ApplicationState.Initialising, "Checking for updates");

        // If the feed lookup finds nothing, the installed package is kept, which makes the version
        // comparison below report no update.
        var latestPackage = updateFlags
          ? PackageManagementUtility.GetPackage(packageManager, application.PackageName, application.AllowPreReleasePackages) ?? installedPackage
          : installedPackage;

        if (latestPackage == null) {
          Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Unable to locate any version of package {1} in repository {2}: no update will be performed", application.Name, application.PackageName, packageManager.SourceRepository.Source);

          return false;
        }

        Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Latest available version: {1}.", application.Name, latestPackage.Version);

        // A pre-release latest package on an application that does not allow them is treated as
        // "no updates" rather than downgraded.
        if (!application.AllowPreReleasePackages && !latestPackage.IsReleaseVersion()) {
          Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] No updates are available.", application.Name);
          SendHubMessage(StatusHub.ToApplicationStatusUpdate(application, true));
        }
        else if (!appBaseDir.Exists || installedPackage == null || latestPackage.Version > installedPackage.Version) {

          if (!appBaseDir.Exists) {
            Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Install directory for application does not exist; the application will be reinstalled.", application.Name);
          }
          else {
            Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] An updated package is available.", application.Name);
          }

          OnApplicationUpdating(application);
          // The application is stopped before backup and install so its files are not locked while
          // they are overwritten.
          var runningApp = RunningApplication.FindByApplication(RunningApplications, application);
          if(runningApp != null) {
            await StopApplicationInternal(runningApp, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
          }

          DirectoryInfo backup;
          try {
            // The update does not proceed without a backup, since the backup is the only rollback
            // path if copying fails.
            backup = CreateApplicationBackup(application);
          }
          catch (Exception e) {
            Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] An error occurred while creating an application backup.  The application update will not proceed.", application.Name), e);
            return false;
          }
          var canDeleteBackup = true;
          try {

            InstallApplicationPackageFiles(application, packageManager, latestPackage);

          }
          catch (Exception e) {
            // A failed restore keeps the backup on disk and reports its path along with both
            // errors, so files can be recovered by hand.
            try {
              RestoreApplicationBackup(application, backup);
            }
            catch (Exception restoreError) {
              canDeleteBackup = false;
              throw new AggregateException(String.Format(CultureInfo.InvariantCulture, Resources.ApplicationHostEngine_ApplicationUpdateRollbackError, application.Name, application.PackageVersion, backup.FullName), restoreError, e);
            }
            throw;
          }
          finally {
            Log.Info($"DeleteBackup canDeleteBackup: '{canDeleteBackup}', backup.Exists: '{backup.Exists}', path: '{backup.FullName}'");
            // The backup is removed after success and after a successful rollback; older backups
            // for the same application are pruned in the same step.
            if (canDeleteBackup && backup.Exists) {
              backup.Delete(true);

              if (backup.Parent != null) {
                // Delete all backups older than 24 hours
                foreach (var d in backup.Parent
                  .GetDirectories("*")
                  .Where(d => d.CreationTimeUtc < DateTime.UtcNow.AddHours(-24))) {
                  try {
                    d.Delete(true);
                  }
                  catch (Exception e) {
                    Log.Error($"Unable to delete historic backup: { d.FullName }.");
                    Log.Error(e);
                  }
                }
              }
            }
          }

          // The stored version is changed only after files were copied; a failed install leaves
          // PackageVersion at the old value. A one-off update request is done, so it is not stored.
          application.PackageVersion = latestPackage.Version.ToString();
          application.UpdateOnce = false;
          if (applicationManager != null) {
            await applicationManager.CreateOrUpdateApplication(application)
              .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
          }

          wasUpdated = true;
          OnApplicationUpdated(application);
        }
        else {
          Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] No updates are available.", application.Name);
          SendHubMessage(StatusHub.ToApplicationStatusUpdate(application, true));
        }

        Log.InfoFormat(CultureInfo.InvariantCulture, "[{0}] Application update check completed.", application.Name);
        return wasUpdated;

      }
      catch (Exception e) {

        Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] An error occurred during the application update check.", application.Name), e);
        Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Application update check cancelled.", application.Name);
        SendHubMessage(StatusHub.ToApplicationStatusUpdate(application, true));

        return false;
      }
    }


    /// <summary>
    /// Uninstalls a EvveVex application.
    /// </summary>
    /// <param name="application">
    ///   The EvveVex application.
    /// </param>
    /// <param name="cancellationToken">
    ///   A <see cref="CancellationToken"/> that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> representing the operation.
    /// </returns>
    private static async Task UninstallApplication(EvveVexApplication application, CancellationToken cancellationToken) {
      application.Validate();

      var appBaseDir = ApplicationHostUtility.GetBaseDirectory(application);
      Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Starting application uninstall.", application.Name);

      try {
        // The application is stopped before its directory is deleted so no loaded file blocks
        // deletion; errors are logged rather than thrown.
        await StopApplication(application, cancellationToken).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        var dir = new DirectoryInfo(appBaseDir);
        if (dir.Exists) {
          dir.Delete(true);
        }

        Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Application uninstall completed.", application.Name);

      }
      catch (Exception e) {
        Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] An error occurred during application uninstall.", application.Name), e);
        Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Application uninstall cancelled.  Manual cleanup may be required in application folder {1}.", application.Name, appBaseDir);
      }
    }
    #endregion

    #region [ IRepositoryManager Event Processing ]

    private static void RepositoryManager_Created(object sender, RepositoryManagerEventArgs args) {
      if (_debugMode && CanLogDebug)
        Log.DebugFormat(CultureInfo.InvariantCulture, "Event: IRepositoryManager.Created ({0})", args.Repository.Name);

      if (_adminWebHost != null)
        StatusHub.OnRepositoryCreated(args.Repository);

      if (Convert.ToBoolean(ApplicationSettings.Get(AutoDownloadRepositoryPackagesOnCreateOrUpdateSettingName))) {
        // The handler blocks until package installation finishes, so the event raiser waits for
        // the download; the semaphore starts at zero and is released exactly once.
        using (var wh = new SemaphoreSlim(0)) {
          Task.Run(async () => {
            try {
              await PackageManagementUtility.InstallPackages(args.Repository, (operation, percentComplete) => {
                ReportDownloadProgress(null, operation, percentComplete);
              })
                .ConfigureAwait(false);
            }
            catch (Exception e) {
              Log.Error("Error while installing packages.", e);
            }
            finally {
              wh.Release();
            }
          });

          wh.Wait();
        }
      }
    }

    private static void RepositoryManager_Updated(object sender, RepositoryManagerEventArgs args) {
      if (_debugMode && CanLogDebug)
        Log.DebugFormat(CultureInfo.InvariantCulture, "Event: IRepositoryManager.Updated ({0})", args.Repository.Name);

      if (_adminWebHost != null)
        StatusHub.OnRepositoryUpdated(args.Repository);

      if (Convert.ToBoolean(ApplicationSettings.Get(AutoDownloadRepositoryPackagesOnCreateOrUpdateSettingName))) {
        using (var wh = new SemaphoreSlim(0)) {
          Task.Run(async () => {
            try {
              await PackageManagementUtility.InstallPackages(args.Repository, (operation, percentComplete) => {
                ReportDownloadProgress(null, operation, percentComplete);
              })
                .ConfigureAwait(false);
            }
            catch (Exception e) {
              Log.Error("Error while installing packages.", e);
            }
            finally {
              wh.Release();
            }
          });

          wh.Wait();
        }
      }
    }

    private static void RepositoryManager_Deleted(object sender, RepositoryManagerEventArgs args) {
      if (_debugMode && CanLogDebug)
        Log.DebugFormat(CultureInfo.InvariantCulture, "Event: IRepositoryManager.Deleted ({0})", args.Repository.Name);

      if (_adminWebHost != null)
        StatusHub.OnRepositoryDeleted(args.Repository);
    }

    #endregion

    #region [ IApplicationManager Event Processing ]

    private static void ApplicationManager_Created(object sender, ApplicationManagerEventArgs args) {
      if (_debugMode && CanLogDebug)
        Log.DebugFormat(CultureInfo.InvariantCulture, "Event: IApplicationManager.Created ({0})", args.Application.Name);

      if(_adminWebHost != null)
        StatusHub.OnApplicationCreated(args.Application);

      // The sender must be the application manager; any other sender type makes this cast throw.
      var appManager = (IApplicationManager) sender;
      var app = args.Application;

      DataSourceManager.DependencyResolver
        .GetHostingEnvironment()
        .RegisterBackgroundTask(
          "Application created",
          async ct => {
            await ApplicationLock.WaitAsync(ct).ConfigureAwait(false);

            try {
              // Any running instance is stopped before installing so its files can be replaced.
              await StopApplication(app, ct).ConfigureAwait(false);
              ct.ThrowIfCancellationRequested();

              await InstallApplication(app, _engineRepositoryManager, ct)
                .ConfigureAwait(false);

              if (app.IsEnabled) {
                await StartApplication(app, appManager, ApplicationHostUtility.GetService<IRepositoryManager>(false), false, ct)
                  .ConfigureAwait(false);
              }
            }
            finally {
              ApplicationLock.Release();
            }
          }
        );
    }

    private static void ApplicationManager_Updated(object sender, ApplicationManagerEventArgs args) {
      if (_debugMode && CanLogDebug)
        Log.DebugFormat(CultureInfo.InvariantCulture, "Event: IApplicationManager.Updated ({0})", args.Application.Name);

      if(_adminWebHost != null)
        StatusHub.OnApplicationUpdated(args.Application);

      DataSourceManager.DependencyResolver
        .GetHostingEnvironment()
        .RegisterBackgroundTask(
          "Application updated",
          async ct => {
            await ApplicationLock.WaitAsync(ct).ConfigureAwait(false);

            try {
              await StopApplication(args.Application, ct).ConfigureAwait(false);
              ct.ThrowIfCancellationRequested();
              // Updates run only when AutoUpdate is set; otherwise the application restarts on its
              // existing files.
              if (args.Application.AutoUpdate) {
                await UpdateApplication(args.Application, _engineApplicationManager, _engineRepositoryManager, ct)
                  .ConfigureAwait(false);
              }

              if (args.Application.IsEnabled) {
                await StartApplication(args.Application, _engineApplicationManager, _engineRepositoryManager, false, ct)
                  .ConfigureAwait(false);
              }
            }
            finally {
              ApplicationLock.Release();
            }
          }
        );
    }

    private static void ApplicationManager_Deleted(object sender, ApplicationManagerEventArgs args) {
      if (_debugMode && CanLogDebug)
        Log.DebugFormat(CultureInfo.InvariantCulture, "Event: IApplicationManager.Deleted ({0})", args.Application.Name);

      if(_adminWebHost != null)
        StatusHub.OnApplicationDeleted(args.Application);

      DataSourceManager.DependencyResolver
        .GetHostingEnvironment()
        .RegisterBackgroundTask(
          "Application deleted",
          async ct => {
            await ApplicationLock.WaitAsync(ct).ConfigureAwait(false);

            try {
              // Name comparison is ordinal and case-sensitive.
              var runningApp = RunningApplications.FirstOrDefault(a => a.Application.Name.Equals(args.Application.Name));
              if (runningApp != null) {
                await StopApplicationInternal(runningApp, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
              }
              await UninstallApplication(args.Application, ct).ConfigureAwait(false);
            }
            finally {
              ApplicationLock.Release();
            }
          }
        );
      }
    #endregion

    private static void AppDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args) {
      if (_debugMode && CanLogDebug)
        Log.DebugFormat(CultureInfo.InvariantCulture, "Assembly loaded: {0} ({1})", args.LoadedAssembly.FullName, args.LoadedAssembly.CodeBase);
    }

    internal static async Task Start(CancellationToken cancellationToken) {
      if (_isRunning) {
        return;
      }
      try {

        _debugMode = Convert.ToBoolean(ApplicationSettings.Get("applicationHostEngine.debugMode"));
        if (_debugMode) {
          AppDomain.CurrentDomain.AssemblyLoad += AppDomain_AssemblyLoad;
          foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
            AppDomain_AssemblyLoad(null, new AssemblyLoadEventArgs(asm));
          }
        }

        Log.Warn("Starting application host engine.");

        cancellationToken.ThrowIfCancellationRequested();

        if (!JobScheduler.IsRunning) {
          await JobScheduler.Start(
            DataSourceManager.DependencyResolver.Resolve<IHostingEnvironment>(),
            DataSourceManager.DependencyResolver.Resolve<IJobRepository>(),
            cancellationToken: cancellationToken
          )
            .ConfigureAwait(false);
        }

        // Set before applications start so IsRunning, Restart and StopAppDomain treat the engine
        // as live while startup continues.
        _isRunning = true;

        cancellationToken.ThrowIfCancellationRequested();

        try {
          AppDomain.MonitoringIsEnabled = true;
        }
        catch (NotImplementedException) {
          // Mono has no per-domain monitoring; runtime status then shows its stored values.
        }
        // Removing local packages is useful because it allows for previously-downloaded package
        // files to be deleted, for example if they have been corrupted, to save the user having
        // to modify the application package directory
        var deleteLocalPackagesOnStartup = Convert.ToBoolean(ApplicationSettings.Get(DeleteLocalPackagesOnStartupSettingName));

        var checkForUpdates = Convert.ToBoolean(ApplicationSettings.Get(CheckForUpdatesOnStartupSettingName));
        var forceReinstall = Convert.ToBoolean(ApplicationSettings.Get(ForceReinstallOnStartupSettingName));

        _engineRepositoryManager = ApplicationHostUtility.GetService<IRepositoryManager>(true);
        _engineApplicationManager = ApplicationHostUtility.GetService<IApplicationManager>(true);

        PackageManagementUtility.ConfigureLocalPackageRepository(_engineRepositoryManager, deleteLocalPackagesOnStartup);

        cancellationToken.ThrowIfCancellationRequested();

        if (ApplicationHostUtility.AppStoreMode && !_isAppStoreTokenHandlerAdded) {
          // The handler is attached on the first Start in App Store mode only; it reads the current
          // managers, so restarting the engine in the same process needs no second subscription.
          _isAppStoreTokenHandlerAdded = true;
          ApplicationHostUtility.AppStoreConnectionTokenUpdated += connectionInfo => {
            DataSourceManager.DependencyResolver
              .GetHostingEnvironment()
              .RegisterBackgroundTask(
                "App Store access token updated",
                async ct => {
                  try {
                    // Access token was removed/cleared.
                    if (connectionInfo == null) {
                      Log.Info("The App Store access token has been removed; the App Store Connect runtime will be disabled.");
                      await ApplicationLock.WaitAsync(ct).ConfigureAwait(false);
                      try {
                        // Iterate through all application definitions so we can disable the App
                        // Store Connect instance.
                        var applications = await _engineApplicationManager
                          .GetApplications()
                          .ConfigureAwait(false);

                        // ToArray takes a snapshot before definitions are saved, so updating an
                        // application does not disturb the enumeration.
                        foreach (var app in applications.Where(x => x.IsAppStoreApplication).ToArray()) {
                          ct.ThrowIfCancellationRequested();

                          if (app.IsEnabled) {
                            try {
                              app.IsEnabled = false;
                              await _engineApplicationManager
                                .CreateOrUpdateApplication(app)
                                .ConfigureAwait(false);
                            }
                            catch (Exception e) {
                              Log.Error("The App Store access token was removed, but an error occurred while disabling the App Store Connect instance.", e);
                            }
                          }
                        }
                      }
                      finally {
                        ApplicationLock.Release();
                      }

                      Log.Info("The App Store Connect runtime was disabled.");
                      return;
                    }

                    // Access token was updated.
                    Log.Info("The App Store access token has been updated.");
                    var applicationDefinition = ApplicationHostUtility.GetAppStoreApplicationDefinitionTemplate();
                    var application = await _engineApplicationManager.GetApplication(applicationDefinition.Name)
                      .ConfigureAwait(false);

                    ct.ThrowIfCancellationRequested();

                    // No definition yet: creating one raises the Created event, which installs and
                    // starts the runtime.
                    if (application == null) {
                      Log.Info("Creating new App Store Connect runtime application.");
                      // New access token was added/created, so create a new application definition for the admin web UI.
                      await _engineApplicationManager.CreateOrUpdateApplication(applicationDefinition)
                        .ConfigureAwait(false);

                      ct.ThrowIfCancellationRequested();
                    }
                    else if (!application.IsEnabled) {
                      Log.Info("Enabling App Store Connect runtime application.");
                      // Application was previously created but disabled; enable it.
                      application.IsEnabled = true;
                      await _engineApplicationManager.CreateOrUpdateApplication(application)
                        .ConfigureAwait(false);
                    }
                    else {
                      // Already enabled: the running instance is told about the new token in place
                      // instead of being restarted.
                      await ApplicationLock.WaitAsync(ct).ConfigureAwait(false);
                      try {
                        var app = GetRunningApplication(application);
                        if (app != null) {
                          // Inform the running application of the access token's change
                          try {
                            Log.Info("Informing App Store Connect runtime that the App Store access token has changed.");
                            app.ApplicationProxy.SendMessage(
                              "appstore:accesstoken",
                              connectionInfo.AccessToken
                            );
                          }
                          catch (Exception e) {
                            Log.Error("An error occurred while informing the App Store Connect instance that the access token has changed.", e);
                          }
                        }
                        else {
                          Log.Info("The App Store access token was updated, but the App Store Connect runtime is not currently running.");
                        }
                      }
                      finally {
                        ApplicationLock.Release();
                      }
                    }

                  }
                  catch (Exception e) {
                    Log.Error("The App Store access token was modified or removed, but an error occurred while updating the App Store Connect instance.", e);
                  }
                }
              )
            ;
          };
        }

        ApplicationHostUtility.CopyNativeGrpcLibraries(false);

        _adminWebHost = WebApp.Start<WebHost>(ApplicationHostUtility.AdministrationInterfaceUrl);
        Log.InfoFormat(
          CultureInfo.InvariantCulture,
          "Admin web interface is running at the following URL: {0}",
          ApplicationHostUtility.AdministrationInterfaceUrl
        );

        cancellationToken.ThrowIfCancellationRequested();

        // The lock is held across the whole startup loop so event handlers and scheduled jobs
        // cannot start or stop applications while the initial set is being launched.
        await ApplicationLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try {
          var installedApps = await _engineApplicationManager
            .GetApplications()
            .ConfigureAwait(false);

          foreach (var app in installedApps) {
            cancellationToken.ThrowIfCancellationRequested();

            // Skip application definitions that don't match the current application mode.
            if (ApplicationHostUtility.AppStoreMode) {
              if (!ApplicationHostUtility.IsAppStoreApplication(app)) {
                continue;
              }
            }
            else if (ApplicationHostUtility.IsAppStoreApplication(app)) {
              continue;
            }

            // Reinstall happens even for disabled applications, and a failed reinstall is logged
            // inside InstallApplication without stopping the loop.
            if (forceReinstall) {
              await InstallApplication(app, _engineRepositoryManager, cancellationToken).
                ConfigureAwait(false);
            }

            if (app.IsEnabled) {
              await StartApplication(app, _engineApplicationManager, _engineRepositoryManager, checkForUpdates, cancellationToken)
                .ConfigureAwait(false);
            }
          }
        }
        finally {
          ApplicationLock.Release();
        }

        if (ApplicationHostUtility.AppStoreMode) {
          // The token refresh job is scheduled only after applications have started, and
          // StartApplication refreshes the token itself for the App Store runtime.
          JobScheduler.AddScheduledJob(
            OAuthTokenRefreshJob.GetJobDefinition("30s")
          );
        }

        // Each handler is removed before it is added so a second Start after Stop does not
        // subscribe it twice and run every event handler twice.
        _engineRepositoryManager.Created -= RepositoryManager_Created;
        _engineRepositoryManager.Created += RepositoryManager_Created;
        _engineRepositoryManager.Updated -= RepositoryManager_Updated;
        _engineRepositoryManager.Updated += RepositoryManager_Updated;
        _engineRepositoryManager.Deleted -= RepositoryManager_Deleted;
        _engineRepositoryManager.Deleted += RepositoryManager_Deleted;

        _engineApplicationManager.Created -= ApplicationManager_Created;
        _engineApplicationManager.Created += ApplicationManager_Created;
        _engineApplicationManager.Updated -= ApplicationManager_Updated;
        _engineApplicationManager.Updated += ApplicationManager_Updated;
        _engineApplicationManager.Deleted -= ApplicationManager_Deleted;
        _engineApplicationManager.Deleted += ApplicationManager_Deleted;

        cancellationToken.ThrowIfCancellationRequested();

        JobScheduler.AddScheduledJob(
          ReportApplicationStatusJob.GetJobDefinition(
            ApplicationSettings.Get(ReportStatusSchedule)
          )
        );

        JobScheduler.AddScheduledJob(
          ApplicationUpdateJob.GetJobDefinition(
            ApplicationSettings.Get(CheckForUpdatesSchedule)
          )
        );

        var cleanupPackagesJob = PackageCleanupJob.GetJobDefinition(
          ApplicationSettings.Get(CleanupPackagesSchedule)
        );

        JobScheduler.AddScheduledJob(cleanupPackagesJob);

        cancellationToken.ThrowIfCancellationRequested();

        // Runs package cleanup once immediately rather than waiting for the first scheduled
        // occurrence.
        JobScheduler.TriggerJob(cleanupPackagesJob.ID, null);

      }
      catch (OperationCanceledException) {
        Log.Warn("Cancellation of engine startup was requested.");
        // Cancelled startup tears down whatever was brought up so far, with the same grace period
        // as a normal stop; Stop only acts if _isRunning was already set, so a cancellation before
        // that point leaves nothing to undo.
        Stop(TimeSpan.FromSeconds(10));
      }
    }

    internal static void Stop(TimeSpan gracePeriod) {
      if (!_isRunning)
        return;

      Log.Warn("Stopping application host engine.");

      if (Convert.ToBoolean(ApplicationSettings.Get("applicationHostEngine.debugMode"))) {
        AppDomain.CurrentDomain.AssemblyLoad -= AppDomain_AssemblyLoad;
      }

      try {
        try {

          // The admin host is disposed before applications stop so status messages from the stop
          // sequence are skipped; SendHubMessage returns early once _adminWebHost is null.
          if (_adminWebHost != null) {
            _adminWebHost.Dispose();
          }

          _adminWebHost = null;

        }
        finally {

          // Taken synchronously and without a timeout, so Stop blocks until any background task
          // holding the lock (install, update, restart) releases it.
          ApplicationLock.Wait();
          try {

            var apps = RunningApplications.ToArray();
            var gracefulShutdownToken = new CancellationTokenSource(gracePeriod);
            // Every running application is stopped in parallel under one grace period; with
            // TimeSpan.Zero the token is already cancelled, so each stop can bail out at its first
            // cancellation check.
            var cancelTask = Task.WhenAll(apps.Select(x => StopApplicationInternal(x, gracefulShutdownToken.Token)).ToArray());
            var waitTask = Task.Delay(-1, gracefulShutdownToken.Token);
            // Returns as soon as either all stops finish or the grace period elapses, so shutdown
            // never waits longer than the grace period for slow applications.
            Task.WaitAny(cancelTask, waitTask);
            // Throws OperationCanceledException when the grace period ran out, even if all stops
            // completed at the same moment; the outer finally blocks still release the lock, stop
            // the scheduler and clear the running flag.
            gracefulShutdownToken.Token.ThrowIfCancellationRequested();

          }
          finally {
            ApplicationLock.Release();
          }
        }
      }
      finally {
        if (JobScheduler.IsRunning) {
          JobScheduler.Stop();
        }

        _isRunning = false;
      }
    }


    internal static async Task ReportApplicationStatus(CancellationToken cancellationToken) {
      await ApplicationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
      IEnumerable<EvveVexApplication> installedApplications;
      try {

        installedApplications = await _engineApplicationManager.GetApplications()
          .ConfigureAwait(false);

      }
      finally {

        ApplicationLock.Release();

      }

      cancellationToken.ThrowIfCancellationRequested();

      StatusHub.SendRuntimeStatusUpdate(installedApplications);

    }


    /// <summary>
    /// Starts a EvveVex application and performs update checks if required.
    /// </summary>
    /// <param name="application">
    ///   The EvveVex application.
    /// </param>
    /// <param name="update">
    ///   <see langword="true"/> to check for updates.
    /// </param>
    /// <param name="cancellationToken">
    ///   A <see cref="CancellationToken"/> that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> representing the operation.
    /// </returns>
    internal static Task StartApplication(EvveVexApplication application, bool update, CancellationToken cancellationToken) {

      return StartApplication(application, _engineApplicationManager, _engineRepositoryManager, update, cancellationToken);

    }

    private static async Task StartApplication(EvveVexApplication application, IApplicationManager applicationManager, IRepositoryManager repositoryManager, bool update, CancellationToken cancellationToken, [System.Runtime.CompilerServices.CallerMemberName] string memberName = null, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = null, [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0) {
      try {
        // Any null manager, a disabled application, or an App Store mismatch returns silently; the
        // finally block still clears UpdateOnce when application is not null.
        if ((
          application == null || 
          applicationManager == null || 
          repositoryManager == null || 
          !application.IsEnabled
        ) || (
          ApplicationHostUtility.AppStoreMode && 
          !ApplicationHostUtility.IsAppStoreApplication(application)
        )) {
          // Application is not enabled or this host is not intended to run this application type.
          return;
        }

        if (ApplicationHostUtility.AppStoreMode) {
          if (!ApplicationHostUtility.IsAppStoreApplication(application)) {
            return;
          }

          // Refresh access tokens when starting the local App Store Connect runtime instance
          // to help ensure we always have a valid access token.
          OAuthTokenRefreshJob.RefreshAccessToken(Log);
        }
        else {
          if (ApplicationHostUtility.IsAppStoreApplication(application)) {
            return;
          }
        }

        try {

          Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Starting EvveVex application {0}.", application.Name);
          if (CanLogDebug) {
            Log.Debug($"Calling method: {memberName} ({sourceFilePath}, line {sourceLineNumber})");
          }
          application.Validate();

          var existingApp = RunningApplication.FindByApplication(RunningApplications, application);
          // Starting an application that is already running is a no-op, so callers do not have to
          // check first.
          if (existingApp != null) {
            Log.InfoFormat(CultureInfo.InvariantCulture, Resources.ApplicationHostEngine_ApplicationIsAlreadyRunning, application.Name);
            return;
          }

          OnApplicationStarting(application);

          // An update failure is logged inside UpdateApplication and returns false; start still
          // proceeds with whatever version is installed.
          if (update) {
            await UpdateApplication(application, applicationManager, repositoryManager, cancellationToken)
              .ConfigureAwait(false);
          }

          var launchTime = DateTime.UtcNow;
          IHostedApplication iface;
          var hostInterfaceUrl = ApplicationHostUtility.AdministrationInterfaceUrl + "/runtime/" + application.ID;
          var connectionInfo = ApplicationHostUtility.GetAppStoreAccessToken();
          var startupArgs = new Dictionary<string, string>();
          // App Store endpoints are passed only when this host is in App Store mode, a token
          // exists and the application is an App Store application.
          if (ApplicationHostUtility.AppStoreMode &&
              connectionInfo != null &&
              application.IsAppStoreApplication) {
            startupArgs[HostedApplication.AppStoreModeParameterName] = Convert.ToString(true);
            startupArgs[HostedApplication.AppStoreEndpointParameterName] = ApplicationHostUtility.AppStoreUrl.ToString();
            startupArgs[HostedApplication.AppStoreConnectEndpointParameterName] = ApplicationHostUtility.AppStoreConnectUrl.ToString();
          }
          var appDomain = ApplicationRunner.Run(
            _hostProxy,
            application.Name,
            ApplicationHostUtility.GetBaseDirectory(application),
            ApplicationHostUtility.AdministrationInterfaceUrl,
            hostInterfaceUrl,
            startupArgs,
            out iface
          );

          existingApp = new RunningApplication(
            application,
            appDomain,
            iface,
            launchTime
          );

          // The application is recorded only after its domain has launched, so a failed launch
          // never leaves an entry that would block a later start.
          RunningApplications.Add(existingApp);
          Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] EvveVex application {0} started.", application.Name);
          OnApplicationStarted(application);

        }
        catch (DirectoryNotFoundException e) {
          Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] Unable to start EvveVex application {0}: the application has not been correctly installed.", application.Name), e);
          OnApplicationStopped(application);
        }
        catch (Exception e) {
          Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] An error occurred while starting EvveVex application {0}.", application.Name), e);
          OnApplicationStopped(application);
        }
      }
      finally {
        if (application != null) {
          // UpdateOnce is cleared after every start attempt, successful or not, so a one-off
          // update request applies to one start only.
          application.UpdateOnce = false;
        }
      }
    }


    private static async Task StopApplicationInternal(RunningApplication app, CancellationToken cancellationToken) {
      if (app == null)
        return;

      // Need to get the latest app as the AppDomain object does not match what's stored in
      // the database (AppDomain holds a reference to the EvveVex Application instance)
      var application = await _engineApplicationManager.GetApplication(app.Application.Name)
        .ConfigureAwait(false) ?? app.Application;

      cancellationToken.ThrowIfCancellationRequested();

      try {

        Log.WarnFormat(CultureInfo.InvariantCulture, "[{0}] Stopping EvveVex application {0}.", application.Name);

        OnApplicationStopping(application);

        // The entry is removed before disposal so a failing dispose still leaves the application
        // marked as not running.
        RunningApplications.Remove(app);
        app.Dispose();

        OnApplicationStopped(application);

      }
      catch (ThreadAbortException) {
        OnApplicationStopped(application);
      }
      catch (Exception e) {
        Log.Error(String.Format(CultureInfo.InvariantCulture, "[{0}] An error occurred while stopping EvveVex application {0}.", app.Application.Name), e);
        OnApplicationStopped(application);
      }
    }


    private static async Task<RunningApplication> StopAppDomainInternal(AppDomain appDomain, CancellationToken cancellationToken) {
      var app = GetRunningApplication(appDomain);
      await StopApplicationInternal(app, cancellationToken).ConfigureAwait(false);

      return app;
    }


    internal static async Task StopAppDomain(AppDomain appDomain, string reason, CancellationToken cancellationToken) {
      if (!_isRunning)
        return;

      if (appDomain == null)
        return;

      Log.InfoFormat(CultureInfo.InvariantCulture, "External stop request received for application domain \"{0}\".  Reason: {1}", appDomain.FriendlyName, reason);

      await StopAppDomainInternal(appDomain, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Stop a EvveVex application if it is running.
    /// </summary>
    /// <param name="application">
    ///   The EvveVex application.
    /// </param>
    /// <param name="cancellationToken">
    ///   A <see cref="CancellationToken"/> that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> representing the operation.
    /// </returns>
    internal static async Task<RunningApplication> StopApplication(EvveVexApplication application, CancellationToken cancellationToken) {
      var app = GetRunningApplication(application);
      await StopApplicationInternal(app, cancellationToken).ConfigureAwait(false);

      return app;
    }


    /// <summary>
    /// Checks if an application is being hosted in the ApplicationHost.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <param name="runtimeStatus">
    ///   Contains runtime status information about the specified EvveVex application.
    /// </param>
    /// <returns>
    ///   <see langword="true"/> if the application is running, or <see langword="false"/> if it is not. If 
    ///   this method is called when the host is not running, this will always return <see langword="false"/>.
    /// </returns>
    internal static bool IsRunning(EvveVexApplication application, out EvveVexApplicationRuntimeStatus runtimeStatus) {
      if (!_isRunning || application == null) {
        runtimeStatus = null;
        return false;
      }

      var app = GetRunningApplication(application);
      runtimeStatus = app?.Status;
      return app != null;
    }


    internal static void Restart(AppDomain appDomain, string reason) {
      if (!_isRunning)
        return;

      if (appDomain == null)
        return;

      DataSourceManager.DependencyResolver
        .GetHostingEnvironment()
        .RegisterBackgroundTask(
          "AppDomain restart",
          async ct => {
            RunningApplication app = null;
            await ApplicationLock.WaitAsync(ct).ConfigureAwait(false);

            try {
              // An application domain that is not running here yields null and nothing is
              // restarted.
              app = await StopAppDomainInternal(appDomain, ct).ConfigureAwait(false);
              if (app != null) {
                await StartApplication(app.Application, _engineApplicationManager, _engineRepositoryManager, true, ct)
                  .ConfigureAwait(false);
              }
            }
            catch (Exception e) {
              if (app == null) {
                Log.Error("An error occurred while attempting to restart the application running in AppDomain " + appDomain.FriendlyName + ".", e);
              }
              else {
                Log.Error("An error occurred while attempting to restart application " + app.Application.Name + ".", e);
              }
            }
            finally {
              ApplicationLock.Release();
            }
          }
        );
    }


    internal static void Restart(EvveVexApplication application, string reason) {
      if (!_isRunning)
        return;

      DataSourceManager.DependencyResolver
        .GetHostingEnvironment()
        .RegisterBackgroundTask(
          "Hosted application restart",
          async ct => {
            await ApplicationLock.WaitAsync(ct).ConfigureAwait(false);

            try {
              await StopApplication(application, ct).ConfigureAwait(false);

              await StartApplication(application, true, ct).ConfigureAwait(false);
            }
            catch (Exception e) {
              Log.Error("An error occurred while attempting to restart application " + application.Name + ".", e);
            }
            finally {
              ApplicationLock.Release();
            }
          }
        );
    }


    /// <summary>
    /// Handles a message sent by a hosted application.
    /// </summary>
    /// <param name="appDomain">
    ///   The application domain that the sending application is running in.
    /// </param>
    /// <param name="message">
    ///   The message.
    /// </param>
    /// <returns>
    ///   The response to the message, or <see langword="null"/> if there is no response.
    /// </returns>
    internal static string MessageReceived(AppDomain appDomain, string message) {
      if (message == null) {
        return null;
      }

      // The lock only guards the lookup; the message is handled after release so a reply does not
      // hold up other host operations.
      ApplicationLock.Wait();
      RunningApplication app;
      try {
        app = GetRunningApplication(appDomain);
      }
      finally {
        ApplicationLock.Release();
      }

      if (app == null) {
        // Invalid appDomain passed (i.e. not one running on this host)
        return null;
      }

      if (message.Equals("host:version", StringComparison.OrdinalIgnoreCase)) {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
      }

      if (message.Equals("appstore:accesstoken", StringComparison.OrdinalIgnoreCase)) {
        var connectionInfo = ApplicationHostUtility.GetAppStoreAccessToken();
        // The token is returned only to App Store applications; any other caller gets null.
        return connectionInfo == null || !app.Application.IsAppStoreApplication
          ? null
          : connectionInfo.AccessToken;
      }

      // Handle status messages
      if (message.StartsWith("status:warning:", StringComparison.OrdinalIgnoreCase) && message.Length > "status:warning:".Length) {
        SendHubMessage(
          app.Application,
          ApplicationState.Warning,
          message.Substring("status:warning:".Length)
        );
        return null;
      }

      if (message.StartsWith("status:", StringComparison.OrdinalIgnoreCase) && message.Length > "status:".Length) {
        SendHubMessage(
          app.Application,
          ApplicationState.Running,
          message.Substring("status:".Length)
        );
        return null;
      }

      return null;
    }


    /// <summary>
    /// Retrieves information on the specified hosted application.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <returns>
    ///   A <see cref="ApplicationInformation"/> object containing information about the EvveVex 
    ///   application.
    /// </returns>
    internal static ApplicationInformation GetApplicationInformation(EvveVexApplication application) {
      if (!_isRunning || application == null)
        return new ApplicationInformation();

      ApplicationLock.Wait();
      RunningApplication app;
      try {
        app = GetRunningApplication(application);
      }
      finally {
        ApplicationLock.Release();
      }

      if (app != null) {
        return app.ApplicationProxy.GetApplicationInformation();
      }
      else {
        // For an application that is not running, information is read from its install directory.
        return ApplicationRunner.GetApplicationInformation(
          application.Name,
          ApplicationHostUtility.GetBaseDirectory(application)
        );
      }
    }


    /// <summary>
    /// Updates the licencing information for the specified hosted application.
    /// </summary>
    /// <param name="application">
    ///   The target EvveVex application.
    /// </param>
    /// <param name="licenceKey">
    ///   The new licence key.
    /// </param>
    /// <returns>
    ///   A <see cref="ApplicationInformation"/> object containing information about the EvveVex 
    ///   application, taking into account the new licence status.
    /// </returns>
    internal static ApplicationInformation UpdateLicenceInformation(EvveVexApplication application, string licenceKey) {
      if (!_isRunning || application == null)
        return new ApplicationInformation();

      ApplicationLock.Wait();
      RunningApplication app;
      try {
        app = GetRunningApplication(application);
      }
      finally {
        ApplicationLock.Release();
      }

      // A licence change on an application that is not running returns empty information, but the
      // licence-updated event is still raised.
      var applicationInformation = app != null
        ? app.ApplicationProxy.UpdateLicence(licenceKey)
        : new ApplicationInformation();

      OnApplicationLicenceUpdated(application, applicationInformation);

      return applicationInformation;
    }

  }
}
