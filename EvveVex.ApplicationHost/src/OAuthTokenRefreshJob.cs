using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Common.Logging;

using EvveVex.Scheduler;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// Job that refreshes the App Store access token when it expires or is no longer accepted.
  /// </summary>
  public sealed class OAuthTokenRefreshJob : EvveVexScheduledJob {

    /// <summary>
    /// A token that expires within this time is refreshed.
    /// </summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The longest time a check or refresh may take.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Create a job definition for a <see cref="OAuthTokenRefreshJob"/> job.
    /// </summary>
    /// <param name="schedule">
    ///   The execution schedule. Specify <see langword="null"/> to create an unscheduled job.
    /// </param>
    /// <returns>
    ///   The job definition.
    /// </returns>
    internal static JobDefinition GetJobDefinition(string schedule = null) {
      return new JobDefinition() {
        Name = "Refresh App Store Access Token",
        Description = "Refreshes the App Store access token before it expires.",
        TypeName = typeof(OAuthTokenRefreshJob).FullName + ", " + typeof(OAuthTokenRefreshJob).Assembly.GetName().Name,
        IsEnabled = true,
        Schedule = schedule,
        DisableLogging = true
      };
    }

    /// <summary>
    /// Refreshes the stored App Store access token if it expires soon or the App Store no longer
    /// accepts it. Blocks until done; errors are logged.
    /// </summary>
    /// <param name="log">
    ///   The log to write to.
    /// </param>
    /// <returns>
    ///   <see langword="true"/> if the token was refreshed, or <see langword="false"/> otherwise.
    /// </returns>
    internal static bool RefreshAccessToken(ILog log) {
      var connectionInformation = ApplicationHostUtility.GetAppStoreAccessToken();
      if (connectionInformation == null) {
        return false;
      }
      try {
        using (var cts = new CancellationTokenSource(Timeout)) {
          if (connectionInformation.UtcAccessTokenExpiryTime > DateTime.UtcNow + ExpiryMargin &&
              Task.Run(() => connectionInformation.Validate(HttpMethod.Get, ApplicationHostUtility.AppStoreUserInfoEndpointUrl, log, cts.Token)).Result) {
            return false;
          }
          Task.Run(() => connectionInformation.Refresh(ApplicationHostUtility.AppStoreClientId, ApplicationHostUtility.AppStoreClientSecret, ApplicationHostUtility.AppStoreTokenEndpointUrl, cts.Token)).Wait();
        }
        // Storing the token raises the event that passes it on to the App Store application.
        ApplicationHostUtility.SetAppStoreAccessToken(connectionInformation);
        return true;
      }
      catch (Exception e) {
        log.Error("An error occurred while refreshing the App Store access token.", e);
        return false;
      }
    }

    /// <inheritdoc/>
    protected override object Execute(IDictionary<string, object> parameters) {
      return RefreshAccessToken(Log);
    }
  }
}
