namespace Quantum.Physics3D {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The kind of a <see cref="Joint3D"/>. Stored in 2 bytes at offset 4 of the joint, so the
  /// underlying type is short.
  /// </summary>
  [Serializable]
  public enum JointType3D : short {
    None          = 0,
    DistanceJoint = 1,
    SpringJoint   = 2,
    HingeJoint    = 3,
  }

  /// <summary>
  /// A prototype configuration that can build a <see cref="Joint3D"/>.
  /// </summary>
  internal interface IJointConfig3D {
    Joint3D CreateJoint(Core.FrameBase f);
  }

  /// <summary>
  /// Marks a constraint struct that starts with a <see cref="JointConstraint"/> header, so it can
  /// be stored in the joint region of <see cref="ConstraintData"/>.
  /// </summary>
  internal interface IJointConstraint3D {
  }

  /// <summary>
  /// Marks a joint constraint struct that is solved by the joint solver tasks; T is the
  /// implementing struct itself.
  /// </summary>
  internal interface IJointConstraintSolver3D<T> where T : unmanaged, IJointConstraint3D {
  }

  /// <summary>
  /// Header shared by every 3D joint constraint (distance, spring and hinge constraints embed it at
  /// offset 0). It holds the two solver entries, the joint, the anchors and the inverse masses of
  /// both bodies; the joint-specific fields of the constraints start at 176.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = JointConstraint.SIZE)]
  internal unsafe struct JointConstraint : IJointConstraint3D {
    public const Int32 SIZE = 176;

    [FieldOffset(0)]   public JointType3D Type;

    /// <summary>
    /// Address of the Entry3D that owns the joint.
    /// </summary>
    [FieldOffset(8)]   public Int64       EntryAAdr;
    /// <summary>
    /// Address of the connected Entry3D, or 0 when the joint is anchored to the world.
    /// </summary>
    [FieldOffset(16)]  public Int64       EntryBAdr;
    /// <summary>
    /// Address of the Joint3D in the owner's PhysicsJoints3D buffer.
    /// </summary>
    [FieldOffset(24)]  public Int64       JointAdr;

    /// <summary>
    /// Anchors in the local space of each body.
    /// </summary>
    [FieldOffset(32)]  public FPVector3   LocalAnchorA;
    [FieldOffset(56)]  public FPVector3   LocalAnchorB;
    /// <summary>
    /// Anchors rotated to world space, relative to each body's centre of mass.
    /// </summary>
    [FieldOffset(80)]  public FPVector3   Ra;
    [FieldOffset(104)] public FPVector3   Rb;

    [FieldOffset(128)] public FP          MassInverseA;
    [FieldOffset(136)] public FP          MassInverseB;
  }

  /// <summary>
  /// A distance constraint between two bodies: keeps the anchor distance within the joint's
  /// minimum and maximum.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = DistanceJointConstraint.SIZE)]
  unsafe partial struct DistanceJointConstraint : IJointConstraint3D, IJointConstraintSolver3D<DistanceJointConstraint> {
    /// <summary>
    /// The joint-specific fields follow the 176-byte JointConstraint header; the 24-byte
    /// Direction at 200 ends at 224.
    /// </summary>
    public const Int32 SIZE = 224;

    [FieldOffset(0)]   public JointConstraint JointConstraint;
    [FieldOffset(176)] public FP              LowerVelBounds;
    [FieldOffset(184)] public FP              UpperVelBounds;
    [FieldOffset(192)] public FP              ActiveMassInverse;
    [FieldOffset(200)] public FPVector3       Direction;
  }
}
