using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Model;

using Microsoft.AspNet.SignalR;

namespace EvveVex.ApplicationHost.Hubs {

    /// <summary>
    /// A SignalR hub for sending application status updates to connected clients.
    /// </summary>
    public class StatusHub : Hub {

        // The current application manager instance.
        private static readonly IApplicationManager ApplicationManager = ApplicationHostUtility.GetService<IApplicationManager>(throwOnNotRegistered: true);

        // Latest status update value per app.
        private static readonly ConcurrentDictionary<string, ApplicationStatusUpdate> LatestUpdate = new ConcurrentDictionary<string, ApplicationStatusUpdate>();



        /// <summary>
        /// Converts a <see cref="EvveVex.ApplicationHost.Model.EvveVexApplication"/> instance to an <see cref="ApplicationStatusUpdate"/> instance.
        /// </summary>
        /// <param name="application">
        /// The application definition.
        /// </param>
        /// <param name="force">
        /// Force a new status to be returned.
        /// </param>
        /// <returns>
        /// The equivalent <see cref="ApplicationStatusUpdate"/> instance.
        /// </returns>
        internal static ApplicationStatusUpdate ToApplicationStatusUpdate(EvveVexApplication application, bool force) {
            // A cached update is returned as is, so a status sent through
            // SendApplicationStatusUpdate (with its own message) is not overwritten by the plain
            // Running/Stopped/Disabled value derived below; pass force to rebuild it.
            if (!force && LatestUpdate.TryGetValue(application.Name, out var existing)) {
                return existing;
            }
            // Running takes precedence over enabled: an application that is running but disabled
            // still reports Running, and only a stopped one reports Disabled.
            var result = new ApplicationStatusUpdate() {
                Name = application.Name,
                State = application.IsRunning 
                    ? ApplicationState.Running 
                    : application.IsEnabled 
                        ? ApplicationState.Stopped
                        : ApplicationState.Disabled,
                Message = application.IsRunning
                    ? "Running"
                    : application.IsEnabled
                        ? "Stopped"
                        : "Disabled"
            };
            // The rebuilt status replaces any cached one, so later non-forced calls return it
            // until the next forced call or pushed update.
            LatestUpdate[application.Name] = result;
            return result;
        }


        /// <summary>
        /// Notifies connected clients of an application status change. 
        /// </summary>
        /// <param name="update">
        /// The update information.
        /// </param>
        internal static void SendApplicationStatusUpdate(ApplicationStatusUpdate update) {
            // The cache is updated before broadcasting so that a client calling
            // GetApplicationStatus right after receiving the push sees the same value.
            LatestUpdate[update.Name] = update;
            // The hub context is looked up on each call because these static methods run outside a
            // hub invocation; the client method name is resolved dynamically, so it must match the
            // name the browser script subscribes to.
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.ApplicationStatusUpdate(update);
        }


        /// <summary>
        /// Notifies connected clients of the latest runtime status.
        /// </summary>
        /// <param name="applications">
        /// The applications.
        /// </param>
        internal static void SendRuntimeStatusUpdate(IEnumerable<EvveVexApplication> applications) {
            // A null sequence sends nothing rather than an empty map, so clients keep their last
            // runtime status.
            if (applications == null) {
                return;
            }
            // Keys are application names; ToDictionary throws if two applications share a name,
            // and then no update is sent at all.
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.ApplicationRuntimeStatusUpdate(applications.ToDictionary(x => x.Name, x => x.RuntimeStatus));
        }
        



        /// <summary>
        /// Notifies connected clients of a change to an application repository.
        /// </summary>
        /// <param name="repository">
        /// The updated application repository.
        /// </param>
        internal static void OnRepositoryCreated(ApplicationRepository repository) {
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.RepositoryCreated(repository);
        }


        /// <summary>
        /// Notifies connected clients of a change to an application repository.
        /// </summary>
        /// <param name="repository">
        /// The updated application repository.
        /// </param>
        internal static void OnRepositoryUpdated(ApplicationRepository repository) {
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.RepositoryUpdated(repository);
        }


        /// <summary>
        /// Notifies connected clients of a change to an application repository.
        /// </summary>
        /// <param name="repository">
        /// The updated application repository.
        /// </param>
        internal static void OnRepositoryDeleted(ApplicationRepository repository) {
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.RepositoryDeleted(repository);
        }

        /// <summary>
        /// Notifies connected clients of an application creation event.
        /// </summary>
        /// <param name="application">
        /// The application.
        /// </param>
        internal static void OnApplicationCreated(EvveVexApplication application) {
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.ApplicationCreated(application);
        }


        /// <summary>
        /// Notifies connected clients of an application update event.
        /// </summary>
        /// <param name="application">
        /// The application.
        /// </param>
        internal static void OnApplicationUpdated(EvveVexApplication application) {
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.ApplicationUpdated(application);
        }


        /// <summary>
        /// Notifies connected clients of an application deletion event.
        /// </summary>
        /// <param name="application">
        /// The application.
        /// </param>
        internal static void OnApplicationDeleted(EvveVexApplication application) {
            GlobalHost.ConnectionManager.GetHubContext<StatusHub>().Clients.All.ApplicationDeleted(application);
        }


        /// <summary>
        /// Retrieves the latest application status.
        /// </summary>
        /// <returns>
        /// An <see cref="ApplicationStatusUpdate"/> instance.
        /// </returns>
        public async Task<IEnumerable<ApplicationStatusUpdate>> GetApplicationStatus() {
            // Statuses come from the per-name cache where one exists, so this can differ from the
            // applications' current flags until a forced refresh or a pushed update.
            return (await ApplicationManager.GetApplications().ConfigureAwait(false)).Select(x => ToApplicationStatusUpdate(x, false)).ToArray();
        }


        /// <summary>
        /// Retrieves the latest application status.
        /// </summary>
        /// <param name="applicationName">
        /// The application name.
        /// </param>
        /// <returns>
        /// An <see cref="ApplicationStatusUpdate"/> instance, or <c>null</c> if the application does not exist.
        /// </returns>
        public async Task<ApplicationStatusUpdate> GetApplicationStatus(string applicationName) {
            var application = await ApplicationManager.GetApplication(applicationName).ConfigureAwait(false);
            // A missing application yields null, not an exception, so clients must check for it.
            return application == null 
                ? null
                : ToApplicationStatusUpdate(application, false);
        }

    }
}
