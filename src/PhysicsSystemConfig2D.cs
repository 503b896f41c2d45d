/*
 * Defines the bit-flag enums that select physics callbacks, query behaviour, rotation freezing and
 * collider shape kinds, plus explicit-layout structs in the Physics2D namespace. Each struct's
 * SIZE constant equals the end offset of its last field. Changing a field's type or offset
 * therefore means updating SIZE and every later offset together.
 */
using System;

namespace Quantum
{
    using Photon.Deterministic;
    using Core;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Twelve separate bits, one for each combination of dynamic or static, collision or trigger,
    /// and ongoing, enter or exit; several can be combined with |.
    /// </summary>
    [Flags]
    public enum CallbackFlags
    {
        None                    = 0,
        OnDynamicCollision      = 1 << 0,
        OnDynamicCollisionEnter = 1 << 1,
        OnDynamicCollisionExit  = 1 << 2,
        OnStaticCollision       = 1 << 3,
        OnStaticCollisionEnter  = 1 << 4,
        OnStaticCollisionExit   = 1 << 5,
        OnDynamicTrigger        = 1 << 6,
        OnDynamicTriggerEnter   = 1 << 7,
        OnDynamicTriggerExit    = 1 << 8,
        OnStaticTrigger         = 1 << 9,
        OnStaticTriggerEnter    = 1 << 10,
        OnStaticTriggerExit     = 1 << 11
    }

    /// <summary>
    /// Stored in a short. HitAll is 15, the four hit bits only, so ComputeDetailedInfo (16) and
    /// DetectOverlapsAtCastOrigin (32) must be or-ed in separately.
    /// </summary>
    [Flags]
    public enum QueryOptions : short
    {
        HitStatics                 = 1 << 0,
        HitKinematics              = 1 << 1,
        HitDynamics                = 1 << 2,
        HitTriggers                = 1 << 3,
        HitAll                     = HitStatics | HitKinematics | HitDynamics | HitTriggers,
        ComputeDetailedInfo        = 1 << 4,
        DetectOverlapsAtCastOrigin = 1 << 5
    }

    [Flags]
    public enum RotationFreezeFlags : byte
    {
        None      = 0,
        FreezeX   = 1 << 0,
        FreezeY   = 1 << 1,
        FreezeZ   = 1 << 2,
        /// <summary>
        /// FreezeAll is 7, the three axis bits together.
        /// </summary>
        FreezeAll = FreezeX | FreezeY | FreezeZ
    }

    /// <summary>
    /// Numbering starts at 1, so default(PhysicsCombineFunction), which is 0, matches no named
    /// member.
    /// </summary>
    [Serializable]
    public enum PhysicsCombineFunction
    {
        Max      = 1,
        Min      = 2,
        Average  = 3,
        Multiply = 4
    }

    /// <summary>
    /// Though not marked [Flags], each kind is a single bit, so kinds can be tested with a bitwise
    /// and against a mask of several kinds.
    /// </summary>
    public enum Shape2DType : byte
    {
        None     = 0,
        Circle   = 1 << 0,
        Polygon  = 1 << 1,
        Box      = 1 << 2,
        Edge     = 1 << 3,
        Compound = 1 << 4,
        Capsule  = 1 << 5
    }

    public enum Shape3DType : byte
    {
        None     = 0,
        Sphere   = 1 << 0,
        Box      = 1 << 1,
        Mesh     = 1 << 2,
        Terrain  = 1 << 3,
        Compound = 1 << 4,
        Capsule  = 1 << 5,
        /// <summary>
        /// Static-only kinds that the editor rejects for dynamic colliders and entities.
        /// </summary>
        Array          = 1 << 6,
        /// <summary>
        /// 1 &lt;&lt; 7 is 128, the highest bit of the byte backing this enum, so no further
        /// single-bit kind fits.
        /// </summary>
        ReferenceTable = 1 << 7
    }

    /// <summary>
    /// Used for internal data extern.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct PhysicsEngineState
    {
        /// <summary>
        /// Number of bytes.
        /// </summary>
        public const Int32 SIZE = 16;

        /// <summary>
        /// State of the static colliders of the map.
        /// </summary>
        [FieldOffset(0)]
        public PhysicsCommon.StaticCollidersState MapStaticCollidersState;
    }
}
namespace Quantum.Physics2D
{
    using System.Runtime.InteropServices;
    using Photon.Deterministic;

    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct EntrySolverImpulses
    {
        /// <summary>
        /// 32 bytes: the 8-byte NextAdr, an 8-byte FP at offset 8, and an FPVector2 of two FP at
        /// offset 16 ending at 32.
        /// </summary>
        public const Int32 SIZE = 4 * 8;
        [FieldOffset( 0)] public Int64            NextAdr;
        [FieldOffset( 8)] public FP               Angular;
        [FieldOffset(16)] public FPVector2        Linear;
    }

    /// <summary>
    /// Flags controlling how a constraint is solved.
    /// </summary>
    [Flags]
    internal enum ConstraintFlags
    {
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
        WasSolved = 1 << 2,
    }
    
    internal interface IJointConfig {
        Joint CreateJoint(Core.FrameBase f);
    }

    /// <summary>
    /// A distance constraint between two bodies.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    unsafe partial struct DistanceJointConstraint : IJointConstraint, IJointConstraintSolver<DistanceJointConstraint>
    {
        /// <summary>
        /// 168 is Direction's offset 152 plus its 16 bytes; JointConstraint fills the first 128
        /// bytes, where the distance-specific fields begin.
        /// </summary>
        public const Int32 SIZE = 168;

        [FieldOffset(  0)] public JointConstraint       JointConstraint;
        [FieldOffset(128)] public FP                    LowerVelBounds;
        [FieldOffset(136)] public FP                    UpperVelBounds;
        [FieldOffset(144)] public FP                    ActiveMassInverse;
        [FieldOffset(152)] public FPVector2             Direction;
    }
    [StructLayout(LayoutKind.Explicit)]
    unsafe partial struct HingeJointConstraint : IJointConstraint, IJointConstraintSolver<HingeJointConstraint> {
        /// <summary>
        /// 208 follows from K at 176 plus 32 bytes for the 2x2 FP matrix; the two Int32 fields fill
        /// the 8 bytes at 128 and 132 before the FP fields begin at 136.
        /// </summary>
        public const Int32 SIZE = 208;

        [FieldOffset(  0)] public JointConstraint       JointConstraint;
        [FieldOffset(128)] public Int32                 SolveMotor;
        [FieldOffset(132)] public Int32                 SolveAngleLimits;
        [FieldOffset(136)] public FP                    ActiveInertiaInv;
        [FieldOffset(144)] public FP                    LowerAngVelBounds;
        [FieldOffset(152)] public FP                    UpperAngVelBounds;
        [FieldOffset(160)] public FP                    MaxMotorImpulse;
        [FieldOffset(168)] public FP                    AccMotorImpulse;
        [FieldOffset(176)] public FPMatrix2x2           K;
    }

    /// <summary>
    /// Immutable data about a contact point used by the constraint solver.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    unsafe struct CollisionConstraintData
    {
        /// <summary>
        /// 56 is Rb's offset 40 plus 16; the first 8 bytes hold ManifoldAdr as an Int64, followed
        /// by two FP values and two FPVector2 values.
        /// </summary>
        public const Int32 SIZE = 56;

        [FieldOffset(0)]    public Int64          ManifoldAdr;
        [FieldOffset(8)]    public FP             NormalMass;
        [FieldOffset(16)]   public FP             TangentMass;
        [FieldOffset(24)]   public FPVector2      Ra;
        [FieldOffset(40)]   public FPVector2      Rb;
    }
}
