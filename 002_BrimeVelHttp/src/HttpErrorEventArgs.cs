using System;
using System.Net.Http;

namespace BrimeVel.Http {
    /// <summary>
    /// The data passed to a <see cref="HttpErrorDelegate"/>: the failed request and its error.
    /// </summary>
    internal class HttpErrorEventArgs : EventArgs {

        /// <summary>
        /// Creates a new <see cref="HttpErrorEventArgs"/> object.
        /// </summary>
        public HttpErrorEventArgs(HttpRequestMessage request, Exception error) {
            Request = request;
            Error = error;
        }


        /// <summary>
        /// The request that failed.
        /// </summary>
        public HttpRequestMessage Request { get; }

        /// <summary>
        /// The error the request failed with.
        /// </summary>
        public Exception Error { get; }
    }
}
