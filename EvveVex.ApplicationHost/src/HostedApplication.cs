using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

using log4net;

using EvveVex.Configuration;
using EvveVex.ApplicationHost.Properties;
using EvveVex.DataStream;
using EvveVex.Model;
using EvveVex.Services;
using EvveVex.Utilities;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// A <see cref="MarshalByRefObject"/> that implements <see cref="IHostedApplication"/> and is loaded
  /// into a separate <see cref="AppDomain"/> to be hosted by a parent host application.
  /// </summary>
  public abstract class HostedApplication : MarshalByRefObject, IHostedApplication, ILicenceManager, IDisposable {

    #region [ Constants ]

    /// <summary>
    /// Application setting that indicates whether the application runs in app store mode.
    /// </summary>
    public const string AppStoreModeParameterName = "appStore.appStoreMode";

    /// <summary>
    /// Application setting that indicates the URL of the app store.
    /// </summary>
    public const string AppStoreEndpointParameterName = "appStore.appStoreEndpoint";

    /// <summary>
    /// Application setting that indicates the URL of the app store connect endpoint.
    /// </summary>
    public const string AppStoreConnectEndpointParameterName = "appStore.appStoreConnectEndpoint";

    /// <summary>
    /// The name of the configuration file for a EvveVex-hosted application.
    /// </summary>
    private const string EvveVexConfigFileName = "EvveVex.config";

    /// <summary>
    /// Application setting that specifies the display name of the application.
    /// </summary>
    public const string AppNameAppSetting = "evveVex:application:name";

    /// <summary>
    /// Application setting that specifies the description of the application.
    /// </summary>
    public const string AppDescriptionAppSetting = "evveVex:application:description";

    #endregion

    #region [ Members ]

    /// <summary>
    /// Set only by Run and stays null until then; Stop and Restart dereference it without a check,
    /// whereas SendMessageToHost tolerates null.
    /// </summary>
    private IHostProxy _hostProxy;
    private readonly string _applicationDataDirectory;
    private readonly IHostingEnvironment _hostingEnvironment;
    private readonly IDataStore                   _dataStore;
    private bool _isRunning;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets the licence manager for the current application.
    /// </summary>
    protected LicenceManager LicenceManager { get; private set; }

    /// <inheritdoc />
    public string Name { get; private set; }

    /// <summary>
    /// Gets the logger for the current application.
    /// </summary>
    protected ILog Log { get; private set; }

    /// <summary>
    /// Gets a value indicating if the application can log debug messages.
    /// </summary>
    protected bool CanLogDebug { get; private set; }

    /// <summary>
    /// Gets a reference to the <see cref="EvveVexEngine"/> instance.
    /// </summary>
    protected EvveVexEngine EvveVexEngine { get; private set; }

    /// <summary>
    /// Gets a reference to the <see cref="IDataStore"/> instance for the application.
    /// </summary>
    protected IDataStore DataStore => _dataStore;

    /// <summary>
    /// Gets the EvveVex configuration.
    /// </summary>
    protected SharedConfiguration Configuration { get; private set; }

    #endregion

    #region [ Events ]

    /// <summary>
    /// Occurs when the application's licence has been updated.
    /// </summary>
    public event EventHandler<LicenceUpdatedEventArgs> LicenceUpdated;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="HostedApplication"/> instance.
    /// </summary>
    /// <param name="applicationDataDirectory">
    ///   Optional. The base path for application data, or <see langword="null"/> to use the current 
    ///   application context.
    /// </param>
    protected HostedApplication(string applicationDataDirectory) {
      // NOTE: Whilst the hosted application cannot be started without a 
      //       name being specified, Log will never be null when it is 
      //       subsequently used from within a derived type.
      Log = LogManager.GetLogger(typeof(HostedApplication));

      // A null, empty or whitespace-only argument all fall back to the AppDomain base directory,
      // so the data store always gets a rooted path.
      if (String.IsNullOrWhiteSpace(applicationDataDirectory)) {
        applicationDataDirectory = AppDomain.CurrentDomain.BaseDirectory;
      } else {
        // Ensure path is rooted.
        if (!Path.IsPathRooted(applicationDataDirectory))
          applicationDataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, applicationDataDirectory);
      }

      // Relative paths were resolved against the AppDomain base directory above, so "AppData"
      // becomes "<base>\AppData" and the store lives under "<base>\AppData\Data".
      _applicationDataDirectory = applicationDataDirectory;
      CanLogDebug               = Log.IsDebugEnabled;

      // _disposing is a field initializer, so it already exists here; cancelling it in
      // DisposeInternal signals the hosting environment to shut down.
      _hostingEnvironment = new DefaultHostingEnvironment(_disposing.Token);
      DataSourceManager.DependencyResolver.RegisterService<IHostingEnvironment>(_hostingEnvironment);

      // The store is named after the base type, not the derived one, so every derived application
      // shares the same store name under its own data directory.
      _dataStore = new HierarchicalFileSystemDataStore(typeof(HostedApplication).Name, new HierarchicalFileSystemDataStoreOptions {
        Path                = Path.Combine(this._applicationDataDirectory, "Data"),
        UseInMemoryCache    = true,
        SlidingCacheItemExpiry = TimeSpan.FromMinutes(1),
        ReadLegacyFlatFiles = true
      });

      // Registered as a factory returning the single field instance, so every resolve yields the
      // same store that DisposeInternal later disposes.
      DataSourceManager.DependencyResolver.Register(typeof(IDataStore), () => _dataStore);

      // Must follow the IDataStore registration above, because the licence manager receives the
      // resolver that now holds the store.
      LicenceManager = new LicenceManager(DataSourceManager.DependencyResolver);

      // Re-raises the manager's event with this instance as sender, so subscribers across the
      // AppDomain boundary see the hosted application, not the internal manager.
      LicenceManager.LicenceUpdated += (sender, args) => {
        LicenceUpdated?.Invoke(this, new LicenceUpdatedEventArgs(args.LicenceInformation));
      };
    }


    /// <summary>
    /// Creates a new <see cref="HostedApplication"/> instance.
    /// </summary>
    protected HostedApplication() : this(null) { }

    #endregion

    #region [ Methods ]

    /// <inheritdoc />
    public override object InitializeLifetimeService() => null;

    /// <summary>
    /// Loads and monitors the EvveVex configuration file contents for the application.
    /// </summary>
    private void LoadEvveVexConfig(Func<string, bool> conditionMet, IHostingEnvironment hostingEnvironment) {
      // The config file always sits in the AppDomain base directory, independent of the
      // application data directory passed to the constructor.
      var evveVexConfigFile = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EvveVexConfigFileName));

      // A missing file is seeded from the embedded resource on first run; an existing file is
      // never overwritten.
      if (!evveVexConfigFile.Exists) {
        Log.InfoFormat(CultureInfo.InvariantCulture, "Creating {0} file for application.", EvveVexConfigFileName);

        // Copy the file...
        using (var writer = new StreamWriter(evveVexConfigFile.FullName)) {
          writer.WriteLine(Resources.EvveVexConfig);
        }
      }

      // Open the EvveVex config file.
      Configuration = new SharedConfiguration(DataSourceManager.GetConfiguration(evveVexConfigFile.FullName));

      // See if there's an App.config file with external implementations...
      Log.Info("Updating EvveVex.config with entries from application configuration file.");

      System.Configuration.Configuration appConfig;

      // An app config without a EvveVex section is expected, so this exception is logged at Info
      // and merging is skipped rather than failing startup.
      try {
        appConfig = DataSourceManager.GetConfiguration();
      } catch (ConfigurationErrorsException cex) {
        appConfig = null;
        Log.Info("Application configuration file does not contain a EvveVex configuration section.", cex);
      }

      if (appConfig != null) {
        // The merge runs under the writer lock so the file monitor started below cannot reload a
        // half-written configuration.
        Configuration.RunWithWriterLock((ctx) => {
          // conditionMet filters conditional entries; only entries whose condition matches the
          // current app store mode are copied.
          var hasChanges = DataSourceManager.CopyConfiguration(appConfig, ctx.Configuration, ConfigurationCopyOptions.All, conditionMet);

          // Saving only when something changed avoids rewriting the file, and thus a monitor
          // reload, on every start.
          if (hasChanges)
            ctx.SaveChanges(Guid.NewGuid(), "Updated from App.config file.");
        });
      }

      // Start the file system monitor.
      Configuration.StartMonitor(TimeSpan.FromSeconds(5), hostingEnvironment);
    }

    /// <summary>
    /// Must run after LoadEvveVexConfig; the lazies capture the Configuration property, which is
    /// only set there.
    /// </summary>
    private void RegisterEvveVexRepositories(IDependencyResolver dependencyResolver) {
      // Create a number of configuration-based repositories for the node.
      Lazy<ConfigurationWebHostRepository>          webHostRepo     = new Lazy<ConfigurationWebHostRepository>(() => new ConfigurationWebHostRepository(Configuration));
      Lazy<ConfigurationDataSourceRepository>       dataSourceRepo  = new Lazy<ConfigurationDataSourceRepository>(() => new ConfigurationDataSourceRepository(Configuration));
      Lazy<ConfigurationEventSourceRepository>      eventSourceRepo = new Lazy<ConfigurationEventSourceRepository>(() => new ConfigurationEventSourceRepository(Configuration));
      Lazy<ConfigurationEventSinkRepository>        eventSinkRepo   = new Lazy<ConfigurationEventSinkRepository>(() => new ConfigurationEventSinkRepository(Configuration));
      // The rule repository resolves IDataStore lazily at first use, getting the store registered
      // in the constructor.
      Lazy<DataStoreRuleRepository>                 dataStreamRulesRepo = new Lazy<DataStoreRuleRepository>(() => new DataStoreRuleRepository(dependencyResolver.Resolve<IDataStore>()));

      dependencyResolver.Register(typeof(IWebHostRepository),      () => webHostRepo.Value);
      dependencyResolver.Register(typeof(IDataSourceRepository),   () => dataSourceRepo.Value);
      dependencyResolver.Register(typeof(IEventSourceRepository),  () => eventSourceRepo.Value);
      dependencyResolver.Register(typeof(IEventSinkRepository),    () => eventSinkRepo.Value);
      dependencyResolver.Register(typeof(IRuleRepository),  () => dataStreamRulesRepo.Value);
    }

    /// <inheritdoc />
    public string GetAppDisplayName() {
      // An empty or whitespace setting falls back to Name, which is null until Run has been
      // called.
      var appName = RuntimeConfigurationService.AppSettings[AppNameAppSetting];

      if (String.IsNullOrWhiteSpace(appName))
        appName = Name;

      return appName;
    }

    /// <inheritdoc />
    public ApplicationInformation GetApplicationInformation() {
      var appName = GetAppDisplayName();

      var appDesc = RuntimeConfigurationService.AppSettings[AppDescriptionAppSetting];
      
      var osName  = ApplicationInformation.GetOperatingSystem();

      var appKind          = this.GetType().Name;
      var appVersion       = VersionUtil.GetInformationalVersion(this.GetType());

      var additionalInfo   = new Dictionary<string, string>();

      // With a description the entry reads "App [Desc]"; without one it is just the display name.
      additionalInfo["Display Name"] = String.IsNullOrWhiteSpace(appDesc) ? appName : appName + " [" + appDesc + "]";

      var licenceInformation = LicenceManager.GetLicenceInformation();

      // Before any licence is loaded a blank record is returned, still carrying the machine
      // identifier needed to request a key.
      if (licenceInformation == null) {
        licenceInformation = new LicenceInformation();
        licenceInformation.MachineIdentifier = ApplicationHost.LicenceManager.GetMachineIdentifier();
      }

      return new ApplicationInformation(null, osName, appKind, appVersion, additionalInfo, licenceInformation);
    }

    /// <inheritdoc />
    public ApplicationInformation UpdateLicence(string licenceKey) {
      LicenceManager.UpdateLicence(licenceKey);

      return GetApplicationInformation();
    }

    /// <summary>
    /// Sends a message to the application host.
    /// </summary>
    /// <param name="message">
    ///   The message to send.
    /// </param>
    /// <returns>
    ///   The response from the application host.
    /// </returns>
    protected string SendMessageToHost(string message) {
      // Host failures are logged and reported as a null response, so a faulty host cannot break
      // the caller.
      try {
        if (_hostProxy != null)
          return _hostProxy.SendMessage(AppDomain.CurrentDomain, message);
      } catch (Exception ex) {
        Log.Error("An error occurred while sending a message to the application host.", ex);
      }

      return null;
    }

    /// <inheritdoc />
    public void Run(HostedApplicationParameters parameters) {
      // Calling Run a second time after success is a no-op; _isRunning is set only after
      // configuration and registrations are done.
      if (parameters == null)
        throw new ArgumentNullException(nameof(parameters));

      if (_isRunning)
        return;

      // Matching is case-insensitive; unknown conditions are treated as unmet, so their entries
      // are never copied.
      Func<string, bool> conditionMet = (condition) => {
        switch (condition.ToUpperInvariant()) {
          case "APPSTORECONNECT":
            return parameters.AppStoreMode;

          case "NODE":
            return !parameters.AppStoreMode;

          default:
            return false;
        }
      };

      // The engine service is added before the configuration loads, and the hosting environment is
      // initialized only after RunInternal finishes.
      EvveVexEngine = _hostingEnvironment.AddEvveVexEngineService();

      LoadEvveVexConfig(conditionMet, _hostingEnvironment);

      // Registered before RegisterEvveVexRepositories and RunInternal so that anything they
      // resolve can find the licence manager.
      DataSourceManager.DependencyResolver.RegisterService<ILicenceManager>(this);

      RegisterEvveVexRepositories(DataSourceManager.DependencyResolver);

      _hostProxy = parameters.Host;
      Name       = parameters.Name;

      // Switch to a logger specific to the hosted application instance.
      Log               = LogManager.GetLogger("Hosted Application: " + Name);
      CanLogDebug       = Log.IsDebugEnabled;

      _isRunning = true;

      try {
        LicenceManager.LoadLicence();

        if (!LicenceManager.GetLicenceInformation().LicenceIsValid)
          Log.Warn("The application does not have a valid EvveVex licence.");

        // Zero or a negative interval disables periodic licence checking.
        if (parameters.LicenceMonitorInterval > TimeSpan.Zero) {
          LicenceManager.CreateLicenceMonitor(parameters.LicenceMonitorInterval, () => Log.Warn("The application does not have a valid EvveVex licence."));
        }

        RunInternal(parameters);

        _hostingEnvironment.Initialize();
      } catch (ThreadAbortException) {
        // The host was stopped.
      } catch (Exception ex) {
        Log.Error("An unhandled error occurred while running the hosted application.", ex);

        // Unfortunately we have no way to dispose of the hosted application. But we need to make a
        // best attempt.
        parameters.Host.Stop(AppDomain.CurrentDomain);
      }
    }

    /// <summary>
    /// When implemented by a derived type this method does the bulk of the work when the application 
    /// is started.
    /// </summary>
    /// <param name="parameters">
    ///   The <see cref="HostedApplicationParameters"/> that were supplied by the host when the application
    ///   was started.
    /// </param>
    protected abstract void RunInternal(HostedApplicationParameters parameters);

    #region [ IHostedApplication – Derived Implementation ]

    /// <summary>
    /// Called when a message is received from the host.
    /// </summary>
    /// <param name="messages">
    ///   The messages that have been sent from the host application.
    /// </param>
    protected virtual void MessageReceived(params string[] messages) { }

    /// <summary>
    /// Called when messages are received from the parent host's front-end process.
    /// </summary>
    /// <param name="messages">
    ///   An array of messages.
    /// </param>
    public void SendMessage(params string[] messages) {
      // Forwarded as is; an empty array still reaches the derived handler.
      MessageReceived(messages);
    }

    /// <summary>
    /// Requests that the hosted application is stopped.
    /// </summary>
    protected void Stop() {
      _hostProxy.Stop(AppDomain.CurrentDomain);
    }

    /// <summary>
    /// Requests that the hosted application is restarted.
    /// </summary>
    protected void Restart() {
      _hostProxy.Restart(AppDomain.CurrentDomain);
    }

    /// <summary>
    /// Configures the application to use default settings.
    /// </summary>
    /// <remarks>
    /// <note type="important">
    ///   Derived types must not connect to any external data sources or services when implementing 
    ///   this method.
    /// </note>
    /// </remarks>
    /// <returns>
    ///   <see langword="true"/> if the application required extra configuration, or
    ///   <see langword="false"/> otherwise.
    /// </returns>
    public bool Configure() {
      return ConfigureInternal();
    }

    /// <summary>
    /// When implemented by a derived class this method is called when the application is being configured 
    /// to use default settings.
    /// </summary>
    /// <remarks>
    /// <note type="important">
    ///   Derived types must not connect to any external data sources or services when implementing 
    ///   this method.
    /// </note>
    /// </remarks>
    /// <returns>
    ///   <see langword="true"/> if the application required extra configuration, or
    ///   <see langword="false"/> otherwise.
    /// </returns>
    protected abstract bool ConfigureInternal();

    #endregion

    #region [ IDisposable Implementation ]

    /// <summary>
    /// When overridden by a derived class, disposes of resources owned by the derived class.
    /// </summary>
    /// <param name="disposing">
    ///   <see langword="true"/> if the application is being disposed intentionally, or 
    ///   <see langword="false"/> if the application is being garbage collected.
    /// </param>
    protected virtual void Dispose(bool disposing) { }

    private bool _isDisposed;
    private readonly CancellationTokenSource _disposing = new CancellationTokenSource();

    private void DisposeInternal(bool disposing) {
      // Guards against double disposal, for example Dispose followed by a finalizer that was not
      // suppressed.
      if (_isDisposed)
        return;

      _isDisposed = true;

      try {
        Log.Info("Application is being disposed.");
        // Cancelled before disposing the source so that token consumers observe cancellation
        // first.
        _disposing.Cancel(false);
        _disposing.Dispose();

        Dispose(disposing);
      } catch (Exception ex) {
        Log.Error("An error occurred while disposing of a hosted application.", ex);
      } finally {
        // Managed resources are released only on explicit disposal; the null check covers a
        // constructor that threw before the licence manager was created.
        if (disposing && LicenceManager != null) {
          LicenceManager.Dispose();
          _dataStore.Dispose();
        }
      }
    }

    /// <inheritdoc />
    public void Dispose() {
      DisposeInternal(true);
      // Suppressing finalization after explicit disposal avoids a second pass from the finalizer
      // thread.
      GC.SuppressFinalize(this);
    }

    ~HostedApplication() {
      DisposeInternal(false);
    }

    #endregion
    #endregion
  }
}
