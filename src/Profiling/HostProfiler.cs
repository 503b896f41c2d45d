/*
 * Holds one process-wide profiler implementation and a marker set built from it. Named samples and
 * markers are forwarded to that implementation. Until Init runs, or after Reset, every call here
 * does nothing and CreateMarker hands out a zero marker.
 */
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Profiling
{
  public static class HostProfiler
  {
    internal static IHostProfiler            Impl;
    public static   HostProfilerMarkers Markers;

    public static void Init(IHostProfiler hostProfiler) {
      // Null is rejected, so after a successful Init both Impl and Markers come from the same
      // implementation until Reset.
      Impl    = hostProfiler ?? throw new ArgumentNullException(nameof(hostProfiler));
      Markers = new HostProfilerMarkers(hostProfiler);
    }

    public static void Reset() {
      Impl = null;
      Markers = default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static HostProfilerNamedMarkerScope Start(string sample) {
      // The null-conditional call makes a Start before Init or after Reset a no-op.
      Impl?.StartNamedMarker(sample);
      // A default scope is returned whether or not a sample was started.
      return default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void End() {
      Impl?.EndLastNamedMarker();
    }

    public static HostProfilerMarker CreateMarker(string name) {
      // With no implementation the lifted call yields null, and `?? default` turns it into a
      // marker whose RawValue is zero, so its IsValid is false.
      return Impl?.CreateMarker(name) ?? default;
    }


    /// <summary>
    /// The error flag on Obsolete makes any call to these members a compile error, and their bodies
    /// are empty.
    /// </summary>
    [Obsolete("No longer functional. Use Init(IHostProfiler) instead.", true)]
    public static void Init(Action<string> start, Action end) { }

    [Obsolete("No longer functional. Use Init(IHostProfiler) instead.", true)]
    public static void InitThread(Action<string, string> start, Action end) { }

    [Obsolete("No longer functional. Use Start(string) instead.", true)]
    public static void StartDebug(string sample) { }

    [Obsolete("No longer functional. Use Dispose on the returned HostProfilerScope instead.", true)]
    public static void EndDebug() { }
  }
}
