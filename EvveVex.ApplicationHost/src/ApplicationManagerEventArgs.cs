using System;

using EvveVex.ApplicationHost.Model;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// <see cref="EventArgs"/> for <see cref="IApplicationManager"/> events.
  /// </summary>
  internal class ApplicationManagerEventArgs : EventArgs {

    /// <summary>
    /// A copy of the saved application definition.
    /// </summary>
    internal EvveVexApplication Application { get; private set; }


    /// <summary>
    /// Creates a new <see cref="ApplicationManagerEventArgs"/> object.
    /// </summary>
    /// <param name="application">
    ///   The application.
    /// </param>
    internal ApplicationManagerEventArgs(EvveVexApplication application) {
      Application = new EvveVexApplication(application);
    }

  }
}
