// Stand-in for Nancy's NancyContext, Request, Url and DynamicDictionary: only the members this program calls.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using Nancy.Bootstrapper;

namespace Nancy {
    /// <summary>
    /// One request's state: the request, the view bag and the CSRF token.
    /// </summary>
    public sealed class NancyContext : IResponseFormatter {
        /// <summary>
        /// Creates the context of <paramref name="request"/>.
        /// </summary>
        internal NancyContext(Request request, INancyBootstrapper bootstrapper) {
            Request = request;
            Bootstrapper = bootstrapper;
        }

        /// <summary>
        /// The request.
        /// </summary>
        public Request Request { get; }

        /// <summary>
        /// Values for the views; an unset member reads as null.
        /// </summary>
        public dynamic ViewBag { get; } = new DynamicDictionary();

        /// <summary>
        /// The browser's CSRF token (the <c>NCSRF</c> cookie, issued if absent) when CSRF is enabled.
        /// </summary>
        public string CsrfToken { get; internal set; }

        /// <summary>
        /// The bootstrapper serving the request.
        /// </summary>
        internal INancyBootstrapper Bootstrapper { get; }

        /// <inheritdoc />
        NancyContext IResponseFormatter.Context => this;

        /// <summary>
        /// Turns <c>~/x</c> into <c>&lt;base path&gt;/x</c>; other URLs are returned unchanged.
        /// </summary>
        public string ResolveUrl(string url) => url.StartsWith("~/") ? Request.Url.BasePath + url.Substring(1) : url;
    }

    /// <summary>
    /// An HTTP request.
    /// </summary>
    public sealed class Request {
        /// <summary>
        /// Reads <paramref name="request"/>: query, cookies and a URL-encoded form body.
        /// </summary>
        internal Request(HttpListenerRequest request, string basePath) {
            Url = new Url { SiteBase = request.Url.GetLeftPart(UriPartial.Authority), BasePath = basePath };
            Query = Parse(request.Url.Query.TrimStart('?'));
            foreach (var cookie in (request.Headers["Cookie"] ?? "").Split(';')) {
                var pair = cookie.Split(new[] { '=' }, 2);
                if (pair.Length == 2) Cookies[pair[0].Trim()] = Uri.UnescapeDataString(pair[1].Trim());
            }
            var form = "";
            if (request.HasEntityBody && (request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)) {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) form = reader.ReadToEnd();
            }
            Form = Parse(form);
        }

        /// <summary>
        /// The request URL's parts.
        /// </summary>
        public Url Url { get; }

        /// <summary>
        /// Query values: <c>Query["name"]</c> is a string or null.
        /// </summary>
        public dynamic Query { get; }

        /// <summary>
        /// Form fields: <c>Form["name"]</c> is a string or null.
        /// </summary>
        public dynamic Form { get; }

        /// <summary>
        /// Cookies by name.
        /// </summary>
        public IDictionary<string, string> Cookies { get; } = new Dictionary<string, string>();

        // Parses "a=1&b=2" with URL decoding.
        private static DynamicDictionary Parse(string text) {
            var values = new DynamicDictionary();
            foreach (var item in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                var pair = item.Split(new[] { '=' }, 2);
                values[Decode(pair[0])] = pair.Length == 2 ? Decode(pair[1]) : "";
            }
            return values;
        }

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
    }

    /// <summary>
    /// The parts of a request URL.
    /// </summary>
    public sealed class Url {
        /// <summary>
        /// Scheme, host and port, e.g. <c>http://localhost:2006</c>.
        /// </summary>
        public string SiteBase { get; set; }

        /// <summary>
        /// The application's path without trailing slash, e.g. <c>/myhost</c>; empty at the root.
        /// </summary>
        public string BasePath { get; set; }
    }

    /// <summary>
    /// Case-insensitive dynamic bag of values; an unset member reads as null.
    /// </summary>
    public class DynamicDictionary : DynamicObject {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets a value (null if unset) or sets it.
        /// </summary>
        public object this[string name] {
            get => _values.TryGetValue(name, out var value) ? value : null;
            set => _values[name] = value;
        }

        /// <inheritdoc />
        public override bool TryGetMember(GetMemberBinder binder, out object result) {
            _values.TryGetValue(binder.Name, out result);
            return true;
        }

        /// <inheritdoc />
        public override bool TrySetMember(SetMemberBinder binder, object value) {
            _values[binder.Name] = value;
            return true;
        }
    }
}
