using System;

namespace BrimeVel.Common.Diagnostics {

    /// <summary>
    /// A trace listener that delegates to a user-defined action when writing to the stream.
    /// </summary>
    public class TraceListener : System.Diagnostics.TraceListener {

        /// <summary>
        /// The action to invoke when writing values.
        /// </summary>
        private readonly Action<string> writeAction;

        /// <summary>
        /// Creates a new <see cref="TraceListener"/> trace listener.
        /// </summary>
        /// <param name="writeAction">
        ///   The action to invoke when writing messages.
        /// </param>
        public TraceListener(Action<String> writeAction) {

            // A null action is rejected up front so Write and WriteLine can call it unchecked.
            if (writeAction == null)
                throw new ArgumentNullException("writeAction");

            this.writeAction = writeAction;
        }

        /// <inheritdoc/>
        public override void Write(String message) {
            // Write and WriteLine both hand the message on unchanged; no newline is appended, so
            // line breaks are left to the action.
            writeAction(message);
        }

        /// <inheritdoc/>
        public override void WriteLine(String message) {
            writeAction(message);
        }

    }
}
