/*
 * Owns the task-thread profilers of a simulation and turns their samples into reports and frame
 * times. CreateProfilerForTaskThread stores a new profiler both in a thread slot and in the list
 * of all profilers, and GetProfilerForTaskThread wraps that slot. When profiling is disabled, the
 * slot holds null and the list stays empty. StoreFrameTime records the longest profiler span in
 * milliseconds, CreateReport gathers every profiler's samples under the lock, and Reset clears
 * them.
 */
namespace Quantum.Profiling {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Threading;

  public class ProfilerContext {
    /// <summary>
    /// Task thread indexes must be 0 to 31. A larger or negative index throws
    /// IndexOutOfRangeException when the slot array is used.
    /// </summary>
    private const Int32 MaxThreadCount = 32;

    private Int64               _frequency;
    private Int32               _simulationCounter;
    private Boolean             _enableProfiler;
    private readonly Object     _lock;
    private readonly ProfilerInternal[]   _taskThreadProfilers;
    private readonly List<ProfilerInternal> _allProfilers;
    private readonly List<Double>         _frameTimes;

    public ProfilerContext(Boolean enabled) {
      _lock            = new object();
      _frequency       = Stopwatch.Frequency;
      _frameTimes      = new List<double>();
      _enableProfiler  = enabled;

      _allProfilers      = new List<ProfilerInternal>();
      _taskThreadProfilers = new ProfilerInternal[MaxThreadCount];
    }

    internal Profiler CreateProfilerForTaskThread(Int32 taskThreadIndex, string name) {
      lock (_lock) {
        ProfilerInternal profiler;
        _taskThreadProfilers[taskThreadIndex] = profiler = CreateProfiler(name);
        return new Profiler(profiler);
      }
    }

    public double GetFrameTimeAverage() {
      if (_frameTimes.Count == 0) {
        return 0.0;
      }
      else {
        return _frameTimes.Average();
      }
    }

    public void SimulationBegin() {
      // Interlocked keeps concurrent callers from losing increments. The counter is reported as
      // SimulationId.
      Interlocked.Increment(ref _simulationCounter);
    }

    public void Reset() {
      lock (_lock) {
        _frequency = Stopwatch.Frequency;
        for (int i = 0; i < _allProfilers.Count; i++) {
          _allProfilers[i].Reset();
        }
      }
    }

    /// <summary>
    /// Takes the largest Time, meaning the last sample's timestamp minus the first, across all
    /// profilers. For example, at a Frequency of 10,000,000 with spans of 2,000,000 and 5,000,000
    /// ticks, 500 ms is stored. If every span is zero, including the case where profiling is
    /// disabled and the list is empty, nothing is added, so GetFrameTimeAverage leaves that frame
    /// out.
    /// </summary>
    public void StoreFrameTime() {
      var maxTime = 0L;
      for (int i = 0; i < _allProfilers.Count; i++) {
        maxTime = Math.Max(maxTime, _allProfilers[i].Time);
      }
      
      if (maxTime != 0L) {
        var frameTimeMs = TicksToMS(maxTime);
        _frameTimes.Add(frameTimeMs);
      }
    }

    /// <summary>
    /// For example, 25,000 ticks at a frequency of 10,000,000 per second gives 2.5 ms.
    /// </summary>
    public double TicksToMS(long ticks) {
      return ((double)ticks / (double)_frequency) * 1000;
    }

    public ProfilerContextData CreateReport(Int32 frame, Boolean isVerified) {
      lock (_lock) {
        var data = new ProfilerContextData() {
          Frame           = frame,
          Frequency       = _frequency,
          Profilers       = ArrayUtils.Map(_allProfilers, (ProfilerInternal x) => x.Report()),
          IsVerified      = isVerified,
          SimulationId    = _simulationCounter,
        };
        return data;
      }
    }

    public Profiler GetProfilerForTaskThread(Int32 taskThreadIndex) {
      // Reads the slot without the lock. A slot that CreateProfilerForTaskThread never filled, or
      // filled while profiling was disabled, gives an invalid Profiler.
      return new Profiler(_taskThreadProfilers[taskThreadIndex]);
    }

    public Profiler GetProfilerForTaskThread(FrameThreadSafe frame) {
      return new Profiler(_taskThreadProfilers[frame.Thread]);
    }

    private ProfilerInternal CreateProfiler(string name) {
      if (!_enableProfiler) {
        return null;
      }
      else {
        lock (_lock) {
          var profiler = new ProfilerInternal(name);
          _allProfilers.Add(profiler);
          return profiler;
        }
      }
    }
  }
}
