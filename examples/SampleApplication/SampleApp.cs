// The sample hosted application: the example for the EvveVex hosting SDK. `dotnet pack` makes it a .nupkg that an
// application host installs from a package repository and runs in an application domain of its own.
using System;
using System.IO;
using System.Threading;

using EvveVex.ApplicationHost;

namespace SampleApplication {

  /// <summary>
  /// Logs, asks the host for its version, reports its status (a warning while it has no valid licence) and logs the
  /// messages the host sends. A file named <c>stop</c> or <c>restart</c> put into its folder makes it ask the host to
  /// stop or restart it; a file named <c>licence.key</c> holds a new licence key.
  /// </summary>
  public class SampleApp : HostedApplication {

    /// <summary>
    /// Looks for requests every second.
    /// </summary>
    private Timer _timer;

    /// <inheritdoc/>
    protected override void RunInternal(HostedApplicationParameters parameters) {
      Log.Info($"Sample application started as {parameters.Name}; host version {SendMessageToHost("host:version")}.");
      Log.Info("App Store access token: " + (SendMessageToHost("appstore:accesstoken") == null ? "refused" : "received"));
      SendMessageToHost("status:Sample running");
      if (!GetApplicationInformation().Licence.LicenceIsValid) {
        SendMessageToHost("status:warning:Sample running without a valid licence");
      }
      _timer = new Timer(_ => CheckRequests(), null, 1000, 1000);
    }

    /// <summary>
    /// Updates the licence, or asks the host to stop or restart the application, when the request file exists, and
    /// deletes the file.
    /// </summary>
    private void CheckRequests() {
      try {
        var key = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licence.key");
        if (File.Exists(key)) {
          var licenceKey = File.ReadAllText(key).Trim();
          File.Delete(key);
          var valid = UpdateLicence(licenceKey).Licence.LicenceIsValid;
          Log.Info("Licence key updated; the licence is " + (valid ? "valid." : "invalid."));
        }
        foreach (var request in new[] { "stop", "restart" }) {
          var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, request);
          if (File.Exists(file)) {
            File.Delete(file);
            Log.Info("Asking the host to " + request + " the application.");
            if (request == "stop") Stop(); else Restart();
          }
        }
      }
      catch (Exception e) {
        // A timer callback must not throw: that would end the host process.
        Log.Error("The request could not be carried out.", e);
      }
    }

    /// <inheritdoc/>
    protected override void MessageReceived(params string[] messages) {
      // Only logged: a reply through SendMessageToHost here would wait for the lock the host holds while it sends.
      Log.Info("Message from the host: " + messages[0]);
    }

    /// <inheritdoc/>
    protected override bool ConfigureInternal() => false;

    /// <inheritdoc/>
    protected override void Dispose(bool disposing) {
      _timer?.Dispose();
      Log.Info("Sample application stopped.");
    }
  }
}
