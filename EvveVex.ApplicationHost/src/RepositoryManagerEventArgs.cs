using System;

using EvveVex.ApplicationHost.Model;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// <see cref="EventArgs"/> for <see cref="IRepositoryManager"/> events.
  /// </summary>
  internal class RepositoryManagerEventArgs : EventArgs {

    /// <summary>
    /// A copy of the saved repository definition.
    /// </summary>
    internal ApplicationRepository Repository { get; private set; }


    /// <summary>
    /// Creates a new <see cref="RepositoryManagerEventArgs"/> object.
    /// </summary>
    /// <param name="repository">
    ///   The repository.
    /// </param>
    internal RepositoryManagerEventArgs(ApplicationRepository repository) {
      Repository = new ApplicationRepository(repository);
    }

  }
}
