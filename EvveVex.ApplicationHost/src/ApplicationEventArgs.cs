using System;

using EvveVex.ApplicationHost.Model;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// <see cref="EventArgs"/> for application-related events.
  /// </summary>
  internal class ApplicationEventArgs : EventArgs {

    /// <summary>
    /// The application.
    /// </summary>
    internal EvveVexApplication Application { get; private set; }


    /// <summary>
    /// Creates a new <see cref="ApplicationEventArgs"/> object.
    /// </summary>
    /// <param name="application">
    ///   The application.
    /// </param>
    internal ApplicationEventArgs(EvveVexApplication application) {
      // The event args hold their own copy of the definition, so handlers that change it do not
      // alter the caller's object.
      Application = new EvveVexApplication(application);
    }

  }
}
