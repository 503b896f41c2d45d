/*
 * Snapshot of one frame's profiler reports. Clone copies the struct, then rebuilds Profilers by
 * mapping each entry through ProfilerData.Clone instead of keeping the original array reference.
 */
namespace Quantum.Profiling {
  using System;

  [Serializable]
  public struct ProfilerContextData {
    public Int32         Frame;
    public Int64         Frequency;
    public ProfilerData[] Profilers;
    public Boolean       IsVerified;
    public Int32         SimulationId;
    
    public ProfilerContextData Clone() {
      ProfilerContextData clone = this;
      clone.Profilers           = ArrayUtils.Map(clone.Profilers, (ProfilerData x) => x.Clone());
      return clone;
    }
  }
}
