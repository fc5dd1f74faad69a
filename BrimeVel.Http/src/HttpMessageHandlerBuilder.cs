using System.Net.Http;

namespace BrimeVel.Http {
    /// <summary>
    /// Builds the <see cref="HttpMessageHandler"/> of a named <see cref="HttpClientFactory"/> configuration.
    /// </summary>
    public class HttpMessageHandlerBuilder {

        /// <summary>
        /// The handler that sends the requests. When it is not set, a default
        /// <see cref="HttpClientHandler"/> is built.
        /// </summary>
        public HttpMessageHandler PrimaryHandler { get; set; }


        /// <summary>
        /// Builds the configured handler.
        /// </summary>
        /// <returns>
        /// The <see cref="PrimaryHandler"/>, or a new <see cref="HttpClientHandler"/> when none was set.
        /// </returns>
        public HttpMessageHandler Build() {
            return PrimaryHandler ?? new HttpClientHandler();
        }
    }
}
