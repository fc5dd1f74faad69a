/*
 * Tests core pieces directly, in the test process rather than through a running host. These are
 * resolver scopes, the flat and hierarchical file data stores, configuration copying and the job
 * scheduler. The last test covers the response-compressing message handler. Each test gets a fresh
 * temporary folder, which the constructor creates and Dispose deletes recursively. The scheduler
 * test also shares static job state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvveVex.Configuration;
using EvveVex.Http;
using EvveVex.Scheduler;
using Xunit;

namespace EvveVex.Tests {
    /// <summary>
    /// xUnit builds one instance per test, so the folder and its cleanup belong to a single test.
    /// </summary>
    public class CoreTests : IDisposable {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the folder name has no
        /// separators.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "CoreTests-" + Guid.NewGuid().ToString("N"));

        public CoreTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void ScopeFallsBackToParentAndKeepsItsOwnRegistrations() {
            // A scope of the program's resolver stands as the root, so no registration outlives the test.
            var root = DataSourceManager.DependencyResolver.CreateScope();
            // The root scope finds IProtectedData through the program's resolver, but gets null
            // rather than an exception for the unregistered ICloneable.
            Assert.NotNull(root.Resolve<IProtectedData>());
            Assert.Null(root.Resolve<ICloneable>());

            var scope = root.CreateScope();
            scope.Register(typeof(IFormattable), () => 1.5);
            // The registration on root comes after the child scope was made, yet the child still
            // resolves it. So the lookup falls back to the parent at resolve time, not when the
            // scope is created.
            root.RegisterService<ICloneable>(new[] { 1 });
            Assert.NotNull(scope.Resolve<ICloneable>());
            Assert.Equal(1.5, scope.Resolve<IFormattable>());
            // A child's registration stays invisible to its parent.
            Assert.Null(root.Resolve<IFormattable>());

            var calls = 0;
            // Registering the same type again replaces the factory. The factory runs on every
            // Resolve: the first call yields 1 and the second yields 2, so results are not cached.
            scope.Register(typeof(IFormattable), () => ++calls);
            scope.Resolve<IFormattable>();
            Assert.Equal(2, scope.Resolve<IFormattable>());
        }

        [Fact]
        public void DataStoresRoundTripAndRemoveValues() {
            using (var store = new FileSystemDataStore("test", _dir)) {
                // An array goes in and is read back as an IEnumerable of pairs.
                store.SetValue("Apps", "List", new[] { new KeyValuePair<string, int>("a", 1) });
                Assert.Equal(1, store.GetValue<IEnumerable<KeyValuePair<string, int>>>("Apps", "List").Single().Value);
                store.RemoveValue("Apps", "List");
                // After removal, a read gives null rather than throwing.
                Assert.Null(store.GetValue<string[]>("Apps", "List"));
            }

            // The hierarchical store reads the flat file left by the store above, and a removal removes it too.
            new FileSystemDataStore("test", _dir).SetValue("Licence", "Key", "flat");
            // ReadLegacyFlatFiles lets this store read the file written by the flat store. The
            // cache is on, so the null after RemoveValue also shows that the removal clears the
            // cached value.
            var options = new HierarchicalFileSystemDataStoreOptions { Path = _dir, UseInMemoryCache = true, SlidingCacheItemExpiry = TimeSpan.FromMinutes(1), ReadLegacyFlatFiles = true };
            var hierarchical = new HierarchicalFileSystemDataStore("test", options);
            Assert.Equal("flat", hierarchical.GetValue<string>("Licence", "Key"));
            hierarchical.SetValue("Licence", "Key", "new");
            // The hierarchical store writes to a folder named after the category, in a file named
            // after the key plus ".json".
            Assert.True(File.Exists(Path.Combine(_dir, "Licence", "Key.json")));
            hierarchical.RemoveValue("Licence", "Key");
            Assert.Null(hierarchical.GetValue<string>("Licence", "Key"));
        }

        /// <summary>
        /// Wraps the body in a configuration root with a configSections entry that declares the
        /// EvveVex section type, so GetConfiguration can parse it.
        /// </summary>
        private string WriteConfig(string name, string body) {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, "<configuration><configSections><section name=\"EvveVex\" type=\"EvveVex.Configuration.EvveVexConfigurationSection, EvveVex\"/></configSections>" + body + "</configuration>");
            return path;
        }

        [Fact]
        public void CopyConfigurationCopiesEntriesWhoseConditionIsMet() {
            // The source has three data sources: "a" with condition Node, "b" with condition
            // AppStoreConnect, and "c" with no condition.
            var source = DataSourceManager.GetConfiguration(WriteConfig("app.config",
                "<EvveVex><DataSources><DataSource name=\"a\" condition=\"Node\"/><DataSource name=\"b\" condition=\"AppStoreConnect\"/><DataSource name=\"c\"/></DataSources></EvveVex>"));
            // The target starts with an empty DataStores element and a "c" carrying an extra
            // attribute x="old".
            var path = WriteConfig("EvveVex.config", "<EvveVex><DataStores><!-- none --></DataStores><DataSources><DataSource name=\"c\" x=\"old\"/></DataSources></EvveVex>");
            var shared = new SharedConfiguration(DataSourceManager.GetConfiguration(path));
            var results = new List<bool>();
            // The predicate accepts only "Node", so "a" is copied and "b" is skipped. "c" has no
            // condition, so it is copied over the old entry. The first pass reports true for a
            // change; the second reports false, because the target already matches.
            for (var i = 0; i < 2; i++) {
                shared.RunWithWriterLock(ctx => {
                    results.Add(DataSourceManager.CopyConfiguration(source, ctx.Configuration, ConfigurationCopyOptions.All, c => c == "Node"));
                    ctx.SaveChanges(Guid.NewGuid(), "test");
                });
            }

            Assert.Equal(new[] { true, false }, results);
            var saved = File.ReadAllText(path);
            Assert.Contains("name=\"a\"", saved);
            Assert.DoesNotContain("name=\"b\"", saved);
            Assert.DoesNotContain("old", saved);
            Assert.Contains("<DataStores>", saved);
        }

        [Fact]
        public void GetConfigurationWithoutSectionThrows() {
            // Without a path, the test process's own configuration is read, and the test expects a
            // ConfigurationErrorsException.
            Assert.Throws<System.Configuration.ConfigurationErrorsException>(() => DataSourceManager.GetConfiguration());
        }

        /// <summary>
        /// Runs is static and locked, because the scheduler creates the job instances itself and
        /// runs them on its own threads. GetType().Name keeps DisabledJob runs apart from
        /// CountingJob runs.
        /// </summary>
        public class CountingJob : EvveVexScheduledJob {
            internal static readonly List<string> Runs = new List<string>();

            protected override object Execute(IDictionary<string, object> parameters) {
                lock (Runs) {
                    Runs.Add(GetType().Name);
                }
                return null;
            }
        }

        /// <summary>The job of the disabled definition, told apart in the runs.</summary>
        public sealed class DisabledJob : CountingJob { }

        /// <summary>
        /// An enabled definition names CountingJob and a disabled one names DisabledJob, so any run
        /// of a disabled job would show up under its own name.
        /// </summary>
        private static JobDefinition Job(string name, string schedule, bool enabled = true) =>
            new JobDefinition { Name = name, TypeName = (enabled ? typeof(CountingJob) : typeof(DisabledJob)).AssemblyQualifiedName, Schedule = schedule, IsEnabled = enabled };

        private static int Runs(string job) {
            lock (CountingJob.Runs) {
                return CountingJob.Runs.Count(x => x == job);
            }
        }

        [Fact]
        public async Task SchedulerRunsIntervalsAndTriggersButNotDisabledJobs() {
            using (var cts = new CancellationTokenSource()) {
                // The scheduler is tied to cts, so the Cancel in finally stops it, which IsRunning
                // checks at the end.
                await JobScheduler.Start(new DefaultHostingEnvironment(cts.Token), null, cancellationToken: cts.Token);
                try {
                    var triggered = Job("Triggered", null);
                    JobScheduler.AddScheduledJob(triggered);
                    var again = Job("triggered", null);
                    JobScheduler.AddScheduledJob(again);
                    // Names differing only in case give the same ID, so the second add matches the
                    // first definition.
                    Assert.Equal(triggered.ID, again.ID);

                    // A trigger runs a job with no schedule; a disabled job runs neither when triggered nor on its schedule.
                    var disabled = Job("Disabled", "100ms", false);
                    JobScheduler.AddScheduledJob(disabled);
                    // Triggering the disabled job adds no run, and triggering the unscheduled job
                    // adds exactly one, so the count must reach 1.
                    JobScheduler.TriggerJob(disabled.ID, null);
                    JobScheduler.TriggerJob(again.ID, null);
                    HostProcess.WaitFor(() => Runs(nameof(CountingJob)) == 1, TimeSpan.FromSeconds(10));

                    // A timed job runs again and again.
                    JobScheduler.AddScheduledJob(Job("Timed", "100ms"));
                    // The Timed job runs every 100 ms, so at least two of its runs must join the
                    // triggered one. The disabled job had the same interval and still never ran.
                    HostProcess.WaitFor(() => Runs(nameof(CountingJob)) >= 3, TimeSpan.FromSeconds(10));
                    Assert.Equal(0, Runs(nameof(DisabledJob)));
                }
                finally {
                    // Runs is static, so it is cleared to keep its contents from reaching later
                    // tests.
                    cts.Cancel();
                    lock (CountingJob.Runs) {
                        CountingJob.Runs.Clear();
                    }
                }
                Assert.False(JobScheduler.IsRunning);
            }
        }

        /// <summary>
        /// Returns fixed text as StringContent, which carries a text/plain content type.
        /// </summary>
        private sealed class TextHandler : HttpMessageHandler {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage { Content = new StringContent("hello hello hello") });
        }

        /// <summary>
        /// In the first case, deflate has the higher q value and is chosen over gzip. In the
        /// second, "br" alone gets no encoding and the body passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData("deflate;q=0.9, gzip;q=0.5", "deflate")]
        [InlineData("br", null)]
        public async Task ContentEncodingFollowsAcceptEncoding(string accept, string expected) {
            var invoker = new HttpMessageInvoker(new ContentEncodingHandler { InnerHandler = new TextHandler() });
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/");
            request.Headers.TryAddWithoutValidation("Accept-Encoding", accept);
            var response = await invoker.SendAsync(request, CancellationToken.None);

            // SingleOrDefault gives null when no Content-Encoding is set.
            Assert.Equal(expected, response.Content.Headers.ContentEncoding.SingleOrDefault());
            var stream = await response.Content.ReadAsStreamAsync();
            if (expected != null) {
                // The body is raw deflate data. The media type stays text/plain after compression.
                stream = new DeflateStream(stream, CompressionMode.Decompress);
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            }
            Assert.Equal("hello hello hello", new StreamReader(stream).ReadToEnd());
        }
    }
}
