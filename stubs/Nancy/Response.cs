// Stand-in for Nancy's responses (Response, HttpStatusCode, AsRedirect, AsText, WithStatusCode): only the members this program calls.
using System.Collections.Generic;
using Nancy.Responses;

namespace Nancy {
    /// <summary>
    /// HTTP status codes.
    /// </summary>
    public enum HttpStatusCode {
        /// <summary>200</summary>
        OK = 200,
        /// <summary>303</summary>
        SeeOther = 303,
        /// <summary>403</summary>
        Forbidden = 403,
        /// <summary>404</summary>
        NotFound = 404,
        /// <summary>500</summary>
        InternalServerError = 500,
    }

    /// <summary>
    /// An HTTP response.
    /// </summary>
    public class Response {
        /// <summary>
        /// The status code.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        /// <summary>
        /// The content type.
        /// </summary>
        public string ContentType { get; set; } = "text/html; charset=utf-8";

        /// <summary>
        /// Extra headers.
        /// </summary>
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The body.
        /// </summary>
        public string Contents { get; set; }
    }

    /// <summary>
    /// Makes responses for a request.
    /// </summary>
    public interface IResponseFormatter {
        /// <summary>
        /// The request's context.
        /// </summary>
        NancyContext Context { get; }
    }

    /// <summary>
    /// Response helpers.
    /// </summary>
    public static class FormatterExtensions {
        /// <summary>
        /// Redirects to <paramref name="location"/> (<c>~/x</c> is below the base path).
        /// </summary>
        public static Response AsRedirect(this IResponseFormatter formatter, string location, RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther) =>
            new RedirectResponse(formatter.Context.ResolveUrl(location), type);

        /// <summary>
        /// A plain text response.
        /// </summary>
        public static Response AsText(this IResponseFormatter formatter, string contents) =>
            new Response { Contents = contents, ContentType = "text/plain; charset=utf-8" };

        /// <summary>
        /// Sets the status code.
        /// </summary>
        public static Response WithStatusCode(this Response response, HttpStatusCode statusCode) {
            response.StatusCode = statusCode;
            return response;
        }
    }
}

namespace Nancy.Responses {
    /// <summary>
    /// A redirect.
    /// </summary>
    public class RedirectResponse : Response {
        /// <summary>
        /// The kind of redirect.
        /// </summary>
        public enum RedirectType {
            /// <summary>303: the browser follows with a GET.</summary>
            SeeOther,
        }

        /// <summary>
        /// Creates a redirect to <paramref name="location"/>.
        /// </summary>
        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther) {
            Headers["Location"] = location;
            StatusCode = HttpStatusCode.SeeOther;
        }
    }
}
