/*
 * Drives the sample application's full lifecycle: install, start and stop, scheduled and requested
 * updates, rollback, cleanup, messaging and licensing. The shared fixture runs a host whose
 * update, cleanup and status-report jobs fire every 3 seconds, next to an AppStoreProcess serving
 * a feed that holds version 1.0.0. Tests share that fixture, so each one uses its own application,
 * repository and folder names. Three tests start a private HostProcess when they need different
 * settings. Create posts a repository and an enabled application of the same name, and results are
 * observed by polling the API, the application's log file and hub pushes through a 60-second
 * WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvveVex.Tests {
    /// <summary>
    /// The sample application (examples/SampleApplication, packed by its build) installed, run, updated, messaged and
    /// removed by the running program, from folder repositories and from the App Store stand-in's feed.
    /// </summary>
    public class HostedApplicationTests : IClassFixture<HostedApplicationTests.Host> {
        public sealed class Host : IDisposable {
            // The update, cleanup and status report jobs run every few seconds.
            public HostProcess Process { get; } = new HostProcess("", new Dictionary<string, string> {
                ["applicationHostEngine.checkForUpdatesSchedule"] = "3s",
                ["applicationHostEngine.cleanupPackagesSchedule"] = "3s",
                ["applicationHostEngine.reportStatusSchedule"] = "3s"
            });

            public AppStoreProcess Feed { get; }

            /// <summary>
            /// The feed folder is filled with 1.0.0 before AppStoreProcess starts. The user name
            /// and password given here are the ones the cleanup test later sends as repository
            /// credentials.
            /// </summary>
            public Host() => Feed = new AppStoreProcess(Copy("1.0.0", Path.Combine(Process.Folder, "feed")), "--user u --password p --client-id c --client-secret c2VjcmV0");

            /// <summary>
            /// Property initializers run before the constructor body, so Process exists before
            /// Feed; disposal runs in reverse of that order.
            /// </summary>
            public void Dispose() {
                Feed.Dispose();
                Process.Dispose();
            }
        }

        /// <summary>
        /// Every poll in this class shares this limit, twice the one in HostTests, since installs
        /// and 3-second jobs have to finish before a check can pass.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private readonly Host _fixture;
        private readonly HostProcess _host;

        /// <summary>
        /// The fixture is kept as well as its process, because the cleanup test needs Feed's base
        /// address.
        /// </summary>
        public HostedApplicationTests(Host host) => _host = (_fixture = host).Process;

        /// <summary>The sample application's packages, made by its build (a reference of this project).</summary>
        internal static string Packages => Path.Combine(HostProcess.BuildOutput(Path.Combine("examples", "SampleApplication")), "packages");

        /// <summary>Copies the sample package of <paramref name="version"/> into <paramref name="folder"/>.</summary>
        private static string Copy(string version, string folder) {
            Directory.CreateDirectory(folder);
            // Overwrite is allowed, so copying a version that is already in the folder doesn't
            // throw.
            File.Copy(Path.Combine(Packages, $"SampleApplication.{version}.nupkg"), Path.Combine(folder, $"SampleApplication.{version}.nupkg"), true);
            return folder;
        }

        private static void WaitFor(Func<bool> condition) => HostProcess.WaitFor(condition, Timeout);

        private static void Post(HostProcess host, string path, object value = null) {
            // With no value an empty body is sent, as the start, stop and restart actions take
            // none. The status code goes into the failure message.
            var response = host.Client.PostAsync(path, value == null ? new StringContent("") : HostTests.Json(value)).Result;
            Assert.True(response.IsSuccessStatusCode, path + ": " + response.StatusCode);
        }

        /// <summary>Creates a repository for <paramref name="feed"/> (a folder or a URL) and an application using it.</summary>
        private static void Create(HostProcess host, string name, string feed, bool autoUpdate = false, object credentials = null) {
            Post(host, "api/configuration/repositories", new { Name = name, Address = feed.StartsWith("http") ? feed : new Uri(feed).AbsoluteUri, Credentials = credentials });
            Post(host, "api/configuration/applications", Application(name, name, true, autoUpdate));
        }

        /// <summary>
        /// Posting an existing name updates the application, which is how tests below disable it,
        /// re-enable it or switch its package.
        /// </summary>
        private static object Application(string name, string repository, bool enabled, bool autoUpdate = false, string package = "SampleApplication") =>
            new { Name = name, PackageName = package, PackageVersion = "1.0.0", RepositoryName = repository, IsEnabled = enabled, AutoUpdate = autoUpdate };

        private static void Delete(HostProcess host, string name) =>
            Assert.True(host.Client.DeleteAsync("api/configuration/applications/" + name).Result.IsSuccessStatusCode);

        private static JObject Get(HostProcess host, string name) => JObject.Parse(host.Client.GetStringAsync("api/configuration/applications/" + name).Result);

        private static bool IsRunning(HostProcess host, string name) => (bool) Get(host, name)["IsRunning"];

        /// <summary>
        /// Each application lives under data/Applications/&lt;name&gt; of the host folder, with its
        /// log at Logs/&lt;name&gt;.log inside that folder.
        /// </summary>
        private static string AppFolder(HostProcess host, string name) => Path.Combine(host.Folder, "data", "Applications", name);

        private static string LogFile(HostProcess host, string name) => Path.Combine(AppFolder(host, name), "Logs", name + ".log");

        private static string Log(HostProcess host, string name) => File.ReadAllText(LogFile(host, name));

        /// <summary>Waits until the application has logged its <paramref name="count"/>th start and is running.</summary>
        private static void WaitStarted(HostProcess host, string name, int count) => WaitFor(() => File.Exists(LogFile(host, name)) &&
            IsRunning(host, name) && Log(host, name).Split('\n').Count(l => l.Contains("Sample application started as " + name)) == count);

        [Fact]
        public void ApplicationsAreInstalledRunUpdatedControlledAndDeleted() {
            var pushes = new StringBuilder();
            using (_host.Listen(pushes)) {
                Create(_host, "Folder", Copy("1.0.0", Path.Combine(_host.Folder, "folder")));
                WaitStarted(_host, "Folder", 1);
                // The substring needs Name and State adjacent and in that order in the serialized
                // push.
                WaitFor(() => HostProcess.Pushed(pushes, "\"Name\":\"Folder\",\"State\":\"Running\""));
            }

            // Re-posting with IsEnabled false stops the application; posting true again starts it,
            // which logs the second start.
            Post(_host, "api/configuration/applications", Application("Folder", "Folder", false));
            WaitFor(() => !IsRunning(_host, "Folder"));
            Post(_host, "api/configuration/applications", Application("Folder", "Folder", true));
            WaitStarted(_host, "Folder", 2);

            Post(_host, "api/configuration/applications/Folder/stop");
            // This is checked at once, without waiting, so the stop request returns only after the
            // application has stopped.
            Assert.False(IsRunning(_host, "Folder"));
            // Start and then restart each log one more start line, taking the count to 3 and then
            // 4.
            Post(_host, "api/configuration/applications/Folder/start");
            WaitStarted(_host, "Folder", 3);
            Post(_host, "api/configuration/applications/Folder/restart");
            WaitStarted(_host, "Folder", 4);

            Delete(_host, "Folder");
            // The application folder disappears some time after the delete answers, so it is
            // polled.
            WaitFor(() => !Directory.Exists(AppFolder(_host, "Folder")));
            Assert.Equal(HttpStatusCode.NotFound, _host.Client.GetAsync("api/configuration/applications/Folder").Result.StatusCode);
        }

        [Fact]
        public void NewerVersionsAreInstalledByTheScheduledJobAndRestartAndAFailedInstallIsRolledBack() {
            var feed = Copy("1.0.0", Path.Combine(_host.Folder, "updates"));
            // Scheduled updates itself. Restarted shares the repository without AutoUpdate, so it
            // moves to a newer version only when asked.
            Create(_host, "Scheduled", feed, autoUpdate: true);
            Post(_host, "api/configuration/applications", Application("Restarted", "Scheduled", true));
            WaitFor(() => IsRunning(_host, "Scheduled") && IsRunning(_host, "Restarted"));

            // With 1.1.0 in the feed, the 3-second update job upgrades and restarts Scheduled,
            // while Restarted stays at 1.0.0.
            Copy("1.1.0", feed);
            WaitFor(() => (string) Get(_host, "Scheduled")["PackageVersion"] == "1.1.0" && IsRunning(_host, "Scheduled"));
            Assert.Equal("1.0.0", (string) Get(_host, "Restarted")["PackageVersion"]);
            Delete(_host, "Scheduled");
            // update=true makes the restart install the newest feed version for an application
            // without AutoUpdate.
            Post(_host, "api/configuration/applications/Restarted/restart?update=true");
            WaitFor(() => (string) Get(_host, "Restarted")["PackageVersion"] == "1.1.0" && IsRunning(_host, "Restarted"));

            // Version 1.2.0 replaces the application's config, then cannot create its folder "sub" where a file is.
            var folder = AppFolder(_host, "Restarted");
            // The current config is kept to prove that the failed install puts it back.
            var config = File.ReadAllText(Path.Combine(folder, "net48", "SampleApplication.dll.config"));
            File.WriteAllText(Path.Combine(folder, "net48", "sub"), "in the way");
            var broken = Path.Combine(_host.Folder, "broken.config");
            File.WriteAllText(broken, "broken");
            // Both entries of 1.2.0 are copies of broken: one replaces the config, the other needs
            // a folder named sub.
            HostTests.WritePackage(feed, "SampleApplication", "1.2.0", broken, "SampleApplication.dll.config", "sub/extra.txt");
            Post(_host, "api/configuration/applications/Restarted/restart?update=true");
            // The message must match exactly, including its double space and the full path of the
            // blocking file.
            WaitFor(() => _host.Output.Contains($"Application 'Restarted' could not be deployed.  The file '{Path.Combine(folder, "net48", "sub")}' already exists."));
            WaitFor(() => IsRunning(_host, "Restarted"));
            // After the failure the 1.1.0 config is back, the blocking file is untouched and the
            // version still reads 1.1.0.
            Assert.Equal(config, File.ReadAllText(Path.Combine(folder, "net48", "SampleApplication.dll.config")));
            Assert.Equal("in the way", File.ReadAllText(Path.Combine(folder, "net48", "sub")));
            Assert.Equal("1.1.0", (string) Get(_host, "Restarted")["PackageVersion"]);
        }

        [Fact]
        public void UpdatesAreCheckedForAtStartup() {
            var data = Path.Combine(_host.Folder, "startup");
            var feed = Copy("1.0.0", Path.Combine(data, "feed"));
            // One appData folder is shared by two private hosts in turn, so the second one finds
            // the first one's configuration and install.
            var settings = new Dictionary<string, string> { ["applicationHostEngine.appData"] = Path.Combine(data, "data") };
            using (var first = new HostProcess("", settings)) {
                Create(first, "Startup", feed, autoUpdate: true);
                WaitFor(() => IsRunning(first, "Startup"));
            }
            // 1.1.0 appears only after the first host is disposed, so only the second host can
            // pick it up; its settings don't include the 3-second schedules.
            Copy("1.1.0", feed);
            settings["applicationHostEngine.checkForUpdatesOnStartup"] = "true";
            using (var second = new HostProcess("", settings)) {
                WaitFor(() => (string) Get(second, "Startup")["PackageVersion"] == "1.1.0" && IsRunning(second, "Startup"));
            }
        }

        [Fact]
        public void CleanupRemovesUnusedPackagesAndTheStatusReportIsPushed() {
            // A second package id, holding the sample's dll, goes into the same folder the
            // AppStoreProcess serves.
            HostTests.WritePackage(Path.Combine(_host.Folder, "feed"), "Other.Sample", "1.0.0", Path.Combine(Packages, "..", "SampleApplication.dll"), "SampleApplication.dll");
            // The repository points at the feed's cleanup path and uses the user name and password
            // the feed was started with.
            Create(_host, "Kept", _fixture.Feed.BaseUrl + "/cleanup/", credentials: new { UserName = "u", Password = "p" });
            Post(_host, "api/configuration/applications", Application("Dropped", "Kept", true, package: "Other.Sample"));
            WaitFor(() => IsRunning(_host, "Kept") && IsRunning(_host, "Dropped"));
            // Downloaded packages are kept per repository under
            // data/Packages/<repository>/<id>.<version>.
            var packages = Path.Combine(_host.Folder, "data", "Packages", "Kept");
            Assert.True(Directory.Exists(Path.Combine(packages, "Other.Sample.1.0.0")));

            Delete(_host, "Dropped");
            // Once no application uses Other.Sample, the cleanup job removes it, while the package
            // that Kept runs from stays.
            WaitFor(() => !Directory.Exists(Path.Combine(packages, "Other.Sample.1.0.0")));
            Assert.True(Directory.Exists(Path.Combine(packages, "SampleApplication.1.0.0")));

            var pushes = new StringBuilder();
            using (_host.Listen(pushes)) {
                // The runtime status report arrives as its own push, keyed by application name
                // with a start time.
                WaitFor(() => HostProcess.Pushed(pushes, "\"Method\":\"ApplicationRuntimeStatusUpdate\"") && HostProcess.Pushed(pushes, "\"Kept\":{\"UtcStartTime\""));
            }
        }

        [Fact]
        public void MessagesGoBothWaysAndTheApplicationAsksToStopAndRestart() {
            var pushes = new StringBuilder();
            using (_host.Listen(pushes)) {
                Create(_host, "Messages", Copy("1.0.0", Path.Combine(_host.Folder, "messages")));
                // The Warning push is awaited; the Running push from the same listening scope is
                // checked on the next line.
                WaitFor(() => HostProcess.Pushed(pushes, "\"Name\":\"Messages\",\"State\":\"Warning\",\"Message\":\"Sample running without a valid licence\""));
            }
            Assert.Contains("\"Name\":\"Messages\",\"State\":\"Running\",\"Message\":\"Sample running\"", pushes.ToString());
            var log = Log(_host, "Messages");
            // The sample logs the host's assembly version, which is read here from the host
            // executable's file.
            Assert.Contains($"host version {AssemblyName.GetAssemblyName(HostProcess.ExePath).Version}.", log);
            Assert.Contains("App Store access token: refused", log);

            // A file named stop in the application folder makes the sample ask the host to stop
            // it, and the host output gives that reason.
            File.WriteAllText(Path.Combine(AppFolder(_host, "Messages"), "stop"), "");
            WaitFor(() => !IsRunning(_host, "Messages"));
            Assert.Contains("Reason: Shutdown requested by hosted application", _host.Output);
            // The start is the second start; the restart file then leads to a third.
            Post(_host, "api/configuration/applications/Messages/start");
            File.WriteAllText(Path.Combine(AppFolder(_host, "Messages"), "restart"), "");
            WaitStarted(_host, "Messages", 3);
            Assert.Contains("Asking the host to restart the application.", Log(_host, "Messages"));
        }

        [Fact]
        public void CreatingARepositoryDownloadsItsPackages() {
            // This private host downloads on repository creation. No application is created, so
            // the download comes from creating the repository alone.
            using (var host = new HostProcess("", new Dictionary<string, string> { ["applicationHostEngine.downloadRepositoryPackagesOnCreateOrUpdate"] = "true" })) {
                var feed = Copy("1.0.0", Path.Combine(host.Folder, "feed"));
                Post(host, "api/configuration/repositories", new { Name = "Downloaded", Address = new Uri(feed).AbsoluteUri });
                WaitFor(() => File.Exists(Path.Combine(host.Folder, "data", "Packages", "Downloaded", "SampleApplication.1.0.0", "SampleApplication.1.0.0.nupkg")));
            }
        }

        [Fact]
        public void LicenceIsInvalidAnUpdateIsStoredAndRefusedAndEvveVexConfigIsMerged() {
            Create(_host, "Licensed", Copy("1.0.0", Path.Combine(_host.Folder, "licensed")));
            WaitStarted(_host, "Licensed", 1);
            Assert.Contains("The application does not have a valid EvveVex licence.", Log(_host, "Licensed"));
            // The EvveVex.config written into the application folder holds the sample's data store
            // entry and no SampleAppStore text.
            var config = File.ReadAllText(Path.Combine(AppFolder(_host, "Licensed"), "EvveVex.config"));
            Assert.Contains("<DataStore name=\"Sample\" path=\"Data\" />", config);
            Assert.DoesNotContain("SampleAppStore", config);

            // The sample passes the key in its file licence.key to UpdateLicence; the IPSK stand-in refuses every key.
            File.WriteAllText(Path.Combine(AppFolder(_host, "Licensed"), "licence.key"), "NOT-A-KEY");
            WaitFor(() => Log(_host, "Licensed").Contains("Licence key updated; the licence is invalid."));
            // Although the key is refused, some file under the application's Data folder still
            // holds it.
            Assert.Contains(Directory.GetFiles(Path.Combine(AppFolder(_host, "Licensed"), "Data"), "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("NOT-A-KEY"));
        }
    }
}
