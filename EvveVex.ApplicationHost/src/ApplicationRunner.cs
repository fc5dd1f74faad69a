using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using EvveVex.ApplicationHost.Properties;
using EvveVex.Model;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// Runs a <see cref="HostedApplication"/> in an application domain of its own, whose base
  /// directory is the application's install folder.
  /// </summary>
  public static class ApplicationRunner {

    /// <summary>
    /// The interval at which a running application reloads its licence.
    /// </summary>
    private static readonly TimeSpan LicenceMonitorInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Starts an application in a new application domain. The application's Run method executes
    /// on a background thread of that domain, so this returns as soon as the application exists.
    /// </summary>
    /// <param name="host">
    ///   The proxy through which the application talks to the host, or <see langword="null"/>.
    /// </param>
    /// <param name="name">
    ///   The application name, also the name of the application domain.
    /// </param>
    /// <param name="baseDirectory">
    ///   The application's install folder.
    /// </param>
    /// <param name="hostUrl">
    ///   The URL that the host responds on.
    /// </param>
    /// <param name="baseUrl">
    ///   The base URL under which the application registers its controllers.
    /// </param>
    /// <param name="additionalParameters">
    ///   Extra parameters for the application, or <see langword="null"/>.
    /// </param>
    /// <param name="application">
    ///   The application (a proxy to the object in the new domain).
    /// </param>
    /// <returns>
    ///   The application domain; unloading it disposes the application.
    /// </returns>
    /// <exception cref="DirectoryNotFoundException">
    ///   <paramref name="baseDirectory"/> does not exist.
    /// </exception>
    public static AppDomain Run(IHostProxy host, string name, string baseDirectory, string hostUrl, string baseUrl, IDictionary<string, string> additionalParameters, out IHostedApplication application) {
      var appDomain = CreateDomain(host, name, baseDirectory);
      try {
        // Built in this domain; the application reaches it through a proxy.
        var parameters = new HostedApplicationParameters(name, hostUrl, baseUrl, host, LicenceMonitorInterval);
        foreach (var entry in additionalParameters ?? new Dictionary<string, string>()) {
          parameters.AdditionalParameters[entry.Key] = entry.Value;
        }
        application = CreateLauncher(appDomain).Launch(parameters);
        return appDomain;
      }
      catch {
        AppDomain.Unload(appDomain);
        throw;
      }
    }

    /// <summary>
    /// Reads the information of an installed application without running it.
    /// </summary>
    /// <param name="name">
    ///   The application name.
    /// </param>
    /// <param name="baseDirectory">
    ///   The application's install folder.
    /// </param>
    /// <returns>
    ///   The application information.
    /// </returns>
    public static ApplicationInformation GetApplicationInformation(string name, string baseDirectory) {
      var appDomain = CreateDomain(null, name, baseDirectory);
      try {
        return CreateLauncher(appDomain).GetApplicationInformation();
      }
      finally {
        AppDomain.Unload(appDomain);
      }
    }

    /// <summary>
    /// Checks the arguments and creates the application domain.
    /// </summary>
    private static AppDomain CreateDomain(IHostProxy host, string name, string baseDirectory) {
      if (string.IsNullOrWhiteSpace(name)) {
        throw new ArgumentException(Resources.ApplicationHost_ApplicationNameCannotBeNullOrWhiteSpace, nameof(name));
      }
      if (string.IsNullOrWhiteSpace(baseDirectory)) {
        throw new ArgumentException(Resources.ApplicationHost_ApplicationDirectoryCannotBeNullOrWhiteSpace, nameof(baseDirectory));
      }
      if (!Directory.Exists(baseDirectory)) {
        throw new DirectoryNotFoundException(Resources.ApplicationHost_ApplicationDirectoryDoesNotExist);
      }
      if (!AppDomain.CurrentDomain.IsDefaultAppDomain()) {
        throw new InvalidOperationException(Resources.ApplicationHost_CannotStartApplicationFromNonDefaultDomain);
      }
      if (host != null && !(host is MarshalByRefObject)) {
        throw new ArgumentException(Resources.ApplicationHost_HostProxyMustBeMarshalByRef, nameof(host));
      }
      // The application's own .config is named explicitly; otherwise the runtime would look for
      // one named after the host executable.
      var setup = new AppDomainSetup() {
        ApplicationBase = baseDirectory,
        ConfigurationFile = Directory.EnumerateFiles(baseDirectory, "*.dll.config", SearchOption.AllDirectories).FirstOrDefault()
          ?? Path.Combine(baseDirectory, name + ".config")
      };
      return AppDomain.CreateDomain(name, null, setup);
    }

    /// <summary>
    /// Creates the launcher inside an application domain.
    /// </summary>
    private static ApplicationLauncher CreateLauncher(AppDomain appDomain) {
      return (ApplicationLauncher)appDomain.CreateInstanceFromAndUnwrap(typeof(ApplicationLauncher).Assembly.Location, typeof(ApplicationLauncher).FullName);
    }


    /// <summary>
    /// Lives in the application's domain: finds, creates and runs the application there.
    /// </summary>
    internal sealed class ApplicationLauncher : MarshalByRefObject {

      /// <summary>
      /// The application, once created.
      /// </summary>
      private IHostedApplication _application;

      /// <summary>
      /// Creates a new <see cref="ApplicationLauncher"/> object. The host's assemblies are not in
      /// the application folder, so they are resolved from the host's folder from now on.
      /// </summary>
      public ApplicationLauncher() {
        AppDomain.CurrentDomain.AssemblyResolve += ResolveHostAssembly;
        // Unloading the domain is the host's way to stop the application. Hooked before log4net
        // hooks its own shutdown, so the application can still log while it is disposed.
        AppDomain.CurrentDomain.DomainUnload += (sender, e) => _application?.Dispose();
      }

      /// <inheritdoc/>
      public override object InitializeLifetimeService() => null;

      /// <summary>
      /// Resolves an assembly that is already loaded, or one from the host's folder.
      /// </summary>
      private static Assembly ResolveHostAssembly(object sender, ResolveEventArgs args) {
        var name = new AssemblyName(args.Name).Name;
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        if (loaded != null) {
          return loaded;
        }
        var hostDirectory = Path.GetDirectoryName(typeof(ApplicationLauncher).Assembly.Location);
        var path = new[] { ".dll", ".exe" }.Select(x => Path.Combine(hostDirectory, name + x)).FirstOrDefault(File.Exists);
        return path == null ? null : Assembly.LoadFrom(path);
      }

      /// <summary>
      /// Sets up logging, creates the application and runs it on a background thread.
      /// </summary>
      public IHostedApplication Launch(HostedApplicationParameters parameters) {
        LogUtility.Init(parameters);
        var application = _application = CreateApplication();
        new Thread(() => RunApplication(application, parameters)) { IsBackground = true, Name = parameters.Name }.Start();
        return application;
      }

      /// <summary>
      /// Runs the application; an error that escapes it is logged and the host is asked to stop
      /// the application.
      /// </summary>
      private static void RunApplication(IHostedApplication application, HostedApplicationParameters parameters) {
        try {
          application.Run(parameters);
        }
        catch (Exception e) {
          log4net.LogManager.GetLogger(typeof(ApplicationRunner)).Error("An error occurred while running the hosted application.", e);
          parameters.Host.Stop(AppDomain.CurrentDomain);
        }
      }

      /// <summary>
      /// Creates the application without running it and returns its information.
      /// </summary>
      public ApplicationInformation GetApplicationInformation() {
        using (var application = CreateApplication()) {
          return application.GetApplicationInformation();
        }
      }

      /// <summary>
      /// Finds the application type in the assemblies under the application folder and creates it.
      /// </summary>
      private static IHostedApplication CreateApplication() {
        foreach (var file in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll", SearchOption.AllDirectories)) {
          Type[] types;
          try {
            types = Assembly.LoadFrom(file).GetTypes();
          }
          catch (ReflectionTypeLoadException e) {
            types = e.Types.Where(t => t != null).ToArray();
          }
          catch (BadImageFormatException) {
            // Not a .NET assembly.
            continue;
          }
          // Compared by name, so that a type built against another copy of this assembly is
          // found and reported.
          var type = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && IsHostedApplication(t.BaseType));
          if (type != null) {
            if (!typeof(IHostedApplication).IsAssignableFrom(type)) {
              throw new ApplicationHostException(string.Format(CultureInfo.CurrentCulture, Resources.ApplicationHost_ApplicationMustImplementHostedApplication, nameof(IHostedApplication)));
            }
            return (IHostedApplication)Activator.CreateInstance(type);
          }
        }
        throw new ApplicationHostException(Resources.ApplicationHost_NoApplicationFound);
      }

      /// <summary>
      /// Indicates if a type is, or derives from, a type named like <see cref="HostedApplication"/>.
      /// </summary>
      private static bool IsHostedApplication(Type type) {
        for (; type != null; type = type.BaseType) {
          if (type.FullName == typeof(HostedApplication).FullName) {
            return true;
          }
        }
        return false;
      }
    }
  }
}
