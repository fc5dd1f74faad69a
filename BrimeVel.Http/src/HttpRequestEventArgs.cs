using System;
using System.Net.Http;

namespace BrimeVel.Http {
    /// <summary>
    /// The data passed to a <see cref="BeforeHttpSendDelegate"/> before a request is sent.
    /// </summary>
    public class HttpRequestEventArgs : EventArgs {

        /// <summary>
        /// Creates a new <see cref="HttpRequestEventArgs"/> object.
        /// </summary>
        /// <param name="request">
        /// The request about to be sent.
        /// </param>
        public HttpRequestEventArgs(HttpRequestMessage request) {
            Request = request;
        }


        /// <summary>
        /// The request about to be sent.
        /// </summary>
        public HttpRequestMessage Request { get; }
    }
}
