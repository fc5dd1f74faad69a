/*
 * Serves the repository pages under /repositories: a list of visible repositories shown with the
 * installed applications, and an edit form. In App Store mode each route redirects to the App
 * Store page instead. The form is filled for an existing repository that is editable, and blank
 * otherwise.
 */
using System.Linq;
using System.Threading.Tasks;
using EvveVex.ApplicationHost.Model;
using Nancy;
using Nancy.Responses;

namespace EvveVex.ApplicationHost.Modules {
  /// <summary>
  /// Application package repository management module.
  /// </summary>
  public class RepositoriesModule : NancyModule {

    private readonly IRepositoryManager _repositoryManager = ApplicationHostUtility.GetService<IRepositoryManager>(true);
    private readonly IApplicationManager _applicationManager = ApplicationHostUtility.GetService<IApplicationManager>(true);

    /// <summary>
    /// Creates a new <see cref="RepositoriesModule"/> instance.
    /// </summary>
    public RepositoriesModule() : base("/repositories") {
      Get["/", runAsync: true] = async (_, cancellationToken) => {
        if (ViewBag.AppStoreMode) {
          return Response.AsRedirect("~/AppStore", RedirectResponse.RedirectType.SeeOther);
        }

        // Hidden repositories are left out of the list.
        var repositories = (await _repositoryManager.GetRepositories().ConfigureAwait(false))
          .Where(x => x.IsVisible)
          .ToArray();

        var applications = await _applicationManager.GetApplications().ConfigureAwait(false);
        // The view model slot holds the repositories, so the applications travel through ViewBag.
        ViewBag.Applications = applications;

        return View["Index", repositories];
      };

      Get["/edit/{name?}", runAsync: true] = async (parameters, cancellationToken) => {
        if (ViewBag.AppStoreMode) {
          return Response.AsRedirect("~/AppStore", RedirectResponse.RedirectType.SeeOther);
        }

        // Show the 'Add' view with a blank form, or populate the form with the repository
        // info.
        ApplicationRepository repository = null;
        // A blank or missing name, or one the manager returns no repository for, leads to the
        // empty form below.
        string repoName = parameters.name;
        if (!string.IsNullOrWhiteSpace(repoName)) {
          repository = await _repositoryManager.GetRepository(repoName)
            .ConfigureAwait(false);
        }

        if (!(repository is null)) {
          // Read-only or hidden repositories cannot be edited, so these requests return to the
          // list.
          if (repository.IsReadOnly || !repository.IsVisible) {
            return Response.AsRedirect("~/repositories", RedirectResponse.RedirectType.SeeOther);
          }

          // Lets the view tell editing an existing repository from adding a new one.
          ViewBag.Edit = true;

          return View["Edit", repository];
        }

        ViewBag.Edit = false;

        // Show a new, empty edit form.
        return View["Edit", new ApplicationRepository()];
      };
    }
  }
}
