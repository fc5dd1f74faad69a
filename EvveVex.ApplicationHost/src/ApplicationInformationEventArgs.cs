using System;

using EvveVex.ApplicationHost.Model;
using EvveVex.Model;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// <see cref="EventArgs"/> for application information-related events.
  /// </summary>
  internal class ApplicationInformationEventArgs : ApplicationEventArgs {

    /// <summary>
    /// The application information.
    /// </summary>
    internal ApplicationInformation ApplicationInformation { get; private set; }


    /// <summary>
    /// Creates a new <see cref="ApplicationInformationEventArgs"/> object.
    /// </summary>
    /// <param name="application">
    ///   The application.
    /// </param>
    /// <param name="applicationInformation">
    ///   The application instance information.
    /// </param>
    internal ApplicationInformationEventArgs(EvveVexApplication application, ApplicationInformation applicationInformation)
      : base(application) {

      // Unlike the application, the information object is kept as passed, not copied, so handlers
      // see the caller's instance.
      ApplicationInformation = applicationInformation;
    }

  }
}
