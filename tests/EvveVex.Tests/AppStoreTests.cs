using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvveVex.Tests {
    /// <summary>
    /// App Store mode (job 17) through the running program: the /AppStore page, OAuth register, callback and unregister
    /// against the App Store stand-in, the token refresh job and the App Store Connect application.
    /// </summary>
    public class AppStoreTests {
        private const string ClientId = "test-client", Secret = "c3RhbmQtaW4gc2VjcmV0"; // Base64 of "stand-in secret"
        private static readonly TimeSpan Minute = TimeSpan.FromSeconds(60);

        private static AppStoreProcess Store(int expiresIn = 3600, string options = "") =>
            new AppStoreProcess(HostedApplicationTests.Packages, $"--client-id {ClientId} --client-secret {Secret} --expires-in {expiresIn} {options}");

        private static HostProcess Host(AppStoreProcess store) => new HostProcess("--AppStore", new Dictionary<string, string> {
            ["applicationHostEngine.appStoreBaseUrl"] = store.BaseUrl,
            ["applicationHostEngine.appStoreClientId"] = ClientId,
            ["applicationHostEngine.appStoreClientSecret"] = Secret,
            ["applicationHostEngine.appStorePackageName"] = "SampleApplication"
        });

        private static string Page(HostProcess host) => host.Client.GetStringAsync("AppStore").Result;

        /// <summary>Posts one of the page's forms, with or without its CSRF field.</summary>
        private static Task<HttpResponseMessage> Post(HostProcess host, string path, bool csrf = true) {
            var fields = new Dictionary<string, string>();
            if (csrf) {
                fields["NCSRF"] = Regex.Match(Page(host), "name=\"NCSRF\" value=\"([^\"]+)\"").Groups[1].Value;
            }
            return host.Client.PostAsync("AppStore/auth/" + path, new FormUrlEncodedContent(fields));
        }

        /// <summary>Registers as a browser would: the form, the stand-in's authorize URL, the callback; waits for the link.</summary>
        private static async Task Link(HostProcess host, AppStoreProcess store) {
            var authorize = (await Post(host, "register")).Headers.Location;
            Assert.StartsWith(store.BaseUrl + "/AuthorizationServer/OAuth/Authorize?response_type=code&client_id=" + ClientId, authorize.AbsoluteUri);
            var callback = (await host.Client.GetAsync(authorize)).Headers.Location;
            Assert.Equal($"/{host.Name}/AppStore", (await host.Client.GetAsync(callback)).Headers.Location.OriginalString);
            HostProcess.WaitFor(() => Page(host).Contains("<b>App Store User</b>"), Minute);
        }

        private static int Told(HostProcess host) => Regex.Matches(host.Output, "Message from the host: appstore:accesstoken").Count;

        [Fact]
        public async Task RegisterLinksTheAccountAndRunsAppStoreConnectWithTheToken() {
            using (var store = Store())
            using (var host = Host(store)) {
                await Link(host, store);
                // Started with a token that is still valid, the application asks the host for it.
                HostProcess.WaitFor(() => Page(host).Contains(">Running<") && host.Output.Contains("App Store access token: received"), Minute);
                var app = JArray.Parse(await host.Client.GetStringAsync("api/configuration/applications")).Single();
                Assert.Equal("App Store Connect", (string) app["Name"]);
                Assert.True((bool) app["IsAppStoreApplication"] && (bool) app["IsEnabled"]);
            }
        }

        [Fact]
        public async Task FormsWithoutTheCsrfFieldAndBadCallbacksAreRefused() {
            using (var store = Store())
            using (var host = Host(store)) {
                Assert.Contains("The application is not installed", Page(host));
                Assert.Equal(HttpStatusCode.Forbidden, (await Post(host, "register", false)).StatusCode);
                var wrongState = await host.Client.GetAsync("AppStore/auth/callback?code=x&state=wrong");
                Assert.Equal($"/{host.Name}/AppStore", wrongState.Headers.Location.OriginalString);

                // A valid state with a code the App Store does not know: the token request fails with invalid_grant.
                var callback = (await host.Client.GetAsync((await Post(host, "register")).Headers.Location)).Headers.Location.AbsoluteUri;
                var refused = await host.Client.GetStringAsync(Regex.Replace(callback, "code=[^&]+", "code=unknown"));
                Assert.Contains("<td>invalid_grant</td>", refused);
                Assert.Contains("not linked", Page(host));
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("--keep-refresh-tokens")] // the App Store answers a refresh without a new refresh token
        public async Task TheRefreshJobRenewsAnExpiringTokenAndTellsTheApplication(string storeOptions) {
            using (var store = Store(60, storeOptions))
            using (var host = Host(store)) {
                await Link(host, store);
                HostProcess.WaitFor(() => Told(host) > 0, Minute);
                var told = Told(host);
                var expiry = Regex.Match(Page(host), "expires ([^<]+)").Groups[1].Value;
                // The job runs every 30 seconds and refreshes a token that expires within five minutes.
                HostProcess.WaitFor(() => !Page(host).Contains(expiry) && Told(host) > told, TimeSpan.FromSeconds(90));
            }
        }

        [Fact]
        public async Task UnregisterRemovesTheTokenAndDisablesAppStoreConnect() {
            using (var store = Store())
            using (var host = Host(store)) {
                await Link(host, store);
                HostProcess.WaitFor(() => Page(host).Contains(">Running<"), Minute);
                var response = await Post(host, "unregister");
                Assert.Equal($"/{host.Name}/AppStore", response.Headers.Location.OriginalString);
                HostProcess.WaitFor(() => Page(host).Contains(">Disabled<"), Minute);
                Assert.Contains("not linked to an App Store account", Page(host));
                Assert.False((bool) JArray.Parse(await host.Client.GetStringAsync("api/configuration/applications"))[0]["IsEnabled"]);
            }
        }
    }
}
