using System;
using System.Collections.Generic;

namespace BrimeVel.Http {
    /// <summary>
    /// Parses tab-separated value (<c>Content-Type: text/tab-separated-values</c> or <c>Content-Type: text/tsv</c>) Request and Response 
    /// bodies.
    /// </summary>
    /// <remarks>
    /// A <see cref="TabDelimitedFormatter"/> can always be read and written.
    /// </remarks>
    public class TabDelimitedFormatter : DelimitedTextFormatter {

        /// <summary>
        /// Both the registered and the short tsv media type map to this formatter.
        /// </summary>
        private static readonly IEnumerable<string> MediaTypes = new[] { "text/tab-separated-values", "text/tsv" };
        /// <summary>
        /// Tab comes first; comma and semicolon are also passed to the base type as delimiters.
        /// </summary>
        private static readonly char[] Delimiters = new[] { '\t', ',', ';' };


        /// <summary>
        /// Creates a new <see cref="TabDelimitedFormatter"/> object.
        /// </summary>
        public TabDelimitedFormatter() : base(MediaTypes, Delimiters) {
        }


        /// <inheritdoc/>
        protected override string FormatValue(string value) {
            // Tabs are removed from each value so a value can never split into extra columns; null
            // becomes an empty field.
            return (value ?? string.Empty).Replace("\t", string.Empty);
        }
    }
}
