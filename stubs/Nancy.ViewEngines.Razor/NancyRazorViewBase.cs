// Stand-in for Nancy.ViewEngines.Razor's view base class and helpers: only the members this program's views use.
using System;
using System.Globalization;
using System.Net;
using System.Text;
using Nancy.Security;

namespace Nancy.ViewEngines.Razor {
    /// <summary>
    /// The base class of compiled views; written values are HTML-encoded unless they are <see cref="NonEncodedHtmlString"/>.
    /// </summary>
    public abstract class NancyRazorViewBase {
        private readonly StringBuilder _output = new StringBuilder();
        private string _body;

        /// <summary>
        /// The model.
        /// </summary>
        public dynamic Model { get; private set; }

        /// <summary>
        /// The request's view bag.
        /// </summary>
        public dynamic ViewBag => Context.ViewBag;

        /// <summary>
        /// The request's context.
        /// </summary>
        public NancyContext Context { get; private set; }

        /// <summary>
        /// HTML helpers.
        /// </summary>
        public HtmlHelpers Html { get; private set; }

        /// <summary>
        /// URL helpers.
        /// </summary>
        public UrlHelpers Url { get; private set; }

        /// <summary>
        /// The layout view (relative to <c>Views/</c>, e.g. <c>Shared/_Layout</c>), or null.
        /// </summary>
        public string Layout { get; set; }

        /// <summary>
        /// Runs the view's code.
        /// </summary>
        public abstract void Execute();

        /// <summary>
        /// Renders the view; <paramref name="body"/> is the output of the view this one is the layout of.
        /// </summary>
        internal string Render(object model, NancyContext context, string body) {
            Model = model;
            Context = context;
            Html = new HtmlHelpers(context);
            Url = new UrlHelpers(context);
            _body = body;
            Execute();
            return _output.ToString();
        }

        /// <summary>
        /// The output of the view that uses this layout.
        /// </summary>
        public NonEncodedHtmlString RenderBody() => new NonEncodedHtmlString(_body);

        /// <summary>
        /// Writes a value, HTML-encoded.
        /// </summary>
        public void Write(object value) => _output.Append(Encode(value));

        /// <summary>
        /// Writes markup as is.
        /// </summary>
        public void WriteLiteral(object value) => _output.Append(value);

        /// <summary>
        /// Writes an attribute whose value is one code value, HTML-encoded; a null value leaves it out.
        /// </summary>
        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params AttributeValue[] values) {
            if (values[0].Value == null) return;
            _output.Append(prefix.Item1).Append(values[0].Prefix.Item1).Append(Encode(values[0].Value)).Append(suffix.Item1);
        }

        private static string Encode(object value) =>
            value is NonEncodedHtmlString html ? html.ToString() : WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// One part of an attribute value as Razor generates it.
    /// </summary>
    public sealed class AttributeValue {
        /// <summary>
        /// The text before the value (e.g. a space) and its position.
        /// </summary>
        public Tuple<string, int> Prefix { get; private set; }

        /// <summary>
        /// The value.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// A code value.
        /// </summary>
        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> value) =>
            new AttributeValue { Prefix = value.Item1, Value = value.Item2.Item1 };
    }

    /// <summary>
    /// HTML that is written without encoding.
    /// </summary>
    public sealed class NonEncodedHtmlString {
        private readonly string _html;

        /// <summary>
        /// Wraps <paramref name="html"/>.
        /// </summary>
        public NonEncodedHtmlString(string html) {
            _html = html;
        }

        /// <inheritdoc />
        public override string ToString() => _html;
    }

    /// <summary>
    /// HTML helpers of a view.
    /// </summary>
    public sealed class HtmlHelpers {
        private readonly NancyContext _context;

        /// <summary>
        /// Creates the helpers for <paramref name="context"/>.
        /// </summary>
        internal HtmlHelpers(NancyContext context) {
            _context = context;
        }

        /// <summary>
        /// Writes <paramref name="html"/> without encoding.
        /// </summary>
        public NonEncodedHtmlString Raw(string html) => new NonEncodedHtmlString(html);

        /// <summary>
        /// The hidden form field carrying the request's CSRF token.
        /// </summary>
        public NonEncodedHtmlString AntiForgeryToken() =>
            new NonEncodedHtmlString("<input type=\"hidden\" name=\"" + CsrfToken.DEFAULT_CSRF_KEY + "\" value=\"" + WebUtility.HtmlEncode(_context.CsrfToken) + "\" />");
    }

    /// <summary>
    /// URL helpers of a view.
    /// </summary>
    public sealed class UrlHelpers {
        private readonly NancyContext _context;

        /// <summary>
        /// Creates the helpers for <paramref name="context"/>.
        /// </summary>
        internal UrlHelpers(NancyContext context) {
            _context = context;
        }

        /// <summary>
        /// Turns <c>~/x</c> into <c>&lt;base path&gt;/x</c>.
        /// </summary>
        public string Content(string path) => _context.ResolveUrl(path);
    }
}
