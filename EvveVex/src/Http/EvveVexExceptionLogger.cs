/*
 * Logs each unhandled Web API exception as an error that names the request's method and URI and
 * attaches the exception.
 */
using System.Web.Http.ExceptionHandling;
using Common.Logging;

namespace EvveVex.Http {
    /// <summary>
    /// Logs the unhandled exceptions of Web API.
    /// </summary>
    public class EvveVexExceptionLogger : ExceptionLogger {

        private static readonly ILog Logger = LogManager.GetLogger<EvveVexExceptionLogger>();

        /// <inheritdoc />
        public override void Log(ExceptionLoggerContext context) {
            // The null-conditionals let the message still be logged when there is no request.
            Logger.Error($"An unhandled error occurred while processing {context.Request?.Method} {context.Request?.RequestUri}.", context.Exception);
        }
    }
}
