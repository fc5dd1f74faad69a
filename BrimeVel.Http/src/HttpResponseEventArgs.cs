using System;
using System.Net.Http;

namespace BrimeVel.Http {
    /// <summary>
    /// The data passed to a <see cref="HttpResponseReceivedDelegate"/> when a response has been received.
    /// </summary>
    public class HttpResponseEventArgs : EventArgs {

        /// <summary>
        /// Creates a new <see cref="HttpResponseEventArgs"/> object.
        /// </summary>
        /// <param name="response">
        /// The received response.
        /// </param>
        /// <param name="requestTime">
        /// The time the send took, until the response headers arrived.
        /// </param>
        public HttpResponseEventArgs(HttpResponseMessage response, TimeSpan requestTime) {
            Response = response;
            RequestTime = requestTime;
        }


        /// <summary>
        /// The received response; its <c>RequestMessage</c> is the request that was sent.
        /// </summary>
        public HttpResponseMessage Response { get; }

        /// <summary>
        /// The time the send took, until the response headers arrived.
        /// </summary>
        public TimeSpan RequestTime { get; }
    }
}
