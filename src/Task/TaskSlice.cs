namespace Quantum.Task {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Profiling;
  /// <summary>
  /// Represents a section of a buffer, list, or array which will be operated on. This is designed to be passed into a
  /// scheduled tasks parameter and started and ended with a for-loop, ensuring it is scheduled and processed across the
  /// TaskRunner's worker threads.
  /// </summary>
  public struct TaskSlice {
    /// <summary>
    /// Start of the array to modify, inclusive.
    /// </summary>
    public int StartInclusive;
    
    /// <summary>
    /// End of the array to modify, exclusive.
    /// </summary>
    public int EndExclusive;

    /// <summary>
    /// The number of items inside the slice.
    /// </summary>
    public int Count => EndExclusive - StartInclusive;
  }
}
