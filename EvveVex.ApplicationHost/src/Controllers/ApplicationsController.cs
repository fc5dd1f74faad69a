using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

using EvveVex.ApplicationHost.Model;
using EvveVex.ApplicationHost.Properties;

using BrimeVel.Http;

using Newtonsoft.Json;

namespace EvveVex.ApplicationHost.Controllers {
    /// <summary>
    /// The API controller for application configuration.
    /// </summary>
    [RoutePrefix("api/configuration/applications")]
    public sealed class ApplicationsController : ApiController {

        // The logger for the controller.
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ApplicationsController));

        // The application manager.
        private readonly IApplicationManager _applicationManager;


        /// <summary>
        /// Creates a new <see cref="ApplicationsController"/> object.
        /// </summary>
        public ApplicationsController() {
            // The manager is resolved per controller instance; a missing registration fails
            // construction, so every request to this controller fails until one is registered.
            _applicationManager = ApplicationHostUtility.DependencyResolver.Resolve<IApplicationManager>();
            if (_applicationManager == null) {
                throw new InvalidOperationException(Resources.ApplicationManagerIsUndefined);
            }
        }


        /// <summary>
        /// Gets all application definitions.
        /// </summary>
        /// <param name="cancellationToken">
        /// A cancellation token.
        /// </param>
        /// <returns>
        /// The result of the action (<c>200</c> and the application definitions on success, <c>204</c> 
        /// on cancellation, or some other status code if an error occurs).
        /// </returns>
        [HttpGet]
        [Route("")]
        [ResponseType(typeof(IEnumerable<EvveVex.ApplicationHost.Model.EvveVexApplication>))]
        public async Task<IHttpActionResult> GetApplications(CancellationToken cancellationToken) {
            try {
                var result = await _applicationManager.GetApplications().ConfigureAwait(false);
                // Checked only after the fetch completes, so a cancelled request still does the
                // lookup but returns 204 instead of a body.
                cancellationToken.ThrowIfCancellationRequested();
                return Ok(result);
            }
            catch (OperationCanceledException) {
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e) {
                // An error occurred.
                Log.Error("An error occurred while retrieving application definitions.", e);
                throw;
            }
        }


        /// <summary>
		/// Gets an application definition.
		/// </summary>
		/// <param name="name">
		/// The name of the application.
		/// </param>
		/// <param name="cancellationToken">
		/// A cancellation token.
		/// </param>
		/// <returns>
		/// The operation result.
		/// </returns>
		[HttpGet]
        [Route("{name}")]
        [ResponseType(typeof(EvveVex.ApplicationHost.Model.EvveVexApplication))]
        public async Task<IHttpActionResult> GetApplication(string name, CancellationToken cancellationToken) {
            try {
                var result = await _applicationManager.GetApplication(name).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (result == null) {
                    return NotFound();
                }
                return Ok(result);
            }
            catch (OperationCanceledException) {
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e) {
                // An error occurred.
                Log.Error("An error occurred while retrieving application definition \"" + name + "\".", e);
                throw;
            }
        }


        /// <summary>
        /// Creates or updates an application definition.
        /// </summary>
        /// <param name="value">
        /// The application.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token.
        /// </param>
        /// <returns>
        /// The operation result.
        /// </returns>
        [HttpPost]
        [Route("")]
        [ModelStateValidation]
        public async Task<IHttpActionResult> CreateOrUpdateApplication(EvveVexApplication value, CancellationToken cancellationToken) {
            try {
                var existing = await _applicationManager.GetApplication(value.Name).ConfigureAwait(false);
                // Only an existing read-only definition blocks the call; a new name is always
                // passed on to be created.
                if (existing?.IsReadOnly == true) {
                    return BadRequest(Resources.ApplicationManager_IsReadOnly);
                }
                // The cancellation token is never checked here, so a cancelled request still
                // writes the definition.
                await _applicationManager.CreateOrUpdateApplication(value).ConfigureAwait(false);
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e) {
                // An error occurred.
                Log.Error("An error occurred while retrieving creating or updating application definition " + value.Name + ".", e);
                throw;
            }
        }


        /// <summary>
        /// Deleteds an application definition.
        /// </summary>
        /// <param name="name">
        /// The name of the application.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token.
        /// </param>
        /// <returns>
        /// The operation result.
        /// </returns>
        [HttpDelete]
        [Route("{name}")]
        public async Task<IHttpActionResult> DeleteApplication(string name, CancellationToken cancellationToken) {
            try {
                var existing = await _applicationManager.GetApplication(name).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (existing == null) {
                    return NotFound();
                }
                // Read-only definitions are reported as a bad request rather than a conflict,
                // matching CreateOrUpdateApplication.
                if (existing.IsReadOnly) {
                    return BadRequest(Resources.ApplicationManager_IsReadOnly);
                }
                await _applicationManager.DeleteApplication(name).ConfigureAwait(false);
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e) {
                // An error occurred.
                Log.Error("An error occurred while retrieving deleting application definition \"" + name + "\".", e);
                throw;
            }
        }


        /// <summary>
        /// Starts an application.
        /// </summary>
        /// <param name="name">
        /// The application name.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token.
        /// </param>
        [HttpPost]
        [Route("{name}/start")]
        public async Task<IHttpActionResult> StartApplication(string name, CancellationToken cancellationToken) {
            try {
                var app = await _applicationManager.GetApplication(name).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (app == null) {
                    return NotFound();
                }
                if (!app.IsEnabled) {
                    return BadRequest(Resources.ApplicationIsDisabled);
                }
                // Already running counts as success, so repeated start requests are idempotent.
                if (app.IsRunning) {
                    return StatusCode(HttpStatusCode.NoContent);
                }
                // The shared engine lock serialises start and stop calls against other engine
                // operations. If the wait is cancelled the lock is not held, so Release must stay
                // in the inner finally only.
                await ApplicationHostEngine.ApplicationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try {
                    await ApplicationHostEngine.StartApplication(app, true, cancellationToken).ConfigureAwait(false);
                }
                finally {
                    ApplicationHostEngine.ApplicationLock.Release();
                }
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (OperationCanceledException) {
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e) {
                // An error occurred.
                Log.Error("An error occurred while starting application \"" + name + "\".", e);
                throw;
            }
        }


        /// <summary>
        /// Stops an application.
        /// </summary>
        /// <param name="name">
        /// The application name.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token.
        /// </param>
        [HttpPost]
        [Route("{name}/stop")]
        public async Task<IHttpActionResult> StopApplication(string name, CancellationToken cancellationToken) {
            try {
                var app = await _applicationManager.GetApplication(name).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (app == null) {
                    return NotFound();
                }
                // Stopping an application that is not running succeeds without taking the lock.
                if (!app.IsRunning) {
                    return StatusCode(HttpStatusCode.NoContent);
                }
                await ApplicationHostEngine.ApplicationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try {
                    await ApplicationHostEngine.StopApplication(app, cancellationToken).ConfigureAwait(false);
                }
                finally {
                    ApplicationHostEngine.ApplicationLock.Release();
                }
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (OperationCanceledException) {
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e) {
                // An error occurred.
                Log.Error("An error occurred while stopping application \"" + name + "\".", e);
                throw;
            }
        }


        /// <summary>
        /// Restarts an application.
        /// </summary>
        /// <param name="name">
        /// The application name.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token.
        /// </param>
        [HttpPost]
        [Route("{name}/restart")]
        public async Task<IHttpActionResult> RestartApplication(string name, CancellationToken cancellationToken, bool update = false) {
            try {
                var app = await _applicationManager.GetApplication(name).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (app == null) {
                    return NotFound();
                }
                if (update) {
                    // Sets the flag on the returned definition object so the restart picks it up;
                    // whether it persists depends on the manager returning a shared instance.
                    app.UpdateOnce = true;
                }
                // Restart is fired without awaiting and without the engine lock, so 204 means the
                // request was accepted, not that the restart finished.
                ApplicationHostEngine.Restart(app, "Restart requested by user");
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (OperationCanceledException) {
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e) {
                // An error occurred.
                Log.Error("An error occurred while stopping application \"" + name + "\".", e);
                throw;
            }
        }
    }
}
