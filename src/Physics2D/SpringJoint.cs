/*
 * Holds a spring joint's anchors, connected entity, spring and damper coefficients and rest
 * distance in an explicit 64-byte layout. Builds Joint values tagged as spring joints, either from
 * raw coefficients or from a frequency and damping ratio converted against the bodies' masses.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
  [StructLayout(LayoutKind.Explicit)]
  public partial struct SpringJoint {
    /// <summary>
    /// Equals the last field offset, 56, plus the 8 bytes of an FP.
    /// </summary>
    public const Int32 SIZE = 64;
    
    [FieldOffset(0)]  public FPVector2 Anchor;
    [FieldOffset(16)] public FPVector2 ConnectedAnchor;
    [FieldOffset(32)] public EntityRef ConnectedEntity;
    
    [FieldOffset( 40)] public FP Spring;
    [FieldOffset( 48)] public FP Damper;
    [FieldOffset( 56)] public FP Distance;
    
    public SpringJoint(FP spring, FP damper, FP distance, EntityRef connectedEntity,
                       FPVector2 anchor, FPVector2 connectedAnchor) {
      Anchor          = anchor;
      ConnectedAnchor = connectedAnchor;
      ConnectedEntity = connectedEntity;
      
      Spring = spring;
      Damper   = damper;
      Distance = distance;
    }
    
    public static Joint CreateJoint(FP spring, FP damper, FP distance, 
                                    EntityRef connectedEntity = default, FPVector2 anchor = default, 
                                    FPVector2 connectedAnchor = default) {
      return new Joint {
        _type = JointType.SpringJoint,
        SpringJoint = new SpringJoint(spring, damper, distance, connectedEntity, anchor, connectedAnchor)
      };
    }
    
    /// <summary>
    /// Unlike the raw overload, this one needs the joint's own body so its mass can be read.
    /// </summary>
    public static unsafe Joint CreateJoint(FP frequency, FP dampingRatio, FP distance, 
                                           PhysicsBody2D * jointBody,
                                           EntityRef connectedEntity = default, PhysicsBody2D * connectedBody = default,
                                           FPVector2 anchor = default, FPVector2 connectedAnchor = default) {
      // Spring and Damper start at zero and are then overwritten by SetStiffness; distance, entity
      // and anchors are kept as given.
      var joint = new Joint {
        _type = JointType.SpringJoint,
        SpringJoint = new SpringJoint(default, default, distance, connectedEntity, anchor, connectedAnchor)
      };
      joint.SpringJoint.SetStiffness(frequency, dampingRatio, jointBody, connectedBody);
      return joint;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void SetStiffness(FP frequency, FP dampingRatio, PhysicsBody2D* jointBody, PhysicsBody2D* connectedBody = default) {
      // Writes the computed coefficients straight into Spring and Damper through out, replacing
      // any earlier values.
      ComputeStiffness(frequency, dampingRatio, jointBody, connectedBody, out Spring, out Damper);
    }

    /// <summary>
    /// Converts an oscillation frequency (Hz) and a damping ratio into spring stiffness and damping
    /// coefficients for the effective mass of the two bodies. A missing (null) or kinematic body
    /// counts as infinitely heavy, so the other body's mass alone is used; with no movable body
    /// both results are zero.
    /// </summary>
    public static unsafe void ComputeStiffness(FP frequency, FP dampingRatio, PhysicsBody2D* jointBody, PhysicsBody2D* connectedBody, out FP stiffness, out FP damping) {
      // The null test runs before the dereference, so a null pointer is never read. Example: a
      // non-kinematic jointBody of mass 2 and a null connectedBody give massA = 2 and massB = 0.
      FP massA = jointBody != null && jointBody->IsKinematic == false ? jointBody->Mass : FP._0;
      FP massB = connectedBody != null && connectedBody->IsKinematic == false ? connectedBody->Mass : FP._0;
      PhysicsCommon.ComputeSpringStiffness(frequency, dampingRatio, massA, massB, out stiffness, out damping);
    }
    
    public override int GetHashCode() {
      unchecked {
        // Same 17/31 combination as the hinge joint, over all six fields.
        var hashCode = 17;
        hashCode = (hashCode * 31) + Anchor.GetHashCode();
        hashCode = (hashCode * 31) + ConnectedAnchor.GetHashCode();
        hashCode = (hashCode * 31) + ConnectedEntity.GetHashCode();
        hashCode = (hashCode * 31) + Spring.GetHashCode();
        hashCode = (hashCode * 31) + Damper.GetHashCode();
        hashCode = (hashCode * 31) + Distance.GetHashCode();
        return hashCode;
      }
    }
  }
}
