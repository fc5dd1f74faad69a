// Stand-in for Nancy.Security (CSRF) and Nancy.Helpers (HttpUtility): only the members this program calls.
using System;

namespace Nancy.Security {
    /// <summary>
    /// CSRF token names.
    /// </summary>
    public static class CsrfToken {
        /// <summary>
        /// The name of the CSRF cookie and form field.
        /// </summary>
        public const string DEFAULT_CSRF_KEY = "NCSRF";
    }

    /// <summary>
    /// Thrown when a request's CSRF token is missing or wrong.
    /// </summary>
    public class CsrfValidationException : Exception {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public CsrfValidationException(string message) : base(message) { }
    }

    /// <summary>
    /// CSRF checks for modules.
    /// </summary>
    public static class Csrf {
        /// <summary>
        /// Throws <see cref="CsrfValidationException"/> unless the form field <c>NCSRF</c> equals the cookie <c>NCSRF</c>.
        /// </summary>
        public static void ValidateCsrfToken(this NancyModule module) {
            module.Request.Cookies.TryGetValue(CsrfToken.DEFAULT_CSRF_KEY, out var cookie);
            var field = ((DynamicDictionary)(object)module.Request.Form)[CsrfToken.DEFAULT_CSRF_KEY] as string;
            if (string.IsNullOrEmpty(cookie) || cookie != field) throw new CsrfValidationException("The CSRF token is missing or does not match.");
        }
    }
}

namespace Nancy.Helpers {
    /// <summary>
    /// URL encoding.
    /// </summary>
    public static class HttpUtility {
        /// <summary>
        /// Percent-encodes <paramref name="value"/> for use as a URL path segment.
        /// </summary>
        public static string UrlPathEncode(string value) => Uri.EscapeDataString(value);
    }
}
