/*
 * Maps value types to their expected byte sizes. The constructor fills it with built-in math,
 * pointer, asset, shape, joint and collider types, then lets the allocator, physics engines and
 * collections add their own. The resulting map is what MemoryLayoutVerifier.Verify takes to check
 * sizes and to resolve field sizes.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using Photon.Deterministic;
  using Quantum.Core;
  using Physics3D;
  using Physics2D;
  using Quantum.Collections;

  public class TypeRegistry {
    /// <summary>
    /// Each read wraps the live dictionary in a new read-only view, so later registrations show
    /// through a view returned earlier.
    /// </summary>
    public ReadOnlyDictionary<Type, int> Types => new ReadOnlyDictionary<Type, int>(_types);

    readonly Dictionary<Type, int> _types = new Dictionary<Type, int>();

    public TypeRegistry() {
      AddBuiltIns();
    }

    /// <summary>
    /// Duplicate registrations are ignored, so the first size given for a type wins.
    /// </summary>
    public void Register(Type type, int size) {
      if (_types.ContainsKey(type)) {
      } else {
        _types.Add(type, size);
      }
    }

    void AddBuiltIns() {

      // The fixed-point values, pointers, transforms and colliders the types below are made of.
      Register(typeof(FP), FP.SIZE);
      Register(typeof(FPVector2), FPVector2.SIZE);
      Register(typeof(FPVector3), FPVector3.SIZE);
      Register(typeof(FPQuaternion), FPQuaternion.SIZE);
      Register(typeof(FPMatrix2x2), FPMatrix2x2.SIZE);
      Register(typeof(FPMatrix3x3), FPMatrix3x3.SIZE);
      Register(typeof(Ptr), Ptr.SIZE);
      Register(typeof(AssetGuid), AssetGuid.SIZE);
      Register(typeof(Transform2D), Transform2D.SIZE);
      Register(typeof(Transform3D), Transform3D.SIZE);
      Register(typeof(PhysicsCollider2D), PhysicsCollider2D.SIZE);
      Register(typeof(PhysicsCollider3D), PhysicsCollider3D.SIZE);

      Register(typeof(EntityRef), EntityRef.SIZE);
      Register(typeof(ComponentReference), ComponentReference.SIZE);
      Register(typeof(AssetRef), AssetRef.SIZE);

      // These sizes are literals rather than SIZE constants; Verify compares them with what the
      // platform, or the underlying type for enums, reports.
      Register(typeof(Shape2DType), 1);
      Register(typeof(Shape3DType), 1);

      Register(typeof(Shape2D), Shape2D.SIZE);
      Register(typeof(Shape2D.BoxShape), Shape2D.BoxShape.SIZE);
      Register(typeof(Shape2D.CircleShape), Shape2D.CircleShape.SIZE);
      Register(typeof(Shape2D.PolygonShape), Shape2D.PolygonShape.SIZE);
      Register(typeof(Shape2D.EdgeShape), Shape2D.EdgeShape.SIZE);
      Register(typeof(Shape2D.CapsuleShape), Shape2D.CapsuleShape.SIZE);
      Register(typeof(Shape2D.CompoundShape2D), Shape2D.CompoundShape2D.SIZE);

      Register(typeof(Shape3D), Shape3D.SIZE);
      Register(typeof(Shape3D.BoxShape), Shape3D.BoxShape.SIZE);
      Register(typeof(Shape3D.SphereShape), Shape3D.SphereShape.SIZE);
      Register(typeof(Shape3D.MeshShape), Shape3D.MeshShape.SIZE);
      Register(typeof(Shape3D.TerrainShape), Shape3D.TerrainShape.SIZE);
      Register(typeof(Shape3D.CapsuleShape), Shape3D.CapsuleShape.SIZE);
      Register(typeof(Shape3D.CompoundShape3D), Shape3D.CompoundShape3D.SIZE);

      Register(typeof(Physics2D.Joint), Physics2D.Joint.SIZE);
      Register(typeof(Physics2D.JointType), 2);
      Register(typeof(Physics2D.SpringJoint), Physics2D.SpringJoint.SIZE);
      Register(typeof(Physics2D.DistanceJoint), Physics2D.DistanceJoint.SIZE);
      Register(typeof(Physics2D.HingeJoint), Physics2D.HingeJoint.SIZE);

      Register(typeof(Physics3D.Joint3D), Physics3D.Joint3D.SIZE);
      Register(typeof(Physics3D.JointType3D), 2);
      Register(typeof(Physics3D.SpringJoint3D), Physics3D.SpringJoint3D.SIZE);
      Register(typeof(Physics3D.DistanceJoint3D), Physics3D.DistanceJoint3D.SIZE);
      Register(typeof(Physics3D.HingeJoint3D), Physics3D.HingeJoint3D.SIZE);

      Register(typeof(QBoolean), QBoolean.SIZE);

      // Subsystem registrations run after the built-ins, so for any type both register, the
      // built-in size stands.
      Allocator.Heap.RegisterInternalTypes(this);

      PhysicsCommon.RegisterInternalTypes(this);
      PhysicsEngine2D.RegisterInternalTypes(this);
      PhysicsEngine3D.RegisterInternalTypes(this);
      QCollectionsUtils.RegisterTypes(this);
    }
  }
}
