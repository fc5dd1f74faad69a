/*
 * Formats composite-format arguments by passing each one to a formatter registered for its exact
 * runtime type, or otherwise to IFormattable formatting with the wrapped culture, or plain
 * ToString.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace EvveVex.ApplicationHost.Globalization {
    internal class FormatProvider : IFormatProvider, ICustomFormatter {

        private readonly IFormatProvider _innerFormatProvider;

        /// <summary>
        /// Keyed by exact type; registering the same T again replaces the earlier formatter.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Func<String, object, String>> _registeredFormatters = new ConcurrentDictionary<Type, Func<String, object, String>>();

        internal FormatProvider(IFormatProvider formatProvider) {
            if (formatProvider == null)
                throw new ArgumentNullException("formatProvider");
            _innerFormatProvider = formatProvider;
        }

        internal FormatProvider() : this(CultureInfo.CurrentCulture) { }


        public void RegisterCustomFormatter<T>(Func<string, T, string> formatter) {
            if (formatter == null) {
                throw new ArgumentNullException(nameof(formatter));
            }
            // Any exception from the formatter, including a failed cast, falls back to default
            // formatting instead of failing the whole format call.
            _registeredFormatters[typeof(T)] = (format, arg) => {
                try {
                    return formatter(format, (T)arg);
                }
                catch {
                    return FormatDefault(format, arg);
                }
            };
        }


        /// <summary>
        /// Returns itself for every requested type, so string.Format takes it as the
        /// ICustomFormatter and sends each argument to Format.
        /// </summary>
        public object GetFormat(Type formatType) {
            return this;
        }

        private String FormatDefault(String format, object arg) {
            var formattableArg = arg as IFormattable;
            if (formattableArg != null) {
                return formattableArg.ToString(format, _innerFormatProvider);
            }
            return arg != null ? arg.ToString() : String.Empty;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider) {
            if (arg == null) {
                return string.Empty;
            }
            var argType = arg.GetType();
            // Lookup uses arg.GetType(), so a formatter registered for a base class or an
            // interface is not used for derived types.
            if (_registeredFormatters.TryGetValue(argType, out var formatter)) {
                return formatter(format, arg);
            }
            return FormatDefault(format, arg);
        }
    }
}
