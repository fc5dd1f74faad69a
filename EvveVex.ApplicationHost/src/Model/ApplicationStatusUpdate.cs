using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// An application status event.
  /// </summary>
  public class ApplicationStatusUpdate {

    /// <summary>
    /// When the event occurred.
    /// </summary>
    public DateTime UtcTimestamp { get; set; }

    /// <summary>
    /// The name of the application that published the event.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The new state of the application.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public ApplicationState State { get; set; }

    /// <summary>
    /// If <see cref="State"/> is <see cref="ApplicationState.Error"/>, describes
    /// the error that occurred.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// CTOR.
    /// </summary>
    public ApplicationStatusUpdate() {
      // The timestamp defaults to the time of construction in UTC; a deserialized payload that
      // carries its own value replaces it.
      this.UtcTimestamp = DateTime.UtcNow;
    }
  }
}
