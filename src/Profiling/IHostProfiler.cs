namespace Quantum.Profiling {
  /// <summary>
  /// The profiler of the host application that <see cref="HostProfiler"/> forwards to.
  /// </summary>
  public interface IHostProfiler {
    /// <summary>
    /// Creates a marker for a named section; a marker with a zero RawValue is treated as disabled.
    /// </summary>
    HostProfilerMarker CreateMarker(string name);
    void StartMarker(HostProfilerMarker marker);
    void EndMarker(HostProfilerMarker marker);
    /// <summary>
    /// Starts a section identified only by its name; sections must nest.
    /// </summary>
    void StartNamedMarker(string name);
    /// <summary>
    /// Ends the section started last by <see cref="StartNamedMarker"/>.
    /// </summary>
    void EndLastNamedMarker();
  }
}
