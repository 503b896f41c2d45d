/*
 * Wraps a native marker handle, where a zero RawValue means no marker. Start and End forward to
 * the implementation installed in HostProfiler; for a zero handle they return at once without
 * touching it.
 */
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Profiling
{
  public readonly struct HostProfilerMarker
  {
    public readonly IntPtr RawValue;

    public HostProfilerMarker(IntPtr rawValue) => RawValue = rawValue;

    public bool IsValid {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => RawValue != IntPtr.Zero;
    }
      
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public HostProfilerMarkerScope Start() {
      // A marker created before HostProfiler.Init is zero, so starting it costs nothing and needs
      // no implementation.
      if (RawValue == IntPtr.Zero) {
        return default;
      }
      // A non-zero marker is only expected while an implementation is installed.
      Assert.Check(HostProfiler.Impl != null);
      HostProfiler.Impl.StartMarker(this);
      return new HostProfilerMarkerScope(this);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End() {
      if (RawValue == IntPtr.Zero) {
        return;
      }
      Assert.Check(HostProfiler.Impl != null);
      HostProfiler.Impl.EndMarker(this);
    }
  }
}
