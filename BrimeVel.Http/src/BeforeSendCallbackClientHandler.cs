using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrimeVel.Http {
    /// <summary>
    /// An <see cref="HttpClientHandler"/> that calls back before each request is sent and after each
    /// response is received.
    /// </summary>
    public class BeforeSendCallbackClientHandler : HttpClientHandler {

        /// <summary>
        /// Raised before a request is sent. The subscribers are awaited one after another; if one
        /// of their tasks faults or is cancelled, the request is not sent and the caller gets the
        /// fault or cancellation.
        /// </summary>
        public event BeforeHttpSendDelegate BeforeSend;

        /// <summary>
        /// Raised after a response is received, before it is passed back to the caller. The
        /// subscribers are awaited one after another.
        /// </summary>
        public event HttpResponseReceivedDelegate ResponseReceived;


        /// <inheritdoc/>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            var beforeSend = BeforeSend;
            if (beforeSend != null) {
                var args = new HttpRequestEventArgs(request);
                // A multicast call would return only the last task, so each subscriber is awaited
                // on its own.
                foreach (BeforeHttpSendDelegate callback in beforeSend.GetInvocationList()) {
                    await callback(args, cancellationToken).ConfigureAwait(false);
                }
            }

            // Only the send itself is timed, not the callbacks.
            var stopwatch = Stopwatch.StartNew();
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();

            var responseReceived = ResponseReceived;
            if (responseReceived != null) {
                var args = new HttpResponseEventArgs(response, stopwatch.Elapsed);
                foreach (HttpResponseReceivedDelegate callback in responseReceived.GetInvocationList()) {
                    await callback(args, cancellationToken).ConfigureAwait(false);
                }
            }

            return response;
        }
    }
}
