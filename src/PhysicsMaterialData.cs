/*
 * Immutable 32-byte material record with explicit offsets: the two combine-function enums at 0 and
 * 4, then restitution and both friction values as FP at 8, 16 and 24.
 */
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public readonly struct PhysicsMaterialData {
    public const int SIZE = 32;
    [FieldOffset(0)] public readonly PhysicsCombineFunction RestitutionCombineFunction;
    [FieldOffset(4)] public readonly PhysicsCombineFunction FrictionCombineFunction;
    [FieldOffset(8)] public readonly FP                     Restitution;
    [FieldOffset(16)] public readonly FP                    FrictionStatic;
    [FieldOffset(24)] public readonly FP                    FrictionDynamic;
    
    /// <summary>
    /// Zero restitution, static and dynamic friction of 0.6 built as 0.5 + 0.1, and Average for
    /// both combine functions.
    /// </summary>
    public static PhysicsMaterialData GetDefaultPhysicsMaterialData() => new PhysicsMaterialData(
      FP._0,
      PhysicsCombineFunction.Average,
      FP._0_50 + FP._0_10,
      FP._0_50 + FP._0_10,
      PhysicsCombineFunction.Average);

    /// <summary>
    /// Argument order differs from field order: restitution comes before its combine function, and
    /// the friction combine function comes last.
    /// </summary>
    public PhysicsMaterialData(FP restitution, PhysicsCombineFunction restitutionCombine, FP frictionStatic, FP frictionDynamic, 
      PhysicsCombineFunction frictionCombine) {
      RestitutionCombineFunction = restitutionCombine;
      FrictionCombineFunction    = frictionCombine;
      Restitution                = restitution;
      FrictionStatic             = frictionStatic;
      FrictionDynamic            = frictionDynamic;
    }
  }
}
