/*
 * Records timestamped samples for one named profiler in a growable array. Event, Start and End
 * each append a Sample of the matching type stamped with Stopwatch.GetTimestamp, and the array
 * doubles when it is full. Min, Max and Time read the first and last appended timestamps. Reset
 * empties the buffer by zeroing the count, and Report returns ArrayUtils.Slice of the filled
 * prefix under the profiler's name.
 */
namespace Quantum.Profiling {
  using System;
  using System.Diagnostics;
  using System.Threading;

  internal sealed class ProfilerInternal {
    private Sample[] _samples;
    private int _samplesCount;
    private readonly string _name;

    public long Min {
      get {
        if (_samplesCount > 0) {
          return _samples[0].Time;
        }

        return 0L;
      }
    }

    public long Max {
      get {
        if (_samplesCount > 0) {
          return _samples[_samplesCount - 1].Time;
        }

        return 0L;
      }
    }

    /// <summary>
    /// Span from the first sample to the last one. For example, a first sample at 1,000 ticks and a
    /// last at 4,500 gives 3,500. ProfilerContext.StoreFrameTime uses this as the frame length.
    /// </summary>
    public long Time {
      get {
        if (_samplesCount > 0) {
          return _samples[_samplesCount - 1].Time - _samples[0].Time;
        }

        return 0L;
      }
    }

    internal ProfilerInternal(string name) {
      _name = name;
      _samples = new Sample[1024];
      _samplesCount = 0;
    }

    internal void Reset() {
      // Only the count is zeroed. Old samples stay in the array until later appends overwrite
      // them, and the grown capacity is kept.
      Thread.VolatileWrite(ref _samplesCount, 0);
    }

    internal ProfilerData Report() {
      return new ProfilerData { 
        Name = _name,
        Samples = ArrayUtils.Slice(_samples, Thread.VolatileRead(ref _samplesCount))
      };
    }

    public void Event(string name) {
      Log.Trace("Profiler.Event(" + name + ")");
      if (_samplesCount == _samples.Length) {
        ExpandSamples();
      }

      var sample = new Sample();
      sample.Name = name;
      sample.Time = Stopwatch.GetTimestamp();
      sample.Type = SampleType.Event;
      _samples[_samplesCount++] = sample;
    }

    public void Start(string name) {
      Log.Trace("Profiler.Start(" + name + ")");
      if (_samplesCount == _samples.Length) {
        ExpandSamples();
      }

      var sample = new Sample();
      sample.Name = name;
      sample.Time = Stopwatch.GetTimestamp();
      sample.Type = SampleType.Begin;
      _samples[_samplesCount++] = sample;
    }

    public void End() {
      Log.Trace("Profiler.End()");
      if (_samplesCount == _samples.Length) {
        ExpandSamples();
      }
      
      var sample = new Sample();
      // End samples carry no name; only their order relative to Begin samples places them.
      sample.Name = null;
      sample.Type = SampleType.End;
      sample.Time = Stopwatch.GetTimestamp();
      _samples[_samplesCount++] = sample;
    }

    private void ExpandSamples() {
      Array.Resize(ref _samples, _samples.Length * 2);
    }
  }
}
