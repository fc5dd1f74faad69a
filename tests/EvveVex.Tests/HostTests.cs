/*
 * Exercises the program's REST API and status hub over HTTP against one HostProcess that xUnit
 * shares across every test in the class through the Host fixture. Because the process is shared,
 * both API tests delete the applications and repositories they create. Requests go through the
 * process's client with relative paths, and JSON bodies are built by Json. WritePackage writes
 * folder-feed packages to disk, and HostedApplicationTests uses it too. Hub pushes are gathered
 * into a StringBuilder while a Listen scope is open, then polled for with HostProcess.WaitFor.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NuGet;
using Xunit;

namespace EvveVex.Tests {
    /// <summary>
    /// The program run as <c>--host</c>: REST API and status hub, as a user or a browser reaches them.
    /// </summary>
    public class HostTests : IClassFixture<HostTests.Host> {
        /// <summary>
        /// xUnit builds this once for the class and disposes it after the last test, so every test
        /// here talks to the same running process.
        /// </summary>
        public sealed class Host : IDisposable {
            public HostProcess Process { get; } = new HostProcess();

            public void Dispose() => Process.Dispose();
        }

        private readonly HostProcess _host;

        public HostTests(Host host) => _host = host.Process;

        /// <summary>Writes a package into <paramref name="folder"/> whose <paramref name="files"/> under lib/net48/ are copies of <paramref name="source"/>.</summary>
        internal static void WritePackage(string folder, string id, string version, string source, params string[] files) {
            // The manifest gets an id, version, authors and description, which PackageBuilder
            // needs before Save succeeds; the description simply repeats the id.
            var builder = new PackageBuilder { Id = id, Version = SemanticVersion.Parse(version), Description = id };
            builder.Authors.Add("Tests");
            foreach (var file in files) {
                // Every target path reuses the one source file, so all entries have identical
                // content. A name with a slash, such as sub/extra.txt, lands in a subfolder of
                // lib/net48.
                builder.Files.Add(new PhysicalPackageFile { SourcePath = source, TargetPath = "lib/net48/" + file });
            }
            Directory.CreateDirectory(folder);
            // The file name follows id.version.nupkg, e.g. Demo.Package.1.2.0.nupkg; an existing
            // file of that name is replaced by File.Create.
            using (var stream = File.Create(Path.Combine(folder, $"{id}.{version}.nupkg"))) {
                builder.Save(stream);
            }
        }

        /// <summary>
        /// JObject.FromObject turns anonymous objects into a JSON object; a value that serializes
        /// to an array or a primitive is rejected by it.
        /// </summary>
        internal static StringContent Json(object value) =>
            new StringContent(JObject.FromObject(value).ToString(), Encoding.UTF8, "application/json");

        private async Task<HttpResponseMessage> Post(string path, object value) => await _host.Client.PostAsync(path, Json(value));

        [Fact]
        public async Task RootRedirectsToTheApplicationsPage() {
            var response = await _host.Client.GetAsync("");
            Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
            // OriginalString keeps the relative Location exactly as sent, e.g. /name/applications,
            // instead of resolving it against the base address.
            Assert.Equal($"/{_host.Name}/applications", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task RepositoriesAreListedCreatedGuardedAndDeleted() {
            var feed = Path.Combine(_host.Folder, "feed");
            // One id at two stable versions and one pre-release, each carrying this test assembly
            // as readme.txt, so the latest-version rules below have something to choose from.
            foreach (var version in new[] { "1.1.0", "1.2.0", "1.3.0-beta" }) {
                WritePackage(feed, "Demo.Package", version, typeof(HostTests).Assembly.Location, "readme.txt");
            }
            var list = JArray.Parse(await _host.Client.GetStringAsync("api/configuration/repositories"));
            Assert.Contains(list, r => (string) r["Name"] == "Local" && (bool) r["IsReadOnly"]);

            // Reusing the name of the read-only Local repository is refused, and so is an empty
            // body.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("api/configuration/repositories", new { Name = "Local", Address = "file:///tmp" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.Client.PostAsync("api/configuration/repositories", new StringContent("", Encoding.UTF8, "application/json"))).StatusCode);
            // The second post of the same name also succeeds, so posting an existing name updates
            // it. Only that second post happens while listening, which ties the RepositoryUpdated
            // push to the update.
            Assert.True((await Post("api/configuration/repositories", new { Name = "Folder", Address = new Uri(feed).AbsoluteUri })).IsSuccessStatusCode);
            var pushes = new StringBuilder();
            using (_host.Listen(pushes)) {
                Assert.True((await Post("api/configuration/repositories", new { Name = "Folder", Address = new Uri(feed).AbsoluteUri })).IsSuccessStatusCode);
                HostProcess.WaitFor(() => HostProcess.Pushed(pushes, "\"Method\":\"RepositoryUpdated\""), TimeSpan.FromSeconds(30));
            }

            // Each package id is listed once, at its latest version: stable unless pre-releases are asked for.
            var packages = JArray.Parse(await _host.Client.GetStringAsync("api/configuration/repositories/Folder/packages"));
            Assert.Equal("1.2.0", (string) Assert.Single(packages)["Version"]);
            packages = JArray.Parse(await _host.Client.GetStringAsync("api/configuration/repositories/Folder/packages?includePreRelease=true"));
            Assert.Equal("1.3.0-beta", (string) Assert.Single(packages)["Version"]);
            // format=xml switches the response to XML, so the name shows up as an element.
            Assert.Contains(">Folder</Name>", await _host.Client.GetStringAsync("api/configuration/repositories/Folder?format=xml"));

            // An application that uses Folder blocks its deletion with a 400 naming the
            // repository; removing the application first lets the repository go.
            Assert.True((await Post("api/configuration/applications", new { Name = "UsesFolder", PackageName = "Demo.Package", PackageVersion = "1.2.0", RepositoryName = "Folder" })).IsSuccessStatusCode);
            var inUse = await _host.Client.DeleteAsync("api/configuration/repositories/Folder");
            Assert.Equal(HttpStatusCode.BadRequest, inUse.StatusCode);
            Assert.Contains("Cannot remove repository 'Folder'", await inUse.Content.ReadAsStringAsync());
            Assert.True((await _host.Client.DeleteAsync("api/configuration/applications/UsesFolder")).IsSuccessStatusCode);
            Assert.True((await _host.Client.DeleteAsync("api/configuration/repositories/Folder")).IsSuccessStatusCode);
            // The quoted form matches Folder only as a whole JSON string value.
            Assert.DoesNotContain("\"Folder\"", await _host.Client.GetStringAsync("api/configuration/repositories"));
        }

        [Fact]
        public async Task ApplicationsAreValidatedStoredCompressedAndPushedThroughTheHub() {
            // Both a missing Name and an unparseable version give 400, so nothing is created and
            // nothing needs cleanup.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("api/configuration/applications", new { PackageName = "X", PackageVersion = "1.0.0" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("api/configuration/applications", new { Name = "Bad", PackageName = "X", PackageVersion = "not-a-version" })).StatusCode);

            var pushes = new StringBuilder();
            using (_host.Listen(pushes)) {
                // The creation answers success; WaitFor then polls up to 30 seconds for both the
                // creation push and a status push for the enabled application.
                Assert.True((await Post("api/configuration/applications", new { Name = "Pushed", PackageName = "Missing.Package", PackageVersion = "1.0.0", RepositoryName = "Local", IsEnabled = true })).IsSuccessStatusCode);
                HostProcess.WaitFor(() => HostProcess.Pushed(pushes, "\"Method\":\"ApplicationCreated\"") && HostProcess.Pushed(pushes, "\"Method\":\"ApplicationStatusUpdate\""), TimeSpan.FromSeconds(30));
            }

            // The lower-case path finds the application created as Pushed, so lookups by name
            // ignore case.
            var request = new HttpRequestMessage(HttpMethod.Get, "api/configuration/applications/pushed");
            request.Headers.AcceptEncoding.ParseAdd("gzip");
            var response = await _host.Client.SendAsync(request);
            Assert.Equal("gzip", response.Content.Headers.ContentEncoding.Single());
            // Content-Encoding has to be exactly gzip; the raw stream is then inflated with
            // GZipStream and parsed as the application.
            using (var gzip = new StreamReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress))) {
                Assert.Equal("Pushed", (string) JObject.Parse(gzip.ReadToEnd())["Name"]);
            }

            // signalr/invoke calls a hub method over plain HTTP. With no arguments
            // GetApplicationStatus returns every application; with a name it returns that one as a
            // single object.
            var all = await _host.Client.PostAsync("signalr/invoke", Json(new { Hub = "StatusHub", Method = "GetApplicationStatus", Args = new object[0] }));
            Assert.Contains("Pushed", await all.Content.ReadAsStringAsync());
            var one = await _host.Client.PostAsync("signalr/invoke", Json(new { Hub = "StatusHub", Method = "GetApplicationStatus", Args = new[] { "Pushed" } }));
            Assert.Equal("Pushed", (string) JObject.Parse(await one.Content.ReadAsStringAsync())["Name"]);

            Assert.True((await _host.Client.DeleteAsync("api/configuration/applications/Pushed")).IsSuccessStatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync("api/configuration/applications/Pushed")).StatusCode);
        }

        [Fact]
        public void HostWaitsForEnterAndStopsOnCtrlC() {
            // This uses its own process rather than the shared fixture, because the test stops it.
            using (var host = new HostProcess("--wait")) {
                Assert.Contains("[BrimeVel EvveVex v", host.Output);
                // Interrupt plays the part of Ctrl+C; the process has to exit within 20 seconds
                // and log its stop line.
                host.Interrupt();
                HostProcess.WaitFor(() => host.HasExited, TimeSpan.FromSeconds(20));
                Assert.Contains("Stopping application host engine.", host.Output);
            }
        }
    }
}
