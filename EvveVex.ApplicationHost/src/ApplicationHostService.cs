using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Properties;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// A Windows Service that runs the application host engine.
  /// </summary>
  internal class ApplicationHostService : ServiceBase {

    /// <summary>
    /// The service log.
    /// </summary>
    private static readonly log4net.ILog Log;

    /// <summary>
    /// Indicates if the Data Source Manager should start in App Store mode.
    /// </summary>
    public bool AppStoreMode { get; set; }

    /// <summary>
    /// Windows service shutdown cancellation token source.
    /// </summary>
    private CancellationTokenSource _shutdownSource;

    /// <summary>
    /// Component container.
    /// </summary>
    private System.ComponentModel.IContainer components;


    /// <summary>
    /// Logging must be set up before the logger is fetched, or the logger would be created before
    /// its configuration exists.
    /// </summary>
    static ApplicationHostService() {
      LogUtility.Init(ApplicationHostUtility.LogFilesPath, null);

      Log = log4net.LogManager.GetLogger(typeof(ApplicationHostService));
    }


    /// <summary>
    /// Creates a new <see cref="ApplicationHostService"/> object.
    /// </summary>
    public ApplicationHostService() {
      InitializeComponent();
    }


    /// <summary>
    /// Gets the service instance.
    /// </summary>
    /// <returns></returns>
    private static ServiceController GetServiceInstance() {
      // A throwaway instance is created only to read the service name set in InitializeComponent,
      // so the name lives in one place. The controllers of the other services are released.
      using var server = new ApplicationHostService();
      var services = ServiceController.GetServices();
      var service = services.FirstOrDefault(s => s.ServiceName.Equals(server.ServiceName));
      foreach (var other in services.Where(s => s != service)) {
        other.Dispose();
      }
      return service;
    }


    /// <summary>
    /// Checks if service is installed.
    /// </summary>
    /// <returns></returns>
    internal static bool IsInstalled() {
      using var svc = GetServiceInstance();
      return svc != null;
    }

    /// <summary>
    /// Gets the service status.
    /// </summary>
    /// <returns></returns>
    internal static ServiceControllerStatus GetStatus() {
      using var svc = GetServiceInstance();
      if (svc != null) {
        return svc.Status;
      }
      // An uninstalled service reports Stopped rather than throwing, so callers need not check
      // IsInstalled first.
      return ServiceControllerStatus.Stopped;
    }

    /// <summary>
    /// Starts the service.
    /// </summary>
    internal static void StartService() {
      using var svc = GetServiceInstance();
      if (svc == null) {
        return;
      }
      // Only a fully stopped service is started; a service in a pending state is left alone and
      // this returns at once.
      if (svc.Status == ServiceControllerStatus.Stopped) {
        svc.Start();
        // Blocks with no timeout until the service reports Running.
        svc.WaitForStatus(ServiceControllerStatus.Running);
      }
    }

    /// <summary>
    /// Stops the service.
    /// </summary>
    internal static void StopService() {
      using var svc = GetServiceInstance();
      if (svc == null) {
        return;
      }
      // Only a running service is stopped; paused or pending services are left as they are.
      if (svc.Status == ServiceControllerStatus.Running) {
        svc.Stop();
        svc.WaitForStatus(ServiceControllerStatus.Stopped);
      }
    }

    /// <summary>
    /// Executes when a Start command is sent to the service by the Service Control Manager. 
    /// Specifies actions to take when the service starts.
    /// </summary>
    /// <param name="args">
    ///   Data passed by the start command.
    /// </param>
    protected override void OnStart(string[] args) {
      // The mode flag must be copied before the engine starts, because the engine reads it from
      // the utility class, not from the service.
      Log.Info("Starting application host service.");
      ApplicationHostUtility.AppStoreMode = AppStoreMode;
      // A restart within the same process gets a fresh token source, since a cancelled source
      // cannot be reused.
      _shutdownSource?.Dispose();
      _shutdownSource = new CancellationTokenSource();

      IHostingEnvironment env = new DefaultHostingEnvironment(_shutdownSource.Token);
      DataSourceManager.DependencyResolver.RegisterService(env);
      // The engine starts on a background task so OnStart returns promptly to the Service Control
      // Manager; failures are only logged and do not fail the start command.
      env.RegisterBackgroundTask("Start application host engine", async ct => {
        try {
          await ApplicationHostEngine.Start(ct).ConfigureAwait(false);
        }
        catch (Exception e) {
          Log.Error("An error occurred while starting the application host service.", e);
        }
      });
    }

    /// <summary>
    /// Executes when a Stop command is sent to the service by the Service Control Manager. 
    /// Specifies actions to take when the service stops running.
    /// </summary>
    protected override void OnStop() {
      try {
        Log.Info("Stopping application host service.");
        // Cancelling first signals background tasks to wind down while the engine stop waits up to
        // 10 seconds.
        _shutdownSource?.Cancel();
        ApplicationHostEngine.Stop(TimeSpan.FromSeconds(10));
      }
      catch (OperationCanceledException) {
        Log.Warn("The application host service did not shut down within the grace period (10s).");
      }
      catch (Exception e) {
        Log.Error("An error occurred while stopping the application host service.", e);
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">
    ///   <b>true</b> if managed resources should be disposed; otherwise, <b>false</b>.
    /// </param>
    protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Initializes the service.
    /// </summary>
    private void InitializeComponent() {
      ServiceName = "IPEvveVexHostService";
    }
  }
}
