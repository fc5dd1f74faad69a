using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;

namespace BrimeVel.Http {
    /// <summary>
    /// Formats delimited text bodies: one row per line, the cells of a row separated by a delimiter.
    /// </summary>
    /// <remarks>
    /// A written value is a sequence of rows, and each row a sequence of cells or a single value;
    /// cells are joined with the first delimiter. A read body gives a <c>string[][]</c>, each line
    /// split on every delimiter.
    /// </remarks>
    public abstract class DelimitedTextFormatter : BufferedMediaTypeFormatter {

        /// <summary>
        /// The cell delimiters; the first one is written.
        /// </summary>
        private readonly char[] _delimiters;


        /// <summary>
        /// Creates a new <see cref="DelimitedTextFormatter"/> object.
        /// </summary>
        /// <param name="mediaTypes">
        /// The supported media types.
        /// </param>
        /// <param name="delimiters">
        /// The cell delimiters; the first one is used for writing.
        /// </param>
        protected DelimitedTextFormatter(IEnumerable<string> mediaTypes, char[] delimiters) {
            foreach (var mediaType in mediaTypes) {
                SupportedMediaTypes.Add(new MediaTypeHeaderValue(mediaType));
            }
            _delimiters = delimiters;
        }


        /// <summary>
        /// Formats a single cell value before it is written.
        /// </summary>
        /// <param name="value">
        /// The cell text. This argument can be <c>null</c>.
        /// </param>
        /// <returns>
        /// The text to write.
        /// </returns>
        protected abstract string FormatValue(string value);


        /// <inheritdoc/>
        public override bool CanReadType(Type type) {
            if (type == null) {
                throw new ArgumentNullException("type");
            }
            return type.IsAssignableFrom(typeof(string[][]));
        }


        /// <inheritdoc/>
        public override bool CanWriteType(Type type) {
            if (type == null) {
                throw new ArgumentNullException("type");
            }
            return true;
        }


        /// <inheritdoc/>
        public override object ReadFromStream(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger) {
            using (var reader = new StreamReader(readStream)) {
                var rows = new List<string[]>();
                string line;
                while ((line = reader.ReadLine()) != null) {
                    rows.Add(line.Split(_delimiters));
                }
                return rows.ToArray();
            }
        }


        /// <inheritdoc/>
        public override void WriteToStream(Type type, object value, Stream writeStream, HttpContent content) {
            using (var writer = new StreamWriter(writeStream)) {
                // A single value (a string included) is one row of one cell.
                var rows = value is IEnumerable && !(value is string) ? (IEnumerable) value : new[] { value };
                foreach (var row in rows) {
                    var cells = row is IEnumerable && !(row is string) ? ((IEnumerable) row).Cast<object>() : new[] { row };
                    writer.WriteLine(string.Join(
                        _delimiters[0].ToString(),
                        cells.Select(cell => FormatValue(Convert.ToString(cell, CultureInfo.InvariantCulture)))));
                }
            }
        }
    }
}
