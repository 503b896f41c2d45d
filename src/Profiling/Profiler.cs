/*
 * Wraps an optional ProfilerInternal so callers can record events and begin or end regions without
 * checking whether profiling is on. When the inner profiler is null, every call does nothing.
 * ProfilerScope starts a named region when it is constructed and ends it on Dispose, for use in a
 * using block.
 */
namespace Quantum.Profiling {
  using System;
  using System.Runtime.CompilerServices;

  public readonly struct Profiler {

    private readonly ProfilerInternal _profiler;

    internal Profiler(ProfilerInternal profiler) {
      this._profiler = profiler;
    }

    /// <summary>
    /// False for default(Profiler), or when the context had profiling disabled and so created no
    /// inner profiler.
    /// </summary>
    public Boolean IsValid {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _profiler != null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Event(string name) {
      _profiler?.Event(name);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Start(string name) {
      _profiler?.Start(name);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End() {
      _profiler?.End();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Reset() {
      _profiler?.Reset();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ProfilerScope Scope(string name) => new ProfilerScope(_profiler, name);

    public readonly struct ProfilerScope : IDisposable {

      private readonly ProfilerInternal _profiler;

      internal ProfilerScope(ProfilerInternal profiler, string name) {
        this._profiler = profiler;
        _profiler?.Start(name);
      }

      public void Dispose() {
        _profiler?.End();
      }
    }
  }
}
