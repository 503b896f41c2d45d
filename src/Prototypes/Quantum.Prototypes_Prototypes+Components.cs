/*
 * Holds configurations, with inspector display attributes, that build 3D physics joints. Each
 * Materialize resolves the connected map entity through the materialization context, creates a
 * hinge or spring joint from the fields, and then applies StartDisabled and UserTag. CreateJoint
 * runs Materialize with a default context and returns the joint.
 */
namespace Quantum.Prototypes {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using Physics2D        = Quantum.Physics2D;
  using Physics3D        = Quantum.Physics3D;

  [Serializable]
  [PrototypeAttribute(typeof(Physics3D.Joint3D))]
  public class HingeJoint3DConfig : StructPrototype, Physics3D.IJointConfig3D {
    [InlineHelp]
    public Int32                     UserTag;
    [InlineHelp]
    public MapEntityId               ConnectedEntity;
    [InlineHelp]
    public FPVector3                 ConnectedAnchor;
    [InlineHelp] 
    public FPVector3                 Anchor;
    [InlineHelp] 
    public FPVector3                 Axis;
    
    [InlineHelp] public Boolean      StartDisabled      = false;
    [InlineHelp] public Boolean      UseAngleLimits     = false;
    /// <summary>
    /// Shown read-only unless UseAngleLimits is on, and the value is in degrees, since Materialize
    /// multiplies it by FP.Deg2Rad.
    /// </summary>
    [InlineHelp, DrawIf(nameof(UseAngleLimits), 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP LowerAngle;
    [InlineHelp, DrawIf(nameof(UseAngleLimits), 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP UpperAngle;
    [InlineHelp] public Boolean      UseMotor           = false;
    [InlineHelp, DrawIf(nameof(UseMotor), 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP MotorSpeed;
    [InlineHelp, DrawIf(nameof(UseMotor), 1, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public NullableFP MaxMotorTorque;

    public void Materialize(FrameBase frame, ref Quantum.Physics3D.Joint3D joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);
      // When a feature is off, its values are passed as default NullableFP; when it is on, degrees
      // are multiplied by FP.Deg2Rad, so 90 becomes about 1.5708.
      var lowerAngle = UseAngleLimits ? (NullableFP)(LowerAngle * FP.Deg2Rad) : default;
      var upperAngle = UseAngleLimits ? (NullableFP)(UpperAngle * FP.Deg2Rad) : default;
      var motorSpeed = UseMotor ? (NullableFP)(MotorSpeed * FP.Deg2Rad) : default;
      joint = Physics3D.HingeJoint3D.CreateJoint(
        frame: frame, 
        entityA: context.Entity, 
        axis: Axis, 
        lowerAngle: lowerAngle,
        upperAngle: upperAngle,
        motorSpeed: motorSpeed, 
        maxMotorTorque: UseMotor ? MaxMotorTorque : default, 
        entityB: connectedEntity, 
        localAnchorA: Anchor, 
        localAnchorB: ConnectedAnchor
        );
      // Set after CreateJoint, so these two fields take the config's values whatever the joint was
      // created with.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }
    
    public Physics3D.Joint3D CreateJoint(FrameBase f) {
      Physics3D.Joint3D result = default;
      // A default context is passed, so context.Entity and the connected-entity lookup work from
      // default values.
      Materialize(f, ref result, default);
      return result;
    }
  }


  [Serializable]
  [PrototypeAttribute(typeof(Physics3D.Joint3D))]
  public class SpringJoint3DConfig : StructPrototype, Physics3D.IJointConfig3D {
    [InlineHelp]
    public Int32                     UserTag;
    [InlineHelp]
    public MapEntityId               ConnectedEntity;
    [InlineHelp]
    public FPVector3                 ConnectedAnchor;
    [InlineHelp] 
    public FPVector3                 Anchor;
    
    [InlineHelp]                    public Boolean    StartDisabled            = false;
    [InlineHelp]                    public FP         Frequency;
    /// <summary>
    /// The inspector limits DampingRatio to the range 0 to 2.
    /// </summary>
    [InlineHelp, UnityEngine.Range(0.0f, 2f)]   public FP         DampingRatio;
    [InlineHelp]                    public Boolean    AutoConfigureDistance    = true;
    /// <summary>
    /// Editable only when AutoConfigureDistance is off.
    /// </summary>
    [InlineHelp, DrawIf(nameof(AutoConfigureDistance), 0, CompareOperator.Equal, DrawIfMode.ReadOnly, Mode = DrawIfMode.ReadOnly)]
    public FP Distance;

    public unsafe void Materialize(FrameBase frame, ref Physics3D.Joint3D joint, in PrototypeMaterializationContext context) {
      PrototypeValidator.FindMapEntity(ConnectedEntity, context, out var connectedEntity);
      // The bodies of both entities feed ComputeStiffness, which turns Frequency and DampingRatio
      // into the stiffness and damping the joint is built with.
      frame.Unsafe.TryGetPointer<PhysicsBody3D>(context.Entity, out var entityBodyA);
      frame.Unsafe.TryGetPointer<PhysicsBody3D>(connectedEntity, out var entityBodyB);
            
      Physics3D.SpringJoint3D.ComputeStiffness(Frequency, DampingRatio, entityBodyA, entityBodyB, out var stiffness, out var damping);
      joint = Physics3D.SpringJoint3D.CreateJoint(
        stiffness: stiffness, 
        damping: damping,
        distance: Distance,
        entityB: connectedEntity, 
        localAnchorA: Anchor,
        localAnchorB: ConnectedAnchor
        );
      // As with the hinge, the enabled state and the tag are applied after creation.
      joint.Enabled = !StartDisabled;
      joint.UserTag = UserTag;
    }
    
    /// <summary>
    /// Mirrors the hinge's CreateJoint and passes a default context.
    /// </summary>
    public Physics3D.Joint3D CreateJoint(FrameBase f) {
      Physics3D.Joint3D result = default;
      Materialize(f, ref result, default);
      return result;
    }
  }
}
