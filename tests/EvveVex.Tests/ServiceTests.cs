/*
 * Runs the host executable as a child process and checks its service-facing behaviour: start and
 * stop under mono-service, the interactive install and uninstall prompts, and the run with no
 * option. Run and TempFolder are shared helpers. Run feeds scripted answers on stdin and collects
 * stdout. TempFolder gives each test a fresh folder, which the test deletes in a finally block.
 * Tests that need an edited configuration or a fake browser build them inside that folder, so the
 * shared build output is never changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace EvveVex.Tests {
    /// <summary>
    /// The program run as a service under <c>mono-service</c>, its interactive install and uninstall, and the run with no option.
    /// </summary>
    public class ServiceTests {
        private static string ExeFolder => Path.GetDirectoryName(HostProcess.ExePath);

        /// <summary>Runs <paramref name="file"/> with <paramref name="input"/> on stdin; returns its exit code and output.</summary>
        private static (int Code, string Output) Run(string file, string arguments, string input = "", Action<ProcessStartInfo> setup = null) {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            setup?.Invoke(info);
            using (var process = Process.Start(info)) {
                // Closing stdin after writing the scripted answers makes any further prompt read
                // end-of-input instead of waiting forever.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Stdout is drained asynchronously before waiting, so a child that writes a lot
                // cannot block on a full pipe while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                // Allows at most 60 seconds; on timeout the assertion message names the command
                // that hung.
                Assert.True(process.WaitForExit(60000), "Still running: " + file + " " + arguments);
                return (process.ExitCode, output.Result);
            }
        }

        private static string TempFolder() {
            // The name is "s" plus 8 hex digits of a GUID, for example "s3f9a01bc". Because it is
            // only letters and digits, the ServiceStarts test can reuse it as a service name.
            var folder = Path.Combine(Path.GetTempPath(), "s" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task ServiceStartsUnderMonoServiceAndStopsTheEngineOnTerm() {
            var folder = TempFolder();
            var port = HostProcess.FreePort();
            var name = Path.GetFileName(folder);
            var settings = Path.Combine(folder, "settings.json");
            // The settings file points the engine's data folder into the temp folder and gives it
            // a free admin port. It also sets an app store base URL on a second free port.
            File.WriteAllText(settings, JsonConvert.SerializeObject(new Dictionary<string, string> {
                ["applicationHostEngine.appData"] = Path.Combine(folder, "data"),
                ["applicationHostEngine.administrationInterfacePort"] = port.ToString(),
                ["applicationHostEngine.appStoreBaseUrl"] = "http://localhost:" + HostProcess.FreePort()
            }));
            var lockFile = Path.Combine(folder, "service.lock");
            // --no-daemon keeps mono-service in the foreground, so its stdout can be read and
            // WaitForExit works. The -l lock file is where the service's process id is later read
            // from.
            var info = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} -d:{ExeFolder} EvveVex.ApplicationHost.exe --service --name:{name} --settings:{settings}") {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using (var service = Process.Start(info))
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) }) {
                var output = service.StandardOutput.ReadToEndAsync();
                try {
                    HostProcess.WaitFor(() => {
                        // The admin URL is prefixed with the service name. While the host is not
                        // yet listening, .Result throws AggregateException, which is turned into
                        // false so the wait keeps polling.
                        try { return client.GetAsync($"http://localhost:{port}/{name}/api/configuration/applications").Result.IsSuccessStatusCode; }
                        catch (AggregateException) { return false; }
                    }, TimeSpan.FromSeconds(60));
                    // Sends SIGTERM to the process id read from the lock file; Trim drops the
                    // trailing newline.
                    Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                    Assert.True(service.WaitForExit(30000));
                    var text = await output;
                    Assert.Contains("Stopping application host service.", text);
                    Assert.Contains("Stopping application host engine.", text);
                }
                finally {
                    // If an assertion failed before shutdown, the service is killed here so no
                    // process outlives the test.
                    if (!service.HasExited) {
                        service.Kill();
                    }
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void InstallPromptsForANameAndRejectsAnInvalidOne() {
            // The answer contains a space and "!", which breaks the letters-and-numbers rule, so
            // the run exits with code 1.
            var (code, output) = Run("mono", $"\"{HostProcess.ExePath}\" --install", "bad name!\n");
            Assert.Equal(1, code);
            Assert.Contains("Enter a service name (letters and numbers only; 50 characters or fewer)", output);
            Assert.Contains("Service install error: service names can only contain letters and numbers.", output);
        }

        [Fact]
        public void InstallStopsWithItsErrorWhenTheServiceInstallerThrows() {
            // An empty line answers the name prompt and "y" confirms. The asserted output shows
            // the empty answer leads to the name IPEvveVexHost.
            var (code, output) = Run("mono", $"\"{HostProcess.ExePath}\" --install", "\ny\n");
            Assert.Equal(1, code);
            Assert.Contains("Installing service IPEvveVexHost.", output);
            // Mono has no ManagedInstallerClass: the installer throws NotImplementedException.
            Assert.Contains("Service install error: The method or operation is not implemented.", output);
        }

        [Fact]
        public void UninstallNeedsAConfiguredNameAndCancelsOnNo() {
            // Without a configured host identifier, uninstall fails with code 1 before asking
            // anything.
            var (code, output) = Run("mono", $"\"{HostProcess.ExePath}\" --uninstall");
            Assert.Equal(1, code);
            Assert.Contains("Service uninstall error: a service name is required.", output);

            // A copy of the program whose configuration names the installed service, as --install writes it.
            var folder = TempFolder();
            try {
                // Every file of the build output is copied, so the copied config can be edited
                // without affecting other tests.
                foreach (var file in Directory.GetFiles(ExeFolder)) {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
                var config = Path.Combine(folder, "EvveVex.ApplicationHost.exe.config");
                // Inserts the hostIdentifier setting right after the opening appSettings tag. This
                // relies on the config containing that exact tag.
                File.WriteAllText(config, File.ReadAllText(config).Replace("<appSettings>", "<appSettings><add key=\"applicationHostEngine.hostIdentifier\" value=\"Demo\" />"));
                (code, output) = Run("mono", $"\"{Path.Combine(folder, "EvveVex.ApplicationHost.exe")}\" --uninstall", "N\n");
                // Answering "N" cancels the uninstall, and the run still ends with exit code 0.
                Assert.Equal(0, code);
                Assert.Contains("Do you want to uninstall EvveVex service Demo?", output);
                Assert.Contains("Uninstall was cancelled.", output);
            }
            finally {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void NoOptionOpensTheAdminUrlWithTheUrlOpener() {
            var folder = TempFolder();
            try {
                var browser = Path.Combine(folder, "browser.sh");
                var urls = Path.Combine(folder, "urls.txt");
                File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" >> '{urls}'\n");
                Process.Start("chmod", $"+x \"{browser}\"").WaitForExit();
                // Removing DISPLAY and WAYLAND_DISPLAY from the child's environment leaves BROWSER
                // as the opener the test observes.
                var (code, _) = Run("mono", $"\"{HostProcess.ExePath}\"", setup: info => {
                    info.EnvironmentVariables["BROWSER"] = browser;
                    info.EnvironmentVariables.Remove("DISPLAY");
                    info.EnvironmentVariables.Remove("WAYLAND_DISPLAY");
                });
                Assert.Equal(0, code);
                // Waits for the trailing newline, so the script has finished writing even if it
                // runs after the program has exited.
                HostProcess.WaitFor(() => File.Exists(urls) && File.ReadAllText(urls).EndsWith("\n"), TimeSpan.FromSeconds(30));
                Assert.StartsWith("http://localhost:2006/", File.ReadAllText(urls));
            }
            finally {
                Directory.Delete(folder, true);
            }
        }
    }
}
