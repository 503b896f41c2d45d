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
    /// A new read-only wrapper over the live dictionary on each call, so later registrations show
    /// through.
    /// </summary>
    public ReadOnlyDictionary<Type, int> Types => new ReadOnlyDictionary<Type, int>(_types);

    readonly Dictionary<Type, int> _types = new Dictionary<Type, int>();

    public TypeRegistry() {
      AddBuiltIns();
    }

    /// <summary>
    /// The first registration wins and later duplicates are ignored silently. Built-ins are added
    /// in the constructor, so they take precedence over any later Register call.
    /// </summary>
    public void Register(Type type, int size) {
      if (_types.ContainsKey(type)) {
      } else {
        _types.Add(type, size);
      }
    }

    /// <summary>
    /// Expected byte sizes, compared by MemoryLayoutVerifier.Verify against what the platform
    /// reports.
    /// </summary>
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

      Register(typeof(EntityRef), 8);
      Register(typeof(ComponentReference), 16);
      Register(typeof(AssetRef), 8);

      Register(typeof(Shape2DType), 1);
      Register(typeof(Shape3DType), 1);

      Register(typeof(Shape2D), 72);
      Register(typeof(Shape2D.BoxShape), 24);
      Register(typeof(Shape2D.CircleShape), 8);
      Register(typeof(Shape2D.PolygonShape), 32);
      Register(typeof(Shape2D.EdgeShape), 8);
      Register(typeof(Shape2D.CapsuleShape), 24);
      Register(typeof(Shape2D.CompoundShape2D), 64);

      Register(typeof(Shape3D), 104);
      Register(typeof(Shape3D.BoxShape), 32);
      Register(typeof(Shape3D.SphereShape), 8);
      Register(typeof(Shape3D.MeshShape), 16);
      Register(typeof(Shape3D.TerrainShape), 16);
      Register(typeof(Shape3D.CapsuleShape), 24);
      Register(typeof(Shape3D.CompoundShape3D), 96);

      Register(typeof(Physics2D.Joint), 88);
      Register(typeof(Physics2D.JointType), 2);
      Register(typeof(Physics2D.SpringJoint), 64);
      Register(typeof(Physics2D.DistanceJoint), 56);
      Register(typeof(Physics2D.HingeJoint), 80);

      Register(typeof(Physics3D.Joint3D), 144);
      Register(typeof(Physics3D.JointType3D), 2);
      Register(typeof(Physics3D.SpringJoint3D), 80);
      Register(typeof(Physics3D.DistanceJoint3D), 72);
      Register(typeof(Physics3D.HingeJoint3D), 136);

      Register(typeof(QBoolean), 4);

      // Subsystem registrations run after the built-ins, so they cannot change the sizes above.
      Allocator.Heap.RegisterInternalTypes(this);

      PhysicsCommon.RegisterInternalTypes(this);
      PhysicsEngine2D.RegisterInternalTypes(this);
      PhysicsEngine3D.RegisterInternalTypes(this);
      QCollectionsUtils.RegisterTypes(this);
    }
  }
}
