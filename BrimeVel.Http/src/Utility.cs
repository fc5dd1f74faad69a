using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;

namespace BrimeVel.Http {
    /// <summary>
    /// Provides utility functions.
    /// </summary>
    public static class Utility {

        /// <summary>
        /// The default query string parameter name used to specify the desired response <c>Content-Type</c>/<c>Accept</c>.
        /// </summary>
        public const string DefaultQueryStringFormatMappingParameterName = "format";

        /// <summary>
        /// The default accepted media type names and <a href="https://tools.ietf.org/html/rfc7231#section-5.3.1">quality factors (q)</a> of a HTTP client.
        /// </summary>
        public static IReadOnlyDictionary<string, double> DefaultAcceptedMediaTypes {
            get {
                // A new read-only wrapper is returned on each call so callers cannot change the
                // shared defaults.
                return new ReadOnlyDictionary<string, double>(DefaultMediaTypesWithQuality);
            }
        }


        /// <summary>
        /// Keys compare without case so lookups by media type match header casing rules.
        /// </summary>
        private static readonly IDictionary<string, double> DefaultMediaTypesWithQuality = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase) {
            { "application/json", 0.8 },
            { "application/xml", 0.5 }
        };

        /// <summary>
        /// Adds a query string parameter that can be used to specify a Media Type when making HTTP requests. 
        /// </summary>
        /// <param name="parameterName">
        /// The name of the query string parameter. Cannot be <c>null</c>, empty or consist only of white space characters.
        /// </param>
        /// <param name="config">
        /// The <see cref="System.Web.Http.HttpConfiguration"/>.
        /// </param>
        public static void AddQueryStringFormatMapping(string parameterName, System.Web.Http.HttpConfiguration config) {
            if (string.IsNullOrWhiteSpace(parameterName)) {
                throw new System.ArgumentException(UtilityResources.QueryStringParameterNameCannotBeNullOrEmpty, "parameterName");
            }
            if (config == null) {
                throw new System.ArgumentNullException("config");
            }

            // Trimmed after validation so the stored parameter name never carries surrounding
            // white space.
            parameterName = parameterName.Trim();

            // Counts how many media types have produced each short name across all formatters, so
            // later duplicates get a numbered suffix.
            var mapped = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var formatter in config.Formatters) {

                // JSON and XML formatters get a single fixed mapping and skip the per-media-type
                // loop, so they never add to the counts.
                if (formatter is JsonMediaTypeFormatter) {
                    formatter.AddQueryStringMapping(parameterName, "json", "application/json");
                    continue;
                }

                if (formatter is XmlMediaTypeFormatter) {
                    formatter.AddQueryStringMapping(parameterName, "xml", "application/xml");
                    continue;
                }

                // A copy of the list is iterated because adding mappings may touch the formatter
                // while the loop runs.
                foreach (var mediaType in formatter.SupportedMediaTypes.ToList()) {
                    // The short name is the part after the last slash; for example
                    // "text/tab-separated-values" gives "tab-separated-values" and "text/tsv"
                    // gives "tsv".
                    var mapping = mediaType.MediaType.Substring(mediaType.MediaType.LastIndexOf('/') + 1);
                    int count;
                    if (mapped.TryGetValue(mapping, out count)) {
                        mapped[mapping] = count + 1;
                        // The second formatter offering "plain" is mapped as "plain-2", the third
                        // as "plain-3", while the first keeps "plain".
                        mapping = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", mapping, mapped[mapping]);
                    }
                    else {
                        mapped[mapping] = 1;
                    }

                    formatter.AddQueryStringMapping(
                        parameterName, 
                        mapping, 
                        mediaType.MediaType
                    );
                }
            }
        }

        /// <summary>
        /// Equivalent to calling <see cref="AddQueryStringFormatMapping(string, System.Web.Http.HttpConfiguration)"/> with the <see cref="DefaultQueryStringFormatMappingParameterName"/> value.
        /// </summary>
        /// <param name="config">
        /// The <see cref="System.Web.Http.HttpConfiguration"/>.
        /// </param>
        public static void AddQueryStringFormatMapping(System.Web.Http.HttpConfiguration config) {
            // Uses the parameter name "format", so a request can add ?format=json to pick its
            // response type.
            AddQueryStringFormatMapping(DefaultQueryStringFormatMappingParameterName, config);
        }

        /// <summary>
        /// Gets a delegate that can be used with <see cref="HttpClientBuilder.ConfigureHttpMessageHandlerBuilder(System.Action{HttpMessageHandlerBuilder})"/> 
        /// to configure an <see cref="HttpMessageHandler"/>.
        /// </summary>
        /// <param name="credentials">
        /// The optional credentials to use when accessing the target HTTP resource. 
        /// This parameter can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// The optional proxy settings. 
        /// This parameter can be <c>null</c>.
        /// </param>
        /// <remarks>
        /// <para>
        /// The <see cref="HttpMessageHandler"/> will use the following default settings if the relevant method parameter is <c>null</c>:
        /// </para>
        /// <list type="bullet">
        ///     <item>
        ///         <term>Credentials</term>
        ///         <description>Default credentials for the application will be used to make outgoing requests</description>
        ///     </item>
        ///     <item>
        ///         <term>Proxy</term>
        ///         <description>System proxy settings will be used</description>
        ///     </item>
        /// </list>
        /// <para>
        /// Pass in a value for the <paramref name="credentials"/> and <paramref name="proxy"/> parameters to customize the values
        /// used instead of the defaults.
        /// </para>
        /// <para>
        /// A <c>Func&lt;T&gt;</c> is provided for the <paramref name="credentials"/> and <paramref name="proxy"/> 
        /// parameters so that the caller can decide at creation-time whether the session or authentication tokens to use to authenticate 
        /// outgoing requests are valid. If, for example, a <c>Func&lt;T&gt;</c> that returns an authentication token were passed in and the 
        /// token is invalid by the time the delegate constructed using this method is invoked, any outgoing calls may fail, even if the token was 
        /// valid when the <c>Func&lt;T&gt;</c> was passed into the method.
        /// </para>
        /// </remarks>
        /// <returns>
        /// An action that configures an <see cref="HttpMessageHandlerBuilder"/>.
        /// </returns>
        public static System.Action<HttpMessageHandlerBuilder> CreateMessageHandlerConfigurationDelegate(
            System.Func<ICredentials> credentials = null, 
            System.Func<IWebProxy> proxy = null) {

            // Credentials and proxy are resolved each time the builder runs, not when this
            // delegate is created, so each handler gets current values.
            return builder => {
                var credentialsValue = credentials?.Invoke();
                var proxyValue = proxy?.Invoke();
                // Default credentials and the system proxy settings are used only when no function
                // was given for them; a function that returns null still disables them.
                var handler = new BeforeSendCallbackClientHandler() {
                    UseDefaultCredentials = credentials == null,
                    Credentials = credentialsValue,
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                    Proxy = proxyValue,
                    UseProxy = proxy == null || proxyValue != null
                };
                builder.PrimaryHandler = handler;
            };
        }


        /// <summary>
        /// Gets an HTTP client that is configured for general-purpose use.
        /// </summary>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// The HTTP proxy settings. 
        /// This parameter can be <c>null</c>.
        /// </param>
        /// <param name="cookieContainer">
        /// The <c>CookieContainer</c> to use in requests and responses.
        /// This parameter can be <c>null</c>.
        /// </param>
        /// <returns>
        /// An <c>HttpClientHandler</c> object with the specified client configuration.
        /// </returns>
        /// <remarks>
        /// If a <paramref name="cookieContainer"/> is not explicitly specified, HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static BeforeSendCallbackClientHandler GetHttpClientHandler(ICredentials credentials, IWebProxy proxy, CookieContainer cookieContainer) {
            // With null credentials the handler uses the application's default credentials
            // instead, and with a null proxy the system proxy settings.
            var handler = new BeforeSendCallbackClientHandler() {
                UseDefaultCredentials = credentials == null,
                Credentials = credentials,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                Proxy = proxy,
                UseProxy = true,
                UseCookies = cookieContainer != null
            };

            // The container is used only when one is given; otherwise cookies are neither stored
            // nor sent.
            if (cookieContainer != null) {
                handler.CookieContainer = cookieContainer;
            }

            return handler;
        }


        /// <summary>
        /// Gets an HTTP client handler that is configured for general-purpose use with default credentials, proxy settings and disabling the 
        /// Cookie Container functionality.
        /// </summary>
        /// <returns>
        /// An <c>HttpClientHandler</c> object with default client configuration.
        /// </returns>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static BeforeSendCallbackClientHandler GetHttpClientHandler() {
            return GetHttpClientHandler(null, null, null);
        }


        #region GetHttpClient (HttpClientHandler, IEnumerable<KeyValuePair<string, double>>)


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="handler">
        /// The client handler to use for requests. Cannot be <c>null</c>.
        /// Use <see cref="Utility.GetHttpClientHandler(ICredentials, IWebProxy, CookieContainer)"/> to get a client handler with appropriate 
        /// settings.
        /// </param>
        /// <param name="acceptedMediaTypes">
        /// A collection of accepted Media Type <see cref="KeyValuePair{String,Double}"/>s, where each item in the collection is the expected Media 
        /// Type (e.g. "application/json" or "application/xml") and each value represents the <c>quality</c> parameter.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(System.Uri baseAddress, HttpClientHandler handler, IEnumerable<KeyValuePair<string, double>> acceptedMediaTypes) {

            if (baseAddress == null) {
                throw new System.ArgumentNullException("baseAddress");
            }
            if (handler == null) {
                throw new System.ArgumentNullException("handler");
            }
            // At least one media type is required so the Accept header is never empty.
            if (acceptedMediaTypes == null || !acceptedMediaTypes.Any()) {
                throw new System.ArgumentException(UtilityResources.AcceptedMediaTypesCannotBeNullOrEmpty, "acceptedMediaTypes");
            }
            
            var baseAddressStr = baseAddress.ToString();
            // The handler is not disposed with the client, so the caller keeps ownership of it.
            var http = new HttpClient(handler, false) {
                BaseAddress = new System.Uri(
                    baseAddressStr.EndsWith("/", System.StringComparison.OrdinalIgnoreCase)
                        ? baseAddressStr
                        : baseAddressStr + "/"
                )
            };

            // Default headers are cleared so only the Accept entries added below are sent.
            http.DefaultRequestHeaders.Clear();

            foreach (var mediaTypeQualityPair in acceptedMediaTypes) {

                // From <http://tools.ietf.org/html/rfc2616#section-14.1>:
                // ... The value q=0 can be used to indicate that a
                // range of entities is "not acceptable."
                if (mediaTypeQualityPair.Value < 0 || mediaTypeQualityPair.Value > 1) {
                    // Quality values outside 0 to 1 inclusive are rejected before any header is
                    // added; 0 itself is allowed.
                    throw new System.ArgumentException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            UtilityResources.InvalidAcceptedMediaTypeQuality,
                            mediaTypeQualityPair.Key, 
                            mediaTypeQualityPair.Value
                        ),
                        "acceptedMediaTypes"
                    );
                }

                http.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(mediaTypeQualityPair.Key, mediaTypeQualityPair.Value)
                );
            }

            return http;
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="cookieContainer">
        /// The <c>CookieContainer</c> to use when for each request. 
        /// If a Cookie Container is not specified, HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </param>
        /// <param name="acceptedMediaTypes">
        /// The Media Types that will be accepted/expected by the Client when making requests.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(System.Uri baseAddress, ICredentials credentials, IWebProxy proxy, CookieContainer cookieContainer, IEnumerable<KeyValuePair<string, double>> acceptedMediaTypes) {
            return GetHttpClient(
                baseAddress,
                GetHttpClientHandler(credentials, proxy, cookieContainer),
                acceptedMediaTypes
            );
        }


        #endregion


        #region GetHttpClient (IEnumerable<KeyValuePair<string, double>>)


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="cookieContainer">
        /// The <c>CookieContainer</c> to use when for each request. 
        /// If a Cookie Container is not specified, HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </param>
        /// <param name="acceptedMediaTypes">
        /// The Media Types that will be accepted/expected by the Client when making requests.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(string baseAddress, ICredentials credentials, IWebProxy proxy, CookieContainer cookieContainer, IEnumerable<KeyValuePair<string, double>> acceptedMediaTypes) {

            // Checked here because the Uri constructor would throw a less specific error on an
            // empty string.
            if (string.IsNullOrWhiteSpace(baseAddress)) {
                throw new System.ArgumentException(UtilityResources.BaseAddressCannotBeNullOrWhiteSpace, "baseAddress");
            }

            return GetHttpClient(
                new System.Uri(baseAddress), 
                credentials, 
                proxy, 
                cookieContainer,
                acceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="acceptedMediaTypes">
        /// The Media Types that will be accepted/expected by the Client when making requests.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(System.Uri baseAddress, ICredentials credentials, IWebProxy proxy, IEnumerable<KeyValuePair<string, double>> acceptedMediaTypes) {
            return GetHttpClient(
                baseAddress,
                credentials,
                proxy,
                null,
                acceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="acceptedMediaTypes">
        /// The Media Types that will be accepted/expected by the Client when making requests.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(string baseAddress, ICredentials credentials, IWebProxy proxy, IEnumerable<KeyValuePair<string, double>> acceptedMediaTypes) {

            if (string.IsNullOrWhiteSpace(baseAddress)) {
                throw new System.ArgumentException(UtilityResources.BaseAddressCannotBeNullOrWhiteSpace, "baseAddress");
            }

            return GetHttpClient(
                new System.Uri(baseAddress), 
                credentials, 
                proxy, 
                null,
                acceptedMediaTypes
            );
        }


        #endregion


        #region GetHttpClient (defaults)


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="cookieContainer">
        /// The <c>CookieContainer</c> to use when for each request. 
        /// If a Cookie Container is not specified, HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/>.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(System.Uri baseAddress, ICredentials credentials, IWebProxy proxy, CookieContainer cookieContainer) {
            return GetHttpClient(
                baseAddress,
                credentials,
                proxy,
                cookieContainer,
                DefaultAcceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="cookieContainer">
        /// The <c>CookieContainer</c> to use when for each request. 
        /// If a Cookie Container is not specified, HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/>.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(string baseAddress, ICredentials credentials, IWebProxy proxy, CookieContainer cookieContainer) {
            return GetHttpClient(
                baseAddress,
                credentials,
                proxy,
                cookieContainer,
                DefaultAcceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/>.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(System.Uri baseAddress, ICredentials credentials, IWebProxy proxy) {
            return GetHttpClient(
                baseAddress,
                credentials,
                proxy,
                null,
                DefaultAcceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="proxy">
        /// A <see cref="IWebProxy"/> to use when making requests. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/>.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(string baseAddress, ICredentials credentials, IWebProxy proxy) {
            return GetHttpClient(
                baseAddress,
                credentials,
                proxy,
                null,
                DefaultAcceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="cookieContainer">
        /// The <c>CookieContainer</c> to use when for each request. 
        /// If a Cookie Container is not specified, HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/> and use the 
        /// system's default settings for HTTP Proxies.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(System.Uri baseAddress, ICredentials credentials, CookieContainer cookieContainer) {
            return GetHttpClient(
                baseAddress,
                credentials,
                null,
                cookieContainer,
                DefaultAcceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="cookieContainer">
        /// The <c>CookieContainer</c> to use when for each request. 
        /// If a Cookie Container is not specified, HTTP cookies received from the HTTP server will be ignored (i.e. not stored).
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/> and use the 
        /// system's default settings for HTTP Proxies.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(string baseAddress, ICredentials credentials, CookieContainer cookieContainer) {
            return GetHttpClient(
                baseAddress,
                credentials,
                null,
                cookieContainer,
                DefaultAcceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/>, HTTP cookies received 
        /// from the HTTP server will be ignored (i.e. not stored) and will use the system's default settings for HTTP Proxies.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(System.Uri baseAddress, ICredentials credentials) {
            return GetHttpClient(
                baseAddress,
                credentials,
                null,
                null,
                DefaultAcceptedMediaTypes
            );
        }


        /// <summary>
        /// Creates an HTTP Client that can be used to make RESTful GET/PUT/POST/DELETE requests.
        /// </summary>
        /// <param name="baseAddress">
        /// The base address or site prefix that all requests will be appended to.
        /// </param>
        /// <param name="credentials">
        /// The credentials to use when accessing the target resource. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <returns>
        /// A <see cref="HttpClient"/> that can be used to make HTTP requests.
        /// </returns>
        /// <remarks>
        /// This method will set the client's accepted Media Types to <see cref="DefaultAcceptedMediaTypes"/>, HTTP cookies received 
        /// from the HTTP server will be ignored (i.e. not stored) and will use the system's default settings for HTTP Proxies.
        /// </remarks>
        [System.Obsolete("Use CreateDefaultMessageHandlerBuilder and HttpClientFactory instead", true)]
        public static HttpClient GetHttpClient(string baseAddress, ICredentials credentials) {
            return GetHttpClient(
                baseAddress,
                credentials,
                null,
                null,
                DefaultAcceptedMediaTypes
            );
        }


        #endregion


        /// <summary>
        /// Formats the request URI using the specified argument(s)/format provider, escaping the URI will be data before formatting.
        /// </summary>
        /// <param name="formatProvider">
        /// The format provider for the arguments. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="format">
        /// The request URI format.
        /// </param>
        /// <param name="args">
        /// The arguments to include in the request URI.
        /// </param>
        /// <returns>
        /// The formatted request URI.
        /// </returns>
        public static string GetRequestUri(System.IFormatProvider formatProvider, string format, params object[] args) {
            if (format == null) {
                throw new System.ArgumentNullException("format");
            }
            
            var formatProviderInternal = UrlParameterFormatter.GetFormatProvider(formatProvider);
            // With no arguments the format is returned unchanged, so braces in it are not parsed
            // or escaped.
            return (args != null && args.Any()) 
                ? string.Format(formatProviderInternal, format, args.ToArray()) 
                : format;
        }


        /// <summary>
        /// Equivalent to calling <see cref="GetRequestUri(System.IFormatProvider, string, object[])"/> with a <c>null</c> format provider.
        /// </summary>
        /// <param name="format">
        /// The request URI format.
        /// </param>
        /// <param name="args">
        /// The arguments to include in the request URI.
        /// </param>
        /// <returns>
        /// The formatted request URI.
        /// </returns>
        public static string GetRequestUri(string format, params object[] args) {
            return GetRequestUri((System.IFormatProvider) null, format, args);
        }


        /// <summary>
        /// Formats the request URI using the specified argument(s)/format provider, escaping the URI will be data before formatting.
        /// </summary>
        /// <param name="client">
        /// The HTTP client for which the request URI is being built. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="format">
        /// The request URI format.
        /// </param>
        /// <param name="formatProvider">
        /// The format provider for the arguments. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="args">
        /// The arguments to include in the request URI.
        /// </param>
        /// <returns>
        /// The formatted request URI.
        /// </returns>
        public static string GetRequestUri(this HttpClient client, System.IFormatProvider formatProvider, string format, params object[] args) {
            // The client is not used, so a null client gives the same result as the static
            // overload.
            return GetRequestUri(formatProvider, format, args);
        }


        /// <summary>
        /// Equivalent to calling <see cref="GetRequestUri(HttpClient, System.IFormatProvider, string, object[])"/> with a <c>null</c> format provider.
        /// </summary>
        /// <param name="client">
        /// The HTTP client for which the request URI is being built. 
        /// This argument can be <c>null</c>.
        /// </param>
        /// <param name="format">
        /// The request URI format.
        /// </param>
        /// <param name="args">
        /// The arguments to include in the request URI.
        /// </param>
        /// <returns>
        /// The formatted request URI.
        /// </returns>
        public static string GetRequestUri(this HttpClient client, string format, params object[] args) {
            return GetRequestUri(client, null, format, args);
        }


        /// <summary>
        /// Throws a <see cref="System.UriFormatException"/> if the specified <paramref name="relativeUri"/> is longer than 
        /// <paramref name="maximumLength"/> when combined with the client's <c>BaseAddress</c>.
        /// </summary>
        /// <param name="client">
        /// The <see cref="HttpClient"/>.
        /// </param>
        /// <param name="relativeUri">
        /// The relative URI.
        /// </param>
        /// <param name="maximumLength">
        /// The maximum URI text length.
        /// </param>
        public static void ThrowOnMaximumUriLengthExceeded(this HttpClient client, string relativeUri, int maximumLength) {
            if (client == null) {
                throw new System.ArgumentNullException("client");
            }
            if (relativeUri == null) {
                throw new System.ArgumentNullException("relativeUri");
            }

            // Length is the absolute base address, if any, plus the relative text; for example a
            // 20 character base and a 2030 character path give 2050, which fails against a limit
            // of 2048.
            if (relativeUri.Length + (client.BaseAddress?.AbsoluteUri.Length ?? 0) > maximumLength) {
                throw new System.UriFormatException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        UtilityResources.UrlLengthWarningMessageFormat,
                        maximumLength,
                        client.BaseAddress,
                        relativeUri
                    )
                );
            }
        }
    }
}
