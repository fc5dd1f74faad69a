using System;

using EvveVex.ApplicationHost.Properties;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// The <see cref="IHostProxy"/> passed to hosted applications; it forwards their requests to the
  /// <see cref="ApplicationHostEngine"/>.
  /// </summary>
  internal sealed class HostProxy : MarshalByRefObject, IHostProxy {

    /// <summary>
    /// A null lease keeps the proxy alive for as long as hosted applications hold it.
    /// </summary>
    public override object InitializeLifetimeService() => null;

    /// <inheritdoc/>
    public string SendMessage(AppDomain appDomain, string message) {
      return ApplicationHostEngine.MessageReceived(appDomain, message);
    }

    /// <inheritdoc/>
    public void Stop(AppDomain appDomain) {
      // The request comes in on the hosted application's thread, which must not unload its own
      // domain, so the stop is queued in the background.
      DataSourceManager.DependencyResolver
        .GetHostingEnvironment()
        .RegisterBackgroundTask("Hosted application stop", async ct => {
          await ApplicationHostEngine.ApplicationLock.WaitAsync(ct).ConfigureAwait(false);
          try {
            await ApplicationHostEngine.StopAppDomain(appDomain, Resources.HostProxy_ShutdownRequestedByHostedApplication, ct).ConfigureAwait(false);
          }
          finally {
            ApplicationHostEngine.ApplicationLock.Release();
          }
        });
    }

    /// <inheritdoc/>
    public void Restart(AppDomain appDomain) {
      ApplicationHostEngine.Restart(appDomain, Resources.HostProxy_RestartRequestedByHostedApplication);
    }
  }
}
