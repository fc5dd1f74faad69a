/*
 * Reads and writes HTTP bodies as plain text for any type implementing IConvertible. Reading loads
 * the whole body as one string and converts it to the requested type, and writing turns the value
 * into a string.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;

namespace BrimeVel.Http {
    /// <summary>
    /// Formats 'plain text' (<c>Content-Type: text/plain</c>) Requests and Responses.
    /// </summary>
    public sealed class PlainTextFormatter : BufferedMediaTypeFormatter {

        private const string MediaType = "text/plain";


        /// <summary>
        /// Creates a new <see cref="PlainTextFormatter"/> object.
        /// </summary>
        public PlainTextFormatter() : base() {
            // Registering "text/plain" lets content negotiation pick this formatter for that media
            // type.
            SupportedMediaTypes.Add(new MediaTypeHeaderValue(MediaType));
        }


        /// <inheritdoc/>
        public override bool CanReadType(System.Type type) {
            if (type == null) {
                throw new System.ArgumentNullException("type");
            }
            // Any type implementing IConvertible passes, such as string, int or DateTime.
            // Nullable<int> fails because it implements no interfaces.
            return type.GetInterfaces().Contains(typeof(System.IConvertible));
        }


        /// <inheritdoc/>
        public override bool CanWriteType(System.Type type) {
            if (type == null) {
                throw new System.ArgumentNullException("type");
            }
            return type.GetInterfaces().Contains(typeof(System.IConvertible));
        }


        /// <inheritdoc/>
        public override object ReadFromStream(
            System.Type type,
            System.IO.Stream readStream,
            HttpContent content,
            IFormatterLogger formatterLogger) {

            if (type == null) {
                throw new System.ArgumentNullException("type");
            }

            if (readStream == null) {
                throw new System.ArgumentNullException("readStream");
            }

            // StreamReader decodes as UTF-8 unless a byte order mark says otherwise. Disposing it
            // also closes readStream.
            using (var reader = new StreamReader(readStream)) {
                // Convert.ChangeType parses with the current culture. For example, a body of "42"
                // read as int gives 42.
                return System.Convert.ChangeType(reader.ReadToEnd(), type);
            }
        }


        /// <inheritdoc/>
        public override void WriteToStream(
            System.Type type,
            object value,
            System.IO.Stream writeStream,
            HttpContent content) {

            if (type == null) {
                throw new System.ArgumentNullException("type");
            }

            if (writeStream == null) {
                throw new System.ArgumentNullException("writeStream");
            }

            // StreamWriter encodes as UTF-8, and disposing it also closes writeStream.
            using (var writer = new StreamWriter(writeStream)) {
                // Convert.ToString gives an empty string for a null value, so null is written as
                // an empty body.
                writer.Write(System.Convert.ToString(value));
            }
        }
    }
}
