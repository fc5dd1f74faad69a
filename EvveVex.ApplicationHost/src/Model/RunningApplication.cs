using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using log4net;

namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// Holds runtime information about an application that is hosted by a 
  /// <see cref="EvveVexApplicationHost"/>.
  /// </summary>
  internal class RunningApplication : IDisposable {

    #region [ Fields ]

    private static readonly ILog Log = LogManager.GetLogger("Application Host Engine");

    private bool _isDisposed;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// The EvveVex application.
    /// </summary>
    internal EvveVexApplication Application { get; private set; }

    /// <summary>
    /// The app domain used to isolate the application.
    /// </summary>
    internal AppDomain AppDomain { get; private set; }

    /// <summary>
    /// The in-memory proxy for the application.
    /// </summary>
    internal IHostedApplication ApplicationProxy { get; private set; }

    /// <summary>
    /// Runtime status for the application.
    /// </summary>
    internal EvveVexApplicationRuntimeStatus Status { get; private set; }

    #endregion

    #region [ Constructors ]

    internal RunningApplication(EvveVexApplication application, AppDomain appDomain, IHostedApplication applicationProxy, DateTime utcStartTime) {
      if (application == null) {
        throw new ArgumentNullException(nameof(application));
      }
      if (appDomain == null) {
        throw new ArgumentNullException(nameof(appDomain));
      }
      if (applicationProxy == null) {
        throw new ArgumentNullException(nameof(applicationProxy));
      }
      // Validation runs before any property is set, so an invalid application never produces an
      // instance.
      application.Validate(true);
      this.Status = new EvveVexApplicationRuntimeStatus(utcStartTime, appDomain);
      this.Application = application;
      this.AppDomain = appDomain;
      this.ApplicationProxy = applicationProxy;
    }

    #endregion

    #region [ IDisposable Implementation ]

    /// <inheritdoc/>
    public void Dispose() {
      // Repeated Dispose calls do nothing.
      if (this._isDisposed) {
        return;
      }
      if (this.AppDomain != null) {
        // The name is captured before Unload because the domain cannot be queried once it is
        // unloaded; it is still needed for the log lines.
        var appDomainName = this.AppDomain.FriendlyName;
        try {
          Log.WarnFormat(CultureInfo.InvariantCulture, "Unloading application domain \"{0}\".", appDomainName);
          // Only CannotUnloadAppDomainException is caught. Any other exception escapes after the
          // finally block runs, leaving _isDisposed false, but the domain reference is already
          // null so a retry skips the unload.
          AppDomain.Unload(this.AppDomain);
        }
        catch (CannotUnloadAppDomainException ex) {
          Log.Error(string.Format(CultureInfo.InvariantCulture, "An error occurred while unloading application domain \"{0}\".", appDomainName), ex);
        }
        finally {
          // The reference is cleared even when unloading failed, so the "unloaded" message below
          // is logged in both cases and the domain is never unloaded twice through this object.
          this.AppDomain = null;
          Log.InfoFormat(CultureInfo.InvariantCulture, "Application domain \"{0}\" was unloaded.", appDomainName);
        }
      }
      this._isDisposed = true;
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Get the running application that matches the specified application.
    /// </summary>
    /// <param name="applications">
    /// The collection of running applications to search.
    /// </param>
    /// <param name="application">
    /// The application to find.
    /// </param>
    /// <returns>
    /// The running application instance.
    /// </returns>
    internal static RunningApplication FindByApplication(IEnumerable<RunningApplication> applications, EvveVexApplication application) {
      // Matches on EvveVexApplication.Equals and returns null when nothing matches. A null
      // collection throws.
      return applications.FirstOrDefault(app => app.Application.Equals(application));
    }

    /// <summary>
    /// Get the running application instance that matches the specified app domain.
    /// </summary>
    /// <param name="applications">
    /// The collection of running applications to search.
    /// </param>
    /// <param name="appDomain">
    /// The app domain to find.
    /// </param>
    /// <returns>
    /// The running application instance.
    /// </returns>
    internal static RunningApplication FindByAppDomain(IEnumerable<RunningApplication> applications, AppDomain appDomain) {
      // Uses reference equality on the domain. A disposed entry has a null domain and so never
      // matches a live one.
      return applications.FirstOrDefault(app => app.AppDomain == appDomain);
    }

    #endregion

    #region [ Comparer ]

    internal class Comparer : IEqualityComparer<RunningApplication> {

      #region [ Singletons ]

      /// <summary>
      /// The singleton equality comparer used when comparing application instances.
      /// </summary>
      internal static Comparer Application {
        get {
          return ApplicationComparer.Value;
        }
      }

      /// <summary>
      /// The singleton equality comparer used when comparing app domain instances.
      /// </summary>
      internal static Comparer AppDomain {
        get {
          return AppDomainComparer.Value;
        }
      }

      #endregion

      private readonly Func<RunningApplication, int> getHashCodeDelegate;
      private readonly Func<RunningApplication, RunningApplication, bool> equalsDelegate;

      #region [ Constructor ]

      private Comparer(Func<RunningApplication, int> getHashCodeDelegate, Func<RunningApplication, RunningApplication, bool> equalsDelegate) {
        this.getHashCodeDelegate = getHashCodeDelegate;
        this.equalsDelegate = equalsDelegate;
      }

      #endregion

      #region [ IEqualityComparer Implementation ]

      /// <inheritdoc/>
      public bool Equals(RunningApplication x, RunningApplication y) {
        // Two nulls count as equal and one null as unequal, so the delegates never receive null
        // arguments.
        if (x == null && y == null) {
          return true;
        }
        else if (x == null || y == null) {
          return false;
        }
        else {
          return this.equalsDelegate(x, y);
        }
      }

      /// <inheritdoc/>
      public int GetHashCode(RunningApplication obj) {
        // Hashing has no sensible null value, so null is rejected rather than mapped to a
        // constant.
        if (obj == null) {
          throw new ArgumentNullException(nameof(obj));
        }
        return this.getHashCodeDelegate(obj);
      }

      #endregion

      /// <summary>
      /// Lazy defaults to thread-safe creation, so each singleton is built exactly once.
      /// </summary>
      private static readonly Lazy<Comparer> ApplicationComparer = new Lazy<Comparer>(() => {
        return new Comparer(
          (app) => app.Application.GetHashCode(), 
          (app1, app2) => app1.Application.Equals(app2.Application)
        );
      });

      /// <summary>
      /// Both delegates dereference AppDomain, which Dispose sets to null. Use this comparer only
      /// on entries that have not been disposed.
      /// </summary>
      private static readonly Lazy<Comparer> AppDomainComparer = new Lazy<Comparer>(() => {
        return new Comparer(
          (app) => app.AppDomain.GetHashCode(),
          (app1, app2) => app1.AppDomain.Equals(app2.AppDomain)
        );
      });
    }

    #endregion

  }
}
