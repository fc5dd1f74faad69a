/*
 * Starts the AppStore.exe build under mono on a free loopback port and passes it the base URL, the
 * packages folder and any extra options. Standard output is gathered into a locked buffer that
 * Output reads. The constructor returns only after the process prints "listening on". If that
 * takes over 30 seconds, WaitFor throws a TimeoutException. Dispose kills the process if it is
 * still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace EvveVex.Tests {
    /// <summary>
    /// Runs the App Store stand-in (stubs/AppStore) under Mono on a free port of this machine, serving a folder of packages.
    /// </summary>
    public sealed class AppStoreProcess : IDisposable {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public AppStoreProcess(string packages, string options = "") {
            Port = HostProcess.FreePort();
            var exe = Path.Combine(HostProcess.BuildOutput(Path.Combine("stubs", "AppStore")), "AppStore.exe");
            _process = new Process {
                StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" --url {BaseUrl}/ --packages \"{packages}\" {options}") {
                    UseShellExecute = false, RedirectStandardOutput = true
                }
            };
            // The handler runs on a thread-pool thread, so appends take the same lock that Output
            // takes.
            _process.OutputDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            _process.Start();
            // Reading must begin before the wait below, because otherwise Output stays empty and
            // the wait times out.
            _process.BeginOutputReadLine();
            HostProcess.WaitFor(() => Output.Contains("listening on"), TimeSpan.FromSeconds(30));
        }

        public int Port { get; }

        public string BaseUrl => "http://localhost:" + Port;

        public string Output {
            get { lock (_output) { return _output.ToString(); } }
        }

        public void Dispose() {
            // Only a still-running process is killed, and the wait for it to end is capped at 10
            // seconds.
            if (!_process.HasExited) {
                _process.Kill();
                _process.WaitForExit(10000);
            }
        }
    }
}
