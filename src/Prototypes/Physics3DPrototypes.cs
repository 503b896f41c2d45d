/*
 * Turns inspector-edited 3D joint settings into Joint3D component values during entity prototype
 * materialization, in the same way as the 2D configs. Joint3DConfig selects the kind with
 * JointType3D and adds a hinge Axis. Its hinge CreateJoint also receives the frame and owner
 * entity. After materialization, OnEntityPrototypeMaterializedJoint sets spring stiffness again
 * and sets the hinge axis. DistanceJoint3DConfig builds only distance joints, and every
 * CreateJoint wrapper calls Materialize with a default context.
 */
namespace Quantum.Prototypes {
  using Photon.Deterministic;
  using Quantum.Physics3D;
  using UnityEngine;

  /// <summary>
  /// Combined 3D joint config. The JointType3D value picks the branch in Materialize and the fields
  /// the inspector shows.
  /// </summary>
  [global::System.Serializable]
  [Prototype(typeof(Joint3D))]
  public class Joint3DConfig : StructPrototype, IJointConfig3D {

    [DisplayName("Type")]
    [InlineHelp]
    public JointType3D JointType;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public int UserTag;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public MapEntityId ConnectedEntity;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public FPVector3 ConnectedAnchor;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public FPVector3 Anchor;

    /// <summary>
    /// Hinge-only field. Materialize passes it to HingeJoint3D.CreateJoint, and the
    /// post-materialization callback passes it to SetAxis.
    /// </summary>
    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.HingeJoint, CompareOperator.Equal, Hide = true)]
    public FPVector3 Axis;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.SpringJoint, CompareOperator.Equal, Hide = true)]
    public FP Frequency;

    [InlineHelp]
    [Range(0f, 2f)]
    [DrawIf("JointType", (long)JointType3D.SpringJoint, CompareOperator.Equal, Hide = true)]
    public FP DampingRatio;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.SpringJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP Distance;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.DistanceJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP MinDistance;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.DistanceJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP MaxDistance;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public bool StartDisabled = false;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.None, Compare = CompareOperator.NotEqual, Hide = true)]
    [DrawIf("JointType", (long)JointType3D.HingeJoint, Compare = CompareOperator.NotEqual, Hide = true)]
    public bool AutoConfigureDistance = true;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.HingeJoint, CompareOperator.Equal, Hide = true)]
    public bool UseAngleLimits = false;

    /// <summary>
    /// Has no Unit attribute here, but Materialize multiplies it by Deg2Rad, so it is read as
    /// degrees. The same holds for UpperAngle and MotorSpeed.
    /// </summary>
    [DrawIf("JointType", (long)JointType3D.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, Hide = true)]
    [InlineHelp]
    public FP LowerAngle;

    [DrawIf("JointType", (long)JointType3D.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, Hide = true)]
    [InlineHelp]
    public FP UpperAngle;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType3D.HingeJoint, CompareOperator.Equal, Hide = true)]
    public bool UseMotor = false;

    [InlineHelp, DrawIf("JointType", (long)JointType3D.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, Hide = true)]
    public FP MotorSpeed;

    [InlineHelp, DrawIf("JointType", (long)JointType3D.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, Hide = true)]
    public NullableFP MaxMotorTorque;

    /// <summary>
    /// Writes a new Joint3D into the ref parameter. Enabled and UserTag are set after the switch
    /// for every kind, including the default branch.
    /// </summary>
    public unsafe void Materialize(Core.FrameBase frame, ref Joint3D joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);

      switch (JointType) {
        case JointType3D.DistanceJoint:
          joint = DistanceJoint3D.CreateJoint(MinDistance, MaxDistance, connectedEntity, Anchor, ConnectedAnchor);
          break;

        case JointType3D.SpringJoint:

          FP springFrequency, springDampingRatio;
          // The owner needs a PhysicsBody3D for the stiffness computation. Without one, the else
          // branch asserts and uses zero frequency and damping.
          if (frame.Unsafe.TryGetPointer<PhysicsBody3D>(context.Entity, out var body)) {
            frame.Unsafe.TryGetPointer<PhysicsBody3D>(connectedEntity, out var otherBody);

            SpringJoint3D.ComputeStiffness(Frequency, DampingRatio, body, otherBody, out springFrequency, out springDampingRatio);
          } else {
            Assert.Check(false, "Trying to materialize a joint on an entity that does not have a physics body: {0}", context.Entity);
            springFrequency = FP._0;
            springDampingRatio = FP._0;
          }
          joint = SpringJoint3D.CreateJoint(springFrequency, springDampingRatio, Distance, connectedEntity, Anchor, ConnectedAnchor);
          break;
        case JointType3D.HingeJoint:
          NullableFP lowerAngle = UseAngleLimits ? ((NullableFP)(LowerAngle * FP.Deg2Rad)) : null;
          NullableFP upperAngle = UseAngleLimits ? ((NullableFP)(UpperAngle * FP.Deg2Rad)) : null;
          NullableFP motorSpeed = UseMotor ? (NullableFP)(MotorSpeed * FP.Deg2Rad) : NullableFP.NULL;
          // The 3D hinge also takes the frame, the owner entity and Axis, besides the radian
          // limits, the motor speed and the torque cap when UseMotor is true.
          joint = HingeJoint3D.CreateJoint(frame, context.Entity, Axis, lowerAngle, upperAngle, motorSpeed, UseMotor ? MaxMotorTorque : null, connectedEntity, Anchor, ConnectedAnchor);
          break;
        default:
          // JointType3D.None, or any value without a case, yields a default Joint3D.
          joint = default;
          break;
      }

      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    /// <summary>
    /// Asserts the stored type matches the config, then finishes setup once the entity prototype is
    /// materialized. Springs get their stiffness set again from the current bodies, hinges get
    /// their axis set, and other kinds are left unchanged.
    /// </summary>
    public unsafe void OnEntityPrototypeMaterializedJoint(Core.FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef, Joint3D* joint) {
      Assert.Check(joint->Type == JointType, joint->Type, JointType);

      switch (JointType) {
        case JointType3D.SpringJoint:
          {
            if (f.Unsafe.TryGetPointer<PhysicsBody3D>(entity, out var body)) {
              f.Unsafe.TryGetPointer<PhysicsBody3D>(joint->ConnectedEntity, out var otherBody);
              joint->SpringJoint.SetStiffness(Frequency, DampingRatio, body, otherBody);
            } else {
              Assert.Check(false, "Trying to materialize a joint on an entity that does not have a physics body: {0}", entity);
            }
            break;
          }
        case JointType3D.HingeJoint:
          // Sets the axis again from this config's Axis for the owning entity.
          joint->HingeJoint.SetAxis(f, entity, Axis, true);
          break;
      }
    }

    /// <summary>
    /// Uses a default context, so context.Entity is a default EntityRef. The spring branch and the
    /// hinge CreateJoint receive that entity.
    /// </summary>
    public Joint3D CreateJoint(Core.FrameBase f) {
      Joint3D joint = default;
      var context = default(PrototypeMaterializationContext);
      Materialize(f, ref joint, in context);
      return joint;
    }
  }



  /// <summary>
  /// Distance-only 3D config with no type selector. It mirrors DistanceJointConfig but uses 3D
  /// vectors.
  /// </summary>
  [global::System.Serializable]
  [Prototype(typeof(Joint3D))]
  public class DistanceJoint3DConfig : StructPrototype, IJointConfig3D {

    [InlineHelp]
    public int UserTag;

    [InlineHelp]
    public MapEntityId ConnectedEntity;

    [InlineHelp]
    public FPVector3 ConnectedAnchor;

    [InlineHelp]
    public FPVector3 Anchor;

    /// <summary>
    /// Read-only in the inspector while AutoConfigureDistance is true, as is MaxDistance.
    /// </summary>
    [InlineHelp]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP MinDistance;

    [InlineHelp]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP MaxDistance;

    [InlineHelp]
    public bool StartDisabled = false;

    [InlineHelp]
    public bool AutoConfigureDistance = true;

    public void Materialize(Core.FrameBase frame, ref Joint3D joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);

      // Min and max distances are passed as entered. Enabled and UserTag are applied afterwards.
      joint = DistanceJoint3D.CreateJoint(MinDistance, MaxDistance, connectedEntity, Anchor, ConnectedAnchor);
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    public Joint3D CreateJoint(Core.FrameBase f) {
      Joint3D joint = default;
      var context = default(PrototypeMaterializationContext);
      Materialize(f, ref joint, in context);
      return joint;
    }
  }
}
