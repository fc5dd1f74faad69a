/*
 * Command-line entry point that picks one mode from the parsed flags: running as a Windows
 * service, running as a console host until Ctrl+C, interactively installing or uninstalling the
 * service, or, with no mode flag, opening the administration interface URL. A custom settings file
 * and host name apply only to the two running modes. Install writes the chosen name into the
 * executable's config file as the host identifier, and uninstall later reads that same key back to
 * find the service to remove. Installing also sets recovery options, Start Menu shortcuts and a
 * local administrators group.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using IWshRuntimeLibrary;

using log4net;

using Newtonsoft.Json;

using EvveVex.ApplicationHost.Properties;
using File = System.IO.File;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// The entry point for the program.
  /// </summary>
  internal static class Program {

    #region [ Constants ]

    /// <summary>
    /// Used when the install prompt gets an empty line; it already meets the rules
    /// ValidateServiceName checks.
    /// </summary>
    private const string DefaultServiceName = "IPEvveVexHost";
    private const int MaximumServiceNameLength = 50;
    private const string EvveVexAdministratorsGroupName = "EvveVex Administrators";
    private const string EvveVexAdministratorsGroupDescription = "Members of this group have global administrator privileges in EvveVex nodes.";

    #endregion

    #region [ Static Fields ]

    /// <summary>
    /// Anchored at both ends, so every character must be an ASCII letter or digit: "MyHost2"
    /// passes, while "My-Host" or "Hôte" fails.
    /// </summary>
    private static readonly Regex ValidServiceNameCharacters = new Regex("^[a-zA-Z0-9]+$");
    /// <summary>
    /// Assigned only by InitLog, so it is null until then; the console host path is the one that
    /// calls InitLog before RunHost uses it.
    /// </summary>
    private static ILog Log;
    private static bool CanLogDebug;

    #endregion

    #region [ Static Methods ]

    /// <summary>
    /// Initialize log settings.
    /// </summary>
    /// <param name="logFileSuffix">
    ///   The log file suffix.
    /// </param>
    private static void InitLog(string logFileSuffix) {

      // The suffix is handed to LogUtility as given; the console host passes an empty string.
      LogUtility.Init(ApplicationHostUtility.LogFilesPath, logFileSuffix);

      Log = LogManager.GetLogger("Application Host");
      // Whether debug logging is on is read once here and cached.
      CanLogDebug = Log.IsDebugEnabled;

    }


    /// <summary>
    /// Write the program header to the console.
    /// </summary>
    private static void WriteHeader() {

      var asm = Assembly.GetExecutingAssembly();
      Console.WriteLine();
      Console.ForegroundColor = ConsoleColor.Green;
      Console.WriteLine("[{0} {1} v{2}]", asm.GetCustomAttribute<AssemblyCompanyAttribute>().Company, asm.GetCustomAttribute<AssemblyProductAttribute>().Product, asm.GetName().Version);
      Console.ResetColor();
      Console.WriteLine(asm.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright);
      Console.WriteLine();

    }


    /// <summary>
    /// The application entry point.
    /// </summary>
    /// <param name="args">
    ///   Command-line arguments.
    /// </param>
    /// <returns>
    ///   The program exit code.
    /// </returns>
    [STAThread]
    private static int Main(string[] args) {

      // Each mode is a flag set by the option callbacks below; several can be set at once, and the
      // if chain after parsing decides which one runs.
      var isAppStoreMode = false;
      var installService = false;
      var uninstallService = false;
      var runService = false;
      var runHost = false;
      var wait = false;
      var customSettingsFile = string.Empty;
      var name = string.Empty;
      var dependencies = new string[0];

      // A trailing colon marks an option whose value is optional, and plain flags get a non-null
      // value when given, so x != null turns them on. Name and settings values have environment
      // variables expanded, so %ProgramData%\host.json becomes a full path. Dependencies "a, ,b"
      // become ["a","b"], and a null value leaves null, which InstallService replaces with an
      // empty list.
      var options = new Mono.Options.OptionSet {
        { 
          "AppStore", 
          "Enables App Store mode.",
          x => isAppStoreMode = x != null 
        }, { 
          "service", 
          "Runs the host as a Windows service.",
          x => runService = x != null 
        }, { 
          "host", 
          "Runs the host.",
          x => runHost = x != null 
        }, { 
          "name:", 
          "Specifies the {name} for the application host.",
          x => name = Environment.ExpandEnvironmentVariables(x)  
        }, { 
          "settings:", 
          "Specifies the custom settings JSON {file} to use.",
          x => customSettingsFile = Environment.ExpandEnvironmentVariables(x) 
        }, {
          "wait",
          "Waits for user confirmation before starting hosted applications.",
          x => wait = x != null
        }, { 
          "install", 
          "Installs the host as a Windows service.",
          x => installService = x != null 
        }, { 
          "dependencies:", 
          "When installing the host as a service, specifies the other services that the host should have a dependency on.",
          x => dependencies = x == null ? null : x.Split(',').Where(y => !string.IsNullOrWhiteSpace(y)).Select(y => y.Trim()).ToArray() 
        }, { 
          "uninstall", 
          "Uninstalls the Windows service for the host.",
          x => uninstallService = x != null 
        }, 
      };
      // The callbacks run during Parse; arguments that match no option are returned by Parse and
      // ignored here.
      options.Parse(args);

      // Install and uninstall ignore the custom settings file and host name; only the two running
      // modes apply them.
      if (runService || runHost) {

        if (string.IsNullOrWhiteSpace(customSettingsFile) == false) {
          // The JSON file is read before the name is added, and a file that cannot be opened makes
          // StreamReader throw out of Main.
          using (var reader = new StreamReader(customSettingsFile))
          using (var jsonReader = new JsonTextReader(reader)) {
            ApplicationSettings.Add(jsonReader);
          }
        }
        if (string.IsNullOrWhiteSpace(name) == false) {
          // A non-empty name sets the same host identifier key that install writes to the config
          // file.
          ApplicationSettings.Add("applicationHostEngine.hostIdentifier", name);
        }
      }
      // Service mode is tested first, so combining it with host, install or uninstall runs the
      // service.
      if (runService) {

        // ServiceBase.Run blocks until the service control manager stops the service; the App
        // Store flag is passed to the service object instead of being set globally here.
        ServiceBase.Run(new ServiceBase[] { new ApplicationHostService() { AppStoreMode = isAppStoreMode } });
        return 0;
      }

      if (runHost) {
        WriteHeader();
        // The pause comes before logging is initialised and the engine starts, so nothing is
        // logged until Enter is pressed.
        if (wait) {
          Console.WriteLine("Press <Enter> to start the application host engine.");
          Console.ReadLine();
        }
        InitLog("");
        Log.Info("Starting standalone application host.");
        var ctSource = new CancellationTokenSource();
        // Ctrl+C only cancels the token; setting e.Cancel keeps the runtime from ending the
        // process, giving RunHost time to stop the engine.
        Console.CancelKeyPress += (sender, e) => {
          Console.WriteLine();
          Console.WriteLine(Resources.Program_CancellationRequested);
          ctSource.Cancel();
          e.Cancel = true;
        };
        // RunHost blocks until the token is cancelled and shutdown finishes; the exit code is 0
        // whatever happened inside it.
        RunHost(isAppStoreMode, ctSource.Token);
        return 0;
      }
      else if (installService) {
        return InstallService(dependencies, isAppStoreMode);
      }
      else if (uninstallService) {
        return UninstallService();
      }
      else if (Environment.OSVersion.Platform == PlatformID.Unix) {
        // Mono's shell execute finds xdg-open for a URL but never starts it, so the opener is started by name.
        System.Diagnostics.Process.Start("xdg-open", ApplicationHostUtility.AdministrationInterfaceUrl);
      }
      else {
        // With no mode flag the program only opens the administration URL through the shell, which
        // is what the argument-less Start Menu shortcut made at install time leads to.
        System.Diagnostics.Process.Start(ApplicationHostUtility.AdministrationInterfaceUrl);
      }

      return 0;

    }


    /// <summary>
    /// Check whether the process is running with elevated privileges.
    /// </summary>
    /// <returns>
    ///   <c>true</c> if the process is running with elevated privileges, 
    ///   or <c>false</c> otherwise.
    /// </returns>
    private static bool UserIsElevated() {
      // With UAC on, an administrator in an unelevated console has a filtered token and this
      // returns false, so install and uninstall refuse to run.
      return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }


    /// <summary>
    /// Validate a service name.
    /// </summary>
    /// <param name="serviceName">
    ///   The service name to validate.
    /// </param>
    /// <exception cref="ArgumentException">
    ///   <paramref name="serviceName"/> is not valid.
    /// </exception>
    private static void ValidateServiceName(string serviceName) {
      // Checks run as empty, then length, then characters: a 51-character name fails on length
      // before the regex, and null never reaches the regex.
      if (string.IsNullOrWhiteSpace(serviceName)) {
        throw new ArgumentException("a service name is required.");
      }
      if (serviceName.Length > MaximumServiceNameLength) {
        throw new ArgumentException(string.Format("service names cannot be longer than {0} characters.", MaximumServiceNameLength));
      }
      if (ValidServiceNameCharacters.Match(serviceName).Success == false) {
        throw new ArgumentException("service names can only contain letters and numbers.");
      }
    }


    /// <summary>
    /// Install the host as a Windows Service.
    /// </summary>
    /// <param name="dependencies">
    ///   The list of services that the Windows Service depends on.
    /// </param>
    /// <param name="isAppStoreConnect">
    ///   <c>true</c> if App Store Connect mode is to be enabled, or <c>false</c> otherwise.
    /// </param>
    /// <returns>
    ///   The program exit code.
    /// </returns>
    private static int InstallService(IEnumerable<string> dependencies, bool isAppStoreConnect) {
      
      Console.WriteLine();
      Console.ForegroundColor = ConsoleColor.Yellow;
      Console.WriteLine("Starting interactive service install mode.");
      Console.ResetColor();
      Console.WriteLine();

      if (!UserIsElevated()) {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("Installing services requires administrator privileges.");
        Console.ResetColor();
        return 740;  // ERROR_ELEVATION_REQUIRED
      }

      try {
        
        Console.WriteLine("Enter a service name (letters and numbers only; 50 characters or fewer)");
        Console.Write("[default: " + DefaultServiceName + "]: ");  // Will be prefixed with "IPDC$"
        // Blank input falls back to DefaultServiceName; if standard input has ended, ReadLine
        // returns null, Trim throws, and the outer catch prints an install error and returns 1.
        var serviceName = Console.ReadLine().Trim();
        if (string.IsNullOrWhiteSpace(serviceName)) {
          serviceName = DefaultServiceName;
        }

        try {
          ValidateServiceName(serviceName);
        }
        catch (ArgumentException e) {
          Console.ForegroundColor = ConsoleColor.Red;
          Console.WriteLine("Service install error: " + e.Message);
          Console.ResetColor();
          return 1;
        }

        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("Installing service " + serviceName + ".");
        Console.ResetColor();
        // Name, dependency list and flag go to the installer as context parameters; null or no
        // dependencies give "/dependencies=", and the flag is formatted as True or False. The
        // installer gets the bare name, while recovery options and the ServiceController calls use
        // it with ProjectInstaller.ServiceNamePrefix.
        ManagedInstallerClass.InstallHelper(new List<string> { "/servicename=" + serviceName, "/dependencies=" + string.Join(",", dependencies ?? new string[0]), string.Format("/asc={0}", isAppStoreConnect), Assembly.GetExecutingAssembly().Location }.ToArray());
        ProjectInstaller.SetServiceRecoveryOptions(ProjectInstaller.ServiceNamePrefix + serviceName);

        // Location is an absolute path, so Path.Combine returns it unchanged and the config opened
        // is the executable's own.
        var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Assembly.GetExecutingAssembly().Location);
        Console.WriteLine("Updating configuration file.");
        var newConfigFile = ConfigurationManager.OpenExeConfiguration(filePath);
        // Removing before adding leaves exactly one host identifier entry holding the new name,
        // whether or not one existed.
        newConfigFile.AppSettings.Settings.Remove("applicationHostEngine.hostIdentifier");
        newConfigFile.AppSettings.Settings.Add("applicationHostEngine.hostIdentifier", serviceName);
        newConfigFile.Save();

        // Refreshing drops the cached appSettings so later ConfigurationManager reads in this
        // process see the saved name.
        ConfigurationManager.RefreshSection("appSettings");

        CreateStartMenuShortcuts(serviceName);

        // Adds the installing user to the administrators group, creating the group first when it
        // does not exist; no further members are passed.
        ConfigureLocalUserGroup(EvveVexAdministratorsGroupName, EvveVexAdministratorsGroupDescription, true);

        Console.WriteLine("Do you want to start the service now?");
        Console.Write("[y/N]: ");
        var answer = Console.ReadLine().Trim();
        // Only y or Y starts the service; any other answer, blank included, leaves it installed
        // but stopped and returns 0.
        if (answer.Equals("Y", StringComparison.OrdinalIgnoreCase)) {
          Console.ForegroundColor = ConsoleColor.Yellow;
          Console.WriteLine("Starting EvveVex service " + serviceName + ".");
          Console.ResetColor();
          using var controller = new ServiceController(ProjectInstaller.ServiceNamePrefix + serviceName);
          controller.Start();
          try {
            // A start taking longer than 30 seconds is reported and returns 1 even though the
            // install itself succeeded.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
          }
          catch (System.ServiceProcess.TimeoutException) {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("The service was successfully installed, but did not start within 30 seconds.  Please review the log files for the service, found in " + ApplicationHostUtility.LogFilesPath + ".");
            Console.ResetColor();
            return 1;
          }
        }
        return 0;
      }
      catch (Exception e) {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("Service install error: " + e.Message);
        Console.ResetColor();
        return 1;
      }

    }


    /// <summary>
    /// Uninstall a Windows Service.
    /// </summary>
    /// <returns>
    ///   The program exit code.
    /// </returns>
    private static int UninstallService() {

      Console.WriteLine();
      Console.ForegroundColor = ConsoleColor.Yellow;
      Console.WriteLine("Starting interactive service uninstall mode.");
      Console.ResetColor();
      Console.WriteLine();

      if (!UserIsElevated()) {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("Uninstalling services requires administrator privileges.");
        Console.ResetColor();
        return 740;  // ERROR_ELEVATION_REQUIRED
      }

      try {

        // The target is the name the last install recorded in the config file, not a prompt; a
        // missing key gives null, which fails validation with a pointer to the config file.
        var serviceName = ConfigurationManager.AppSettings["applicationHostEngine.hostIdentifier"];
        try {
          ValidateServiceName(serviceName);
        }
        catch (ArgumentException e) {
          Console.ForegroundColor = ConsoleColor.Red;
          Console.WriteLine("Service uninstall error: " + e.Message);
          Console.WriteLine("Please check the settings in the configuration file (" + Assembly.GetExecutingAssembly().Location + ".config).");
          Console.ResetColor();
          return 1;
        }

        Console.WriteLine("Do you want to uninstall EvveVex service " + serviceName + "?");
        Console.Write("[y/N]: ");
        var answer = Console.ReadLine().Trim();
        if (answer.Equals("Y", StringComparison.OrdinalIgnoreCase)) {

          Console.WriteLine("Stopping service " + serviceName + ".");
          using var controller = new ServiceController(ProjectInstaller.ServiceNamePrefix + serviceName);
          // Stop is called only when the service is not already stopped or stopping, since
          // ServiceController.Stop throws for a stopped service; the wait below has no timeout.
          if (controller.Status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending) {
            controller.Stop();
          }
          controller.WaitForStatus(ServiceControllerStatus.Stopped);

          Console.ForegroundColor = ConsoleColor.Yellow;
          Console.WriteLine("Uninstalling service " + serviceName + ".");
          Console.ResetColor();
          // /u uninstalls under the same bare name install passed; the config file's host
          // identifier is left in place.
          ManagedInstallerClass.InstallHelper(new string[] { "/u", "/servicename=" + serviceName, Assembly.GetExecutingAssembly().Location });
          DeleteStartMenuShortcuts(serviceName);
        }
        else {
          Console.WriteLine("Uninstall was cancelled.");
        }

        return 0;
      }
      catch (Exception e) {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("Service uninstall error: " + e.Message);
        Console.ResetColor();
        return 1;
      }

    }


    /// <summary>
    /// Configure a EvveVex administrators group on the local machine.
    /// </summary>
    /// <param name="groupName">
    ///   The group name to use.
    /// </param>
    /// <param name="description">
    ///   The group description.
    /// </param>
    /// <param name="addCurrentUser">
    ///   <c>true</c> to add the current user to the group, or <c>false</c> otherwise.
    /// </param>
    /// <param name="additionalMembers">
    ///   Zero or more additional users to add to the group.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///   <paramref name="groupName"/> is <c>null</c>.
    /// </exception>
    internal static void ConfigureLocalUserGroup(string groupName, string description, bool addCurrentUser, params string[] additionalMembers) {

      if (groupName == null) {
        throw new ArgumentNullException(nameof(groupName));
      }

      Console.WriteLine("Configuring security group " + groupName + ".");
      var localContext = new PrincipalContext(ContextType.Machine);
      PrincipalContext domainContext = null;
      // A domain context is tried only when additional members are given; failing to reach a
      // domain only warns, and lookups fall back to local accounts.
      if (additionalMembers.Length > 0) {
        try {
          domainContext = new PrincipalContext(ContextType.Domain);
        }
        catch (Exception e) {
          Console.ForegroundColor = ConsoleColor.Yellow;
          Console.WriteLine("Unable to resolve domain for local machine; domain users will not be added to security group " + groupName + ".  This message can be safely ignored if the machine is not on a domain, or if you are only adding local users to the group.  The error given was: " + e.Message);
          Console.ResetColor();
          domainContext = null;
        }
      }
      // An existing group keeps its current description; description is applied only to a newly
      // created group, which also forces a save.
      var group = GroupPrincipal.FindByIdentity(localContext, groupName);
      var save = false;
      if (group == null) {
        save = true;
        group = new GroupPrincipal(localContext, groupName);
        group.Description = description;
      }

      // UserPrincipal.Current is the account running the process, so the installing administrator
      // becomes a member.
      if (addCurrentUser && !group.Members.Contains(UserPrincipal.Current)) {
        Console.WriteLine("Adding " + UserPrincipal.Current.SamAccountName + " to " + groupName + ".");
        save = true;
        group.Members.Add(UserPrincipal.Current);
      }
      // Each name is looked up in the domain first, and when found and added there the local
      // lookup is skipped. Otherwise, including when the domain account is already a member, the
      // same name is looked up on the local machine, so a local account of that name can still be
      // added. Names found nowhere are skipped without a message.
      foreach (var m in additionalMembers) {
        UserPrincipal user;
        if (domainContext != null) {
          user = UserPrincipal.FindByIdentity(domainContext, m);
          if (user != null && !group.Members.Contains(user)) {
            Console.WriteLine("Adding " + user.SamAccountName + " to " + groupName + ".");
            save = true;
            group.Members.Add(user);
            continue;
          }
        }
        user = UserPrincipal.FindByIdentity(localContext, m);
        if (user != null && !group.Members.Contains(user)) {
          Console.WriteLine("Adding " + user.SamAccountName + " to " + groupName + ".");
          save = true;
          group.Members.Add(user);
        }
      }

      // Saves only when the group was created or a member added, so rerunning install with nothing
      // to change writes nothing.
      if (save) {
        group.Save();
      }
      // The group and contexts are disposed after saving; the domain context may be null.
      group.Dispose();
      domainContext?.Dispose();
      localContext.Dispose();

    }


    /// <summary>
    /// Create Start Menu shortcuts for a newly-installed service.
    /// </summary>
    /// <param name="serviceName">
    ///   The service name.
    /// </param>
    private static void CreateStartMenuShortcuts(string serviceName) {

      Console.WriteLine("Creating Start Menu shortcuts.");
      // Shortcuts go in a per-service folder under the all-users Start Menu programs folder;
      // Create also makes any missing parent folders.
      var serviceShortcutsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Example Vendor\\EvveVex", serviceName);
      var serviceShortcutsDirInfo = new DirectoryInfo(serviceShortcutsDir);
      if (!serviceShortcutsDirInfo.Exists) {
        serviceShortcutsDirInfo.Create();
      }
      
      var shell = new WshShell();

      var configureShortcutPath = Path.Combine(serviceShortcutsDir, "Configure EvveVex.lnk");
      IWshShortcut configureShortcut = (IWshShortcut)shell.CreateShortcut(configureShortcutPath);
      // The shortcut runs this executable with no arguments, which makes Main open the
      // administration URL.
      configureShortcut.TargetPath = Assembly.GetExecutingAssembly().Location;
      configureShortcut.Description = "Configure EvveVex";
      configureShortcut.Save();

    }


    /// <summary>
    /// Delete Start Menu shortcuts for a service that is being uninstalled.
    /// </summary>
    /// <param name="serviceName">
    ///   The service name.
    /// </param>
    private static void DeleteStartMenuShortcuts(string serviceName) {

      Console.WriteLine("Deleting Start Menu shortcuts.");
      // Builds the same folder path as CreateStartMenuShortcuts and deletes it recursively, along
      // with anything else placed in it.
      var serviceShortcutsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Example Vendor\\EvveVex", serviceName);
      var serviceShortcutsDirInfo = new DirectoryInfo(serviceShortcutsDir);
      if (serviceShortcutsDirInfo.Exists) {
        serviceShortcutsDirInfo.Delete(true);
      }

    }


    /// <summary>
    /// Execute the application host in standalone (non-service) mode.
    /// </summary>
    /// <param name="appStoreMode">
    ///   Set to <c>true</c> to run in App Store Connect mode, or to <c>false</c> to run 
    ///   in standard mode.
    /// </param>
    /// <param name="cancellationToken">
    ///   A <see cref="CancellationToken"/> that can be used to cancel the task.
    /// </param>
    private static void RunHost(bool appStoreMode, CancellationToken cancellationToken) {

      // The engine runs on a thread-pool task and Wait blocks the Main thread until it finishes,
      // keeping the process alive for the host's lifetime.
      Task.Run(
        async () => {

          Console.Title = "EvveVex Application Host: " + ApplicationHostUtility.AdministrationInterfaceUrl + " (CTRL+C to exit)";

          // App Store mode is set globally before the engine starts.
          ApplicationHostUtility.AppStoreMode = appStoreMode;

          // The hosting environment is built on the Ctrl+C token and registered before Start, so
          // services resolved during startup find it.
          var hostingEnvironment = new DefaultHostingEnvironment(cancellationToken);
          DataSourceManager.DependencyResolver.RegisterService<IHostingEnvironment>(hostingEnvironment);

          try {
            await ApplicationHostEngine.Start(cancellationToken).ConfigureAwait(false);
          }
          catch (OperationCanceledException) {
            // Cancellation or a failure during start returns without calling Stop.
            return;
          }
          catch (Exception e) {
            Log.Error("An error occurred while starting the application host service.", e);
            return;
          }

          try {
            // A delay of -1 never ends by itself; it finishes only when the token is cancelled,
            // which throws OperationCanceledException.
            await Task.Delay(-1, cancellationToken).ConfigureAwait(false);
          }
          catch (OperationCanceledException) {
            // Swallow.
          }
          finally {
            try {
              // Stop gets a 10-second grace period, and an OperationCanceledException from it is
              // taken as that period running out.
              ApplicationHostEngine.Stop(TimeSpan.FromSeconds(10));
            }
            catch(OperationCanceledException) {
              Log.Warn("The application host service did not shut down within the grace period (10s).");
            }
            catch(Exception e) {
              Log.Error("An error occurred while stopping the application host service.", e);
            }
          }
        }
      ).Wait();

    }

    #endregion

  }

}
