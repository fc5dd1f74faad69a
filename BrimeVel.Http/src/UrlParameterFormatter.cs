/*
 * Acts as a format provider for string.Format that URI-escapes each formatted argument, while the
 * wrapped provider still supplies culture-specific formatting.
 */
using System;

namespace BrimeVel.Http {
    internal class UrlParameterFormatter : IFormatProvider, ICustomFormatter {

        private readonly IFormatProvider _formatProvider;


        private UrlParameterFormatter(IFormatProvider formatProvider) {
            _formatProvider = formatProvider;
        }


        public static IFormatProvider GetFormatProvider(IFormatProvider innerProvider) {
            return new UrlParameterFormatter(innerProvider);
        }


        public object GetFormat(Type formatType) {
            // Returning itself for every format type makes string.Format use this class as the
            // ICustomFormatter for each argument.
            return this;
        }


        public string Format(string format, object arg, IFormatProvider formatProvider) {
            if (arg is IFormattable) {
                // For example, "a b" escapes to "a%20b".
                return Uri.EscapeDataString(((IFormattable) arg).ToString(format, _formatProvider));
            }
            else if (arg != null) {
                return Uri.EscapeDataString(arg.ToString());
            }
            else {
                // A null argument becomes an empty string.
                return string.Empty;
            }
        }
    }
}
