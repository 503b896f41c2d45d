/*
 * One profiler record; the name-only constructor makes an Event sample whose Time is zero.
 */
namespace Quantum.Profiling {
  using System;

  [Serializable]
  public struct Sample {
    public SampleType Type;
    public Int64 Time;
    public String Name;

    public Sample(String name) {
      this.Name = name;
      this.Type = SampleType.Event;
      this.Time = 0;
    }
  }
}
