// Stand-in for the vendor's App Store: OAuth authorize, token and user info endpoints, and a NuGet v2 (OData) feed
// of a folder of .nupkg files (see Feed.cs).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Mono.Options;
using Newtonsoft.Json.Linq;

namespace AppStore {

  /// <summary>
  /// Starts the App Store stand-in and answers its requests until the process ends.
  /// </summary>
  internal static class Program {

    /// <summary>
    /// What an authorization code or a refresh token was issued for.
    /// </summary>
    private class Grant {
      public string RedirectUri;
      public DateTime UtcExpiry;
    }

    private static string s_clientId, s_clientSecret;
    private static int s_expiresIn = 3600;
    private static bool s_keepRefreshTokens;
    private static readonly ConcurrentDictionary<string, Grant> s_codes = new ConcurrentDictionary<string, Grant>();
    private static readonly ConcurrentDictionary<string, Grant> s_refreshTokens = new ConcurrentDictionary<string, Grant>();
    private static readonly ConcurrentDictionary<string, Grant> s_accessTokens = new ConcurrentDictionary<string, Grant>();
    private static Feed s_feed;

    /// <summary>
    /// Entry point.
    /// </summary>
    private static int Main(string[] args) {
      string url = "http://localhost:9300/", packages = ".", user = null, password = null;
      var options = new OptionSet {
        { "url=", "The URL to listen on.", v => url = v },
        { "packages=", "The folder of .nupkg files served by the feed.", v => packages = v },
        { "client-id=", "The OAuth client id.", v => s_clientId = v },
        { "client-secret=", "The OAuth client secret (Base64).", v => s_clientSecret = v },
        { "user=", "The user name the feed requires (basic authentication).", v => user = v },
        { "password=", "The password the feed requires.", v => password = v },
        { "expires-in=", "Access token lifetime in seconds.", v => s_expiresIn = int.Parse(v) },
        { "keep-refresh-tokens", "Answer a refresh with a new access token only; the refresh token stays valid.", v => s_keepRefreshTokens = v != null },
      };
      try {
        if (options.Parse(args).Count > 0 || s_clientId == null || s_clientSecret == null) {
          throw new OptionException("Unknown argument, or --client-id or --client-secret missing.", "");
        }
      }
      catch (Exception e) when (e is OptionException || e is FormatException) {
        Console.Error.WriteLine(e.Message);
        options.WriteOptionDescriptions(Console.Error);
        return 1;
      }
      s_feed = new Feed(Path.GetFullPath(packages), user, password);
      var listener = new HttpListener();
      listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
      listener.Start();
      Console.WriteLine("App Store stand-in listening on " + url + ", serving packages from " + Path.GetFullPath(packages));
      while (true) {
        var context = listener.GetContext();
        Task.Run(() => Handle(context));
      }
    }

    /// <summary>
    /// Routes one request by the end of its path: OAuth endpoints, else the package feed.
    /// </summary>
    private static void Handle(HttpListenerContext context) {
      var request = context.Request;
      var response = context.Response;
      try {
        var path = request.Url.AbsolutePath;
        if (path.EndsWith("/AuthorizationServer/OAuth/Authorize", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "GET") {
          Authorize(request, response);
        }
        else if (path.EndsWith("/AuthorizationServer/OAuth/Token", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST") {
          Token(request, response);
        }
        else if (path.EndsWith("/api/resource/getuserinfo", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "GET") {
          UserInfo(request, response);
        }
        else {
          s_feed.Handle(request, response);
        }
      }
      catch (Exception e) {
        Console.Error.WriteLine(e);
        response.StatusCode = 500;
      }
      Console.WriteLine($"{request.HttpMethod} {request.Url} -> {response.StatusCode}");
      response.Close();
    }

    /// <summary>
    /// Redirects straight back to the redirect URI with a new code and the given state, or with an error when the client is unknown.
    /// </summary>
    private static void Authorize(HttpListenerRequest request, HttpListenerResponse response) {
      var q = request.QueryString;
      var redirectUri = q["redirect_uri"];
      if (string.IsNullOrEmpty(redirectUri) || !Uri.IsWellFormedUriString(redirectUri, UriKind.Absolute)) {
        WriteJson(response, 400, new JObject { ["error"] = "invalid_request", ["error_description"] = "redirect_uri is missing or not absolute." });
        return;
      }
      string query;
      if (q["client_id"] != s_clientId) {
        query = "error=unauthorized_client&error_description=" + Uri.EscapeDataString("Unknown client_id.");
      }
      else if (q["response_type"] != "code") {
        query = "error=unsupported_response_type";
      }
      else {
        var code = NewToken();
        s_codes[code] = new Grant { RedirectUri = redirectUri, UtcExpiry = DateTime.UtcNow.AddMinutes(5) };
        query = "code=" + Uri.EscapeDataString(code);
      }
      if (q["state"] != null) {
        query += "&state=" + Uri.EscapeDataString(q["state"]);
      }
      // The client is sent straight back with a code, with no sign-in or consent step, whereas a
      // real App Store authorization endpoint first has the user sign in.
      response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + query);
    }

    /// <summary>
    /// Exchanges an authorization code or a refresh token for a new access token and refresh token (none for a refresh
    /// with --keep-refresh-tokens).
    /// </summary>
    private static void Token(HttpListenerRequest request, HttpListenerResponse response) {
      string body;
      using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
        body = reader.ReadToEnd();
      }
      var form = HttpUtility.ParseQueryString(body);
      if (form["client_id"] != s_clientId || form["client_secret"] != s_clientSecret) {
        WriteJson(response, 401, new JObject { ["error"] = "invalid_client" });
        return;
      }
      Grant grant;
      switch (form["grant_type"]) {
        case "authorization_code":
          if (form["code"] == null || !s_codes.TryRemove(form["code"], out grant) || grant.UtcExpiry < DateTime.UtcNow || grant.RedirectUri != form["redirect_uri"]) {
            WriteJson(response, 400, new JObject { ["error"] = "invalid_grant" });
            return;
          }
          break;
        case "refresh_token":
          if (form["refresh_token"] == null || !(s_keepRefreshTokens ? s_refreshTokens.TryGetValue(form["refresh_token"], out grant) : s_refreshTokens.TryRemove(form["refresh_token"], out grant))) {
            WriteJson(response, 400, new JObject { ["error"] = "invalid_grant" });
            return;
          }
          break;
        default:
          WriteJson(response, 400, new JObject { ["error"] = "unsupported_grant_type" });
          return;
      }
      var accessToken = NewToken();
      s_accessTokens[accessToken] = new Grant { UtcExpiry = DateTime.UtcNow.AddSeconds(s_expiresIn) };
      var json = new JObject { ["access_token"] = accessToken, ["expires_in"] = s_expiresIn };
      if (!s_keepRefreshTokens || form["grant_type"] != "refresh_token") {
        var refreshToken = NewToken();
        s_refreshTokens[refreshToken] = new Grant();
        json["refresh_token"] = refreshToken;
      }
      WriteJson(response, 200, json);
    }

    /// <summary>
    /// Returns the signed-in user for a valid Bearer access token.
    /// </summary>
    private static void UserInfo(HttpListenerRequest request, HttpListenerResponse response) {
      var auth = request.Headers["Authorization"];
      if (auth == null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
          || !s_accessTokens.TryGetValue(auth.Substring(7).Trim(), out var grant) || grant.UtcExpiry < DateTime.UtcNow) {
        response.AddHeader("WWW-Authenticate", "Bearer error=\"invalid_token\"");
        WriteJson(response, 401, new JObject { ["error"] = "invalid_token" });
        return;
      }
      // Every valid token gets the same fixed user, whereas the real App Store answers with the
      // user the token was issued to.
      WriteJson(response, 200, new JObject { ["ApplicationUserId"] = "appstore-user", ["FirstName"] = "App", ["LastName"] = "Store User" });
    }

    /// <summary>
    /// A new random token (URL-safe Base64 of 32 random bytes).
    /// </summary>
    private static string NewToken() {
      var bytes = new byte[32];
      using (var rng = RandomNumberGenerator.Create()) {
        rng.GetBytes(bytes);
      }
      return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Writes a JSON response.
    /// </summary>
    private static void WriteJson(HttpListenerResponse response, int status, JObject json) {
      Feed.Write(response, status, "application/json; charset=utf-8", json.ToString());
    }
  }
}
