/*
 * Serves the application list and edit pages under /applications using Nancy. Each route first
 * sends the user to the app store when ViewBag.AppStoreMode is set, and otherwise reads from the
 * application and repository services to fill the view model and ViewBag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Model;

using Nancy;

namespace EvveVex.ApplicationHost.Modules {
    /// <summary>
    /// Application management module.
    /// </summary>
    public class ApplicationsModule : NancyModule {

        private readonly IRepositoryManager _repositoryManager = ApplicationHostUtility.GetService<IRepositoryManager>(true);

        private readonly IApplicationManager _applicationManager = ApplicationHostUtility.GetService<IApplicationManager>(true);


        /// <summary>
        /// Create a new <see cref="ApplicationsModule"/> instance.
        /// </summary>
        public ApplicationsModule() : base("/applications") {

            Get["/", true] = async (_, cancellationToken) => {
                // The redirect check runs before any service call, so app store mode never queries
                // applications or repositories.
                if (this.ViewBag.AppStoreMode) {
                    return Response.AsRedirect("~/AppStore");
                }
                var apps = await _applicationManager.GetApplications().ConfigureAwait(false);
                var repos = await _repositoryManager.GetRepositories().ConfigureAwait(false);
                // The Index view gets only whether any repository exists, not the list itself.
                this.ViewBag.HasRepositories = repos.Any();
                return View["Index", apps];
            };

            Get["/edit/{name?}", true] = async (parameters, cancellationToken) => {
                if (this.ViewBag.AppStoreMode) {
                    return Response.AsRedirect("~/AppStore");
                }
                EvveVexApplication model = null;
                string name = parameters.name;
                // A missing or whitespace name skips the lookup, so the page falls through to a
                // blank application for creation.
                if (!string.IsNullOrWhiteSpace(name)) {
                    model = await _applicationManager.GetApplication(name).ConfigureAwait(false);
                }
                // Hidden repositories are filtered out, so they are never offered as choices on
                // the edit form.
                var repos = (await _repositoryManager.GetRepositories().ConfigureAwait(false)).Where(x => x.IsVisible).ToArray();
                this.ViewBag.Repositories = repos;
                if (model != null) {
                    // Read-only applications cannot be edited and go back to the site root.
                    if (model.IsReadOnly) {
                        return Response.AsRedirect("~/");
                    }
                    this.ViewBag.Edit = true;
                    return View["Edit", model];
                }
                else {
                    this.ViewBag.Edit = false;
                    return View["Edit", new EvveVexApplication()];
                }
            };
        }
    }
}
