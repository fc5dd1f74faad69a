using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace BrimeVel.Common.Linq {
    /// <summary>
    /// Provides LINQ extension methods and helpers for <see cref="string">Strings</see>.
    /// </summary>
    public static class StringExtensions {

        /// <summary>
        /// Base regex pattern for validating time span strings.
        /// </summary>
        private const string BaseTimeSpanRegexPattern = @"(?<count>[0-9]*\.?[0-9]+)\s*(?<unit>ms|[ydhms])";

        /// <summary>
        /// Regex pattern for matching time spans.
        /// </summary>
        private const string TimeSpanRegexPattern = @"^\s*" + BaseTimeSpanRegexPattern + @"\s*$";

        /// <summary>
        /// Regex pattern for validating specific forms of relative date strings.
        /// </summary>
        private const string RelativeDateRegexPattern = @"^(\*|[ty])\s*(?:(?<operator>\+|-)\s*" + BaseTimeSpanRegexPattern + @")?\s*$";

        #region ToDateTime

        /// <summary>
        /// Validates a relative date and time string.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <param name="match">
        ///     When the method returns, contains the matching regular expression object.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> is a valid relative date 
        ///     string, otherwise <see langword="false"/>.
        /// </returns>
        private static bool IsRelativeDateTime(string s, out Match match) {
            if (string.IsNullOrWhiteSpace(s)) {
                match = null;
                return false;
            }

            // IgnorePatternWhitespace removes the literal spaces from the pattern; the \s* tokens
            // still allow spaces in the input.
            var regex = new Regex(
                RelativeDateRegexPattern, 
                RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace
            );

            // Prefixes are case-insensitive, so "T" and "Y" match as well. The match carries the
            // operator, count and unit groups that ToDateTime uses.
            match = regex.Match(s);
            return match.Success;
        }

        /// <summary>
        /// Returns a value indicating if the specified string contains a valid relative
        /// date.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the string contains a valid relative date, otherwise 
        ///     <see langword="false"/>.
        /// </returns>
        /// <example>
        ///     <para>
        ///         Examples of valid relative date expressions:
        ///     </para>
        ///     <code language="cs">
        ///         "*"         // Now
        ///         "* - 1d"    // 1 day ago
        ///         t           // Today
        ///         "t - 6h"    // Six hours ago
        ///         y           // Yesterday
        ///         "y - 5h"    // Five hours before yesterday
        ///     </code>
        /// </example>
        public static bool IsRelativeDateTime(this string s) {
            Match _;

            return IsRelativeDateTime(s, out _);
        }

        /// <summary>
        /// Returns a value indicating if a string contains a valid absolute date and 
        /// time.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <param name="formatProvider">
        ///     The format provider to use.
        /// </param>
        /// <param name="dateTimeStyle">
        ///     The date and time parsing styles.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the string contains an absolute date, otherwise
        ///     <see langword="false"/>.
        /// </returns>
        public static bool IsAbsoluteDateTime(
            this string s, 
            IFormatProvider formatProvider,
            DateTimeStyles dateTimeStyle) {

            if (string.IsNullOrWhiteSpace(s)) {
                return false;
            }

            var _ = new DateTime();
            // When formatProvider is null, the current culture parses the string.
            return DateTime.TryParse(s, formatProvider, dateTimeStyle, out _);
        }

        /// <summary>
        /// Returns a value indicating if a string contains a valid numeric date and time.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the string contains a numeric date, otherwise
        ///     <see langword="false"/>.
        /// </returns>
        /// <remarks>
        ///     <para>
        ///         A numeric date is a floating point value representing the number of 
        ///         milliseconds that have elapsed since midnight, 1st January, 1970.
        ///     </para>
        /// </remarks>
        /// <example>
        ///     <para>
        ///         Examples of valid numeric date values:
        ///     </para>
        ///     <code language="cs">
        ///         "123.456"
        ///         "123456"
        ///     </code>
        /// </example>
        public static bool IsNumericDateTime(this string s) {
            if (string.IsNullOrWhiteSpace(s)) {
                return false;
            }

            var _ = 0d;
            // The current culture is used here, so "123,456" can count as numeric in some
            // cultures.
            return double.TryParse(s, out _);
        }

        /// <summary>
        /// Returns a value indicating if a string contains a valid date and time.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <param name="match">
        ///     When the method returns, contains a matching regular expression object
        ///     if <paramref name="s"/> contains a valid relative date.
        /// </param>
        /// <param name="formatProvider">
        ///     The format provider to use.
        /// </param>
        /// <param name="dateTimeStyle">
        ///     The date and time parsing styles.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the string contains a date, otherwise
        ///     <see langword="false"/>.
        /// </returns>
        private static bool IsDateTime(
            string s,
            IFormatProvider formatProvider,
            DateTimeStyles dateTimeStyle, 
            out Match match) {

            if (string.IsNullOrWhiteSpace(s)) {
                match = null;
                return false;
            }

            // The absolute check runs first, so strings that parse as both a number and a date are
            // taken as dates. The match stays null unless the string is relative.
            if (s.IsAbsoluteDateTime(formatProvider, dateTimeStyle)) {
                match = null;
                return true;
            }

            if (s.IsNumericDateTime()) {
                match = null;
                return true;
            }

            return IsRelativeDateTime(s, out match);
        }

        /// <summary>
        /// Returns a value indicating if a string contains a valid date and time.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <param name="formatProvider">
        ///     The format provider to use.
        /// </param>
        /// <param name="dateTimeStyle">
        ///     The date and time parsing styles.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the string contains a date, otherwise
        ///     <see langword="false"/>.
        /// </returns>
        public static bool IsDateTime(
            this string s,
            IFormatProvider formatProvider,
            DateTimeStyles dateTimeStyle) {

            Match _;

            return IsDateTime(s, formatProvider, dateTimeStyle, out _);
        }

        /// <summary>
        /// Returns a value indicating if a string contains a valid absolute, numeric,
        /// or relative date and time.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the string contains a date, otherwise
        ///     <see langword="false"/>.
        /// </returns>
        public static bool IsDateTime(this string s) {

            Match _;

            return IsDateTime(s, null, DateTimeStyles.None, out _);
        }

        /// <summary>
        /// Converts a valid date and time string to its <see cref="DateTime"/> 
        /// equivalent.
        /// </summary>
        /// <param name="s">
        ///     The valid date and time string.
        /// </param>
        /// <param name="baseDate">
        ///     The base date to use when calculating a date from a relative
        ///     date and time.
        /// </param>
        /// <param name="formatProvider">
        ///     The format provider to use.
        /// </param>
        /// <param name="dateTimeStyle">
        ///     The date and time parsing styles.
        /// </param>
        /// <returns>
        ///     The <see cref="DateTime"/> equivalent of <paramref name="s"/>.
        /// </returns>
        public static DateTime ToDateTime(
            this string s,
            DateTime baseDate,
            IFormatProvider formatProvider,
            DateTimeStyles dateTimeStyle) {

            if (string.IsNullOrWhiteSpace(s)) {
                throw new ArgumentException(StringExtensionMessages.TimestampCannotBeNullOrEmpty, nameof(s));
            }

            Match relativeMatch;

            if (!IsDateTime(s, formatProvider, dateTimeStyle, out relativeMatch)) {
                throw new FormatException(StringExtensionMessages.InvalidTimestampFormat);
            }

            // Convert Unix time (milliseconds offset from January 1st, 1970) to a valid DateTime timestamp
            double unixTime;
            // This runs before the absolute branch, so a string accepted as both an absolute date
            // and a number is read as Unix milliseconds. For example, 86400000 gives 1970-01-02
            // UTC.
            if (double.TryParse(s, out unixTime)) {
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(unixTime);
            }

            // See if we have an absolute date
            if (relativeMatch == null) {
                // A null match here means the string passed as absolute but not as numeric.
                return DateTime.Parse(s, formatProvider, dateTimeStyle);
            }
            
            // At this point the string can only contain a valid relative date and time; see if we have an operator
            if (!relativeMatch.Groups["operator"].Success) {
                // No operator; the relative date and time string is just the base date
                return baseDate;
            }

            // Got an operator; grab the time span value for processing
            var timeSpan = relativeMatch.ToTimeSpan();

            // Do we have a "-" operator?
            if (relativeMatch.Groups["operator"].Value == "-") {
                // Make the time span negative
                timeSpan = timeSpan.Negate();
            }

            // Add and return new value
            return baseDate.Add(timeSpan);
        }

        /// <summary>
        /// Tries to convert a date and time string to a <see cref="DateTime"/> value.
        /// </summary>
        /// <param name="s">
        ///     The date and time string to validate.
        /// </param>
        /// <param name="baseDate">
        ///     The base date to use when calculating a date from a relative 
        ///     date and time.
        /// </param>
        /// <param name="formatProvider">
        ///     The format provider to use.
        /// </param>
        /// <param name="dateTimeStyle">
        ///     The date and time parsing styles.
        /// </param>
        /// <param name="dateTime">
        ///     The converted date. When existing, contains the default value if
        ///     <paramref name="s"/> could not be converted.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> was successfully
        ///     converted to a date, otherwise <see langword="false"/>.
        /// </returns>
        public static bool TryConvertToDateTime(
            this string s,
            DateTime baseDate,
            IFormatProvider formatProvider,
            DateTimeStyles dateTimeStyle,
            out DateTime dateTime) {

            try {
                dateTime = s.ToDateTime(baseDate, formatProvider, dateTimeStyle);
                return true;
            }
            catch {
                dateTime = default(DateTime);
                return false;
            }
        }

        /// <summary>
        /// Converts a valid date and time string to its <see cref="DateTime"/> 
        /// equivalent.
        /// </summary>
        /// <param name="s">
        ///     The valid date and time string.
        /// </param>
        /// <param name="formatProvider">
        ///     The format provider to use.
        /// </param>
        /// <param name="dateTimeStyle">
        ///     The date and time parsing styles.
        /// </param>
        /// <returns>
        ///     The <see cref="DateTime"/> equivalent of <paramref name="s"/>.
        /// </returns>
        public static DateTime ToDateTime(
            this string s,
            IFormatProvider formatProvider,
            DateTimeStyles dateTimeStyle) {

            // The base is "now" in UTC only when AssumeUniversal is set, and in local time
            // otherwise.
            return s.ToDateTime(
                dateTimeStyle.HasFlag(DateTimeStyles.AssumeUniversal)
                    ? DateTime.UtcNow
                    : DateTime.Now, 
                formatProvider, 
                dateTimeStyle);
        }

        /// <summary>
        /// Tries to convert a date and time string to a <see cref="DateTime"/> value.
        /// </summary>
        /// <param name="s">
        ///     The date and time string to validate.
        /// </param>
        /// <param name="formatProvider">
        ///     The format provider to use.
        /// </param>
        /// <param name="dateTimeStyle">
        ///     The date and time parsing styles.
        /// </param>
        /// <param name="dateTime">
        ///     The converted date. When existing, contains the default value if
        ///     <paramref name="s"/> could not be converted.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> was successfully
        ///     converted to a date, otherwise <see langword="false"/>.
        /// </returns>
        public static bool TryConvertToDateTime(
            this string s,
            IFormatProvider formatProvider,
            DateTimeStyles dateTimeStyle,
            out DateTime dateTime) {

            try {
                dateTime = s.ToDateTime(
                    dateTimeStyle.HasFlag(DateTimeStyles.AssumeUniversal)
                        ? DateTime.UtcNow
                        : DateTime.Now,
                    formatProvider,
                    dateTimeStyle);

                return true;
            }
            catch {
                dateTime = default(DateTime);
                return false;
            }
        }

        /// <summary>
        /// Converts a valid date and time string to its <see cref="DateTime"/> 
        /// equivalent.
        /// </summary>
        /// <param name="s">
        ///     The valid date and time string.
        /// </param>
        /// <param name="baseDate">
        ///     The base date to use when calculating a date from a relative
        ///     date and time.
        /// </param>
        /// <returns>
        ///     The <see cref="DateTime"/> equivalent of <paramref name="s"/>.
        /// </returns>
        public static DateTime ToDateTime(this string s, DateTime baseDate) {
            return s.ToDateTime(baseDate, null, DateTimeStyles.None);
        }

        /// <summary>
        /// Tries to convert a date and time string to a <see cref="DateTime"/> value.
        /// </summary>
        /// <param name="s">
        ///     The date and time string to validate.
        /// </param>
        /// <param name="baseDate">
        ///     The base date to use when calculating a date from a relative 
        ///     date and time.
        /// </param>
        /// <param name="dateTime">
        ///     The converted date. When existing, contains the default value if
        ///     <paramref name="s"/> could not be converted.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> was successfully
        ///     converted to a date, otherwise <see langword="false"/>.
        /// </returns>
        public static bool TryConvertToDateTime(
            this string s,
            DateTime baseDate,
            out DateTime dateTime) {

            // Blank input returns false before any parsing, so no exception is thrown.
            if (string.IsNullOrWhiteSpace(s)) {
                dateTime = default(DateTime);
                return false;
            }

            try {
                dateTime = s.ToDateTime(baseDate);
                return true;
            }
            catch {
                dateTime = default(DateTime);
                return false;
            }
        }
                
        /// <summary>
        /// Converts a valid date and time string to its <see cref="DateTime"/> 
        /// equivalent.
        /// </summary>
        /// <param name="s">
        ///     The valid date and time string.
        /// </param>
        /// <returns>
        ///     The <see cref="DateTime"/> equivalent of <paramref name="s"/>.
        /// </returns>
        public static DateTime ToDateTime(this string s) {
            // The base is chosen by the first character. Null input throws here, because
            // StartsWith is called on it.
            if (s.StartsWith("*")) {
                // Now
                return s.ToDateTime(DateTime.Now);
            }
            else if (s.StartsWith("t", StringComparison.InvariantCultureIgnoreCase)) {
                // Today
                return s.ToDateTime(DateTime.Today);
            }
            else if (s.StartsWith("y", StringComparison.InvariantCultureIgnoreCase)) {
                // Yesterday
                return s.ToDateTime(DateTime.Today.AddDays(-1));
            }
            else {
                // Unix time or absolute date; predetermined base date doesn't matter
                return s.ToDateTime(DateTime.Now);
            }
        }

        /// <summary>
        /// Tries to convert a date and time string to a <see cref="DateTime"/> value.
        /// </summary>
        /// <param name="s">
        ///     The date and time string to validate.
        /// </param>
        /// <param name="dateTime">
        ///     The converted date. When existing, contains the default value if
        ///     <paramref name="s"/> could not be converted.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> was successfully
        ///     converted to a date, otherwise <see langword="false"/>.
        /// </returns>
        public static bool TryConvertToDateTime(
            this string s,
            out DateTime dateTime) {

            if (string.IsNullOrWhiteSpace(s)) {
                dateTime = default(DateTime);
                return false;
            }

            try {
                dateTime = s.ToDateTime();
                return true;
            }
            catch {
                dateTime = default(DateTime);
                return false;
            }
        }

        #endregion

        #region TimeSpans

        /// <summary>
        /// Returns a value indicating if the specified value is a valid .NET 
        /// <see cref="TimeSpan"/> string, or a valid digit + unit 
        /// <see cref="TimeSpan"/> string.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <param name="m">
        ///     When the method returns, contains the regular expression match
        ///     or <see langword="null"/> if <paramref name="s"/> was a valid .NET
        ///     <see cref="TimeSpan"/> string.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the specified value is a valid time span, 
        ///     otherwise <see langword="false"/>.
        /// </returns>
        private static bool IsTimeSpan(string s, out Match m) {
            // Unlike the relative pattern, this one is anchored, so text before or after the span
            // is rejected.
            var regex = new Regex(
                TimeSpanRegexPattern, 
                RegexOptions.IgnoreCase
            );

            TimeSpan _;

            // A standard .NET time span wins first, so "5" reads as five days, not as a count
            // without a unit.
            if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out _)) {
                // Can be treated as a standard .NET TimeSpan
                m = null;
                return true;
            }

            m = regex.Match(s);
            return m.Success;
        }

        /// <summary>
        /// Returns a value indicating if the specified value is a valid 
        /// <see cref="TimeSpan"/> string.
        /// </summary>
        /// <param name="s">
        ///     The string to validate.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the specified string is a valid
        ///     <see cref="TimeSpan"/> string, otherwise <see langword="false"/>.
        /// </returns>
        /// <example>
        ///     <para>
        ///         Examples of valid time span strings:
        ///     </para>
        ///     <code language="cs">
        ///         "1.02:03:04"    // One day, 2 hours, 3 minutes, and 4 seconds.
        ///         "3y"            // Three years
        ///         "5d"            // Five days
        ///     </code>
        /// </example>
        /// <remarks>
        ///     <para>
        ///         <see cref="TimeSpan"/> strings can be in either .NET time span
        ///         format, or can contain a unit character.
        ///     </para>
        ///     <para>
        ///         Units:
        ///     </para>
        ///     <list>
        ///         <item>
        ///             <term><c>y</c></term>
        ///             <description>
        ///                 Indicates the number of <strong>years</strong>.
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <term><c>d</c></term>
        ///             <description>
        ///                 Indicates the number of <strong>days</strong>.
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <term><c>h</c></term>
        ///             <description>
        ///                 Indicates the number of <strong>hours</strong>.
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <term><c>m</c></term>
        ///             <description>
        ///                 Indicates the number of <strong>minutes</strong>.
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <term><c>s</c></term>
        ///             <description>
        ///                 Indicates the number of <strong>seconds</strong>.
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <term><c>ms</c></term>
        ///             <description>
        ///                 Indicates the number of <strong>milliseconds</strong>.
        ///             </description>
        ///         </item>
        ///     </list>
        /// </remarks>
        public static bool IsTimeSpan(this string s) {
            if (string.IsNullOrWhiteSpace(s)) {
                return false;
            }
            
            Match _;

            return IsTimeSpan(s, out _);
        }

        /// <summary>
        /// Converts a valid regular expression match object to its
        /// <see cref="TimeSpan"/> equivalent.
        /// </summary>
        /// <param name="m">
        ///     The regular expression matching object.
        /// </param>
        /// <returns>
        ///     The <see cref="TimeSpan"/> equivalent of <paramref name="m"/>.
        /// </returns>
        private static TimeSpan ToTimeSpan(this Match m) {
            // The count is parsed with the invariant culture, matching the regex, which only
            // accepts '.' as the decimal point.
            var count = Convert.ToDouble(m.Groups["count"].Value, CultureInfo.InvariantCulture);

            switch (m.Groups["unit"].Value.ToUpperInvariant()) {
                case "Y":
                    // A year is a fixed 365 days, with no leap years. For example, "1.5y" is 547.5
                    // days.
                    return TimeSpan.FromTicks((long)(TimeSpan.TicksPerDay * 365 * count));
                case "D":
                    return TimeSpan.FromTicks((long)(TimeSpan.TicksPerDay * count));
                case "H":
                    return TimeSpan.FromTicks((long)(TimeSpan.TicksPerHour * count));
                // "M" means minutes. Months are not supported, and "MS" is a separate case.
                case "M":
                    return TimeSpan.FromTicks((long)(TimeSpan.TicksPerMinute * count));
                case "S":
                    return TimeSpan.FromTicks((long)(TimeSpan.TicksPerSecond * count));
                case "MS":
                    // The cast to long truncates fractional ticks, and a huge count overflows
                    // during the multiplication.
                    return TimeSpan.FromTicks((long)(TimeSpan.TicksPerMillisecond * count));
                default:
                    // The default case is only reached if the unit group is empty, which the regex
                    // does not allow.
                    return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Converts a valid time span string to its <see cref="TimeSpan"/>
        /// equivalent.
        /// </summary>
        /// <param name="s">
        ///     The valid time span string.
        /// </param>
        /// <returns>
        ///     The <see cref="TimeSpan"/> equivalent of <paramref name="s"/>.
        /// </returns>
        public static TimeSpan ToTimeSpan(this string s) {
            if (string.IsNullOrWhiteSpace(s)) {
                throw new ArgumentException(StringExtensionMessages.TimeSpanCannotBeNullOrEmpty, nameof(s));
            }

            Match m;

            if (!IsTimeSpan(s, out m)) {
                throw new FormatException(StringExtensionMessages.InvalidTimeSpanFormat);
            }

            // Null means we have a standard .NET time span
            return m == null ? TimeSpan.Parse(s, CultureInfo.InvariantCulture) : m.ToTimeSpan();
        }

        /// <summary>
        /// Tries to convert a time span string to a <see cref="TimeSpan"/> value.
        /// </summary>
        /// <param name="s">
        ///     The time span string to validate.
        /// </param>
        /// <param name="timeSpan">
        ///     The converted time span. When existing, contains the default value if
        ///     <paramref name="s"/> could not be converted.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> was successfully
        ///     converted to a time span, otherwise <see langword="false"/>.
        /// </returns>
        public static bool TryConvertToTimeSpan(this string s, out TimeSpan timeSpan) {

            if (string.IsNullOrWhiteSpace(s)) {
                timeSpan = default(TimeSpan);
                return false;
            }

            try {
                timeSpan = s.ToTimeSpan();
                return true;
            }
            catch {
                timeSpan = default(TimeSpan);
                return false;
            }
        }

        #endregion

        #region Regexes

        /// <summary>
        /// Escape sequences for special regex characters.
        /// </summary>
        private static readonly string[] RegexSpecialCharacterEscapes = new string[] {
            @"\\", // Backslash needs to be matched first!
            @"\.", // . is a wildcard for any character
            @"\$",
            @"\^",
            @"\{",
            @"\[",
            @"\(",
            @"\|",
            @"\)",
            @"\*",
            @"\+",
            @"\?"
        };

        /// <summary>
        /// Converts a value to a <see cref="Regex"/> object.
        /// </summary>
        /// <param name="s">
        ///     The regular expression string.
        /// </param>
        /// <param name="options">
        ///     Regular expression options controlling the object creation.
        /// </param>
        /// <returns>
        ///     A new <see cref="Regex"/> object.
        /// </returns>
        /// <remarks>
        ///     <para>
        ///         Any special regular expression character will be escaped upon
        ///         return.
        ///     </para>
        /// </remarks>
        public static Regex ToRegex(this string s, RegexOptions options) {
            if (string.IsNullOrWhiteSpace(s)) {
                throw new ArgumentNullException(nameof(s));
            }

            // Ensure any regex characters in the original string are escaped
            var modifiedString = RegexSpecialCharacterEscapes.Aggregate(s, (current, specialCharacter) => Regex.Replace(current, specialCharacter, specialCharacter, options));

            // The same options are passed to the escaping Replace calls and to the final regex.
            return new Regex(modifiedString, options);
        }

        /// <summary>
        /// Returns a value indicating whether the current string matches a regular
        /// expression.
        /// </summary>
        /// <param name="s">
        ///     The value to test.
        /// </param>
        /// <param name="expression">
        ///     The regular expression to match.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> matches 
        ///     <paramref name="expression"/>; otherwise <see langword="false"/>.
        /// </returns>
        public static bool Like(this string s, Regex expression) {
            if (s == null) {
                return false;
            }
            if (expression == null) {
                throw new ArgumentNullException(nameof(expression));
            }

            var m = expression.Match(s);

            return m.Success;
        }

        /// <summary>
        /// Returns a value indicating whether the current string matches a pattern.
        /// </summary>
        /// <param name="s">
        ///     The value to test.
        /// </param>
        /// <param name="pattern">
        ///     The wildcard expression to match. The '?' wildcard represents any single
        ///     character, and the '*' wildcard represents zero or more characters.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="s"/> matches
        ///     <paramref name="pattern"/>; otherwise <see langword="false"/>.
        /// </returns>
        public static bool Like(this string s, string pattern) {
            if (s == null) {
                return false;
            }
            if (pattern == null) {
                throw new ArgumentNullException(nameof(pattern));
            }

            // Exact match means we can just return true
            if (string.Equals(s, pattern, StringComparison.Ordinal)) {
                // This ordinal check lets a pattern with no wildcards match itself exactly, before
                // the case-insensitive regex is built.
                return true;
            }

            // Ensure any regex characters in the pattern are escaped
            pattern = new string[] { @"\", ".", "$", "^", "{", "[", "(", "|", ")", "+" }.Aggregate(pattern, (current, t) => current.Replace(t, @"\" + t));

            // Replace '?' with '.' and '*' with '.*?'
            pattern = pattern.Replace('?', '.');
            // The lazy .*? still has to span the whole string, because the pattern is anchored
            // with ^ and $.
            pattern = pattern.Replace("*", ".*?");

            // Create a regular expression
            var regex = new Regex(
                "^" + pattern + "$",
                RegexOptions.IgnoreCase);

            // Pass to Like() method that takes in a Regex
            return s.Like(regex);
        }

        #endregion

        /// <summary>
        /// Truncates a string.
        /// </summary>
        /// <param name="s">
        ///     The string to truncate.
        /// </param>
        /// <param name="maxLength">
        ///     The maximum length of the truncated portion of the string.
        /// </param>
        /// <param name="suffix">
        ///     An optional suffix to append after the truncated portion of the 
        ///     string.
        /// </param>
        /// <returns>
        ///     <paramref name="s"/> truncated to <paramref name="maxLength"/>, 
        ///     with an optional <paramref name="suffix"/> appended to the truncated 
        ///     string.
        /// </returns>
        public static string Truncate(
            this string s,
            int maxLength,
            string suffix = null) {

            if (string.IsNullOrEmpty(s)) {
                return s;
            }

            // A maxLength of zero or less disables truncation, and the string is returned
            // unchanged.
            if (maxLength <= 0 || s.Length <= maxLength) {
                return s;
            }

            // A suffix that would take up the whole length is dropped and the text is cut plainly.
            if (string.IsNullOrEmpty(suffix) || suffix.Length >= maxLength) {
                return s.Substring(0, maxLength);
            }

            // The suffix counts toward maxLength. For example, "abcdefgh" truncated to 5 with
            // "..." gives "ab...".
            return s.Substring(0, maxLength - suffix.Length) + suffix;
        }
    }
}
