/*
 * Runs an OAuth authorization-code flow that connects this host to the App Store, as a Nancy
 * module mounted at /AppStore. The root page shows the stored connection and the App Store
 * application in the Connect view. Register sends the browser to the authorization endpoint with
 * an encrypted state tied to the browser's CSRF cookie. The callback checks that state, passes the
 * returned code to AppStoreConnectionInformation.Create and saves the result in a background task,
 * while unregister clears the saved token. A callback only succeeds after a register from the same
 * browser, because the state must decrypt with the client secret and contain that browser's cookie
 * value.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Common.Logging;

using EvveVex.ApplicationHost.Model;

using Microsoft.CSharp.RuntimeBinder;

using Nancy;
using Nancy.Responses;
using Nancy.Security;

namespace EvveVex.ApplicationHost.Modules {
    /// <summary>
    /// Handler module for HTTP requests in the <c>/AppStore</c> path.
    /// </summary>
    public class AppStoreModule : NancyModule {

        /// <summary>
        /// Scopes requested during authorization.
        /// </summary>
        private const string RequestedScopes = "UserInfo AccountDebit DataRead DataWrite";

        /// <summary>
        /// The log.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("App Store Module");


        /// <summary>
        /// Timestamp format used with encrypted timestamps.
        /// </summary>
        private const string StateTimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";


        /// <summary>
        /// Creates a new <see cref="AppStoreModule"/> object.
        /// </summary>
        public AppStoreModule() : base("/AppStore") {

            // Exposes the saved connection and the App Store application, looked up by the
            // template's name, to the Connect view.
            Get["/", runAsync: true] = async (_, ct) => {
                ViewBag.AppStoreConnectionInformation = ApplicationHostUtility.GetAppStoreAccessToken();

                var appStoreApplicationTemplate = ApplicationHostUtility.GetAppStoreApplicationDefinitionTemplate();

                var appStoreApplication = await ApplicationHostUtility.DependencyResolver
                    .Resolve<IApplicationManager>()
                    .GetApplication(appStoreApplicationTemplate.Name)
                    .ConfigureAwait(false);

                ViewBag.AppStoreApplication = appStoreApplication;
                return View["Connect"];
            };



            // Validates the CSRF token first, so a forged cross-site post gets a 403 and never
            // reaches the authorization redirect.
            Post["/auth/register"] = _ => {

                try {
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException) {
                    return Response.AsText("CSRF token not valid.")
                        .WithStatusCode(HttpStatusCode.Forbidden);
                }

                // Determine endpoints.
                var protectedData = DataSourceManager.DependencyResolver.Resolve<IProtectedData>();

                // Builds the query string that is appended to the authorization endpoint URL. Each
                // value is escaped, so the spaces between the requested scopes become %20.
                var url = new StringBuilder("?");

                url.Append("response_type=code");
                url.AppendFormat("&{0}={1}", "client_id", Uri.EscapeDataString(ApplicationHostUtility.AppStoreClientId));
                url.AppendFormat("&{0}={1}", "scope", Uri.EscapeDataString(RequestedScopes));

                // The callback must send this exact redirect URI again when it acquires the token,
                // so both handlers build it the same way from the current request.
                var redirectUrl = Request.Url.SiteBase + Request.Url.BasePath + "/AppStore/auth/callback";
                url.AppendFormat("&{0}={1}", "redirect_uri", Uri.EscapeDataString(redirectUrl));

                // Bind the state to the browser that started the authorization.
                Request.Cookies.TryGetValue(CsrfToken.DEFAULT_CSRF_KEY, out string browserToken);

                // The plain state is the scopes, a pipe and the browser's CSRF cookie value,
                // encrypted with a key decoded from the base64 client secret. If the cookie is
                // missing, browserToken is null and the text ends in a bare pipe, which the
                // callback later rejects.
                var encryptedScopes = protectedData.Encrypt(
                    RequestedScopes + "|" + browserToken, 
                    Convert.FromBase64String(ApplicationHostUtility.AppStoreClientSecret));

                url.AppendFormat("&{0}={1}", "state", Uri.EscapeDataString(encryptedScopes));
                url.Append("&always_authorize=true");

                var appStoreUrl = ApplicationHostUtility.AppStoreAuthEndpointUrl;

                Log.Info("Redirecting user to App Store to perform OAuth authorization for App Store Connect.");

                // A 303 redirect makes the browser follow with a GET to the authorization
                // endpoint.
                return Response.AsRedirect(
                    appStoreUrl.ToString() + url.ToString(),
                    RedirectResponse.RedirectType.SeeOther);
            };


            Get["/auth/callback", runAsync: true] = async (_, ct) => {

                Log.Info("An OAuth callback has been received; starting callback validation.");

                // Errors reported by the App Store in the query string are shown on the
                // ConnectError view before the state is examined.
                var error = Request.Query["error"] as string;
                if (!String.IsNullOrWhiteSpace(error)) {
                    ViewBag.ErrorType = error;
                    ViewBag.ErrorDescription = Request.Query["error_description"] as string;
                    ViewBag.ErrorUri = Request.Query["error_uri"] as string;

                    return View["ConnectError"];
                }

                // stateValid stays false when the state is missing or blank.
                var state = Request.Query["state"] as string;
                var stateValid = false;
                if (!String.IsNullOrWhiteSpace(state)) {
                    var protectedData = DataSourceManager.DependencyResolver
                        .Resolve<IProtectedData>();

                    // Decryption must succeed with the same secret-derived key that register used,
                    // and it must yield a non-null value.
                    if (protectedData.TryDecrypt(
                            state, 
                            Convert.FromBase64String(ApplicationHostUtility.AppStoreClientSecret),
                            out string decrypted) && decrypted != null) {

                        Request.Cookies.TryGetValue(CsrfToken.DEFAULT_CSRF_KEY, out string browserToken);

                        // Example: with cookie value "abc", only the decrypted text "UserInfo
                        // AccountDebit DataRead DataWrite|abc" passes. The match is exact and
                        // case-sensitive, and an empty or missing cookie always fails.
                        stateValid = !String.IsNullOrEmpty(browserToken) &&
                            String.Equals(RequestedScopes + "|" + browserToken, decrypted, StringComparison.Ordinal);
                    }
                    else {
                        stateValid = false;
                    }
                }

                // A rejected state sends the user back to the connect page without an error view.
                if (!stateValid) {
                    Log.Warn("The OAuth callback state value is invalid.  The OAuth login process will not continue.");
                    return Response.AsRedirect("~/AppStore");
                }

                Log.Info("The OAuth callback state is valid.");

                // A valid state without an authorization code also ends the flow.
                var code = Request.Query["code"] as string;
                if (string.IsNullOrWhiteSpace(code)) {
                    Log.Warn("The OAuth callback does not contain an authorization code.  The OAuth login process will not continue.");
                    return Response.AsRedirect("~/AppStore");
                }

                // Declared outside the try block so that the background task below can capture the
                // result.
                AppStoreConnectionInformation appStoreConnectionInformation;

                // Acquire token.
                try {

                    var redirectUrl = Request.Url.SiteBase + Request.Url.BasePath + "/AppStore/auth/callback";

                    appStoreConnectionInformation = await AppStoreConnectionInformation.Create(
                        ApplicationHostUtility.AppStoreClientId,
                        ApplicationHostUtility.AppStoreClientSecret,
                        code,
                        redirectUrl,
                        ApplicationHostUtility.AppStoreTokenEndpointUrl,
                        ApplicationHostUtility.AppStoreUserInfoEndpointUrl,
                        Log,
                        ct).ConfigureAwait(false);  
                }
                catch (OperationCanceledException) {
                    // Raised when ct is cancelled while the connection information is being
                    // acquired.
                    Log.Warn("The OAuth callback request timed out.");
                    return Response.AsRedirect("~/AppStore");
                }
                catch (AppStoreConnectionInformation.ConnectionException ex) {
                    // This catch must stay before the general Exception catch, so the OAuth error
                    // fields carried by the exception reach the view.
                    Log.Warn("An error occurred while obtaining an OAuth access token.", ex);
                    ViewBag.ErrorMessage = ex.Message;
                    ViewBag.ErrorType = ex.ErrorType;
                    ViewBag.ErrorDescription = ex.ErrorDescription;
                    ViewBag.ErrorUri = ex.ErrorUri;
                    return View["ConnectError"];
                }
                catch (Exception ex) {
                    Log.Warn("An error occurred while obtaining an OAuth access token.", ex);
                    ViewBag.ErrorMessage = ex.Message;
                    return View["ConnectError"];
                }

                // Save the access token.  We do this in the background to make sure that the entire 
                // process has completed successfully before saving it.
                DataSourceManager.DependencyResolver.Resolve<IHostingEnvironment>()
                    .RegisterBackgroundTask("Set App Store access token", x => {
                        // Runs on the hosting environment's background task, so the redirect below
                        // is returned without waiting for the save to finish.
                        ApplicationHostUtility.SetAppStoreAccessToken(appStoreConnectionInformation);
                    });

                return Response.AsRedirect("~/AppStore");
            };



            // Requires a valid CSRF token and then clears the saved connection by storing null.
            Post["/auth/unregister"] = _ => {

                try {
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException) {
                    return Response.AsText("CSRF token not valid.")
                        .WithStatusCode(HttpStatusCode.Forbidden);
                }

                ApplicationHostUtility.SetAppStoreAccessToken(null);

                return Response.AsRedirect("~/AppStore");
            };

        }
    }
}
