using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using BrimeVel.Http;
using Newtonsoft.Json.Linq;

namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// Describes a user's App Store connection.
  /// </summary>
  public class AppStoreConnectionInformation {

    private static readonly ILog s_log = LogManager.GetLogger(typeof(AppStoreConnectionInformation));

    /// <summary>
    /// The OAuth2 access token.
    /// </summary>
    public string AccessToken { get; set; }

    /// <summary>
    /// The time when the access token expires.
    /// </summary>
    public DateTime UtcAccessTokenExpiryTime { get; set; }

    /// <summary>
    /// The OAuth2 refresh token.
    /// </summary>
    public string RefreshToken { get; set; }

    /// <summary>
    /// The Management Console user identifier.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// The user's display name.
    /// </summary>
    public string DisplayName { get; set; }


    /// <summary>
    /// Registers a named HTTP client configuration once per process; Refresh creates its client
    /// under this same name.
    /// </summary>
    static AppStoreConnectionInformation() {
      var config = Utility.CreateMessageHandlerConfigurationDelegate(null, null);

      BrimeVel.Http.HttpClientFactory.Default.AddOrUpdateConfiguration(nameof(AppStoreConnectionInformation), builder => {
        config(builder);
        // Request and response logging is hooked up only when the primary handler supports
        // before-send callbacks; other handlers get the base configuration alone.
        if (builder.PrimaryHandler is BeforeSendCallbackClientHandler bsh) {
          bsh.BeforeSend += (args, ct) => {
            if (s_log.IsDebugEnabled) {
              s_log.Debug($"{args.Request.Method} {args.Request.RequestUri}");
            }
            return Task.CompletedTask;
          };

          bsh.ResponseReceived += (args, ct) => {
            // Failed responses are logged as warnings at every level, while successful ones are
            // logged only when debug logging is enabled. A line looks like "401/Unauthorized <uri>
            // 153ms".
            if (!args.Response.IsSuccessStatusCode) {
              s_log.Warn($"{(int) args.Response.StatusCode}/{args.Response.ReasonPhrase} {args.Response.RequestMessage.RequestUri} {Math.Round(args.RequestTime.TotalMilliseconds)}ms");
            }
            else if (s_log.IsDebugEnabled) {
              s_log.Debug($"{(int) args.Response.StatusCode}/{args.Response.ReasonPhrase} {args.Response.RequestMessage.RequestUri} {Math.Round(args.RequestTime.TotalMilliseconds)}ms");
            }
            return Task.CompletedTask;
          };
        }
      });
    }


    /// <summary>
    /// Parses an OAuth token response. It returns false with an error message when the access or
    /// refresh token is missing or blank.
    /// </summary>
    private static bool GetTokenInfo(JObject response, out string accessToken, out string refreshToken, out DateTime utcExpiryTime, out string error, string currentRefreshToken = null) {
      accessToken = null;
      refreshToken = null;
      // The expiry stays at MaxValue when expires_in is absent or not an integer, so the token is
      // then treated as never expiring.
      utcExpiryTime = DateTime.MaxValue;
      error = null;

      accessToken = response.Value<string>("access_token");

      if (string.IsNullOrWhiteSpace(accessToken)) {
        error = "The OAuth server did not return an access token.";
        return false;
      }

      // A refresh may keep the current refresh token and send none.
      refreshToken = response.Value<string>("refresh_token") ?? currentRefreshToken;

      if (string.IsNullOrWhiteSpace(refreshToken)) {
        error = "The OAuth server did not return a refresh token.";
        return false;
      }

      if (int.TryParse(response.Value<string>("expires_in"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int expiresIn)) {
        // For example, expires_in = 3600 gives an expiry one hour after this line runs, not after
        // the server issued the token.
        utcExpiryTime = DateTime.UtcNow.Add(TimeSpan.FromSeconds(expiresIn));
      }

      return true;
    }


    /// <summary>
    /// Creates a new <see cref="AppStoreConnectionInformation"/> object by exchanging an authorization code for an access token.
    /// </summary>
    /// <param name="clientId">
    ///   The OAuth application client identifier.
    /// </param>
    /// <param name="clientSecret">
    ///   The OAuth application client secret.
    /// </param>
    /// <param name="authorizationCode">
    ///   The authorization code.
    /// </param>
    /// <param name="redirectUri">
    ///   The redirect URI.
    /// </param>
    /// <param name="tokenEndpoint">
    ///   The endpoint to use to exchange the authorization code for an access token.
    /// </param>
    /// <param name="userInfoEndpoint">
    ///   The endpoint that the OAuth provider implements to return user information
    ///   about the access token.
    /// </param>
    /// <param name="log">
    ///   The logger to use.
    /// </param>
    /// <param name="ct">
    ///   The request <see cref="CancellationToken"/>.
    /// </param>
    /// <returns>
    ///   A new <see cref="AppStoreConnectionInformation"/> object.
    /// </returns>
    internal static async Task<AppStoreConnectionInformation> Create(
      string clientId,
      string clientSecret,
      string authorizationCode,
      string redirectUri,
      Uri tokenEndpoint,
      Uri userInfoEndpoint,
      ILog log,
      CancellationToken ct) {

      log.Info("Exchanging OAuth authorization code for an access token.");

      // This exchange uses a plain HttpClient, so the logging hooks on the named client do not
      // apply here.
      using var httpClient = new HttpClient();
      using var tokenResponseMessage = await httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(new List<KeyValuePair<string, string>>() {
        new KeyValuePair<string, string>("grant_type", "authorization_code"),
        new KeyValuePair<string, string>("code", authorizationCode),
        new KeyValuePair<string, string>("redirect_uri", redirectUri),
        new KeyValuePair<string, string>("client_id", clientId),
        new KeyValuePair<string, string>("client_secret", clientSecret),
      }), ct).ConfigureAwait(false);

      if (!tokenResponseMessage.IsSuccessStatusCode) {
        var message = string.Format(CultureInfo.CurrentCulture, "The OAuth server returned a non-good HTTP status when exchanging the authorization code for an access token.  The status code was: {0}", (int) tokenResponseMessage.StatusCode);
        // The error body is parsed on a best-effort basis following the OAuth error format (error,
        // error_description, error_uri). Content that is not JSON leaves these fields null, and
        // the HTTP status is still reported in the message.
        var responseContent = await tokenResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
        string errorCode = null;
        string errorDescription = null;
        string errorUri = null;
        try {
          var jErrorResponse = JObject.Parse(responseContent);
          errorCode = jErrorResponse.Value<string>("error");
          errorDescription = jErrorResponse.Value<string>("error_description");
          errorUri = jErrorResponse.Value<string>("error_uri");
        }
        catch { }
        throw new ConnectionException(message, errorCode, errorDescription, errorUri);
      }

      var tokenResponseText = await tokenResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
      // A success status whose body is not JSON makes JObject.Parse throw its own exception, not a
      // ConnectionException.
      if (!GetTokenInfo(JObject.Parse(tokenResponseText), out var accessToken, out var refreshToken, out var utcExpiryTime, out var tokenGetErrorMessage)) {
        throw new ConnectionException("An error occurred while processing an access token grant response: " + tokenGetErrorMessage);
      }

      // User info is requested with the new access token as a Bearer token before anything is
      // returned, so a token that cannot read the profile fails the whole sign-in.
      using var userInfoResponseMessage = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, userInfoEndpoint) {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
      }, ct).ConfigureAwait(false);
      var userInfoResponseText = await userInfoResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

      if (!userInfoResponseMessage.IsSuccessStatusCode) {
        throw new ConnectionException(string.Format(CultureInfo.CurrentCulture, "The OAuth server returned a non-good HTTP status when requesting user information.  The status code was: {0}", (int) userInfoResponseMessage.StatusCode));
      }

      var json = JObject.Parse(userInfoResponseText);
      var userId = json.Value<string>("ApplicationUserId");
      var firstName = json.Value<string>("FirstName");
      var lastName = json.Value<string>("LastName");
      return new AppStoreConnectionInformation() {
        AccessToken = accessToken,
        RefreshToken = refreshToken,
        UserId = userId,
        DisplayName = firstName + " " + lastName,
        UtcAccessTokenExpiryTime = utcExpiryTime
      };
    }


    /// <summary>
    /// Refreshes the OAuth access token.
    /// </summary>
    /// <param name="clientId">
    ///   The OAuth application client identifier.
    /// </param>
    /// <param name="clientSecret">
    ///   The OAuth application client secret.
    /// </param>
    /// <param name="tokenEndpoint">
    ///   The endpoint to use to refresh the access token.
    /// </param>
    /// <param name="ct">
    ///   The task cancellation token.
    /// </param>
    /// <returns>
    ///   A task representing the operation.
    /// </returns>
    internal async Task Refresh(string clientId, string clientSecret, Uri tokenEndpoint, CancellationToken ct) {
      s_log.Info("Refreshing OAuth access token.");

      // The refresh reuses the client secret and sends the stored refresh token. The server may
      // rotate that token, so a new one is stored below; without one the stored one stays.
      var response = await BrimeVel.Http.HttpClientFactory.Default.CreateClient(nameof(AppStoreConnectionInformation)).PostAsync(tokenEndpoint, new FormUrlEncodedContent(new List<KeyValuePair<string, string>>() {
        new KeyValuePair<string, string>("grant_type", "refresh_token"),
        new KeyValuePair<string, string>("refresh_token", RefreshToken),
        new KeyValuePair<string, string>("client_id", clientId),
        new KeyValuePair<string, string>("client_secret", clientSecret),
      }), ct).ConfigureAwait(false);

      if (!response.IsSuccessStatusCode) {
        var message = string.Format(CultureInfo.CurrentCulture, "The OAuth server returned a non-good HTTP status when refreshing an access token.  The status code was: {0}", (int) response.StatusCode);
        var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        string errorCode = null;
        string errorDescription = null;
        string errorUri = null;
        try {
          var jErrorResponse = JObject.Parse(responseContent);
          errorCode = jErrorResponse.Value<string>("error");
          errorDescription = jErrorResponse.Value<string>("error_description");
          errorUri = jErrorResponse.Value<string>("error_uri");
        }
        catch { }
        throw new ConnectionException(message, errorCode, errorDescription, errorUri);
      }

      var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
      if (!GetTokenInfo(JObject.Parse(responseText), out var accessToken, out var refreshToken, out var utcExpiryTime, out var errorMessage, RefreshToken)) {
        throw new ConnectionException("An error occurred while processing an access token refresh response: " + errorMessage);
      }

      // The three fields are assigned only after the whole response has been validated, so a
      // failed refresh leaves the previous tokens untouched.
      AccessToken = accessToken;
      RefreshToken = refreshToken;
      UtcAccessTokenExpiryTime = utcExpiryTime;
    }


    /// <summary>
    /// Validates the current access token.
    /// </summary>
    /// <param name="method">
    ///   The HTTP method to use.
    /// </param>
    /// <param name="endpoint">
    ///   The URI to check
    /// </param>
    /// <param name="log">
    ///   The logger to use.
    /// </param>
    /// <param name="ct">
    ///   The task cancellation token.
    /// </param>
    /// <returns>
    ///   <c>true</c> if the current access token is valid, or
    ///   <c>false</c> otherwise.
    /// </returns>
    internal async Task<bool> Validate(HttpMethod method, Uri endpoint, ILog log, CancellationToken ct) {
      // Any success status counts as valid. Every other status, such as 401, returns false, while
      // network failures throw to the caller.
      using var httpClient = new HttpClient();
      using var response = await httpClient.SendAsync(new HttpRequestMessage(method, endpoint) {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", AccessToken) }
      }, ct).ConfigureAwait(false);
      await response.Content.ReadAsStringAsync().ConfigureAwait(false);
      return response.IsSuccessStatusCode;
    }


    /// <summary>
    /// Describes an error that occurred connecting to an App Store.
    /// </summary>
    public class ConnectionException : ApplicationException {

      /// <summary>
      /// The error type.
      /// </summary>
      public string ErrorType { get; private set; }

      /// <summary>
      /// The error description.
      /// </summary>
      public string ErrorDescription { get; private set; }

      /// <summary>
      /// The error URI provides a link to more information.
      /// </summary>
      public string ErrorUri { get; private set; }

      /// <summary>
      /// CTOR.
      /// </summary>
      /// <param name="message"></param>
      /// <param name="innerException"></param>
      /// <param name="type"></param>
      /// <param name="description"></param>
      /// <param name="uri"></param>
      public ConnectionException(string message, Exception innerException, string type, string description, string uri) : base(message, innerException) {
        this.ErrorType = type;
        this.ErrorDescription = description;
        this.ErrorUri = uri;
      }

      /// <summary>
      /// CTOR.
      /// </summary>
      /// <param name="message"></param>
      /// <param name="type"></param>
      /// <param name="description"></param>
      /// <param name="uri"></param>
      public ConnectionException(string message, string type, string description, string uri) : this(message, null, type, description, uri) { }

      /// <summary>
      /// CTOR.
      /// </summary>
      /// <param name="message"></param>
      /// <param name="innerException"></param>
      public ConnectionException(string message, Exception innerException) : this(message, innerException, null, null, null) { }

      /// <summary>
      /// CTOR.
      /// </summary>
      /// <param name="message"></param>
      public ConnectionException(string message) : this(message, null, null, null) { }


      /// <inheritdoc/>
      public override string ToString() {
        // ToString appends the OAuth error fields so they appear in logs; fields that are null
        // show as empty.
        return base.ToString() + "  Type: " + ErrorType + ", Description: " + ErrorDescription + ", URI: " + this.ErrorUri;
      }
    }
  }
}
