using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Common.Logging;

using EvveVex.ApplicationHost.Model;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// Default implementation of <see cref="IApplicationManager"/> that is backed
  /// by an <see cref="IDataStore"/>.
  /// </summary>
  internal class DataStoreApplicationManager : IApplicationManager {

    /// <summary>
    /// Logger.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(DataStoreApplicationManager));

    /// <summary>
    /// The data store that the manager uses to load/save application definitions.
    /// </summary>
    private readonly IDataStore dataStore;

    /// <summary>
    /// The data store namespace.
    /// </summary>
    private static readonly string DataStoreNamespace = typeof(DataStoreApplicationManager).Name;

    /// <summary>
    /// The data store key that holds the application definitions.
    /// </summary>
    private const string DataStoreKey = "Applications";


    /// <summary>
    /// Creates a new <see cref="DataStoreApplicationManager"/> object.
    /// </summary>
    /// <param name="dataStore">
    ///   The underlying data store for the repository manager. 
    /// </param>
    internal DataStoreApplicationManager(IDataStore dataStore) {
      this.dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
    }


    /// <inheritdoc/>
    public Task<IEnumerable<EvveVexApplication>> GetApplications() {
      // A store with no saved definitions yields an empty list instead of null.
      return Task.FromResult<IEnumerable<EvveVexApplication>>(
        (dataStore.GetValue<IEnumerable<EvveVexApplication>>(DataStoreNamespace, DataStoreKey) ?? new HashSet<EvveVexApplication>())
          .Select(app => {
            // Each returned definition is a copy with live running state filled in, so callers can
            // change it without touching the stored data.
            var result = new EvveVexApplication(app);
            result.IsRunning = ApplicationHostEngine.IsRunning(result, out var runtimeStatus);
            result.RuntimeStatus = runtimeStatus;
            return result;
          })
          .ToArray()
      );
    }

    /// <inheritdoc/>
    public async Task<EvveVexApplication> GetApplication(string name) {
      if (name == null) {
        return null;
      }
      var applications = await GetApplications().ConfigureAwait(false);
      // Names match ignoring case; a stored definition with a null name would throw here.
      return applications.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc/>
    public async Task CreateOrUpdateApplication(EvveVexApplication application) {
      if (application == null) {
        throw new ArgumentNullException(nameof(application));
      }

      // Validation runs before anything is stored, so an invalid definition never reaches the
      // store.
      application.Validate(true);
      application = new EvveVexApplication(application) {
        // This value can/should never be considered authorative! The value does not get
        // persisted, so we should not accept it if it's been included in the application
        // definition.
        IsRunning = false
      };

      // Whether an application counts as existing depends on EvveVexApplication's equality.
      var store = new HashSet<EvveVexApplication>(await GetApplications().ConfigureAwait(false));
      var isCreated = true;
      if (store.Contains(application)) {
        isCreated = false;
        // Remove and then Add, because adding an equal item to a HashSet does not replace the
        // stored instance.
        store.Remove(application);
        store.Add(application);
      }
      else {
        store.Add(application);
      }

      // Definitions are saved sorted by name, ignoring case, so the stored order is stable.
      dataStore.SetValue(DataStoreNamespace, DataStoreKey, store.OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase).ToArray());
      if (isCreated) {
        // The event is raised only after the store has been written, so handlers see the saved
        // state.
        Log.WarnFormat(CultureInfo.InvariantCulture, "Created application: {0} ({1}).", application.Name, application.PackageName);
        OnCreated(application);
      }
      else {
        Log.WarnFormat(CultureInfo.InvariantCulture, "Updated application: {0} ({1}).", application.Name, application.PackageName);
        OnUpdated(application);
      }
    }

    /// <inheritdoc/>
    public async Task DeleteApplication(string name) {
      if (name == null) {
        return;
      }

      var store = new HashSet<EvveVexApplication>(await GetApplications().ConfigureAwait(false));
      var removed = new List<EvveVexApplication>();
      // Every definition whose name matches, ignoring case, is removed and recorded for its own
      // Deleted event.
      store.RemoveWhere(r => {
        var isMatch = r.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
        if (isMatch) {
          removed.Add(r);
        }
        return isMatch;
      });

      // The store is rewritten even when nothing matched.
      dataStore.SetValue(DataStoreNamespace, DataStoreKey, store.OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase).ToArray());
      foreach (var application in removed) {
        Log.WarnFormat(CultureInfo.InvariantCulture, "Deleted application: {0} ({1}).", application.Name, application.PackageName);
        OnDeleted(application);
      }
    }

    #region [   Events   ]

    /// <inheritdoc/>
    public event EventHandler<ApplicationManagerEventArgs> Created;

    /// <summary>
    /// Raises the <see cref="Created"/> event.
    /// </summary>
    /// <param name="application">
    ///   The updated <see cref="EvveVexApplication"/> definition.
    /// </param>
    private void OnCreated(EvveVexApplication application) {
      // Handler exceptions are logged and swallowed, so a failing subscriber cannot undo or fail
      // the save.
      if (Created != null) {
        try {
          Created(this, new ApplicationManagerEventArgs(application));
        }
        catch (Exception e) {
          Log.Error("An error occurred while running Created event handlers.", e);
        }
      }
    }

    /// <inheritdoc/>
    public event EventHandler<ApplicationManagerEventArgs> Updated;

    /// <summary>
    /// Raises the <see cref="Updated"/> event.
    /// </summary>
    /// <param name="application">
    ///   The updated <see cref="EvveVexApplication"/> definition.
    /// </param>
    private void OnUpdated(EvveVexApplication application) {
      if (Updated != null) {
        try {
          Updated(this, new ApplicationManagerEventArgs(application));
        }
        catch (Exception e) {
          Log.Error("An error occurred while running Updated event handlers.", e);
        }
      }
    }

    /// <inheritdoc/>
    public event EventHandler<ApplicationManagerEventArgs> Deleted;

    /// <summary>
    /// Raises the <see cref="Deleted"/> event.
    /// </summary>
    /// <param name="application">
    ///   The removed <see cref="EvveVexApplication"/> definition.
    /// </param>
    private void OnDeleted(EvveVexApplication application) {
      if (Deleted != null) {
        try {
          Deleted(this, new ApplicationManagerEventArgs(application));
        }
        catch (Exception e) {
          Log.Error("An error occurred while running Deleted event handlers.", e);
        }
      }
    }

    #endregion
  }
}
