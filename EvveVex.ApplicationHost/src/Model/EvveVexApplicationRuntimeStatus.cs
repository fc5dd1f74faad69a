using System;
using System.Runtime.Serialization;

namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// Holds runtime status information about a EvveVex Application.
  /// </summary>
  /// <remarks>
  /// Each instance of <see cref="EvveVexApplicationRuntimeStatus"/> is specific to a 
  /// <see cref="EvveVexApplicationHost"/> instance. Note that if a host is not isolating
  /// individual applications in dedicated application domains, it will not be possible
  /// to monitor processor and memory usage per application, and the applications collection
  /// will only be able to report total used values over all hosted applications.
  /// </remarks>
  [Serializable]
  public class EvveVexApplicationRuntimeStatus : ISerializable {

    /// <summary>
    /// Stays null for instances built from fixed values, by deserialization or by Clone, so the
    /// backing fields below are read instead of a live domain.
    /// </summary>
    private readonly AppDomain appDomain;

    private TimeSpan totalProcessorTime;

    private Int64 memorySize;

    #region [ Properties ]

    /// <summary>
    /// Gets the UTC time at which the <see cref="IEvveVexApplicationHost"/> instance started.
    /// </summary>
    public DateTime UtcStartTime { get; private set; }

    /// <summary>
    /// Gets the <see cref="TimeSpan"/> elapsed since the application host was started.
    /// </summary>
    /// <remarks>
    /// This will simply be the difference between the current time and 
    /// <see cref="UtcStartTime"/>.
    /// </remarks>
    public TimeSpan Uptime {
      get {
        return DateTime.UtcNow - this.UtcStartTime;
      }
    }

    /// <summary>
    /// Gets the processor time used by the applications, since the application host was started.
    /// </summary>
    public TimeSpan TotalProcessorTime {
      get {
        // Reads live from the domain on every call while monitoring is on (it is never on under
        // Mono); throws if the domain has already been unloaded.
        return this.appDomain == null || !AppDomain.MonitoringIsEnabled
          ? this.totalProcessorTime
          : this.appDomain.MonitoringTotalProcessorTime;
      }
      private set { this.totalProcessorTime = value; }
    }

    /// <summary>
    /// Gets the amount of memory allocated to the applications.
    /// </summary>
    public long MemorySize {
      get {
        // Survived memory is the runtime's figure as of the last full garbage collection, so it
        // lags behind current allocation.
        return this.appDomain == null || !AppDomain.MonitoringIsEnabled
          ? this.memorySize
          : this.appDomain.MonitoringSurvivedMemorySize;
      }
      private set { this.memorySize = value; }
    }

    #endregion

    #region [ Constructors ]

    internal EvveVexApplicationRuntimeStatus(DateTime utcStartTime, AppDomain appDomain) {
      // A Utc value passes through unchanged; Local or Unspecified kinds are converted as local
      // time, so callers should not pass UTC marked Unspecified.
      this.UtcStartTime = utcStartTime.ToUniversalTime();
      this.appDomain = appDomain;
    }

    /// <summary>
    /// Creates a new <see cref="EvveVexApplicationRuntimeStatus"/> object.
    /// </summary>
    /// <param name="utcStartTime">
    ///   The UTC time at which the application host was started.
    /// </param>
    /// <param name="totalProcessorTime">
    ///   The processor time used by the applications, since the application host was started.
    /// </param>
    /// <param name="memorySize">
    ///   The amount of memory allocated to the applications.
    /// </param>
    public EvveVexApplicationRuntimeStatus(DateTime utcStartTime, TimeSpan totalProcessorTime, Int64 memorySize) {
      this.UtcStartTime = utcStartTime.ToUniversalTime();
      this.TotalProcessorTime = totalProcessorTime;
      this.MemorySize = memorySize;
    }

    /// <summary>
    /// Constructor used during serialization.
    /// </summary>
    public EvveVexApplicationRuntimeStatus(SerializationInfo info, StreamingContext context) {
      // The domain is never restored here, so a deserialized status is a fixed snapshot whose
      // processor time and memory stop changing.
      this.UtcStartTime = (DateTime) info.GetValue("utcStartTime", typeof(DateTime));
      this.TotalProcessorTime = (TimeSpan) info.GetValue("totalProcessorTime", typeof(TimeSpan));
      this.MemorySize = (Int64) info.GetValue("memorySize", typeof(Int64));
    }

    #endregion

    /// <summary>
    /// Creates a copy of the <see cref="EvveVexApplicationRuntimeStatus"/> object.
    /// </summary>
    /// <remarks>
    /// The cloned object will have fixed total processor time and memory size;
    /// i.e. the <see cref="TotalProcessorTime"/> and <see cref="MemorySize"/>
    /// properties will not update as the host continues running.
    /// </remarks>
    /// <returns>
    ///   A copy of the current <see cref="EvveVexApplicationRuntimeStatus"/> object.
    /// </returns>
    public EvveVexApplicationRuntimeStatus Clone() {
      // Reading through the properties captures the live domain values once; the public
      // constructor leaves the domain null, which freezes them.
      return new EvveVexApplicationRuntimeStatus(this.UtcStartTime, this.TotalProcessorTime, this.MemorySize);
    }


    #region [ ISerializable ]

    /// <inheritdoc/>
    public void GetObjectData(SerializationInfo info, StreamingContext context) {
      // These key names must match the ones read in the serialization constructor, or
      // deserialization fails.
      info.AddValue("utcStartTime", this.UtcStartTime, typeof(DateTime));
      info.AddValue("totalProcessorTime", this.TotalProcessorTime, typeof(TimeSpan));
      info.AddValue("memorySize", this.MemorySize, typeof(Int64));
    }

    #endregion

  }
}
