/*
 * Named sample list from one profiler; Clone copies the struct and passes Samples through
 * ArrayUtils.Clone.
 */
namespace Quantum.Profiling {
  using System;

  [Serializable]
  public struct ProfilerData {
    public String Name;
    public Sample[] Samples;
    
    public ProfilerData Clone() {
      ProfilerData clone = this;
      clone.Samples = ArrayUtils.Clone(this.Samples);
      return clone;
    }
  }
}
