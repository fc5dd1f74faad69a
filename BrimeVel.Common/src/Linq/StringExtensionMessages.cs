namespace BrimeVel.Common.Linq {
    /// <summary>
    /// Message texts used by <see cref="StringExtensions"/>.
    /// </summary>
    internal static class StringExtensionMessages {

        /// <summary>
        /// The timestamp string is missing.
        /// </summary>
        internal const string TimestampCannotBeNullOrEmpty = "The timestamp cannot be null, empty, or consist only of white space characters.";

        /// <summary>
        /// The string is not an absolute, Unix or relative timestamp.
        /// </summary>
        internal const string InvalidTimestampFormat = "The timestamp is not in a valid format.";

        /// <summary>
        /// The time span string is missing.
        /// </summary>
        internal const string TimeSpanCannotBeNullOrEmpty = "The time span cannot be null, empty, or consist only of white space characters.";

        /// <summary>
        /// The string is not a valid time span.
        /// </summary>
        internal const string InvalidTimeSpanFormat = "The time span is not in a valid format.";
    }
}
