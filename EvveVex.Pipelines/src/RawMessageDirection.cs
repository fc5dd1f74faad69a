namespace EvveVex.Pipelines {

  /// <summary>
  /// Specifies the direction of a raw message.
  /// </summary>
  public enum RawMessageDirection: byte {

    /// <summary>
    /// The message is a request.
    /// </summary>
    Request = 0,

    /// <summary>
    /// The message is a response.
    /// </summary>
    Response = 1

  }
}
