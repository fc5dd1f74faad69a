namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// Enumerates the possible states of an application.
  /// </summary>
  public enum ApplicationState {

    /// <summary>
    /// The application is stopped.
    /// </summary>
    Stopped,

    /// <summary>
    /// The application is initialising.
    /// </summary>
    Initialising,

    /// <summary>
    /// The application is running.
    /// </summary>
    Running,

    /// <summary>
    /// The application has one or more outstanding warnings.
    /// </summary>
    /// <remarks>
    ///   When an application has a warning state it remains running, but more information is required.
    /// </remarks>
    Warning,

    /// <summary>
    /// The application is disabled.
    /// </summary>
    Disabled,

    /// <summary>
    /// The application is downloading some dependency.
    /// </summary>
    Downloading,
  }
}
