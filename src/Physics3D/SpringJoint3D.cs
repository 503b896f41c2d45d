/*
 * Parameters of a spring joint: anchors, connected entity, Spring and Damper coefficients and a
 * Distance. It can be built from the coefficients directly, or from a frequency and damping ratio,
 * which SetStiffness converts into Spring and Damper through ComputeStiffness using the bodies
 * involved.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using static Quantum.Physics3D.Joint3D;

namespace Quantum.Physics3D
{
  /// <summary>
  /// A spring joint maintains a distance.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct SpringJoint3D
  {
    /// <summary>
    /// 80 bytes, made of two 24-byte vectors, an 8-byte entity reference and three 8-byte FP values
    /// (48 + 8 + 24).
    /// </summary>
    public const int SIZE = 80;

    [FieldOffset(0)]
    public FPVector3 Anchor;
    [FieldOffset(0 + FPVector3.SIZE)]
    public FPVector3 ConnectedAnchor;
    [FieldOffset(0 + FPVector3.SIZE * 2)]
    public EntityRef ConnectedEntity;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8)]
    public FP Spring;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 8)]
    public FP Damper;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 8 * 2)]
    public FP Distance;

    public SpringJoint3D(FP spring, FP damper, FP distance, EntityRef connectedEntity, FPVector3 anchor, FPVector3 connectedAnchor)
    {
      Anchor = anchor;
      ConnectedAnchor = connectedAnchor;
      ConnectedEntity = connectedEntity;
      Spring = spring;
      Damper = damper;
      Distance = distance;
    }

    /// <summary>
    /// Stiffness and damping are stored as given; entityB defaults to a default EntityRef and both
    /// anchors to zero.
    /// </summary>
    public static Joint3D CreateJoint(FP stiffness, FP damping, FP distance, EntityRef entityB = default, FPVector3 localAnchorA = default, FPVector3 localAnchorB = default)
    {
      return new Joint3D
      {
        _type = JointType3D.SpringJoint,
        SpringJoint = new SpringJoint3D(stiffness, damping, distance, entityB, localAnchorA, localAnchorB)
      };
    }
    
    public static Joint3D CreateJoint(FP frequency, FP dampingRatio, FP distance, PhysicsBody3D* jointBody, EntityRef connectedEntity = default,
                                      PhysicsBody3D* connectedBody = default, FPVector3 anchor = default, FPVector3 connectedAnchor = default)
    {
      // Built with zero spring and damper, which SetStiffness then overwrites from frequency and
      // damping ratio.
      var joint = new Joint3D()
      {
        _type = JointType3D.SpringJoint,
        SpringJoint = new SpringJoint3D(0, 0, distance, connectedEntity, anchor, connectedAnchor)
      };
      joint.SpringJoint.SetStiffness(frequency, dampingRatio, jointBody, connectedBody);

      return joint;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetStiffness(FP frequency, FP dampingRatio, PhysicsBody3D* jointBody, PhysicsBody3D* connectedBody = null)
    {
      // Both results are written straight into the Spring and Damper fields through the out
      // arguments; connectedBody defaults to null.
      ComputeStiffness(frequency, dampingRatio, jointBody, connectedBody, out Spring, out Damper);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Same 17/31 combination as the hinge, over all six fields.
        var hashCode = 17;
        hashCode = hashCode * 31 + Anchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedAnchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedEntity.GetHashCode();
        hashCode = hashCode * 31 + Spring.GetHashCode();
        hashCode = hashCode * 31 + Damper.GetHashCode();
        hashCode = hashCode * 31 + Distance.GetHashCode();
        return hashCode;
      }
    }
  }
}
