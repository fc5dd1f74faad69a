using Nancy;
using Nancy.Responses;

namespace EvveVex.ApplicationHost.Modules {

  /// <summary>
  /// Directs traffic to the home/dashboard or AppStore URLs.
  /// </summary>
  public sealed class HomeModule : NancyModule {

    /// <summary>
    /// Creates a new <see cref="HomeModule"/> instance.
    /// </summary>
    public HomeModule() : base("/") {
      // The root URL only redirects and renders no view, so it lands on the App Store when that
      // mode is on and on the applications list otherwise.
      Get["/"] = _ => {
        if (ViewBag.AppStoreMode) {
          return Response.AsRedirect("~/AppStore", RedirectResponse.RedirectType.SeeOther);
        }

        return Response.AsRedirect("~/applications", RedirectResponse.RedirectType.SeeOther);
      };
    }
  }
}
