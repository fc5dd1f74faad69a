using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Common.Logging;

using EvveVex.ApplicationHost.Model;
using EvveVex.ApplicationHost.PackageManagement;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// Default implementation of <see cref="IRepositoryManager"/> that is backed by an
  /// <see cref="IDataStore"/>. Besides the stored repositories it always offers the read-only
  /// "Local" repository and the hidden, read-only App Store repository.
  /// </summary>
  internal class DataStoreRepositoryManager : IRepositoryManager {

    /// <summary>
    /// Logger.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(DataStoreRepositoryManager));

    /// <summary>
    /// The data store that the manager uses to load/save repository definitions.
    /// </summary>
    private readonly IDataStore dataStore;

    /// <summary>
    /// The data store namespace.
    /// </summary>
    private static readonly string DataStoreNamespace = typeof(DataStoreRepositoryManager).Name;

    /// <summary>
    /// The data store key that holds the repository definitions.
    /// </summary>
    private const string DataStoreKey = "Repositories";


    /// <summary>
    /// Creates a new <see cref="DataStoreRepositoryManager"/> object.
    /// </summary>
    /// <param name="dataStore">
    ///   The underlying data store for the repository manager.
    /// </param>
    internal DataStoreRepositoryManager(IDataStore dataStore) {
      this.dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
    }


    /// <summary>
    /// Gets the built-in repositories, which are never stored.
    /// </summary>
    private static IEnumerable<ApplicationRepository> GetBuiltInRepositories() {
      yield return new ApplicationRepository() {
        Name = PackageManagementUtility.DefaultLocalRepositoryName,
        Address = new Uri(ApplicationHostUtility.LocalPackageRepositoryPath),
        IsReadOnly = true
      };
      // Without a usable App Store URL there is no App Store repository.
      var appStoreRepositoryUrl = ApplicationHostUtility.AppStoreRepositoryUrl;
      if (appStoreRepositoryUrl != null) {
        yield return new ApplicationRepository() {
          Name = PackageManagementUtility.DefaultAppStoreRepositoryName,
          Address = appStoreRepositoryUrl,
          IsReadOnly = true,
          IsVisible = false
        };
      }
    }

    /// <summary>
    /// Gets the stored repository definitions.
    /// </summary>
    private List<ApplicationRepository> GetStoredRepositories() {
      return (dataStore.GetValue<IEnumerable<ApplicationRepository>>(DataStoreNamespace, DataStoreKey) ?? new ApplicationRepository[0]).ToList();
    }

    /// <summary>
    /// Saves the repository definitions, sorted by name ignoring case.
    /// </summary>
    private void SetStoredRepositories(IEnumerable<ApplicationRepository> repositories) {
      dataStore.SetValue(DataStoreNamespace, DataStoreKey, repositories.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToArray());
    }


    /// <inheritdoc/>
    public Task<IEnumerable<ApplicationRepository>> GetRepositories() {
      // Copies are returned, so callers can change them without touching the stored data.
      return Task.FromResult<IEnumerable<ApplicationRepository>>(
        GetBuiltInRepositories().Concat(GetStoredRepositories().Select(r => new ApplicationRepository(r))).ToArray()
      );
    }

    /// <inheritdoc/>
    public async Task<ApplicationRepository> GetRepository(string name) {
      if (name == null) {
        return null;
      }
      var repositories = await GetRepositories().ConfigureAwait(false);
      return repositories.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc/>
    public Task CreateOrUpdateRepository(ApplicationRepository repository) {
      if (repository == null) {
        throw new ArgumentNullException(nameof(repository));
      }
      repository = new ApplicationRepository(repository);

      var store = GetStoredRepositories();
      var index = store.FindIndex(r => string.Equals(r.Name, repository.Name, StringComparison.OrdinalIgnoreCase));
      if (index >= 0) {
        store[index] = repository;
      }
      else {
        store.Add(repository);
      }
      SetStoredRepositories(store);

      // Events are raised only after the store has been written.
      if (index < 0) {
        Log.WarnFormat(CultureInfo.InvariantCulture, "Created repository: {0} ({1}).", repository.Name, repository.Address);
        OnEvent(Created, nameof(Created), repository);
      }
      else {
        Log.WarnFormat(CultureInfo.InvariantCulture, "Updated repository: {0} ({1}).", repository.Name, repository.Address);
        OnEvent(Updated, nameof(Updated), repository);
      }
      return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task DeleteRepository(string name) {
      if (name == null) {
        return Task.CompletedTask;
      }

      var store = GetStoredRepositories();
      var removed = store.Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
      SetStoredRepositories(store.Except(removed));
      foreach (var repository in removed) {
        Log.WarnFormat(CultureInfo.InvariantCulture, "Deleted repository: {0} ({1}).", repository.Name, repository.Address);
        OnEvent(Deleted, nameof(Deleted), repository);
      }
      return Task.CompletedTask;
    }

    #region [   Events   ]

    /// <inheritdoc/>
    public event EventHandler<RepositoryManagerEventArgs> Created;

    /// <inheritdoc/>
    public event EventHandler<RepositoryManagerEventArgs> Updated;

    /// <inheritdoc/>
    public event EventHandler<RepositoryManagerEventArgs> Deleted;

    /// <summary>
    /// Raises an event; handler exceptions are logged and swallowed, so a failing subscriber
    /// cannot undo or fail the save.
    /// </summary>
    private void OnEvent(EventHandler<RepositoryManagerEventArgs> handler, string eventName, ApplicationRepository repository) {
      if (handler != null) {
        try {
          handler(this, new RepositoryManagerEventArgs(repository));
        }
        catch (Exception e) {
          Log.Error("An error occurred while running " + eventName + " event handlers.", e);
        }
      }
    }

    #endregion
  }
}
