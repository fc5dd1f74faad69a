using System;
using System.Globalization;

namespace BrimeVel.Common.Linq {
    /// <summary>
    /// LINQ extensions and helper methods for <see cref="CultureInfo"/> objects.
    /// </summary>
    /// <example>
    ///     <para>
    ///         An example of formatting a date and time value using the ISO 8601 standard:
    ///     </para>
    ///     <code language="cs">
    ///         // Get a current date and time value
    ///         var dateTime = DateTime.UtcNow;
    ///         
    ///         // Format the date and time value for the current (execution thread) culture,
    ///         // using the ISO 8601 format
    ///         var formattedDate = dateTime.ToString(
    ///             CultureInfo.CurrentCulture.ToIso8601DateFormatting().DateTimeFormat.FullDateTimePattern
    ///         );
    ///         Console.WriteLine(formattedDate); // 2017-03-05T12:14:27.0000011Z
    ///         
    ///         // Format date with 3 fraction-of-a-second decimal places
    ///         var formattedDateTime = dateTime.ToString(
    ///             CultureInfo.CurrentCulture
    ///                 .ToIso8601DateFormatting()
    ///                 .DateTimeFormat
    ///                 .FullDateTimePattern.Replace("FFFFFFF", "FFF")
    ///         );
    ///         Console.WriteLine(formattedDateTime); // 2017-03-05T12:14:27.001Z
    ///     </code>
    /// </example>
    /// <example>
    ///     <para>
    ///         An example of parsing an ISO 8601-formatted date and time string:
    ///     </para>
    ///     <code language="cs">
    ///         var dateStr = "2017-03-05T12:14:27.001Z";
    ///         
    ///         // Parse with the exact format
    ///         var format = CultureInfo.CurrentCulture.ToIso8601DateFormatting().DateTimeFormat.FullDateTimePattern.Replace("FFFFFFF", "FFF");
    ///         var date = DateTime.ParseExact(dateStr, format, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal);
    ///     </code>
    /// </example>
    public static class CultureInfoExtensions {

        /// <summary>
        /// The ISO-8601 representation of the date separator (quoted as a literal).
        /// </summary>
        private const string Iso8601DateSeparator = "'-'";

        /// <summary>
        /// The ISO-8601 representation of the time separator (quoted as a literal).
        /// </summary>
        private const string Iso8601TimeSeparator = "':'";

        /// <summary>
        /// The ISO-8601 representation of the separator between the date and time 
        /// components (quoted as a literal).
        /// </summary>
        private const string Iso8601DateTimeSeparator = "'T'";

        /// <summary>
        /// The ISO-8601 full date format string.
        /// </summary>
        public const string Iso8601DateFormat = "yyyy" + Iso8601DateSeparator + "MM" + Iso8601DateSeparator + "dd";

        /// <summary>
        /// The ISO-8601 full time format string.
        /// </summary>
        public const string Iso8601TimeFormat = "HH" + Iso8601TimeSeparator + "mm" + Iso8601TimeSeparator + "ss.FFFFFFFK";

        /// <summary>
        /// The ISO-8601 full date and time format string.
        /// </summary>
        public const string Iso8601DateTimeFormat =
            "yyyy" + Iso8601DateSeparator + "MM" + Iso8601DateSeparator + "dd" +
            Iso8601DateTimeSeparator + 
            "HH" + Iso8601TimeSeparator + "mm" + Iso8601TimeSeparator + "ss.FFFFFFFK";

        /// <summary>
        /// Returns a copy of a <see cref="CultureInfo"/> object that uses the ISO-8601 date and time
        /// format patterns.
        /// </summary>
        /// <param name="culture">
        ///     The culture.
        /// </param>
        /// <returns>
        ///     A new <see cref="CultureInfo"/> object that uses the ISO-8601 format patterns.
        /// </returns>
        public static CultureInfo ToIso8601DateFormatting(this CultureInfo culture) {
            if (culture == null) {
                // Extension methods can be called on a null receiver, so this check is explicit.
                throw new ArgumentNullException(nameof(culture));
            }

            // Cloning gives a writable copy. Read-only cultures such as the invariant culture
            // would throw if changed directly.
            var newCulture = (CultureInfo) culture.Clone();
            // The separators are the plain characters (not the quoted pattern literals), so "/" and
            // ":" in any format give '-' and ':' whatever the culture.
            newCulture.DateTimeFormat.DateSeparator = "-";
            newCulture.DateTimeFormat.TimeSeparator = ":";
            newCulture.DateTimeFormat.LongDatePattern = Iso8601DateFormat;
            newCulture.DateTimeFormat.LongTimePattern = Iso8601TimeFormat;
            // MonthDayPattern is set to the full date-time pattern, so the "M" format also yields
            // a full timestamp.
            newCulture.DateTimeFormat.MonthDayPattern = Iso8601DateTimeFormat;
            newCulture.DateTimeFormat.ShortDatePattern = Iso8601DateFormat;
            newCulture.DateTimeFormat.ShortTimePattern = Iso8601TimeFormat;
            // FFFFFFF drops trailing zero fractional digits, and K writes Z for UTC or an offset
            // for local time.
            newCulture.DateTimeFormat.FullDateTimePattern = Iso8601DateTimeFormat;
            return newCulture;
        }
    }
}
