namespace Quantum.Physics2D {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The kind of a 2D <see cref="Joint"/>. Stored in 2 bytes at offset 4 of the joint, so the
  /// underlying type is short.
  /// </summary>
  [Serializable]
  public enum JointType : short {
    None          = 0,
    DistanceJoint = 1,
    SpringJoint   = 2,
    HingeJoint    = 3,
  }

  /// <summary>
  /// Marks a constraint struct that starts with a <see cref="JointConstraint"/> header, so it can
  /// be stored in the joint region of <see cref="ConstraintData"/>.
  /// </summary>
  internal interface IJointConstraint {
  }

  /// <summary>
  /// Marks a joint constraint struct that is solved by the joint solver tasks; T is the
  /// implementing struct itself.
  /// </summary>
  internal interface IJointConstraintSolver<T> where T : unmanaged, IJointConstraint {
  }

  /// <summary>
  /// Header shared by every 2D joint constraint (distance, spring and hinge constraints embed it at
  /// offset 0). It holds the two solver entries, the joint, the anchors and the inverse masses of
  /// both bodies in 8 + 3 * 8 + 4 * 16 + 2 * 8 bytes, padded to 128.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  internal unsafe struct JointConstraint : IJointConstraint {
    public const Int32 SIZE = 128;

    [FieldOffset(0)]   public JointType Type;
    [FieldOffset(2)]   private Int16    _padding0;

    /// <summary>
    /// Address of the Entry2D that owns the joint.
    /// </summary>
    [FieldOffset(8)]   public Int64     EntryAAdr;
    /// <summary>
    /// Address of the connected Entry2D, or 0 when the joint is anchored to the world.
    /// </summary>
    [FieldOffset(16)]  public Int64     EntryBAdr;
    /// <summary>
    /// Address of the Joint in the owner's PhysicsJoints2D buffer.
    /// </summary>
    [FieldOffset(24)]  public Int64     JointAdr;

    /// <summary>
    /// Anchors in the local space of each body.
    /// </summary>
    [FieldOffset(32)]  public FPVector2 LocalAnchorA;
    [FieldOffset(48)]  public FPVector2 LocalAnchorB;
    /// <summary>
    /// Anchors rotated to world space, relative to each body's centre of mass.
    /// </summary>
    [FieldOffset(64)]  public FPVector2 Ra;
    [FieldOffset(80)]  public FPVector2 Rb;

    [FieldOffset(96)]  public FP        MassInverseA;
    [FieldOffset(104)] public FP        MassInverseB;
  }
}
