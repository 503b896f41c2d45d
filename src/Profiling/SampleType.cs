namespace Quantum.Profiling {
  /// <summary>
  /// The kind of a profiler <see cref="Sample"/>: a single point in time, or the begin or end of a
  /// timed section.
  /// </summary>
  public enum SampleType {
    Event,
    Begin,
    End
  }
}
