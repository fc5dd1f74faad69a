/*
 * Serves the package repository settings over HTTP under api/configuration/repositories. It lists
 * them, fetches one by name, creates or updates one, deletes one, and lists a repository's
 * packages. Every action goes through the IRepositoryManager resolved once in the constructor.
 * Cancellation seen after a lookup becomes 204 No Content, while other exceptions are logged and
 * rethrown. Repositories flagged read-only reject both writes and deletes, and a repository cannot
 * be deleted while any application still refers to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

using EvveVex.ApplicationHost.Model;
using EvveVex.ApplicationHost.PackageManagement;

using BrimeVel.Http;

using log4net;

using NuGet;

namespace EvveVex.ApplicationHost.Controllers {
  [SuppressMessage("Design", "CA1062:Validate arguments of public methods")]
  [RoutePrefix("api/configuration/repositories")]
  public sealed class RepositoriesController : ApiController {

    /// <summary>
    /// One logger is shared by all instances, because Web API creates a new controller for each
    /// request.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(RepositoriesController));

    private readonly IRepositoryManager _repo;


    /// <summary>
    /// Resolves the manager from the host-wide resolver and fails construction when it is missing,
    /// so no action needs to check _repo for null.
    /// </summary>
    public RepositoriesController() {
      _repo = ApplicationHostUtility.DependencyResolver.Resolve<IRepositoryManager>();
      if (_repo == null) {
        throw new InvalidOperationException(Properties.Resources.RepositoryManagerIsUndefined);
      }
    }


    [HttpGet]
    [Route("")]
    [ResponseType(typeof(IEnumerable<ApplicationRepository>))]
    public async Task<IHttpActionResult> GetRepositories(System.Threading.CancellationToken cancellationToken) {
      try {
        var repos = await _repo.GetRepositories().ConfigureAwait(false);
        // Checked after the await, so a request cancelled while the lookup ran discards the result
        // and falls into the 204 branch below.
        cancellationToken.ThrowIfCancellationRequested();
        return Ok(repos);
      }
      catch (OperationCanceledException) {
        // A cancelled request gets an empty success status rather than an error, and nothing is
        // logged.
        return this.StatusCode(HttpStatusCode.NoContent);
      }
      catch (Exception e) {
        Log.Error("An error occurred while retrieving repository definitions.", e);
        // The bare throw keeps the original stack trace after logging.
        throw;
      }
    }


    [HttpGet]
    [Route("{name}")]
    [ResponseType(typeof(ApplicationRepository))]
    public async Task<IHttpActionResult> GetRepository(string name, System.Threading.CancellationToken cancellationToken) {
      try {
        var repo = await _repo.GetRepository(name).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // A null result from the manager is the only not-found signal, and it maps to 404.
        if (repo == null) {
          return this.NotFound();
        }
        return Ok(repo);
      }
      catch (OperationCanceledException) {
        return this.StatusCode(HttpStatusCode.NoContent);
      }
      catch (Exception e) {
        Log.Error("An error occurred while retrieving repository definition \"" + name + "\".", e);
        throw;
      }
    }


    [HttpPost]
    [Route("")]
    [ModelStateValidation]
    public async Task<IHttpActionResult> CreateOrUpdateRepository(ApplicationRepository value, System.Threading.CancellationToken cancellationToken) {
      try {
        // A missing entry means the value will be created, so only an existing read-only entry can
        // block the write.
        var existing = await _repo.GetRepository(value.Name).ConfigureAwait(false);
        if (existing != null && existing.IsReadOnly) {
          return BadRequest(Properties.Resources.RepositoryManager_IsReadOnly);
        }
        await _repo.CreateOrUpdateRepository(value).ConfigureAwait(false);
      }
      catch (Exception e) {
        Log.Error("An error occurred while retrieving creating or updating repository definition " + value.Name + ".", e);
        throw;
      }
      // The write returns nothing, so success is reported as 204.
      return StatusCode(HttpStatusCode.NoContent);
    }


    [HttpDelete]
    [Route("{name}")]
    public async Task<IHttpActionResult> DeleteRepository(string name, System.Threading.CancellationToken cancellationToken) {
      try {
        var repo = await _repo.GetRepository(name).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (repo == null) {
          return this.NotFound();
        }
        // The checks run in a fixed order: an unknown name gives 404, a read-only repository gives
        // 400, and a repository in use gives 400.
        if (repo.IsReadOnly) {
          return BadRequest(Properties.Resources.RepositoryManager_IsReadOnly);
        }
        // Loads every application and matches RepositoryName against the stored name ignoring
        // case, so an application naming "Main" blocks deleting "main".
        if ((await ApplicationHostUtility.DependencyResolver.Resolve<IApplicationManager>().GetApplications().ConfigureAwait(false)).Any(x => string.Equals(x.RepositoryName, repo.Name, StringComparison.OrdinalIgnoreCase))) {
          return BadRequest(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RepositoryManager_CannotDeleteInUseRepository, repo.Name));
        }
        await _repo.DeleteRepository(name).ConfigureAwait(false);
        return StatusCode(HttpStatusCode.NoContent);
      }
      catch (OperationCanceledException) {
        return this.StatusCode(HttpStatusCode.NoContent);
      }
      catch (Exception e) {
        Log.Error("An error occurred while retrieving deleting repository definition \"" + name + "\".", e);
        throw;
      }
    }


    [HttpGet]
    [Route("{name}/packages")]
    [ResponseType(typeof(IEnumerable<ApplicationPackage>))]
    public async Task<IHttpActionResult> GetPackages(string name, System.Threading.CancellationToken cancellationToken, bool includePreRelease = false) {
      try {
        var repo = await _repo.GetRepository(name).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (repo == null) {
          return this.NotFound();
        }
        var repoImpl = PackageManagementUtility.GetPackageRepository(repo, null);
        var query = repoImpl.GetPackages();
        // IsAbsoluteLatestVersion picks the newest version of each package, pre-release included;
        // IsLatestVersion picks the newest stable one. A local repository reports every package as
        // latest, so the results are collapsed to the highest version of each package id.
        if (includePreRelease) {
          query = query.Where(x => x.IsAbsoluteLatestVersion);
        }
        else {
          query = query.Where(x => x.IsLatestVersion);
        }
        // The first ToArray runs the repository query before collapsing. The final ToArray makes
        // the whole enumeration happen inside the try, so its failures are logged here instead of
        // surfacing after the action returns.
        return Ok(query.ToArray().AsCollapsed().Select(x => new ApplicationPackage(repo.Name, x)).ToArray());
      }
      catch (OperationCanceledException) {
        return this.StatusCode(HttpStatusCode.NoContent);
      }
      catch (Exception e) {
        Log.Error("An error occurred while retrieving package information from repository \"" + name + "\".", e);
        throw;
      }
    }
  }
}
