/*
 * Runs the built host under mono with --host and a unique name, port, data folder and settings
 * file. It runs inside script, so a pseudo-terminal sits in front of it. Output is gathered into a
 * locked buffer, and the constructor waits for the admin interface to report that it is running.
 * Client targets the host's base URL and does not follow redirects. Signals go through pkill,
 * which matches the host's command line by name. Dispose kills the host and deletes its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EvveVex.Tests {
    /// <summary>
    /// Runs the built EvveVex.ApplicationHost.exe under Mono with <c>--host</c>, a settings file and its own data folder,
    /// inside a pseudo-terminal (<c>script</c>) so that Ctrl+C reaches it as it does from a console.
    /// </summary>
    public sealed class HostProcess : IDisposable {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        /// <summary>
        /// If options contains "--wait", the constructor answers the "Press &lt;Enter&gt;" prompt
        /// with a newline on stdin before waiting for the admin interface.
        /// </summary>
        public HostProcess(string options = "", IDictionary<string, string> settings = null) {
            Port = FreePort();
            // "h" plus 8 hex digits; this one name is used in the command line, the URL path, the
            // temp folder name and the pkill pattern.
            Name = "h" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Folder = Path.Combine(Path.GetTempPath(), Name);
            Directory.CreateDirectory(Folder);
            var all = new Dictionary<string, string> {
                ["applicationHostEngine.appData"] = Path.Combine(Folder, "data"),
                ["applicationHostEngine.administrationInterfacePort"] = Port.ToString(),
                // The App Store address points at this machine, so no run calls out.
                ["applicationHostEngine.appStoreBaseUrl"] = "http://localhost:" + FreePort()
            };
            // Caller settings overwrite the defaults key by key; for example, AppStoreTests
            // replaces appStoreBaseUrl.
            foreach (var setting in settings ?? new Dictionary<string, string>()) {
                all[setting.Key] = setting.Value;
            }
            var settingsFile = Path.Combine(Folder, "settings.json");
            File.WriteAllText(settingsFile, JsonConvert.SerializeObject(all));
            // exec replaces the shell with mono, so the command line pkill sees starts with "mono
            // ", which its ^mono pattern needs.
            var command = $"exec mono '{ExePath}' --host --name:{Name} --settings:'{settingsFile}' {options}";
            // The script flags mean quiet (-q), flush output (-f), return the child's exit code
            // (-e) and run a command (-c). The typescript file goes to /dev/null.
            _process = new Process {
                StartInfo = new ProcessStartInfo("script", $"-qfec \"{command}\" /dev/null") {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = Folder
                }
            };
            _process.OutputDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            _process.Start();
            _process.BeginOutputReadLine();
            // With redirects off, tests can read Location headers. The trailing "/" makes relative
            // paths such as "AppStore" land under the name instead of replacing it.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl + "/") };
            if (options.Contains("--wait")) {
                WaitFor(() => Output.Contains("Press <Enter>"), TimeSpan.FromSeconds(60));
                _process.StandardInput.WriteLine();
            }
            WaitFor(() => Output.Contains("Admin web interface is running"), TimeSpan.FromSeconds(60));
        }

        /// <summary>The built program, beside this test project in the same configuration.</summary>
        public static string ExePath => Path.Combine(BuildOutput("EvveVex.ApplicationHost"), "EvveVex.ApplicationHost.exe");

        /// <summary>The build output (bin/&lt;configuration&gt;/net48) of the repository's <paramref name="projectFolder"/>, in this test project's configuration.</summary>
        internal static string BuildOutput(string projectFolder) {
            // BaseDirectory is taken as bin/<configuration>/net48, so Parent.Name gives the
            // configuration. For example, from .../tests/EvveVex.Tests/bin/Release/net48 the
            // result is <repo>/<projectFolder>/bin/Release/net48, with <repo> the first ancestor
            // holding EvveVex.sln.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var configuration = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "EvveVex.sln"))) {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, projectFolder, "bin", configuration, "net48");
        }

        public int Port { get; }

        public string Name { get; }

        public string Folder { get; }

        public string BaseUrl => $"http://localhost:{Port}/{Name}";

        public HttpClient Client { get; }

        public string Output {
            get { lock (_output) { return _output.ToString(); } }
        }

        public bool HasExited => _process.HasExited;

        /// <summary>Sends Ctrl+C (SIGINT) to the host.</summary>
        public void Interrupt() {
            Signal("INT");
        }

        private void Signal(string signal) {
            // pkill -f matches the full command line. The space after the name in the pattern
            // keeps it from matching a longer name. WaitForExit waits only for pkill, not for the
            // host.
            Process.Start("pkill", $"-{signal} -f \"^mono .*--name:{Name} \"").WaitForExit();
        }

        /// <summary>Collects the status hub's pushes (the lines of its event stream) into <paramref name="pushes"/> until disposed.</summary>
        public IDisposable Listen(StringBuilder pushes) {
            // The timeout is infinite because the event stream stays open. Returning the client
            // lets disposal close the stream, and the reader task then ends through its catch.
            var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var reader = new StreamReader(client.GetStreamAsync(BaseUrl + "/signalr/events").Result);
            Task.Run(() => {
                try {
                    // ReadLine returns null once the stream ends.
                    for (string line; (line = reader.ReadLine()) != null;) {
                        lock (pushes) { pushes.AppendLine(line); }
                    }
                }
                catch (Exception) { /* closed */ }
            });
            return client;
        }

        public static bool Pushed(StringBuilder pushes, string text) {
            lock (pushes) { return pushes.ToString().Contains(text); }
        }

        /// <summary>
        /// Polls every 200 ms. The condition is checked before the clock, so it always runs at
        /// least once, and a true result returns without sleeping.
        /// </summary>
        public static void WaitFor(Func<bool> condition, TimeSpan timeout) {
            var watch = Stopwatch.StartNew();
            while (!condition()) {
                if (watch.Elapsed > timeout) {
                    throw new TimeoutException("Condition not met within " + timeout);
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port. The listener is stopped before returning, so the
        /// caller can bind that port, though nothing holds it in the meantime.
        /// </summary>
        public static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() {
            Client.Dispose();
            if (!_process.HasExited) {
                Signal("KILL");
                _process.WaitForExit(10000);
            }
            // IOException from the delete is ignored, so an undeletable folder does not fail the
            // test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
