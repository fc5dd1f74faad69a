using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrimeVel.Http {
    /// <summary>
    /// Starts a request/response interception routine for the target <see cref="HttpClient"/>.
    /// </summary>
    /// <param name="args">
    /// The intercepted request data.
    /// </param>
    /// <param name="cancellationToken">
    /// A cancellation token that can be used to terminate the interceptor chain and cancel the request.
    /// </param>
    /// <returns>
    /// A <see cref="Task"/> representing the asynchronous operation. If the task is not completed successfully, 
    /// the HTTP request will be cancelled.
    /// </returns>
    public delegate Task BeforeHttpSendDelegate(HttpRequestEventArgs args, CancellationToken cancellationToken);

    /// <summary>
    /// Starts a response interception routine for the target <see cref="HttpClient"/>.
    /// </summary>
    /// <param name="args">
    /// The intercepted response.
    /// </param>
    /// <param name="cancellationToken">
    /// A cancellation token that can be used to terminate the interception call chain.
    /// </param>
    /// <returns>
    /// A <see cref="Task"/> representing the asynchronous operation.
    /// </returns>
    /// <remarks>
    /// This callback is invoked immediately before the response is passed back to the calling 
    /// method.
    /// </remarks>
    public delegate Task HttpResponseReceivedDelegate(HttpResponseEventArgs args, CancellationToken cancellationToken);

    /// <summary>
    /// Delegate with no return value, so handlers run synchronously and cannot be awaited.
    /// </summary>
    internal delegate void HttpErrorDelegate(HttpErrorEventArgs args);
}
