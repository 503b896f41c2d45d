/*
 * Wraps a HostProfilerMarker so that disposing the scope, for example at the end of a using block,
 * calls End on that marker.
 */
namespace Quantum.Profiling {
  using System;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;

  public readonly struct HostProfilerMarkerScope : IDisposable {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly HostProfilerMarker _marker;

    public HostProfilerMarkerScope(HostProfilerMarker marker) => _marker = marker;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() => _marker.End();
  }
}
