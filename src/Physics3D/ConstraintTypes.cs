namespace Quantum.Physics3D {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Flags controlling how a 3D constraint is solved.
  /// </summary>
  [Flags]
  internal enum ConstraintFlags {
    /// <summary>
    /// Do not solve velocities.
    /// </summary>
    IgnoreVelocitySolver = 1 << 0,
    /// <summary>
    /// Do not solve positions.
    /// </summary>
    IgnorePositionSolver = 1 << 1,
    /// <summary>
    /// Internal use.
    /// </summary>
    WasSolved            = 1 << 2,
    /// <summary>
    /// Body A of the constraint is dynamic and receives impulses.
    /// </summary>
    HasDynamicBodyA      = 1 << 3,
    /// <summary>
    /// Body B of the constraint is dynamic and receives impulses.
    /// </summary>
    HasDynamicBodyB      = 1 << 4,
  }

  /// <summary>
  /// The impulse a constraint applies to one of its bodies, or the accumulator of a solver body,
  /// whose NextAdr counts the impulses added to it. 56 bytes: an 8-byte word, then the angular and
  /// linear parts (24 each).
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = EntrySolverImpulses.SIZE)]
  internal unsafe struct EntrySolverImpulses {
    public const Int32 SIZE = 8 + 2 * FPVector3.SIZE;

    [FieldOffset(0)]  public Int64     NextAdr;
    [FieldOffset(8)]  public FPVector3 Angular;
    [FieldOffset(32)] public FPVector3 Linear;
  }

  /// <summary>
  /// Immutable data about a contact point used by the 3D constraint solver.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = CollisionConstraintData.SIZE)]
  internal unsafe struct CollisionConstraintData {
    /// <summary>
    /// The first 8 bytes are unused; the two masses at 8 and 16, then Ra and Rb (24 each) at 24
    /// and 48.
    /// </summary>
    public const Int32 SIZE = 72;

    [FieldOffset(8)]  public FP        NormalMass;
    [FieldOffset(16)] public FP        TangentMass;
    /// <summary>
    /// Contact point relative to the centre of mass of body A and of body B.
    /// </summary>
    [FieldOffset(24)] public FPVector3 Ra;
    [FieldOffset(48)] public FPVector3 Rb;
  }
}
