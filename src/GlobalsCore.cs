/*
 * Fixed-layout block of per-frame globals: map, time step, navmesh regions, physics state and
 * settings, RNG, frame metadata, system bits and connected-player count. Every field sits at an
 * explicit byte offset, and the struct has a field-by-field hash.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum;

  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct GlobalsCore {
    /// <summary>
    /// 532 is the last field's offset of 528 plus the 4 bytes of its Int32.
    /// </summary>
    public const Int32 SIZE = 532;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public AssetRef<Map> Map;
    [FieldOffset(8)]
    public FP DeltaTime;
    [FieldOffset(16)]
    public NavMeshRegionMask NavMeshRegions;
    [FieldOffset(32)]
    public PhysicsEngineState PhysicsState2D;
    [FieldOffset(48)]
    public PhysicsEngineState PhysicsState3D;
    [FieldOffset(64)]
    public RNGSession RngSession;
    [FieldOffset(80)]
    public FrameMetaData FrameMetaData;
    /// <summary>
    /// Offsets 120 to 248 give this field 128 bytes, which is 1024 bits.
    /// </summary>
    [FieldOffset(120)]
    public BitSet1024 Systems;
    [FieldOffset(248)]
    public PhysicsSceneSettings PhysicsSettings;
    /// <summary>
    /// Counts how many players are connected
    /// </summary>
    [FieldOffset(528)]
    public Int32 PlayerConnectedCount;
    
    /// <summary>
    /// Seeds 151 and folds each field in as hash*31 + field hash, in declaration order, wrapping on
    /// overflow; reordering or adding a field changes every result.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 151;
        hashCode = hashCode*31 + Map.GetHashCode();
        hashCode = hashCode*31 + DeltaTime.GetHashCode();
        hashCode = hashCode*31 + NavMeshRegions.GetHashCode();
        hashCode = hashCode*31 + PhysicsState2D.GetHashCode();
        hashCode = hashCode*31 + PhysicsState3D.GetHashCode();
        hashCode = hashCode*31 + RngSession.GetHashCode();
        hashCode = hashCode*31 + FrameMetaData.GetHashCode();
        hashCode = hashCode*31 + Systems.GetHashCode();
        hashCode = hashCode*31 + PhysicsSettings.GetHashCode();
        hashCode = hashCode*31 + PlayerConnectedCount.GetHashCode();
        return hashCode;
      }
    }
  }
}
