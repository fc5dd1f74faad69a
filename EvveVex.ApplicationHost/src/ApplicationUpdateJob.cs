using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Model;
using EvveVex.Model;
using EvveVex.Scheduler;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// Job that checks for updates to Application Host applications.
  /// </summary>
  public sealed class ApplicationUpdateJob : EvveVexScheduledJob {

    /// <summary>
    /// Create a job definition for a <see cref="ApplicationUpdateJob"/> job.
    /// </summary>
    /// <param name="schedule">
    ///   The execution schedule. Specify <see langword="null"/> to create an unscheduled job.
    /// </param>
    /// <returns>
    ///   The job definition.
    /// </returns>
    internal static JobDefinition GetJobDefinition(string schedule = null) {
      return new JobDefinition() {
        Name = "Update Hosted Applications",
        Description = "Downloads and installs updates for hosted applications.",
        TypeName = typeof(ApplicationUpdateJob).FullName + ", " + typeof(ApplicationUpdateJob).Assembly.GetName().Name,
        IsEnabled = true,
        Schedule = schedule
      };
    }

    /// <summary>
    /// Job input parameter.
    /// </summary>
    public const string ForceUpdates = "Force Updates";


    /// <inheritdoc/>
    protected override object Execute(IDictionary<string, object> parameters) {

      int applicationsUpdated = 0;

      // Returns 0 when the engine is stopped, so no work is queued.
      if (!ApplicationHostEngine.EngineIsRunning) {
        return applicationsUpdated;
      }

      try {
        // We need a repository manager and an application manager to continue.
        var repositoryManager = ApplicationHostUtility.GetService<IRepositoryManager>(true);
        if (repositoryManager == null) {
          return applicationsUpdated;
        }
        var applicationManager = ApplicationHostUtility.GetService<IApplicationManager>(true);
        if (applicationManager == null) {
          return applicationsUpdated;
        }


        // The update work runs on a background task, so this method returns before any update
        // happens and its count is always 0.
        DataSourceManager.DependencyResolver.GetHostingEnvironment().RegisterBackgroundTask("Application update job", async ct => {
          // A missing parameter means no forced updates; a present value must convert to a boolean
          // or the task throws.
          var forceUpdates = parameters.TryGetValue(ForceUpdates, out var p) && Convert.ToBoolean(p);

          // Hold an "application" lock for the duration of the job process. This ensures that
          // no applications are started, updated or destroyed while this process is running.
          await ApplicationHostEngine.ApplicationLock.WaitAsync(ct).ConfigureAwait(false);
          try {

            // List the enabled applications.
            var applications = await applicationManager.GetApplications().ConfigureAwait(false);
            foreach (var application in applications) {
              if (!application.IsEnabled) {
                continue;
              }

              // An application that the update stopped is started again, also when the update failed.
              var startApplication = ApplicationHostEngine.IsRunning(application, out _);

              // Update application if required.
              try {
                if (await ApplicationHostEngine.UpdateApplication(application, applicationManager, repositoryManager, ct, forceUpdates).ConfigureAwait(false)) {
                  ++applicationsUpdated;
                  // Only applications still enabled after the update are restarted.
                  startApplication = application.IsEnabled;
                }
              }
              catch (Exception e) {
                // A failure on one application is logged and the loop moves on to the next.
                Log.Error(string.Format(CultureInfo.InvariantCulture, "An error occurred while updating application {0}.", application.Name), e);
              }

              // Start application if required; a failed start is logged and the loop moves on too.
              if (startApplication && !ApplicationHostEngine.IsRunning(application, out _)) {
                try {
                  await ApplicationHostEngine.StartApplication(application, false, ct).ConfigureAwait(false);
                }
                catch (Exception e) {
                  Log.Error(string.Format(CultureInfo.InvariantCulture, "An error occurred while starting application {0}.", application.Name), e);
                }
              }
            }
          }
          finally {
            // Released in finally so a failure or cancellation never leaves the application lock
            // held.
            ApplicationHostEngine.ApplicationLock.Release();
          }
        });
      }
      catch (Exception e) {
        Log.Error("An error occurred while updating applications.", e);
      }

      return applicationsUpdated;
    }

  }
}
