/*
 * Compresses HTTP response bodies with gzip or deflate when the request's Accept-Encoding allows
 * it, after the inner handler has produced the response. The handler picks the encoding, and the
 * nested content type copies the original headers, adds Content-Encoding and compresses the body
 * only as it is written out.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVex.Http {
    /// <summary>
    /// Compresses response bodies with gzip or deflate, as the request's <c>Accept-Encoding</c> allows.
    /// </summary>
    public class ContentEncodingHandler : DelegatingHandler {

        /// <inheritdoc />
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Entries with q=0 are refused, and a missing q counts as 1, so "gzip;q=0.5, deflate"
            // picks deflate; on equal q the earlier header entry wins because the sort is stable.
            var encoding = request.Headers.AcceptEncoding
                .Where(x => x.Quality != 0 && (string.Equals(x.Value, "gzip", StringComparison.OrdinalIgnoreCase) || string.Equals(x.Value, "deflate", StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(x => x.Quality ?? 1)
                .Select(x => x.Value.ToLowerInvariant())
                .FirstOrDefault();
            // Content that already names an encoding is left alone so it is never compressed
            // twice.
            if (encoding != null && response.Content != null && !response.Content.Headers.ContentEncoding.Any()) {
                response.Content = new CompressedContent(response.Content, encoding);
            }
            return response;
        }

        /// <summary>
        /// Content compressed on the way out.
        /// </summary>
        private sealed class CompressedContent : HttpContent {

            private readonly HttpContent _content;
            private readonly string _encoding;

            internal CompressedContent(HttpContent content, string encoding) {
                _content = content;
                _encoding = encoding;
                // Content-Length is left out because it gives the uncompressed size.
                foreach (var header in content.Headers.Where(x => x.Key != "Content-Length")) {
                    Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                Headers.ContentEncoding.Add(encoding);
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context) {
                // The inner stream stays open, and disposing the compressor writes its final block
                // before the copy counts as finished.
                using (var compressed = _encoding == "gzip"
                    ? (Stream)new GZipStream(stream, CompressionMode.Compress, true)
                    : new DeflateStream(stream, CompressionMode.Compress, true)) {
                    await _content.CopyToAsync(compressed).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// The compressed size is unknown until it is written, so no length is reported.
            /// </summary>
            protected override bool TryComputeLength(out long length) {
                length = -1;
                return false;
            }

            /// <summary>
            /// The wrapper owns the original content and disposes it along with itself.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if (disposing) {
                    _content.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
