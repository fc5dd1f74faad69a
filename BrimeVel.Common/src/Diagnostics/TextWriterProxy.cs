/*
 * Routes everything written through the TextWriter API to one caller-supplied Action<object>, so
 * the caller decides where text goes and how it is rendered. The constructor captures the action
 * and a format provider; every Write and WriteLine override then makes a single call to that
 * action. Primitive and object values are passed through boxed and unformatted. Composite-format
 * overloads are resolved to a string with the writer's FormatProvider first. WriteLine overloads
 * add no line terminator, so the action cannot tell a WriteLine call from the matching Write call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrimeVel.Common.Diagnostics {

    /// <summary>
    /// A <see cref="TextWriter"/> that delegates to a user-defined action when writing to the stream.
    /// </summary>
    public sealed class TextWriterProxy : TextWriter {

        /// <summary>
        /// The action to invoke when writing values.
        /// </summary>
        private readonly Action<object> writeAction;

        /// <inheritdoc/>
        public override Encoding Encoding {
            // Only reported to callers; no bytes are ever produced, because output leaves as
            // objects through the action.
            get { return Encoding.Default; }
        }

        /// <summary>
        /// Creates a new <see cref="TextWriterProxy"/> object.
        /// </summary>
        /// <param name="formatProvider">
        ///   The format provider. 
        /// </param>
        /// <param name="write">
        ///   The action to invoke when writing to the proxy.
        /// </param>
        public TextWriterProxy(IFormatProvider formatProvider, Action<object> write)
            : base(formatProvider) {

            // Rejecting null here keeps the field non-null, so none of the write overrides needs
            // its own check.
            if (write == null)
                throw new ArgumentNullException("write");

            writeAction = write;
        }

        /// <summary>
        /// Creates a new <see cref="TextWriterProxy"/> object.
        /// </summary>
        /// <param name="write">
        ///   The action to invoke when writing to the proxy.
        /// </param>
        public TextWriterProxy(Action<object> write)
            : this(CultureInfo.InvariantCulture, write) { }

        /// <inheritdoc/>
        public override void Write(Boolean value) {
            // The value is passed boxed, not converted to text, so the action chooses the
            // rendering; FormatProvider is not applied to it.
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(Char value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(Char[] buffer) {
            // Converts to a string and reuses the string overload, so the action receives one
            // string rather than separate chars.
            Write(new string(buffer));
        }

        /// <inheritdoc/>
        public override void Write(Char[] buffer, Int32 index, Int32 count) {
            // The whole array becomes a string before Substring picks the range, e.g. "hello" with
            // index 1 and count 3 yields "ell"; an out-of-range index or count makes Substring
            // throw ArgumentOutOfRangeException.
            Write(new string(buffer).Substring(index, count));
        }

        /// <inheritdoc/>
        public override void Write(Decimal value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(Double value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(Single value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(Int32 value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(Int64 value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(Object value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(String value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(String format, Object arg0) {
            // Formatting uses the provider given at construction; with the invariant default,
            // "{0}" applied to 1.5 gives "1.5" whatever the current culture, and a null format
            // makes string.Format throw.
            writeAction(string.Format(FormatProvider, format, arg0));
        }

        /// <inheritdoc/>
        public override void Write(String format, Object arg0, Object arg1) {
            writeAction(string.Format(FormatProvider, format, arg0, arg1));
        }

        /// <inheritdoc/>
        public override void Write(String format, Object arg0, Object arg1, Object arg2) {
            writeAction(string.Format(FormatProvider, format, arg0, arg1, arg2));
        }

        /// <inheritdoc/>
        public override void Write(String format, params Object[] arg) {
            writeAction(string.Format(FormatProvider, format, arg));
        }

        /// <inheritdoc/>
        public override void Write(UInt32 value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void Write(UInt64 value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine() {
            // An empty string is the only signal of a bare line break, since no newline characters
            // are passed.
            writeAction(string.Empty);
        }

        /// <inheritdoc/>
        public override void WriteLine(Boolean value) {
            // Identical to Write(Boolean): the value goes out with no terminator.
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(Char value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(Char[] buffer) {
            WriteLine(new string(buffer));
        }

        /// <inheritdoc/>
        public override void WriteLine(Char[] buffer, Int32 index, Int32 count) {
            // Builds the substring as the Write overload does, then goes through
            // WriteLine(String), which also appends nothing.
            WriteLine(new string(buffer).Substring(index, count));
        }

        /// <inheritdoc/>
        public override void WriteLine(Decimal value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(Double value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(Single value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(Int32 value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(Int64 value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(Object value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(String value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(String format, Object arg0) {
            // Formats exactly like the Write counterpart; the only difference from Write is the
            // call that was made, not the value the action sees.
            writeAction(string.Format(FormatProvider, format, arg0));
        }

        /// <inheritdoc/>
        public override void WriteLine(String format, Object arg0, Object arg1) {
            writeAction(string.Format(FormatProvider, format, arg0, arg1));
        }

        /// <inheritdoc/>
        public override void WriteLine(String format, Object arg0, Object arg1, Object arg2) {
            writeAction(string.Format(FormatProvider, format, arg0, arg1, arg2));
        }

        /// <inheritdoc/>
        public override void WriteLine(String format, params Object[] arg) {
            writeAction(string.Format(FormatProvider, format, arg));
        }

        /// <inheritdoc/>
        public override void WriteLine(UInt32 value) {
            writeAction(value);
        }

        /// <inheritdoc/>
        public override void WriteLine(UInt64 value) {
            writeAction(value);
        }

    }
}
