/*
 * Turns physics prototype data into colliders, bodies, joints and callback registrations for an
 * entity. Colliders build a shape from the shape config, look up the physics material and create
 * the collider, then free any persistent compound data the shape holds. Bodies pass mass, drag,
 * flags, center of mass and gravity scale to InitBody. Joint prototypes first add one joint per
 * config in array order. A later listener call then hands config i a pointer to joint i, and that
 * second pass depends on the order kept in the first. Callback prototypes register flags with the
 * physics engine instead of setting a component.
 */
using System;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics2D;
using Quantum.Physics3D;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(PhysicsCollider2D))]
  public class PhysicsCollider2DPrototype : ComponentPrototype<PhysicsCollider2D> {
    // Generate the shape from this config instead.
    public Shape2DConfig ShapeConfig;

    // Use this physics material
    public AssetRef<PhysicsMaterial> PhysicsMaterial;

    /// <summary>
    /// Layer is read-only in the inspector unless the LayerSource member named by the condition
    /// equals 1; a missing condition member is not reported as an error.
    /// </summary>
    [Layer]
    [DrawIf("^LayerSource", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Int32 Layer = 0;

    // Is this a trigger collider?
    [DrawIf("^SourceCollider", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Boolean IsTrigger = false;

    public void Materialize(FrameBase frame, ref PhysicsCollider2D result) {

      // The shape built here may own persistent compound data, which is released once the collider
      // has been created below.
      var shape = ShapeConfig.CreateShape(frame);

      // The material is looked up by the reference id and passed to Create as returned.
      var physicsMaterial = frame.FindAsset<PhysicsMaterial>(this.PhysicsMaterial.Id);

      // Create overwrites the whole result, so nothing in the incoming component survives
      // Materialize.
      result = PhysicsCollider2D.Create(
        frame,
        shape,
        physicsMaterial,
        IsTrigger,
        Layer);

      // Free the persistent data allocated by the shape: that data gets copied immediately to the
      // collider created. Also the shape prototype should only contain persistent data after its AssetBaked.
      if (shape.Type == Shape2DType.Compound && shape.Compound.IsPersistent) {
        shape.Compound.FreePersistent(frame, true);
      }
    }

    /// <summary>
    /// The empty component only serves as storage, since Materialize replaces it entirely.
    /// </summary>
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var component = new PhysicsCollider2D();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }
  }

  [Serializable]
  [Prototype(typeof(PhysicsBody2D))]
  public class PhysicsBody2DPrototype : ComponentPrototype<PhysicsBody2D> {
    /// <summary>
    /// The default flags come from a raw number cast to ConfigFlags rather than from named members.
    /// </summary>
    public QEnum8<PhysicsBody2D.ConfigFlags> Config = (PhysicsBody2D.ConfigFlags)116;

    public FP Mass = 1;

    public FP Drag = FP._0_50;

    public FP AngularDrag = FP._0_50;

    public FPVector2 CenterOfMass = FPVector2.Zero;

    /// <summary>
    /// GravityScale starts without a value (_hasValue is 0), although its stored value is 1, so it
    /// stays unset unless enabled.
    /// </summary>
    public NullableFP GravityScale = new NullableFP() { _hasValue = 0, _value = FP._1 };

    public void Materialize(FrameBase frame, ref PhysicsBody2D result) {
      // Config is cast from its QEnum8 wrapper back to the flags enum before being passed with the
      // other values to InitBody.
      result.InitBody(Mass, Drag, AngularDrag, (PhysicsBody2D.ConfigFlags)Config, CenterOfMass, GravityScale);
    }

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      PhysicsBody2D component = new PhysicsBody2D();
      Materialize(f, ref component);
      var result = f.Set(entity,component);
      return result == SetResult.ComponentAdded;
    }
  }

  [Serializable]
  [Prototype(typeof(PhysicsCollider3D))]
  public class PhysicsCollider3DPrototype : ComponentPrototype<PhysicsCollider3D> {
    public Shape3DConfig ShapeConfig;
    public AssetRef<PhysicsMaterial> PhysicsMaterial;

    [Layer]
    [DrawIf("^LayerSource", 1, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Int32 Layer = 0;

    /// <summary>
    /// IsTrigger is editable only while SourceCollider equals 0; otherwise it is shown read-only,
    /// and a missing condition member raises no error.
    /// </summary>
    [DrawIf("^SourceCollider", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public Boolean IsTrigger = false;

    public void Materialize(FrameBase frame, ref PhysicsCollider3D result) {
      // Same order as the 2D collider: build the shape, find the material, create the collider,
      // then free persistent compound data.
      var shape = ShapeConfig.CreateShape(frame);

      var physicsMaterial = frame.FindAsset<PhysicsMaterial>(this.PhysicsMaterial.Id);

      result = PhysicsCollider3D.Create(
        frame,
        shape,
        physicsMaterial,
        IsTrigger,
        Layer);

      // Free the persistent data allocated by the shape: that data gets copied immediately to the
      // collider created. Also the shape prototype should only contain persistent data after its AssetBaked.
      if (shape.Type == Shape3DType.Compound && shape.Compound.IsPersistent) {
        shape.Compound.FreePersistent(frame, true);
      }
    }

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var component = new PhysicsCollider3D();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }
  }

  [Serializable]
  [Prototype(typeof(PhysicsBody3D))]
  public class PhysicsBody3DPrototype : ComponentPrototype<PhysicsBody3D> {
    /// <summary>
    /// As in 2D, the default flags are a raw number cast to the enum; RotationFreeze defaults to
    /// the enum's zero value.
    /// </summary>
    public QEnum8<PhysicsBody3D.ConfigFlags> Config = (PhysicsBody3D.ConfigFlags)58;
    public QEnum8<RotationFreezeFlags> RotationFreeze;

    public FP Mass = 1;

    public FP Drag = FP._0_50;

    public FP AngularDrag = FP._0_50;

    public FPVector3 CenterOfMass = FPVector3.Zero;

    public NullableFP GravityScale = new NullableFP() { _hasValue = 0, _value = FP._1 };

    public void Materialize(FrameBase frame, ref PhysicsBody3D result) {
      // Unlike the 2D body, the 3D body also takes rotation freeze flags, passed between the
      // config flags and the center of mass.
      result.InitBody(Mass, Drag, AngularDrag, (PhysicsBody3D.ConfigFlags)Config, (RotationFreezeFlags)RotationFreeze, CenterOfMass, GravityScale);
    }

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      PhysicsBody3D component = new PhysicsBody3D();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }
  }

  [Serializable]
  [Prototype(typeof(PhysicsJoints2D))]
  public class PhysicsJoints2DPrototype : ComponentPrototype<PhysicsJoints2D>, IEntityPrototypeMaterializedListener {
    /// <summary>
    /// Starts as an empty array rather than null, but Materialize and the listener still check for
    /// both.
    /// </summary>
    [DynamicCollection()]
    public Joint2DConfig[] JointConfigs = new Joint2DConfig[0];

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      PhysicsJoints2D component = new PhysicsJoints2D();
      Materialize(f, ref component, in context);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }

    public void Materialize(FrameBase frame, ref PhysicsJoints2D result, in PrototypeMaterializationContext context) {
      // A null or empty config array leaves the component with no joints, and the listener returns
      // early in the same case.
      if (JointConfigs == null || JointConfigs.Length <= 0) {
        return;
      }

      // Each config fills a fresh joint that is appended in array order, and the listener relies
      // on joint index i matching config index i.
      foreach (var jointConfig in JointConfigs) {
        Joint joint = new Joint();
        jointConfig.Materialize(frame, ref joint, in context);
        result.AddJoint(frame, ref joint);
      }
    }

    /// <summary>
    /// Second pass over the joints added by AddToEntity. It reads them back from the entity's
    /// component and gives config i a pointer to joint i, along with the entity and its prototype
    /// reference.
    /// </summary>
    public unsafe void OnEntityPrototypeMaterialized(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef) {
      if (JointConfigs == null || JointConfigs.Length <= 0) {
        return;
      }

      // Works on the component stored in the frame rather than on a copy, so each config sees the
      // joints actually held for the entity.
      var physicsJoints = f.Unsafe.GetPointer<PhysicsJoints2D>(entity);
      var joints        = physicsJoints->GetJoints(f, out Int32 jointCount);

      // this should always be the case since the joints in the physics component are
      // assigned in the same order as the configs in the prototype
      Assert.Check(jointCount == JointConfigs.Length, jointCount, JointConfigs.Length);

      // Both bounds are checked, so if the counts differ only the shorter range is visited and
      // neither array is indexed past its end.
      for (Int32 i = 0; i < JointConfigs.Length && i < jointCount; i++) {
        JointConfigs[i].OnEntityPrototypeMaterializedJoint(f, entity, prototypeRef, &joints[i]);
      }
    }
  }

  [Serializable]
  [Prototype(typeof(PhysicsJoints3D))]
  public class PhysicsJoints3DPrototype : ComponentPrototype<PhysicsJoints3D>, IEntityPrototypeMaterializedListener {
    [DynamicCollection()]
    public Joint3DConfig[] JointConfigs = new Joint3DConfig[0];

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      PhysicsJoints3D component = new PhysicsJoints3D();
      Materialize(f, ref component, in context);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }

    public void Materialize(FrameBase frame, ref PhysicsJoints3D result, in PrototypeMaterializationContext context) {
      if (JointConfigs == null || JointConfigs.Length <= 0) {
        return;
      }

      // Joints are appended in config order, which the 3D listener below relies on just as in 2D.
      foreach (var jointConfig in JointConfigs) {
        Joint3D joint = new Joint3D();
        jointConfig.Materialize(frame, ref joint, in context);
        result.AddJoint(frame, ref joint);
      }
    }

    public unsafe void OnEntityPrototypeMaterialized(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef) {
      if (JointConfigs == null || JointConfigs.Length <= 0) {
        return;
      }

      var physicsJoints = f.Unsafe.GetPointer<PhysicsJoints3D>(entity);
      var joints        = physicsJoints->GetJoints(f, out Int32 jointCount);

      // this should always be the case since the joints in the physics component are
      // assigned in the same order as the configs in the prototype
      Assert.Check(jointCount == JointConfigs.Length, jointCount, JointConfigs.Length);

      // As in 2D, the double bound keeps both indices in range even when the asserted counts
      // differ.
      for (Int32 i = 0; i < JointConfigs.Length && i < jointCount; i++) {
        JointConfigs[i].OnEntityPrototypeMaterializedJoint(f, entity, prototypeRef, &joints[i]);
      }
    }
  }

  [Serializable]
  [Prototype(typeof(PhysicsCallbacks2D))]
  public class PhysicsCallbacks2DPrototype : ComponentPrototype<PhysicsCallbacks2D> {
    public QEnum32<CallbackFlags> CallbackFlags;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Callback flags go to the 2D physics engine only when the frame context has one; otherwise
      // nothing is registered.
      if (f.Context.Physics2D != null) {
        f.Physics2D.SetCallbacks(entity, (CallbackFlags)this.CallbackFlags);
      }

      // Always reports true, even when no engine was present, and never sets a PhysicsCallbacks2D
      // component itself.
      return true;
    }
  }

  [Serializable]
  [Prototype(typeof(PhysicsCallbacks3D))]
  public class PhysicsCallbacks3DPrototype : ComponentPrototype<PhysicsCallbacks3D> {
    public QEnum32<CallbackFlags> CallbackFlags;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Same rule for 3D: flags are registered only when a 3D physics engine exists, and the
      // method still returns true.
      if (f.Context.Physics3D != null) {
        f.Physics3D.SetCallbacks(entity, (CallbackFlags)this.CallbackFlags);
      }

      return true;
    }
  }
}
