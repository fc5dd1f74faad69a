using System;
using System.Collections.Generic;

using EvveVex.ApplicationHost.Properties;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// Describes the parameters used to start a <see cref="HostedApplication"/>.
  /// </summary>
  public sealed class HostedApplicationParameters : MarshalByRefObject {

    #region [ Properties ]

    /// <summary>
    /// Gets the application's name.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Gets the base URL for the application under which API controllers are hosted.
    /// </summary>
    /// <remarks>
    /// <para>
    ///   This value is typically used when running the application as a Web API application.
    /// </para> 
    /// <para>
    ///   This URL is relative to the root URL of the web host where the application is loaded. For 
    ///   example, if the application is loaded on the following web sites, the value of this parameter
    ///   should be:
    /// </para>
    /// <list type="table">
    ///   <listheader>
    ///     <term>Root URL</term>
    ///     <term>Value of "<see cref="BaseUrl"/>" Parameter</term>
    ///   </listheader>
    ///   <item>
    ///     <term>http://localhost/</term>
    ///     <term>http://localhost/appName/api/</term>
    ///   </item>
    ///   <item>
    ///     <term>http://localhost/alternate/</term>
    ///     <term>http://localhost/appName/api/</term>
    ///   </item>
    /// </list>
    /// </remarks>
    public string BaseUrl { get; private set; }

    /// <summary>
    /// Gets the URL that the host will respond on.
    /// </summary>
    public string HostUrl { get; private set; }

    /// <summary>
    /// Gets object that provides additional host capabilities to the hosted application.
    /// </summary>
    /// <remarks>
    ///   This property cannot return <see langword="null"/>.
    /// </remarks>
    public IHostProxy Host { get; private set; }

    /// <summary>
    /// Gets an interval, at which the current application licence should be reloaded.
    /// </summary>
    /// <remarks>
    /// <para>
    ///   A <see cref="TimeSpan"/> of <see cref="TimeSpan.Zero"/> indicates that the licence 
    ///   should not be periodically refreshed.
    /// </para>
    /// </remarks>
    public TimeSpan LicenceMonitorInterval { get; private set; }

    /// <summary>
    /// Gets a collection containing any additional parameters that were supplied to the application.
    /// </summary>
    public IDictionary<string, string> AdditionalParameters { get; private set; }

    /// <summary>
    /// Gets a bool that determines if the applicaiton runs in app store mode.
    /// </summary>
    public bool AppStoreMode {
      get {
        // Keys are looked up case-insensitively, since the dictionary uses OrdinalIgnoreCase.
        if (!AdditionalParameters.TryGetValue(HostedApplication.AppStoreModeParameterName, out var v))
          return false;

        // Convert.ToBoolean accepts only "True" or "False" in any case and throws FormatException
        // on anything else, such as "1" or "yes".
        return Convert.ToBoolean(v);
      }
    }

    /// <summary>
    /// Gets a URL for the app store,
    /// </summary>
    public string AppStoreEndpointUrl {
      get {
        // A missing key yields null rather than an empty string.
        if (!AdditionalParameters.TryGetValue(HostedApplication.AppStoreEndpointParameterName, out var v))
          return null;

        return v;
      }
    }

    /// <summary>
    /// Gets a URL for the app store connect endpoint.
    /// </summary>
    public string AppStoreConnectEndpointUrl {
      get {
        if (!AdditionalParameters.TryGetValue(HostedApplication.AppStoreConnectEndpointParameterName, out var v))
          return null;

        return v;
      }
    }
    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="HostedApplicationParameters"/> instance.
    /// </summary>
    /// <param name="name">
    ///   The name of the application.
    /// </param>
    /// <param name="hostUrl">
    ///   The URL that the host will respond on.
    /// </param>
    /// <param name="baseUrl">
    ///   The base URL of the application under which controllers are registered.
    /// </param>
    /// <param name="host">
    ///   Reference to an <see cref="IHostProxy"/> instance allowing the application to communicate with
    ///   the host process.
    /// </param>
    /// <param name="licenceMonitorInterval">
    ///   The interval at which the application should refresh its EvveVex licence.
    /// </param>
    public HostedApplicationParameters(string name, string hostUrl, string baseUrl, IHostProxy host, TimeSpan licenceMonitorInterval) {
      // Whitespace-only names are rejected because Name becomes part of the logger name once Run
      // is called.
      if (String.IsNullOrWhiteSpace(name))
        throw new ArgumentException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.HostedApplicationParameters_InvalidName, Environment.NewLine), nameof(name));

      this.Name                   = name;
      this.HostUrl                = hostUrl;
      this.BaseUrl                = baseUrl;
      // A null host is replaced by a no-op proxy, so Host is never null and host calls silently do
      // nothing.
      this.Host                   = host ?? new DefaultHostProxy();
      this.LicenceMonitorInterval = licenceMonitorInterval;

      // Starts empty; callers fill it after construction, and the app store properties read from
      // it.
      this.AdditionalParameters   = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region [ Methods ]

    /// <inheritdoc />
    public override object InitializeLifetimeService() => null;

    /// <summary>
    /// Every member is a no-op; SendMessage always returns null, the same value HostedApplication
    /// returns when sending fails.
    /// </summary>
    private class DefaultHostProxy : MarshalByRefObject, IHostProxy {
      /// <summary>
      /// A null lease means the remoting proxy never expires, so the hosted AppDomain can hold it
      /// indefinitely.
      /// </summary>
      public override object InitializeLifetimeService() => null;
      public string          SendMessage(AppDomain appDomain, string message) => null;
      public void            Stop(AppDomain appDomain) { }
      public void            Restart(AppDomain appDomain) { }
    }
    #endregion
  }
}
