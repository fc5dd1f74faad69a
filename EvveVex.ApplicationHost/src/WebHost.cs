/*
 * Builds the OWIN pipeline for the host's HTTP endpoint: the underlying HttpListener is switched
 * to integrated Windows authentication, then Web API with attribute routing, SignalR and Nancy are
 * mounted in that order. Web API and SignalR each get their own JSON settings, both writing enums
 * as strings. SignalR also uses a converter that writes TimeSpan values as clock-style strings;
 * that converter is write-only, and reading through it throws.
 */
using System;
using System.Net;
using System.Net.Http.Formatting;
using System.Web.Http;
using EvveVex.Http;
using BrimeVel.Common.Linq;
using BrimeVel.Http;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using Nancy.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Owin;

namespace EvveVex.ApplicationHost
{
    /// <summary>
    /// Provides access to the EvveVex HTTP API.
    /// </summary>
    internal class WebHost
    {
        /// <summary>
        /// Configures the OWIN environment.
        /// </summary>
        /// <param name="app">
        ///   The application host builder.
        /// </param>
        public void Configuration(IAppBuilder app)
        {
            ((HttpListener)app.Properties["System.Net.HttpListener"])
                .AuthenticationSchemes = AuthenticationSchemes.IntegratedWindowsAuthentication;

            var httpConfiguration = new HttpConfiguration();
            // Adds the host's logger to Web API's exception logger services, alongside any others
            // registered.
            httpConfiguration.Services.Add(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new EvveVexExceptionLogger());
            httpConfiguration.MessageHandlers.Add(new ContentEncodingHandler());
            // Object cycles are skipped rather than throwing, output is unindented, enums are
            // written by name, and types marked [Serializable] are serialized by their public
            // members instead of their fields.
            httpConfiguration.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            httpConfiguration.Formatters.JsonFormatter.SerializerSettings.Formatting = Formatting.None;
            httpConfiguration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());
            httpConfiguration.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new DefaultContractResolver()
            {
                IgnoreSerializableAttribute = true
            };
            BrimeVel.Http.Utility.AddQueryStringFormatMapping("format", httpConfiguration);
            httpConfiguration.MapHttpAttributeRoutes();
            // Web API is placed in the pipeline before SignalR and Nancy.
            app.UseWebApi(httpConfiguration);

            // .NET's TimeSpan cannot be represented in a readable format; use a custom converter
            var jsonSerializer = new JsonSerializer
            {
                Culture = System.Globalization.CultureInfo.InvariantCulture.ToIso8601DateFormatting(),
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };
            // SignalR's serializer writes enums as strings, TimeSpans through
            // FriendlyTimeSpanDisplayConverter and dates in UTC, and ignores both [Serializable]
            // and ISerializable, so objects go out by their public members.
            jsonSerializer.Converters.Add(new StringEnumConverter());
            jsonSerializer.Converters.Add(new FriendlyTimeSpanDisplayConverter());
            jsonSerializer.ContractResolver = new DefaultContractResolver()
            {
                IgnoreSerializableAttribute = true,
                IgnoreSerializableInterface = true
            };
            // Every resolution returns this one shared serializer instance, replacing SignalR's
            // default serializer.
            GlobalHost.DependencyResolver.Register(typeof(JsonSerializer), () => jsonSerializer);

            app.MapSignalR();
            // Nancy is added last, after the SignalR endpoints.
            app.UseNancy(options => options.Bootstrapper = new NancyBootstrapper());
        }

        private static readonly Common.Logging.ILog Log = Common.Logging.LogManager.GetLogger("Web Host");
    }

    /// <summary>
    /// Defines a Newtonsoft.Json <see cref="Newtonsoft.Json.JsonConverter"/> that converts 
    /// a <see cref="TimeSpan"/> to a more friendly display string that is easier to read 
    /// than .NET's own serialization format.
    /// </summary>
    internal class FriendlyTimeSpanDisplayConverter : JsonConverter
    {
        /// <inheritdoc />
        public override bool CanRead => false;

        /// <inheritdoc />
        public override bool CanWrite => true;

        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null value is written as JSON null.
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var ts = (TimeSpan) value;
            // One day or more includes the day count: 1 day, 2 h, 3 min, 4 s becomes "1.02:03:04".
            if (ts >= TimeSpan.FromDays(1))
            {
                // Tell user how many days everything has been running
                writer.WriteValue(ts.ToString(@"d\.hh\:mm\:ss"));
            }
            else
            {
                // Spans under one day omit days: 90 seconds becomes "00:01:30".
                writer.WriteValue(ts.ToString(@"hh\:mm\:ss"));
            }
        }

        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // CanRead is false, so Json.NET skips this converter when deserializing; a direct call
            // throws.
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override bool CanConvert(Type objectType)
        {
            // Matches only TimeSpan itself.
            return objectType == typeof(TimeSpan);
        }

    }
}
