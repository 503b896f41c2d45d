/*
 * Disposing this field-less scope calls the static HostProfiler.End, which ends a host profiler
 * region.
 */
namespace Quantum.Profiling {
  using System;
  using System.Runtime.CompilerServices;

  public struct HostProfilerNamedMarkerScope : IDisposable {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() => HostProfiler.End();
  }
}
