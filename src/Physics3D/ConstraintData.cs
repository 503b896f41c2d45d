/*
 * Packs one solver constraint into a fixed 552-byte block with explicit byte offsets: a flag word,
 * an Int64 at 8, two impulse entries, and from byte 128 a shared region. In that region the
 * collision constraint and each joint kind overlay the same memory. Only one overlay holds
 * meaningful data at a time, so code that reads any of the Cst fields must already know which kind
 * was written, because writing one overwrites the others. The boolean properties are views over
 * single bits of Flags.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  struct ConstraintData {
    /// <summary>
    /// The total equals OverlapStart plus the largest overlay shown: 128 +
    /// HingeJointConstraint.SIZE (424) = 552. SpringJointConstraint (232) fits with room to spare.
    /// </summary>
    public const Int32 SIZE = 552;

    [FieldOffset(0)] public ConstraintFlags Flags;
    [FieldOffset(8)] public Int64           NextInIslandAdr;

    [FieldOffset(16)] public EntrySolverImpulses ImpulsesA;
    /// <summary>
    /// ImpulsesA starts at 16 and ImpulsesB at 72, which leaves 56 bytes for each and ends exactly
    /// at OverlapStart.
    /// </summary>
    [FieldOffset(72)] public EntrySolverImpulses ImpulsesB;

    internal const Int32 OverlapStart = 128;

    /************************************************************
    START of overlap memory block
    *************************************************************/
    [FieldOffset(128), FieldOverlap(128)] public CollisionConstraintData  CollisionCst;
    [FieldOffset(128), FieldOverlap(128)] public JointConstraint          JointCst;
    [FieldOffset(128), FieldOverlap(128)] public DistanceJointConstraint  DistanceJointCst;
    [FieldOffset(128), FieldOverlap(128)] public SpringJointConstraint    SpringJointCst;
    [FieldOffset(128), FieldOverlap(128)] public HingeJointConstraint     HingeJointCst;
    /************************************************************
    END of overlap memory block
    *************************************************************/

    public Boolean IgnoreVelocitySolver { [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] get => (this.Flags & ConstraintFlags.IgnoreVelocitySolver) == ConstraintFlags.IgnoreVelocitySolver; [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] set => this.Flags = value ? this.Flags | ConstraintFlags.IgnoreVelocitySolver : this.Flags & ~ConstraintFlags.IgnoreVelocitySolver; }
    /// <summary>
    /// Each getter compares the masked bits with the flag itself, so it is true only when every bit
    /// of that flag is set. Each setter ORs the flag in or ANDs its complement out, which leaves
    /// the other flags unchanged.
    /// </summary>
    public Boolean IgnorePositionSolver { [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] get => (this.Flags & ConstraintFlags.IgnorePositionSolver) == ConstraintFlags.IgnorePositionSolver; [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] set => this.Flags = value ? this.Flags | ConstraintFlags.IgnorePositionSolver : this.Flags & ~ConstraintFlags.IgnorePositionSolver; }
    public Boolean WasSolved { [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] get => (this.Flags & ConstraintFlags.WasSolved) == ConstraintFlags.WasSolved; [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] set => this.Flags = value ? this.Flags | ConstraintFlags.WasSolved : this.Flags & ~ConstraintFlags.WasSolved; }
    public Boolean HasDynamicBodyA { [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] get => (this.Flags & ConstraintFlags.HasDynamicBodyA) == ConstraintFlags.HasDynamicBodyA; [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] set => this.Flags = value ? this.Flags | ConstraintFlags.HasDynamicBodyA : this.Flags & ~ConstraintFlags.HasDynamicBodyA; }
    public Boolean HasDynamicBodyB { [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] get => (this.Flags & ConstraintFlags.HasDynamicBodyB) == ConstraintFlags.HasDynamicBodyB; [MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)] set => this.Flags = value ? this.Flags | ConstraintFlags.HasDynamicBodyB : this.Flags & ~ConstraintFlags.HasDynamicBodyB; }
  }
}
