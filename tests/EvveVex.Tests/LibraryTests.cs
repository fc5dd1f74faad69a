/*
 * Unit tests run in-process, without a host, for the pipeline message header, the HTTP helper
 * library and the common utility library. RawMessageHeader is checked for round trips through
 * bytes and streams, and for its length guards. The HTTP tests start a short-lived HttpListener on
 * a free loopback port, which shows which requests actually reach the network. The common tests
 * cover ISO culture formatting, date and time-span parsing, wildcards, encryption, compression,
 * writer proxies and loading the assemblies in a folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using BrimeVel.Common.Diagnostics;
using BrimeVel.Common.Linq;
using BrimeVel.Common.Security;
using BrimeVel.Common.Utilities;
using BrimeVel.Http;
using EvveVex.Pipelines;
using Xunit;

namespace EvveVex.Tests {
    public class PipelinesTests {
        [Fact]
        public async Task HeaderRoundTripsThroughBytesAndStream() {
            var header = new RawMessageHeader(Guid.NewGuid(), RawMessageDirection.Response, 0x0102);
            // The content length has to be set before CopyTo, which refuses a header without one.
            header.SetContentLength(42);
            // Two bytes of padding come before the header to check CopyTo's offset and that
            // FromBytes reads only header bytes.
            var bytes = new byte[header.Length + 2];
            header.CopyTo(bytes, 2);
            var parsed = RawMessageHeader.FromBytes(bytes.Skip(2).ToArray());
            Assert.Equal(header.MessageId, parsed.MessageId);
            Assert.Equal(RawMessageDirection.Response, parsed.Direction);
            Assert.Equal(0x0102, parsed.MessageType);
            // The stream is limited to 23 bytes from offset 2, which is enough for a whole header:
            // 22 bytes give null below, while 23 parse.
            var read = await RawMessageHeader.FromStreamAsync(new MemoryStream(bytes, 2, 23), CancellationToken.None);
            Assert.Equal(new int?(42), read.ContentLength);
        }

        [Fact]
        public async Task ShortInputGivesNoHeader() {
            Assert.Null(RawMessageHeader.FromBytes(new byte[22]));
            Assert.Null(await RawMessageHeader.FromStreamAsync(new MemoryStream(new byte[10]), CancellationToken.None));
        }

        [Fact]
        public void ContentLengthIsSetOnceAndNeededToWrite() {
            // A header parsed from bytes cannot have its content length set again; a newly built
            // header has none, so CopyTo throws.
            Assert.Throws<InvalidOperationException>(() => RawMessageHeader.FromBytes(new byte[23]).SetContentLength(1));
            var header = new RawMessageHeader(Guid.NewGuid(), RawMessageDirection.Request, 1);
            Assert.Throws<InvalidOperationException>(() => header.CopyTo(new byte[23]));
        }
    }

    public class HttpLibraryTests {
        // Serves "ok" on a free loopback port and records each request path.
        private static HttpListener Serve(List<string> seen, out string url) {
            // FreePort supplies the port; the trailing slash is required because HttpListener
            // prefixes must end in one.
            url = $"http://127.0.0.1:{HostProcess.FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The accept loop runs in the background until GetContextAsync throws, which ends the
            // task quietly.
            Task.Run(async () => {
                try {
                    while (true) {
                        var context = await listener.GetContextAsync();
                        // seen is locked because this loop adds to it while the test thread reads
                        // it.
                        lock (seen) seen.Add(context.Request.RawUrl);
                        var body = Encoding.UTF8.GetBytes("ok");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // the listener was closed
            });
            return listener;
        }

        [Fact]
        public void RequestUriIsEscapedAndItsLengthGuarded() {
            // Arguments are escaped before formatting, so their space and slash become %20 and
            // %2F, while the template's own slash and ? stay.
            Assert.Equal("api/a%20b%2Fc?q=5", Utility.GetRequestUri("api/{0}?q={1}", "a b/c", 5));
            var client = new HttpClient { BaseAddress = new Uri("http://localhost/") };
            // Length counts the whole URI: the 17-character base plus abc is 20, under 30, while
            // the base plus twenty a's is 37, over.
            client.ThrowOnMaximumUriLengthExceeded("abc", 30);
            var e = Assert.Throws<UriFormatException>(() => client.ThrowOnMaximumUriLengthExceeded(new string('a', 20), 30));
            Assert.StartsWith("The Request URI is longer than the maximum allowed length of 30.", e.Message);
        }

        [Fact]
        public async Task FactoryBuildsOneHandlerPerNameAndAwaitsCallbacksInOrder() {
            var seen = new List<string>();
            var log = new List<string>();
            var builds = 0;
            // The configuration delegate runs once per name. The three clients share the one built
            // handler, and disposing one client leaves the others working.
            var factory = new BrimeVel.Http.HttpClientFactory();
            // configure installs a BeforeSendCallbackClientHandler as PrimaryHandler, which the
            // cast below depends on.
            var configure = Utility.CreateMessageHandlerConfigurationDelegate();
            factory.AddOrUpdateConfiguration("x", b => {
                builds++;
                configure(b);
                var handler = (BeforeSendCallbackClientHandler) b.PrimaryHandler;
                Assert.True(handler.UseProxy && handler.Proxy == null); // no proxy function: the system proxy settings
                // The first callback waits 50 ms, yet second is logged after it, so BeforeSend
                // callbacks are awaited one by one in the order added.
                handler.BeforeSend += async (a, ct) => { await Task.Delay(50); log.Add("first " + a.Request.Method); };
                handler.BeforeSend += (a, ct) => { log.Add("second"); return Task.CompletedTask; };
                handler.ResponseReceived += (a, ct) => {
                    log.Add($"{(int) a.Response.StatusCode} {a.Response.RequestMessage.RequestUri.AbsolutePath} {a.RequestTime > TimeSpan.Zero}");
                    return Task.CompletedTask;
                };
            });
            using (Serve(seen, out var url)) {
                Assert.Equal("ok", await factory.CreateClient("x").GetStringAsync(url + "a"));
                using (var client = factory.CreateClient("x")) { await client.GetStringAsync(url + "b"); }
                await factory.CreateClient("x").GetStringAsync(url + "c");
                Assert.Equal(1, builds);
                // Each request adds three entries; only the first request's entries are compared
                // here.
                Assert.Equal(new[] { "first GET", "second", "200 /a True" }, log.Take(3));
                Assert.Equal(new[] { "/a", "/b", "/c" }, seen);
                // Replacing the configuration rebuilds the handler once. The new handler has no
                // callbacks, so the log stays at 9 entries, 3 from each of the first three
                // requests.
                factory.AddOrUpdateConfiguration("x", b => builds++);
                await factory.CreateClient("x").GetStringAsync(url + "d");
                Assert.Equal(2, builds);
                Assert.Equal(9, log.Count);
            }
        }

        [Fact]
        public async Task FailedOrCancelledBeforeSendCancelsTheRequest() {
            var seen = new List<string>();
            using (Serve(seen, out var url)) {
                var failing = new BeforeSendCallbackClientHandler();
                // A faulted BeforeSend surfaces its own exception and a cancelled one an
                // OperationCanceledException; in neither case does the server see a request.
                failing.BeforeSend += (a, ct) => Task.FromException(new InvalidOperationException("refused"));
                var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new HttpClient(failing).GetAsync(url));
                Assert.Equal("refused", e.Message);
                var cancelling = new BeforeSendCallbackClientHandler();
                cancelling.BeforeSend += (a, ct) => Task.FromCanceled(new CancellationToken(true));
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new HttpClient(cancelling).GetAsync(url));
                Assert.Empty(seen);
            }
        }

        [Fact]
        public async Task FormattersWriteAndReadBodies() {
            Assert.Equal("123", await new ObjectContent<int>(123, new PlainTextFormatter()).ReadAsStringAsync());
            var tsv = new TabDelimitedFormatter();
            var rows = new[] { new object[] { "a\tb", 1.5, null }, new object[] { "c" } };
            var nl = Environment.NewLine;
            // A tab inside a value is dropped (a\tb becomes ab), null becomes an empty field, and
            // each row ends with the newline.
            Assert.Equal($"ab\t1.5\t{nl}c{nl}", await new ObjectContent<object>(rows, tsv).ReadAsStringAsync());
            // Reading splits fields on tabs, commas and semicolons alike, and rows on \n.
            var read = await new StringContent("x\ty,z\n1;2", Encoding.UTF8, "text/tsv").ReadAsAsync<string[][]>(new[] { tsv });
            Assert.Equal(new[] { new[] { "x", "y", "z" }, new[] { "1", "2" } }, read);
        }

        [Fact]
        public void QueryStringSelectsTheFormatter() {
            var config = new HttpConfiguration();
            config.Formatters.Add(new PlainTextFormatter());
            config.Formatters.Add(new TabDelimitedFormatter());
            Utility.AddQueryStringFormatMapping(config);
            var names = config.Formatters.SelectMany(f => f.MediaTypeMappings.OfType<QueryStringMapping>()).Select(m => m.QueryStringParameterValue);
            // The mappings come out in formatter order: JSON, XML and the two form-urlencoded ones
            // first, then plain, then the two names for tab-delimited.
            Assert.Equal(new[] { "json", "xml", "x-www-form-urlencoded", "x-www-form-urlencoded-2", "plain", "tab-separated-values", "tsv" }, names);
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api?format=tsv");
            Assert.IsType<TabDelimitedFormatter>(new DefaultContentNegotiator().Negotiate(typeof(string[]), request, config.Formatters).Formatter);
            // A format name of only white space is refused.
            var e = Assert.Throws<ArgumentException>(() => Utility.AddQueryStringFormatMapping(" ", config));
            Assert.StartsWith("Cannot be null, empty or consist only of white space characters.", e.Message);
        }

        [Fact]
        public async Task ModelStateValidationAnswersBadRequestForAMissingBody() {
            var request = new HttpRequestMessage();
            request.SetConfiguration(new HttpConfiguration());
            var context = new HttpActionContext { ControllerContext = new HttpControllerContext { Request = request } };
            var filter = new ModelStateValidationAttribute();
            context.ActionArguments["value"] = "set";
            // A non-null argument leaves Response null, so the action would run; a null one sets a
            // 400 whose body names the argument.
            filter.OnActionExecuting(context);
            Assert.Null(context.Response);
            context.ActionArguments["value"] = null;
            filter.OnActionExecuting(context);
            Assert.Equal(HttpStatusCode.BadRequest, context.Response.StatusCode);
            Assert.Contains("value", await context.Response.Content.ReadAsStringAsync());
        }
    }

    public class CommonLibraryTests {
        [Fact]
        public void Iso8601CultureFormatsStandardAndCustomPatterns() {
            var iso = CultureInfo.InvariantCulture.ToIso8601DateFormatting();
            var date = new DateTime(2017, 3, 5, 12, 14, 27, 1, DateTimeKind.Utc);
            // With this culture, F gives ISO 8601 with milliseconds and a Z, and the slashes in a
            // custom pattern become dashes.
            Assert.Equal("2017-03-05T12:14:27.001Z", date.ToString("F", iso));
            Assert.Equal("2017-03-05 12:14", date.ToString("yyyy/MM/dd HH:mm", iso));
        }

        [Fact]
        public void DatesAndTimeSpansAreParsed() {
            var baseDate = new DateTime(2020, 1, 2, 3, 4, 5);
            // * stands for the base date, here minus one day. A bare number counts milliseconds
            // from the Unix epoch in UTC, so 86400000 is one day after it.
            Assert.Equal(baseDate.AddDays(-1), "* - 1d".ToDateTime(baseDate));
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), "86400000".ToDateTime(baseDate));
            Assert.Equal(new DateTime(2019, 12, 31), "2019-12-31".ToDateTime(baseDate));
            Assert.Equal(TimeSpan.FromMinutes(5), "5m".ToTimeSpan());
            Assert.Equal(TimeSpan.FromMilliseconds(250), "250ms".ToTimeSpan());
        }

        [Fact]
        public void InvalidDatesAndTimeSpansAreRejected() {
            Assert.Equal("The time span is not in a valid format.", Assert.Throws<FormatException>(() => "soon".ToTimeSpan()).Message);
            Assert.Throws<ArgumentException>(() => " ".ToDateTime(DateTime.Now));
            // The Try forms return false instead of throwing, for a word and for a unit that isn't
            // accepted alike.
            Assert.False("later".TryConvertToDateTime(DateTime.Now, out _));
            Assert.False("5 weeks".TryConvertToTimeSpan(out _));
        }

        [Fact]
        public void StringsMatchWildcardsAndTruncate() {
            // Like ignores case, with * for any run of characters and ? for exactly one, so h?
            // cannot cover ello.
            Assert.True("Hello.txt".Like("h*.TXT"));
            Assert.False("Hello.txt".Like("h?.txt"));
            // The dot of a.b is literal and the match may sit inside the string, so xa.by matches
            // and axb doesn't.
            Assert.True("xa.by".Like("a.b".ToRegex(RegexOptions.None)));
            Assert.False("axb".Like("a.b".ToRegex(RegexOptions.None)));
            // The result is 5 characters including the ellipsis: ab plus ...
            Assert.Equal("ab...", "abcdefgh".Truncate(5, "..."));
        }

        [Fact]
        public void EncryptionRoundTripsOnlyWithTheSameKey() {
            var key = new byte[] { 1, 2, 3 };
            var cipher = EncryptionHelper.Encrypt("secret", key);
            // Encrypting the same text twice gives different output, yet both decrypt with the
            // key.
            Assert.NotEqual(cipher, EncryptionHelper.Encrypt("secret", key));
            Assert.Equal("secret", EncryptionHelper.Decrypt(cipher, key));
            // With a wrong key TryDecrypt returns false with null, instead of throwing as Decrypt
            // does on empty input.
            Assert.False(EncryptionHelper.TryDecrypt(cipher, new byte[] { 9 }, out var none));
            Assert.Null(none);
            Assert.Throws<ArgumentException>(() => EncryptionHelper.Decrypt("", key));
            // Only the key length is judged here: AES takes 32 bytes and refuses 5.
            Assert.True(EncryptionHelper.IsValidKey<AesManaged>(new byte[32]));
            Assert.False(EncryptionHelper.IsValidKey<AesManaged>(new byte[5]));
        }

        [Fact]
        public void CompressedStringsRoundTrip() {
            // 20 repeats of a 12-character phrase make 240 characters. The accents also check the
            // text encoding through the round trip.
            var text = string.Concat(Enumerable.Repeat("héllo wörld ", 20));
            var compressed = StringCompressor.Compress(text);
            Assert.True(compressed.Length < text.Length);
            Assert.Equal(text, StringCompressor.Decompress(compressed));
        }

        [Fact]
        public void WritersForwardToTheirActions() {
            var written = new List<object>();
            // Each write hands one value to the action: Write(5) passes the int itself, a format
            // call passes the formatted string, and WriteLine passes the text without its newline.
            var writer = new TextWriterProxy(written.Add);
            writer.Write(5);
            writer.Write("{0}-{1}", 1.5, 2);
            writer.WriteLine("line");
            Assert.Equal(new object[] { 5, "1.5-2", "line" }, written);
            var traced = new List<string>();
            var listener = new BrimeVel.Common.Diagnostics.TraceListener(traced.Add);
            System.Diagnostics.Trace.Listeners.Add(listener);
            System.Diagnostics.Trace.WriteLine("traced");
            // The listener is removed right after the write, so later trace output in the process
            // doesn't reach traced.
            System.Diagnostics.Trace.Listeners.Remove(listener);
            Assert.Equal(new[] { "traced" }, traced);
        }

        [Fact]
        public void AssembliesInAFolderAreLoadedAndFailuresCollected() {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var name = "Probe" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder);
            // A real but empty assembly saved to the folder, next to a text file named bad.dll.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name, name + ".dll");
            builder.Save(name + ".dll");
            File.WriteAllText(Path.Combine(folder, "bad.dll"), "not an assembly");
            // LoadAssemblies loads what it can, then throws one AggregateException holding a
            // FileLoadException for each failure; the good assembly is still loaded.
            var e = Assert.Throws<AggregateException>(() => AppDomain.CurrentDomain.LoadAssemblies(folder));
            Assert.Contains("bad.dll", Assert.IsType<FileLoadException>(Assert.Single(e.InnerExceptions)).Message);
            Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == name);
            // A folder that doesn't exist throws DirectoryNotFoundException directly.
            Assert.Throws<DirectoryNotFoundException>(() => AppDomain.CurrentDomain.LoadAssemblies(Path.Combine(folder, "none")));
            Directory.Delete(folder, true);
        }
    }
}
