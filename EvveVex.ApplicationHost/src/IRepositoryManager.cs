using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Model;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// Manages package repositories that are configured within the ApplicationManagement section
  /// of the application host configuration file.
  /// </summary>
  internal interface IRepositoryManager {

    /// <summary>
    /// Gets all configured repositories.
    /// </summary>
    /// <returns>
    ///   A <see cref="Task{TResult}"/> that will provide the configured repositories when complete.
    /// </returns>
    Task<IEnumerable<ApplicationRepository>> GetRepositories();


    /// <summary>
    /// Gets a configured repository.
    /// </summary>
    /// <param name="name">
    ///   The repository name.
    /// </param>
    /// <returns>
    ///   A <see cref="Task{TResult}"/> that will provide the configured repository when complete.
    /// </returns>
    Task<ApplicationRepository> GetRepository(string name);


    /// <summary>
    /// Creates or updates a repository.
    /// </summary>
    /// <param name="repository">
    ///   The repository.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> that will complete when the operation completes.
    /// </returns>
    Task CreateOrUpdateRepository(ApplicationRepository repository);


    /// <summary>
    /// Deletes a repository.
    /// </summary>
    /// <param name="name">
    ///   The name of the repository to delete.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> that will complete when the operation completes.
    /// </returns>
    Task DeleteRepository(string name);


    /// <summary>
    /// Raised when a repository is created.
    /// </summary>
    event EventHandler<RepositoryManagerEventArgs> Created;


    /// <summary>
    /// Raised when a repository is updated.
    /// </summary>
    event EventHandler<RepositoryManagerEventArgs> Updated;


    /// <summary>
    /// Raised when a repository is deleted.
    /// </summary>
    event EventHandler<RepositoryManagerEventArgs> Deleted;
  }
}
