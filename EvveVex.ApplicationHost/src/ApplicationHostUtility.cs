using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using EvveVex.ApplicationHost.Model;
using EvveVex.ApplicationHost.PackageManagement;
using EvveVex.ApplicationHost.Properties;

using Nancy.Helpers;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// Common/utility functions/properties for the Application Host.
  /// </summary>
  internal static class ApplicationHostUtility {

    /// <summary>
    /// The application name.
    /// </summary>
    internal const string ApplicationName = "EvveVex Application Host";

    /// <summary>
    /// The App Store base URL setting name.
    /// </summary>
    private const string AppStoreUrlSettingName = "applicationHostEngine.appStoreBaseUrl";

    /// <summary>
    /// The default App Store base URL.
    /// </summary>
    private const string DefaultAppStoreUrl = "https://appstore.vendor.example";

    /// <summary>
    /// The App Store package repository path setting name.
    /// </summary>
    private const string AppStoreRepositoryPathSettingName = "applicationHostEngine.appStoreRepositoryPath";

    /// <summary>
    /// The default App Store package repository path.
    /// </summary>
    private const string DefaultAppStoreRepositoryPath = "gestalt/nuget";

    /// <summary>
    /// The App Store Connect base URL setting name.
    /// </summary>
    private const string AppStoreConnectUrlSettingName = "applicationHostEngine.appStoreConnectUrl";

    /// <summary>
    /// The default App Store Connect path.
    /// </summary>
    private const string DefaultAppStoreConnectUrl = "gestalt";

    /// <summary>
    /// The App Store client ID setting name.
    /// </summary>
    private const string AppStoreClientIdSettingName = "applicationHostEngine.appStoreClientId";

    /// <summary>
    /// The default App Store client ID.
    /// </summary>
    private const string DefaultAppStoreClientId = "YOUR_CLIENT_ID";

    /// <summary>
    /// The App Store client secret setting name.
    /// </summary>
    private const string AppStoreClientSecretSettingName = "applicationHostEngine.appStoreClientSecret";

    /// <summary>
    /// The default App Store client secret.
    /// </summary>
    private const string DefaultAppStoreClientSecret = "YOUR_CLIENT_SECRET";

    /// <summary>
    /// The App Store OAuth2 authentication endpoint path setting name.
    /// </summary>
    private const string AppStoreAuthEndpointPathSettingName = "applicationHostEngine.appStoreAuthPath";

    /// <summary>
    /// The default App Store OAuth2 authentication endpoint path.
    /// </summary>
    private const string DefaultAppStoreAuthEndpointPath = "AuthorizationServer/OAuth/Authorize";

    /// <summary>
    /// The App Store token endpoint path setting name.
    /// </summary>
    private const string AppStoreTokenEndpointPathSettingName = "applicationHostEngine.appStoreTokenPath";

    /// <summary>
    /// The default App Store token endpoint path.
    /// </summary>
    private const string DefaultAppStoreTokenEndpointPath = "AuthorizationServer/OAuth/Token";

    /// <summary>
    /// The App Store user info endpoint path setting name.
    /// </summary>
    private const string AppStoreUserInfoPathEndpointPathSettingName = "applicationHostEngine.appStoreuserInfoPath";

    /// <summary>
    /// The default App Store user info endpoint path.
    /// </summary>
    private const string DefaultAppStoreUserInfoEndpointPath = "/api/resource/getuserinfo";

    /// <summary>
    /// The setting name for the App Store package ID.
    /// </summary>
    internal const string AppStorePackageSettingName = "applicationHostEngine.appStorePackageName";

    /// <summary>
    /// Computes hashes.
    /// </summary>
    private static readonly HashAlgorithm HashGenerator = new SHA256Managed();

    /// <summary>
    /// The local host identifier. This will change if the service is installed to a
    /// different directory.
    /// </summary>
    internal static readonly string HostIdentifier = GetHostIdentifier();

    /// <summary>
    /// The default port where the administration interface is exposed.
    /// </summary>
    private const int DefaultAdminInterfacePort = 2006;

    /// <summary>
    /// The URL where the administration interface can be accessed.
    /// </summary>
    internal static readonly string AdministrationInterfaceUrl = GetAdministrationInterfaceUrl();

    /// <summary>
    /// The setting name for the application data path.
    /// </summary>
    private const string AppDataPathSettingName = "applicationHostEngine.appData";

    /// <summary>
    /// The application data relative path.
    /// </summary>
    private static readonly string AppDataRelativePath = @"Vendor\EvveVex Application Host\" + HostIdentifier;

    /// <summary>
    /// The default application data path.
    /// </summary>
    private static readonly string DefaultAppDataPath = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      AppDataRelativePath
    );

    /// <summary>
    /// The local package repository path.
    /// </summary>
    internal static readonly string LocalPackageRepositoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");

    /// <summary>
    /// The local <see cref="IDependencyResolver"/> used by the host.
    /// </summary>
    private static readonly IDependencyResolver _dependencyResolver;

    /// <summary>
    /// Indicates if the Application Host should start in App Store mode.
    /// </summary>
    internal static bool AppStoreMode { get; set; }

    /// <summary>
    /// The URL of the App Store.
    /// </summary>
    internal static Uri AppStoreUrl {
      get {
        // Settings fall back to the default only when missing or blank; a malformed value throws
        // from the Uri constructor.
        var raw = ApplicationSettings.Get(AppStoreUrlSettingName);
        if (string.IsNullOrWhiteSpace(raw)) {
          raw = DefaultAppStoreUrl;
        }
        var uri = new Uri(raw);
        // Only absolute http or https addresses are accepted; any other scheme yields null, which
        // disables every URL derived from it.
        return uri.IsAbsoluteUri && (
            uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
          )
          ? uri
          : null;
      }
    }

    /// <summary>
    /// The URL of the App Store package repository.
    /// </summary>
    internal static Uri AppStoreRepositoryUrl {
      get {
        var appStoreUrl = AppStoreUrl;
        var raw = ApplicationSettings.Get(AppStoreRepositoryPathSettingName);
        if (string.IsNullOrWhiteSpace(raw)) {
          raw = DefaultAppStoreRepositoryPath;
        }
        // An absolute repository setting is used as is, even when the App Store URL is null; a
        // relative path is resolved against the App Store URL.
        var uri = new Uri(raw, UriKind.RelativeOrAbsolute);
        if (uri.IsAbsoluteUri) {
          return uri;
        }
        // Relative resolution follows standard URI rules, so with the default "gestalt/nuget" and
        // a base without a trailing slash, the last path segment of the base is replaced.
        return appStoreUrl != null
          ? new Uri(appStoreUrl, raw)
          : null;
      }
    }

    /// <summary>
    /// The App Store Connect base URL.
    /// </summary>
    internal static Uri AppStoreConnectUrl {
      get {
        var appStoreUrl = AppStoreUrl;
        var raw = ApplicationSettings.Get(AppStoreConnectUrlSettingName);
        if (string.IsNullOrWhiteSpace(raw)) {
          raw = DefaultAppStoreConnectUrl;
        }
        // Same rules as the repository URL: absolute values win, relative ones need a valid App
        // Store URL.
        var uri = new Uri(raw, UriKind.RelativeOrAbsolute);
        if (uri.IsAbsoluteUri) {
          return uri;
        }
        return appStoreUrl != null
          ? new Uri(appStoreUrl, raw)
          : null;
      }
    }

    /// <summary>
    /// The App Store client ID.
    /// </summary>
    internal static string AppStoreClientId {
      // The default is returned when the setting is missing or blank.
      get {
        var clientId = ApplicationSettings.Get(AppStoreClientIdSettingName);
        return string.IsNullOrWhiteSpace(clientId) ? DefaultAppStoreClientId : clientId;
      }
    }

    /// <summary>
    /// The App Store client secret.
    /// </summary>
    internal static string AppStoreClientSecret {
      get {
        var clientSecret = ApplicationSettings.Get(AppStoreClientSecretSettingName);
        return string.IsNullOrWhiteSpace(clientSecret) ? DefaultAppStoreClientSecret : clientSecret;
      }
    }

    /// <summary>
    /// The URL of the App Store OAuth server authorization endpoint.
    /// </summary>
    internal static Uri AppStoreAuthEndpointUrl {
      get {
        var appStoreUrl = AppStoreUrl;
        var path = ApplicationSettings.Get(AppStoreAuthEndpointPathSettingName);
        if (string.IsNullOrWhiteSpace(path)) {
          path = DefaultAppStoreAuthEndpointPath;
        }
        // Endpoint paths are always resolved against the App Store URL; a path starting with "/"
        // replaces the whole base path.
        return appStoreUrl != null
          ? new Uri(appStoreUrl, path)
          : null;
      }
    }

    /// <summary>
    /// The URL of the App Store OAuth server token endpoint.
    /// </summary>
    internal static Uri AppStoreTokenEndpointUrl {
      get {
        var appStoreUrl = AppStoreUrl;
        var path = ApplicationSettings.Get(AppStoreTokenEndpointPathSettingName);
        if (string.IsNullOrWhiteSpace(path)) {
          path = DefaultAppStoreTokenEndpointPath;
        }
        return appStoreUrl != null
          ? new Uri(appStoreUrl, path)
          : null;
      }
    }

    /// <summary>
    /// The URL of the App Store OAuth server user info endpoint.
    /// </summary>
    internal static Uri AppStoreUserInfoEndpointUrl {
      get {
        var appStoreUrl = AppStoreUrl;
        var path = ApplicationSettings.Get(AppStoreUserInfoPathEndpointPathSettingName);
        if (string.IsNullOrWhiteSpace(path)) {
          path = DefaultAppStoreUserInfoEndpointPath;
        }
        return appStoreUrl != null
          ? new Uri(appStoreUrl, path)
          : null;
      }
    }

    /// <summary>
    /// The root data folder that the Application Host will use to store data.
    /// </summary>
    internal static string AppDataPath {
      get {
        var raw = ApplicationSettings.Get(AppDataPathSettingName);
        if (string.IsNullOrWhiteSpace(raw)) {
          return DefaultAppDataPath;
        }
        // Environment variables such as %ProgramData% in the configured path are expanded; the
        // default path needs no expansion.
        return Environment.ExpandEnvironmentVariables(raw);
      }
    }

    /// <summary>
    /// The path to the folder that the Application Host data store will use to store data.
    /// </summary>
    internal static string DataStorePath {
      get { return Path.Combine(AppDataPath, "Data"); }
    }

    /// <summary>
    /// The path to the downloaded NuGet packages.
    /// </summary>
    internal static string DownloadedPackagesPath {
      get { return Path.Combine(AppDataPath, "Packages"); }
    }

    /// <summary>
    /// The path to the hosted application files.
    /// </summary>
    internal static string ApplicationsPath {
      get { return Path.Combine(AppDataPath, "Applications"); }
    }

    /// <summary>
    /// The path to the log files.
    /// </summary>
    internal static string LogFilesPath {
      get { return Path.Combine(AppDataPath, "Logs"); }
    }

    /// <summary>
    /// The <see cref="IDependencyResolver"/> used by the host.
    /// </summary>
    internal static IDependencyResolver DependencyResolver {
      get { return _dependencyResolver; }
    }


    static ApplicationHostUtility() {
      // Create an isolated scope for the application host.
      _dependencyResolver = DataSourceManager.DependencyResolver.CreateScope();
      // The default services must be registered in the scoped resolver before any GetService call,
      // which the static constructor guarantees.
      RegisterDefaultServices();
    }


    /// <summary>
    /// Copies gRPC runtime libraries from the host binary folder to the host app data folder.
    /// </summary>
    /// <param name="overwrite">
    /// Indicates if existing gRPC runtime libraries should be overwritten.
    /// </param>
    internal static void CopyNativeGrpcLibraries(bool overwrite = false) {
      // Maps each native gRPC library file name to the runtime folder, relative to the app data
      // path, where it is expected.
      var map = new Dictionary<string, string>();
      map["grpc_csharp_ext.x64.dll"] = "runtimes/win-x64/native";
      map["grpc_csharp_ext.x86.dll"] = "runtimes/win-x86/native";

      foreach (var entry in map) {
        var src = new FileInfo(Path.Combine(AppContext.BaseDirectory, entry.Key));
        if (!src.Exists) {
          // A missing source library is skipped silently, so a build for one architecture only
          // copies that one file.
          continue;
        }
        var dst = new FileInfo(Path.Combine(AppDataPath, entry.Value, src.Name));
        // Existing copies are kept unless overwrite is set, so repeated calls at startup do no
        // file I/O.
        if (dst.Exists && !overwrite) {
          continue;
        }
        // The runtime subfolder may not exist yet under a fresh app data path.
        dst.Directory.Create();
        src.CopyTo(dst.FullName, true);
      }
    }

    /// <summary>
    /// Computes a hash value.
    /// </summary>
    /// <param name="s">
    ///   The string to hash.
    /// </param>
    /// <returns>
    ///   The hash value, formatted as an uppercase hexadecimal string.
    /// </returns>
    internal static string ComputeHash(string s) {
      // Null, empty and whitespace input all yield null instead of a hash.
      if (string.IsNullOrWhiteSpace(s)) {
        return null;
      }
      // The shared hash instance is not thread-safe; concurrent calls may corrupt results.
      var raw = HashGenerator.ComputeHash(Encoding.UTF8.GetBytes(s));
      var sb = new StringBuilder();
      foreach (byte b in raw) {
        // Each byte becomes two uppercase hex digits, so a SHA-256 hash is 64 characters long.
        sb.Append(b.ToString("X2"));
      }
      return sb.ToString();
    }

    /// <summary>
    /// Gets the host identifier.
    /// </summary>
    /// <returns></returns>
    private static string GetHostIdentifier() {
      // The applicationHostEngine.hostIdentifier setting can be used to specify an
      // explicit host ID.
      var id = ApplicationSettings.Get("applicationHostEngine.hostIdentifier");
      // An explicit host ID overrides the path hash, letting a moved install keep its data folder.
      if (!string.IsNullOrWhiteSpace(id)) {
        return id;
      }

      // Hashing the install folder gives each installation its own identifier and therefore its
      // own data folder.
      return ComputeHash(AppDomain.CurrentDomain.BaseDirectory);
    }

    /// <summary>
    /// Gets the administration interface URL.
    /// </summary>
    /// <returns></returns>
    private static string GetAdministrationInterfaceUrl() {
      // A missing or non-numeric port setting falls back to 2006; a parsed value is not
      // range-checked.
      if (!int.TryParse(ApplicationSettings.Get("applicationHostEngine.administrationInterfacePort"), out var port)) {
        port = DefaultAdminInterfacePort;
      }
      // The host identifier is URL-encoded because a configured identifier may contain characters
      // not valid in a path.
      return $"http://localhost:{port}/{HttpUtility.UrlPathEncode(HostIdentifier)}";
    }

    /// <summary>
    /// Registers the default services.
    /// </summary>
    private static void RegisterDefaultServices() {
      // Lazy wrappers make each service a single instance, created on first resolve, shared by all
      // later resolves.
      var ds = new Lazy<IDataStore>(() => new FileSystemDataStore(ApplicationName, DataStorePath));
      DependencyResolver.Register(typeof(IDataStore), () => ds.Value);

      // By default, the repository and application managers are backed by the local data store.
      var rm = new Lazy<IRepositoryManager>(() => new DataStoreRepositoryManager(GetService<IDataStore>(true)));
      DependencyResolver.Register(typeof(IRepositoryManager), () => rm.Value);
      var am = new Lazy<IApplicationManager>(() => new DataStoreApplicationManager(GetService<IDataStore>(true)));
      DependencyResolver.Register(typeof(IApplicationManager), () => am.Value);
    }

    /// <summary>
    /// Gets a service from the host's <see cref="IDependencyResolver"/>. An exception will
    /// be thrown if the service is not registered.
    /// </summary>
    /// <typeparam name="T">
    ///   The service type.
    /// </typeparam>
    /// <param name="throwOnNotRegistered">
    ///   <b>True</b> to throw an exception if the object is not registered, or <b>false</b>
    ///   to return the default value of <typeparamref name="T"/>.
    /// </param>
    /// <returns>
    ///   The service instance.
    /// </returns>
    internal static T GetService<T>(bool throwOnNotRegistered = true) {
      var result = DependencyResolver.Resolve<T>();
      // object.Equals is used so the null check works for any T, including value types whose
      // default never equals null.
      if (throwOnNotRegistered && object.Equals(result, null)) {
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Resources.ApplicationHostEngine_ServiceIsNotRegistered, typeof(T).Name));
      }
      return result;
    }

    /// <summary>
    /// Called when the App Store access token is updated.
    /// </summary>
    internal static event Action<AppStoreConnectionInformation> AppStoreConnectionTokenUpdated;

    /// <summary>
    /// Gets the file system path to the specified <see cref="EvveVexApplication"/>.
    /// </summary>
    /// <param name="application">
    ///   The application definition.
    /// </param>
    /// <returns>
    ///   The file system path to the application files, specified by
    ///   <see cref="EvveVexApplication.BaseDirectory"/>. If the 
    ///   path is relative, it will be appended
    ///   to <see cref="ApplicationsPath"/>.
    /// </returns>
    internal static string GetBaseDirectory(EvveVexApplication application) {
      var path = application.BaseDirectory;
      // Relative base directories are placed under ApplicationsPath, so moving the app data path
      // moves those applications too.
      if (!Path.IsPathRooted(path)) {
        path = Path.Combine(ApplicationsPath, path);
      }
      return path;
    }

    /// <summary>
    /// Gets the App Store application definition template.
    /// </summary>
    /// <returns>
    ///   The App Store application definition template, which can then be customized with 
    ///   additional settings. This will never return <see langword="null"/>.
    /// </returns>
    internal static EvveVexApplication GetAppStoreApplicationDefinitionTemplate() {
      return new EvveVexApplication() {
        AutoUpdate = true,
        IsAppStoreApplication = true,
        IsEnabled = true,
        Name = DefaultAppStoreApplicationName,
        PackageName = ApplicationSettings.Get(AppStorePackageSettingName),
        PackageVersion = "0.0.0.0",
        AllowPreReleasePackages = false,
        RepositoryName = PackageManagementUtility.DefaultAppStoreRepositoryName
      };
    }

    /// <summary>
    /// The default App Store application name.
    /// </summary>
    internal const string DefaultAppStoreApplicationName = "App Store Connect";

    /// <summary>
    /// Gets the App Store connection token.
    /// </summary>
    /// <returns>
    ///   The access token, or <see langword="null"/> if a token has not yet been assigned.
    /// </returns>
    internal static AppStoreConnectionInformation GetAppStoreAccessToken() {
      var dataStore = GetService<IDataStore>();
      return dataStore.GetValue<AppStoreConnectionInformation>("AppStore", "ConnectionInformation");
    }

    /// <summary>
    /// Sets the App Store connection information.
    /// </summary>
    /// <param name="accessToken">
    ///   The new access token, or <see langword="null"/> to clear the current token.
    /// </param>
    internal static void SetAppStoreAccessToken(AppStoreConnectionInformation accessToken) {
      var dataStore = GetService<IDataStore>();
      if (accessToken == null) {
        dataStore.RemoveValue("AppStore", "ConnectionInformation");
      }
      else {
        dataStore.SetValue("AppStore", "ConnectionInformation", accessToken);
      }

      // Subscribers are notified after the store changes, with null when the token was cleared.
      AppStoreConnectionTokenUpdated?.Invoke(accessToken);
    }

    /// <summary>
    /// Indicates if the specified application is an App Store application.
    /// </summary>
    /// <param name="application">
    ///   The application definition.
    /// </param>
    /// <returns>
    ///   <see langword="true"/> if the application is considered to be an App Store application, or 
    ///   <see langword="false"/> otherwise.
    /// </returns>
    internal static bool IsAppStoreApplication(EvveVexApplication application) {
      if (application == null) {
        return false;
      }
      // Both the flag and the repository name must match; the name comparison ignores case.
      return application.IsAppStoreApplication
        && string.Equals(application.RepositoryName, PackageManagementUtility.DefaultAppStoreRepositoryName, StringComparison.OrdinalIgnoreCase);
    }

  }
}
