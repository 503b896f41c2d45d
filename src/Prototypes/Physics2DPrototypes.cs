/*
 * Turns inspector-edited 2D joint settings into Joint component values when an entity prototype is
 * materialized. Joint2DConfig covers every joint kind behind a JointType selector, and DrawIf
 * attributes hide the fields the chosen kind does not use. The other three configs each build one
 * fixed kind. Every Materialize resolves the connected map entity from the context, builds the
 * joint with that kind's CreateJoint, and then applies Enabled and UserTag. For spring joints,
 * OnEntityPrototypeMaterializedJoint runs after materialization and sets the stiffness again.
 * CreateJoint builds a joint outside prototype materialization by passing a default context.
 */
namespace Quantum.Prototypes {
  using Photon.Deterministic;
  using Quantum.Physics2D;
  using UnityEngine;

  /// <summary>
  /// Combined 2D joint config: JointType selects the branch in Materialize, and the inspector shows
  /// only the fields for that branch.
  /// </summary>
  [global::System.Serializable]
  [Prototype(typeof(Joint))]
  public class Joint2DConfig : StructPrototype, IJointConfig {

    /// <summary>
    /// JointType.None, or any value without a case, falls to the default branch, which produces a
    /// default Joint.
    /// </summary>
    [DisplayName("Type")]
    [InlineHelp]
    public JointType JointType;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public int UserTag;

    /// <summary>
    /// Resolved into an entity reference through the materialization context. All joint kinds
    /// receive it, including those built with a default context.
    /// </summary>
    [InlineHelp]
    [DrawIf("JointType", (long)JointType.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public MapEntityId ConnectedEntity;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public FPVector2 ConnectedAnchor;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public FPVector2 Anchor;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.SpringJoint, CompareOperator.Equal, Hide = true)]
    public FP Frequency;

    /// <summary>
    /// The inspector clamps this to 0–2. It is passed to the stiffness computation together with
    /// Frequency.
    /// </summary>
    [InlineHelp]
    [DrawIf("JointType", (long)JointType.SpringJoint, CompareOperator.Equal, Hide = true)]
    [Range(0f, 2f)]
    public FP DampingRatio;

    /// <summary>
    /// Editable in the inspector only while AutoConfigureDistance is false, and read-only
    /// otherwise. MinDistance and MaxDistance follow the same rule.
    /// </summary>
    [InlineHelp]
    [DrawIf("JointType", (long)JointType.SpringJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP Distance;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.DistanceJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP MinDistance;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.DistanceJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP MaxDistance;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.None, Compare = CompareOperator.NotEqual, Hide = true)]
    public bool StartDisabled = false;

    /// <summary>
    /// Shown for the spring and distance kinds only. The two DrawIf conditions hide it for None and
    /// for HingeJoint.
    /// </summary>
    [InlineHelp]
    [DrawIf("JointType", (long)JointType.None, Compare = CompareOperator.NotEqual, Hide = true)]
    [DrawIf("JointType", (long)JointType.HingeJoint, Compare = CompareOperator.NotEqual, Hide = true)]
    public bool AutoConfigureDistance = true;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.HingeJoint, CompareOperator.Equal, Hide = true)]
    public bool UseAngleLimits = false;

    /// <summary>
    /// Entered in degrees. Materialize converts it to radians only when UseAngleLimits is true;
    /// otherwise the joint gets no limit.
    /// </summary>
    [Unit(Units.Degrees)]
    [DrawIf("JointType", (long)JointType.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, Hide = true)]
    [InlineHelp]
    public FP LowerAngle;

    [Unit(Units.Degrees)]
    [DrawIf("JointType", (long)JointType.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseAngleLimits", 1, CompareOperator.Equal, Hide = true)]
    [InlineHelp]
    public FP UpperAngle;

    [InlineHelp]
    [DrawIf("JointType", (long)JointType.HingeJoint, CompareOperator.Equal, Hide = true)]
    public bool UseMotor = false;

    /// <summary>
    /// Entered in degrees and converted to radians in Materialize, so 180 becomes about 3.1416. It
    /// is ignored unless UseMotor is true.
    /// </summary>
    [InlineHelp]
    [DrawIf("JointType", (long)JointType.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, Hide = true)]
    [Unit(Units.Degrees)]
    public FP MotorSpeed;

    /// <summary>
    /// Forwarded only when UseMotor is true; otherwise null is passed in its place.
    /// </summary>
    [InlineHelp]
    [DrawIf("JointType", (long)JointType.HingeJoint, CompareOperator.Equal, Hide = true)]
    [DrawIf("UseMotor", 1, CompareOperator.Equal, Hide = true)]
    public NullableFP MaxMotorTorque;

    /// <summary>
    /// Writes a fresh joint into the ref parameter and replaces any earlier contents. Enabled and
    /// UserTag are set after the switch, so they apply to every kind, including the default joint.
    /// </summary>
    public unsafe void Materialize(Core.FrameBase frame, ref Joint joint, in PrototypeMaterializationContext context) {
      // Resolved before the switch because every joint kind takes the connected entity.
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);

      switch (JointType) {
        case JointType.DistanceJoint:
          joint = DistanceJoint.CreateJoint(MinDistance, MaxDistance, connectedEntity, Anchor, ConnectedAnchor);
          break;

        case JointType.SpringJoint:

          FP springFrequency, springDampingRatio;
          // Stiffness is derived from the owner's physics body, so the spring branch needs a
          // PhysicsBody2D on context.Entity. The connected body lookup's return value is not
          // checked.
          if (frame.Unsafe.TryGetPointer<PhysicsBody2D>(context.Entity, out var body)) {
            frame.Unsafe.TryGetPointer<PhysicsBody2D>(connectedEntity, out var otherBody);

            SpringJoint.ComputeStiffness(Frequency, DampingRatio, body, otherBody, out springFrequency, out springDampingRatio);
          } else {
            // Reports the missing body, then falls back to zero frequency and damping so a joint
            // is still produced.
            Assert.Check(false, "Trying to materialize a joint on an entity that does not have a physics body: {0}", context.Entity);
            springFrequency = FP._0;
            springDampingRatio = FP._0;
          }
          joint = SpringJoint.CreateJoint(springFrequency, springDampingRatio, Distance, connectedEntity, Anchor, ConnectedAnchor);
          break;
        case JointType.HingeJoint:
          // Example: with UseAngleLimits true and LowerAngle = -45, the limit becomes -45 × π/180
          // ≈ -0.7854 radians. With UseAngleLimits false, both limits are null.
          NullableFP lowerAngle = UseAngleLimits ? ((NullableFP)(LowerAngle * FP.Deg2Rad)) : null;
          NullableFP upperAngle = UseAngleLimits ? ((NullableFP)(UpperAngle * FP.Deg2Rad)) : null;
          NullableFP motorSpeed = UseMotor ? (NullableFP)(MotorSpeed * FP.Deg2Rad) : NullableFP.NULL;
          // MaxMotorTorque is passed only with the motor on, so a value left in the field has no
          // effect while UseMotor is false.
          joint = HingeJoint.CreateJoint(lowerAngle, upperAngle, motorSpeed, UseMotor ? MaxMotorTorque : null, connectedEntity, Anchor, ConnectedAnchor);
          break;
        default:
          joint = default;
          break;
      }

      // StartDisabled true gives Enabled false. These assignments override whatever the
      // CreateJoint call set.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    /// <summary>
    /// Runs after the entity prototype is materialized. It asserts that the stored joint type
    /// matches this config. For spring joints it sets stiffness again from the raw Frequency and
    /// DampingRatio against the bodies present now; other kinds are left unchanged.
    /// </summary>
    public unsafe void OnEntityPrototypeMaterializedJoint(Core.FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef, Joint* joint) {
      Assert.Check(joint->Type == JointType, joint->Type, JointType);

      switch (JointType) {
        case JointType.SpringJoint:
          {
            if (f.Unsafe.TryGetPointer<PhysicsBody2D>(entity, out var body)) {
              // Uses the connected entity stored on the joint, not the MapEntityId, since the
              // reference was already resolved during Materialize.
              f.Unsafe.TryGetPointer<PhysicsBody2D>(joint->ConnectedEntity, out var otherBody);
              joint->SpringJoint.SetStiffness(Frequency, DampingRatio, body, otherBody);
            } else {
              Assert.Check(false, "Trying to materialize a joint on an entity that does not have a physics body: {0}", entity);
            }
            break;
          }
      }
    }

    /// <summary>
    /// Builds a joint from these settings with a default context. context.Entity is therefore a
    /// default EntityRef, and a spring joint built this way goes through the missing-body branch
    /// unless that lookup succeeds.
    /// </summary>
    public Joint CreateJoint(Core.FrameBase f) {
      Joint joint = default;
      var context = default(PrototypeMaterializationContext);
      Materialize(f, ref joint, in context);
      return joint;
    }
  }



  /// <summary>
  /// Distance-only 2D config. It has no type selector, and its fields are always shown.
  /// </summary>
  [global::System.Serializable]
  [Prototype(typeof(Joint))]
  public class DistanceJointConfig : StructPrototype, IJointConfig {

    [InlineHelp]
    public int UserTag;

    [InlineHelp]
    public MapEntityId ConnectedEntity;

    [InlineHelp]
    public FPVector2 ConnectedAnchor;

    [InlineHelp]
    public FPVector2 Anchor;

    /// <summary>
    /// Read-only in the inspector while AutoConfigureDistance is true.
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

    public void Materialize(Core.FrameBase frame, ref Joint joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);

      // Min and max distances are passed as entered. Enabled and UserTag are applied afterwards,
      // as in the combined config.
      joint = DistanceJoint.CreateJoint(MinDistance, MaxDistance, connectedEntity, Anchor, ConnectedAnchor);
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    public Joint CreateJoint(Core.FrameBase f) {
      Joint joint = default;
      var context = default(PrototypeMaterializationContext);
      Materialize(f, ref joint, in context);
      return joint;
    }
  }


  /// <summary>
  /// Hinge-only 2D config. Unlike the combined config, the angle and motor fields turn read-only
  /// rather than hidden when their flag is off.
  /// </summary>
  [global::System.Serializable]
  [Prototype(typeof(Joint))]
  public class HingeJointConfig : StructPrototype, IJointConfig {

    [InlineHelp]
    public int UserTag;

    [InlineHelp]
    public MapEntityId ConnectedEntity;

    [InlineHelp]
    public FPVector2 ConnectedAnchor;

    [InlineHelp]
    public FPVector2 Anchor;

    [InlineHelp]
    public bool StartDisabled = false;

    [InlineHelp]
    public bool UseAngleLimits = false;

    [InlineHelp]
    [Unit(Units.Degrees), DrawIf("UseAngleLimits", 1, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP LowerAngle;

    [Unit(Units.Degrees), DrawIf("UseAngleLimits", 1, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    [InlineHelp]
    public FP UpperAngle;

    [InlineHelp]
    public bool UseMotor = false;

    [InlineHelp, Unit(Units.Degrees), DrawIf("UseMotor", 1, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP MotorSpeed;

    [InlineHelp, DrawIf("UseMotor", 1, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public NullableFP MaxMotorTorque;

    public void Materialize(Core.FrameBase frame, ref Joint joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);

      // Degrees become radians only when limits are enabled. For example, UpperAngle 90 becomes ≈
      // 1.5708, while a disabled limit stays null.
      NullableFP lowerAngle = UseAngleLimits ? ((NullableFP)(LowerAngle * FP.Deg2Rad)) : null;
      NullableFP upperAngle = UseAngleLimits ? ((NullableFP)(UpperAngle * FP.Deg2Rad)) : null;
      NullableFP motorSpeed = UseMotor ? (NullableFP)(MotorSpeed * FP.Deg2Rad) : NullableFP.NULL;
      // The torque cap is passed only with the motor on, matching the hinge branch of
      // Joint2DConfig.
      joint = HingeJoint.CreateJoint(lowerAngle, upperAngle, motorSpeed, UseMotor ? MaxMotorTorque : null, connectedEntity, Anchor, ConnectedAnchor);

      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    public Joint CreateJoint(Core.FrameBase f) {
      Joint joint = default;
      var context = default(PrototypeMaterializationContext);
      Materialize(f, ref joint, in context);
      return joint;
    }
  }


  /// <summary>
  /// Spring-only 2D config. Frequency and DampingRatio are turned into joint stiffness from the
  /// bodies on both entities.
  /// </summary>
  [global::System.Serializable]
  [Prototype(typeof(Joint))]
  public class SpringJointConfig : StructPrototype, IJointConfig {

    [InlineHelp]
    public int UserTag;

    [InlineHelp]
    public MapEntityId ConnectedEntity;

    [InlineHelp]
    public FPVector2 ConnectedAnchor;

    [InlineHelp]
    public FPVector2 Anchor;

    [InlineHelp]
    public FP Frequency;

    [InlineHelp]
    [Range(0f, 2f)]
    public FP DampingRatio;

    [InlineHelp]
    [DrawIf("AutoConfigureDistance", 0, CompareOperator.Equal, mode: DrawIfMode.ReadOnly)]
    public FP Distance;

    [InlineHelp]
    public bool StartDisabled = false;

    [InlineHelp]
    public bool AutoConfigureDistance = true;

    /// <summary>
    /// Unlike the combined config, this does not check whether the body lookups succeed before
    /// computing stiffness. The pointers are handed to ComputeStiffness as returned.
    /// </summary>
    public unsafe void Materialize(Core.FrameBase frame, ref Joint joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);

      frame.Unsafe.TryGetPointer<PhysicsBody2D>(context.Entity, out var body);
      frame.Unsafe.TryGetPointer<PhysicsBody2D>(connectedEntity, out var otherBody);
      SpringJoint.ComputeStiffness(Frequency, DampingRatio, body, otherBody, out var springFrequency, out var springDampingRatio);

      // The computed frequency and damping are used, not the raw fields. Distance is passed as
      // entered.
      joint = SpringJoint.CreateJoint(springFrequency, springDampingRatio, Distance, connectedEntity, Anchor, ConnectedAnchor);
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }

    public Joint CreateJoint(Core.FrameBase f) {
      Joint joint = default;
      var context = default(PrototypeMaterializationContext);
      Materialize(f, ref joint, in context);
      return joint;
    }
  }
}
