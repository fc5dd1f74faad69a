/*
 * Hosts a small HTTP server on a free loopback port and calls it through a client from the
 * BrimeVel HttpClientFactory. The server runs content negotiation on each request's URL to choose
 * a formatter for a fixed table of rows, and the query-string mapping lets "?format=" pick that
 * formatter. The client's named configuration hooks events on its primary handler to print every
 * request and response. The example also exercises the URI length check and the plain-text
 * formatter without using the server.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Http;
using BrimeVel.Http;
using HttpClientFactory = BrimeVel.Http.HttpClientFactory;

namespace HttpExample {
    /// <summary>
    /// A loopback server answering with the formatter that <c>?format=</c> selects, and a client from the factory that logs each exchange.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// The second row's first cell contains a tab, so the tab-delimited output shows how a
        /// separator inside a value is written.
        /// </summary>
        private static readonly string[][] Rows = { new[] { "name", "size" }, new[] { "alpha\tbeta", "12" }, new[] { "gamma", "7" } };

        private static void Main() {
            var config = new HttpConfiguration();
            // The two formatters are added after the configuration's default ones, so negotiation
            // can choose among them all.
            config.Formatters.Add(new PlainTextFormatter());
            config.Formatters.Add(new TabDelimitedFormatter());
            Utility.AddQueryStringFormatMapping(config);
            // Binding a TcpListener to port 0 makes the operating system choose a free port; the
            // listener is stopped again so that HttpListener can use that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var baseUrl = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener { Prefixes = { baseUrl } };
            listener.Start();
            // GetContext blocks until a request arrives, so the requests are served one at a time
            // on this background task until the listener stops.
            Task.Run(() => { while (listener.IsListening) Serve(listener.GetContext(), config); });

            // The library's configuration runs before the hooks are added, and it must leave a
            // BeforeSendCallbackClientHandler as the primary handler, otherwise the cast below
            // throws.
            var configure = Utility.CreateMessageHandlerConfigurationDelegate();
            HttpClientFactory.Default.AddOrUpdateConfiguration("example", builder => {
                configure(builder);
                var handler = (BeforeSendCallbackClientHandler) builder.PrimaryHandler;
                handler.BeforeSend += (args, ct) => { Console.WriteLine($"> {args.Request.Method} {args.Request.RequestUri.AbsoluteUri}"); return Task.CompletedTask; };
                handler.ResponseReceived += (args, ct) => { Console.WriteLine($"< {(int) args.Response.StatusCode} {args.Response.Content.Headers.ContentType} after {args.RequestTime.TotalMilliseconds:0.0} ms"); return Task.CompletedTask; };
            });
            // The name must match the configuration registered above for the hooks to apply to
            // this client.
            var client = HttpClientFactory.Default.CreateClient("example");
            client.BaseAddress = new Uri(baseUrl);
            foreach (var format in new[] { "tsv", "json" }) {
                // "my report" contains a space, so the printed request line shows how
                // GetRequestUri puts the argument into the path; .Result blocks until the body
                // arrives.
                Console.WriteLine(client.GetStringAsync(client.GetRequestUri("files/{0}?format={1}", "my report", format)).Result.TrimEnd());
            }
            // With a 50-character path and a limit of 64, the catch prints the exception's message
            // whenever the check throws.
            try { client.ThrowOnMaximumUriLengthExceeded(new string('x', 50), 64); } catch (UriFormatException e) { Console.WriteLine(e.Message); }
            // Serializes a double with the plain-text formatter directly through ObjectContent,
            // with no HTTP exchange involved.
            Console.WriteLine("text/plain body of pi: " + new ObjectContent<double>(Math.PI, new PlainTextFormatter()).ReadAsStringAsync().Result);
            listener.Stop();
        }

        // Writes the rows with the formatter that content negotiation picks for the request.
        private static void Serve(HttpListenerContext context, HttpConfiguration config) {
            // The request message is built from the URL alone, so the listener request's headers
            // take no part in the negotiation, while the query string can.
            var result = new DefaultContentNegotiator().Negotiate(typeof(string[][]), new HttpRequestMessage(HttpMethod.Get, context.Request.Url), config.Formatters);
            using (var content = new ObjectContent<string[][]>(Rows, result.Formatter, result.MediaType)) {
                // The content type is copied onto the listener response before the body is
                // written.
                context.Response.ContentType = content.Headers.ContentType.ToString();
                content.CopyToAsync(context.Response.OutputStream).Wait();
            }
            // Closing the response ends the exchange, so the client's GetStringAsync can complete.
            context.Response.Close();
        }
    }
}
