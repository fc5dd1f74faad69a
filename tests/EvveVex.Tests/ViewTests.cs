/*
 * Checks the HTML of the admin pages served by a running host, reached through HttpClient. The
 * class shares one HostTests.Host fixture and seeds it through the configuration API. It cleans up
 * the application it adds so other tests see the fixture unchanged. The App Store test starts and
 * disposes its own host with the --AppStore option.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace EvveVex.Tests {
    /// <summary>
    /// The admin pages rendered by the running host from their Razor views, with data in their models.
    /// </summary>
    public class ViewTests : IClassFixture<HostTests.Host> {
        private readonly HostProcess _host;

        public ViewTests(HostTests.Host host) => _host = host.Process;

        /// <summary>
        /// Fails the test unless the page answers 200 OK, then returns the body.
        /// </summary>
        private async Task<string> Page(string path) {
            var response = await _host.Client.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task PagesShowTheApplicationsAndRepositoriesWithTheActiveMenuItem() {
            // Even before any data is added, the list links to the form for a new application.
            Assert.Contains("/applications/edit\">", await Page("applications"));

            var feed = Path.Combine(_host.Folder, "pages-feed");
            Directory.CreateDirectory(feed);
            // A local folder serves as the feed, registered by its file URI. The application then
            // names this repository through RepositoryName.
            await _host.Client.PostAsync("api/configuration/repositories", HostTests.Json(new { Name = "PagesFeed", Address = new Uri(feed).AbsoluteUri }));
            await _host.Client.PostAsync("api/configuration/applications", HostTests.Json(new { Name = "PageApp", PackageName = "Page.Package", PackageVersion = "2.0.0", RepositoryName = "PagesFeed" }));

            var applications = await Page("applications");
            Assert.Contains("<td>Page.Package</td>", applications);
            Assert.Contains("<td>PagesFeed</td>", applications);
            Assert.Contains("class=\"active\"", applications);

            var edit = await Page("applications/edit/PageApp");
            Assert.Matches("name=\"Name\" value=\"PageApp\"[^>]*readonly", edit);
            Assert.Contains("value=\"2.0.0\"", edit);
            Assert.DoesNotContain("readonly", await Page("applications/edit"));

            var repositories = await Page("repositories");
            Assert.Contains("PageApp", repositories);
            Assert.Contains(new Uri(feed).AbsoluteUri, repositories);
            Assert.Contains("value=\"PagesFeed\"", await Page("repositories/edit/PagesFeed"));

            // The built-in Local repository cannot be edited; its edit path answers 303 See Other.
            var local = await _host.Client.GetAsync("repositories/edit/Local");
            Assert.Equal(HttpStatusCode.SeeOther, local.StatusCode);
            // Only the application is deleted; the PagesFeed repository stays in the shared host.
            await _host.Client.DeleteAsync("api/configuration/applications/PageApp");
        }

        [Fact]
        public async Task AppStoreModeSendsEveryPageToTheConnectPage() {
            using (var host = new HostProcess("--AppStore")) {
                foreach (var path in new[] { "", "applications", "repositories", "applications/edit" }) {
                    var response = await host.Client.GetAsync(path);
                    // Each page, including the root, answers with a Location header pointing to
                    // the host's AppStore path.
                    Assert.Equal($"/{host.Name}/AppStore", response.Headers.Location.OriginalString);
                }
                // The error callback page must show error, error_description (the "+" decoded to a
                // space) and a link to error_uri.
                var error = await host.Client.GetStringAsync("AppStore/auth/callback?error=access_denied&error_description=No+thanks&error_uri=http://localhost/help");
                Assert.Contains("access_denied", error);
                Assert.Contains("No thanks", error);
                Assert.Contains("href=\"http://localhost/help\"", error);
            }
        }
    }
}
