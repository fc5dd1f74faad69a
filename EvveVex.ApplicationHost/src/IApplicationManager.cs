using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using EvveVex.ApplicationHost.Model;

namespace EvveVex.ApplicationHost {
  /// <summary>
  /// Manages the configuration of applications managed by the application host service.
  /// </summary>
  internal interface IApplicationManager {

    /// <summary>
    /// Gets all configured applications.
    /// </summary>
    /// <returns>
    ///   A <see cref="Task{TResult}"/> that will provide the configured applications when complete.
    /// </returns>
    Task<IEnumerable<EvveVexApplication>> GetApplications();


    /// <summary>
    /// Gets a configured application.
    /// </summary>
    /// <param name="name">
    ///   The application name.
    /// </param>
    /// <returns>
    ///   A <see cref="Task{TResult}"/> that will provide the configured application when complete.
    /// </returns>
    Task<EvveVexApplication> GetApplication(string name);


    /// <summary>
    /// Creates or updates an application.
    /// </summary>
    /// <param name="application">
    ///   The application.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> that will complete when the operation completes.
    /// </returns>
    Task CreateOrUpdateApplication(EvveVexApplication application);


    /// <summary>
    /// Deletes an application.
    /// </summary>
    /// <param name="name">
    ///   The name of the application to delete.
    /// </param>
    /// <returns>
    ///   A <see cref="Task"/> that will complete when the operation completes.
    /// </returns>
    Task DeleteApplication(string name);


    /// <summary>
    /// Raised when an application is created.
    /// </summary>
    event EventHandler<ApplicationManagerEventArgs> Created;


    /// <summary>
    /// Raised when an application is updated.
    /// </summary>
    event EventHandler<ApplicationManagerEventArgs> Updated;


    /// <summary>
    /// Raised when an application is deleted.
    /// </summary>
    event EventHandler<ApplicationManagerEventArgs> Deleted;
  }
}
