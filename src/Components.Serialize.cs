using System;
using Photon.Deterministic;
using Quantum.Core;
using Joint = Quantum.Physics2D.Joint;
using JointType = Quantum.Physics2D.JointType;
using Joint3D = Quantum.Physics3D.Joint3D;
using JointType3D = Quantum.Physics3D.JointType3D;
using FPVector3RawInt = Quantum.Physics3D.FPVector3RawInt;
using FPQuaternionRawInt = Quantum.Physics3D.FPQuaternionRawInt;

// Serialize callbacks of the built-in components (registered in
// ComponentTypeId.Builder.AddBuiltInComponents) and of the structs stored in them, plus the
// OnAdded/OnRemoved callbacks that the component files lack. Transform2D and Transform3D carry
// their own serializers.
//
// Conventions: every field goes through serializer.Stream, in declaration order, except that the
// count and capacity of a heap buffer come before its Ptr, so a reader knows the size to allocate
// before it resolves the pointer. Padding fields carry no state and are skipped. Union members are
// chosen by the type field, which is always serialized first. A buffer behind a Ptr is written only
// the first time its pointer is seen (FrameSerializer.PointerSerialize returns true), so shared
// buffers are written once; reading allocates it through PointerResolve.
namespace Quantum {

  /// <summary>
  /// Stream helpers for field types that have no serializer of their own, and the heap buffers of
  /// the components.
  /// </summary>
  internal static unsafe class BitStreamExtensionsComponents {

    /// <summary>
    /// A buffer with room for capacity items, of which the first count are live, each written by
    /// itemSerializer.
    /// </summary>
    public static void SerializeBuffer<T>(this FrameSerializer serializer, Ptr* buffer, int count, int capacity, FrameSerializer.Delegate itemSerializer) where T : unmanaged {
      if (serializer.PointerSerialize(buffer, out var key)) {
        var items = (T*)serializer.PointerResolve(key, sizeof(T) * capacity);
        for (var i = 0; i < count; ++i) {
          itemSerializer(items + i, serializer);
        }
      }
    }

    /// <summary>
    /// Serializes an enum with the width of its underlying type.
    /// </summary>
    public static void SerializeEnum<T>(this IBitStream stream, T* value) where T : unmanaged, Enum {
      switch (sizeof(T)) {
        case 1:
          stream.Serialize((Byte*)value);
          break;
        case 2:
          stream.Serialize((UInt16*)value);
          break;
        case 4:
          stream.Serialize((Int32*)value);
          break;
        default:
          stream.Serialize((Int64*)value);
          break;
      }
    }

    /// <summary>
    /// A has-value flag, followed by the value only when there is one. Reading a missing value
    /// stores the default, which means "no value".
    /// </summary>
    public static void Serialize(this IBitStream stream, ref NullableNonNegativeFP value) {
      var hasValue = value.HasValue;
      stream.Serialize(ref hasValue);
      if (hasValue) {
        var fp = value.ValueOrDefault();
        stream.Serialize(ref fp);
        if (stream.Reading) {
          value = (NullableNonNegativeFP)fp;
        }
      } else if (stream.Reading) {
        value = default;
      }
    }

    /// <summary>
    /// The 8 raw bytes (index plus one and version) as one ulong.
    /// </summary>
    public static void Serialize(this IBitStream stream, PhysicsQueryRef* value) {
      stream.Serialize((UInt64*)value);
    }

    public static void Serialize(this IBitStream stream, ref FPVector3RawInt value) {
      stream.Serialize(ref value.RawIntX);
      stream.Serialize(ref value.RawIntY);
      stream.Serialize(ref value.RawIntZ);
    }

    public static void Serialize(this IBitStream stream, ref FPQuaternionRawInt value) {
      stream.Serialize(ref value.RawIntX);
      stream.Serialize(ref value.RawIntY);
      stream.Serialize(ref value.RawIntZ);
      stream.Serialize(ref value.RawIntW);
    }
  }

  public partial struct Transform2DVertical {
    public static unsafe void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (Transform2DVertical*)ptr;
      serializer.Stream.Serialize(ref p->Position);
      serializer.Stream.Serialize(ref p->Height);
    }
  }

  public partial struct MapEntityLink {
    public static unsafe void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (MapEntityLink*)ptr;
      serializer.Stream.Serialize(ref p->Index);
    }
  }

  public partial struct View {
    public static unsafe void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (View*)ptr;
      serializer.Stream.Serialize(ref p->Current);
    }
  }

  public unsafe partial struct CharacterController2D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (CharacterController2D*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref p->_grounded);
      stream.Serialize(ref p->_jumped);
      stream.Serialize(&p->BroadPhaseQuery);
      stream.Serialize(ref p->_config);
      stream.Serialize(ref p->MaxSpeed);
      stream.Serialize(ref p->Velocity);
    }
  }

  public unsafe partial struct CharacterController3D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (CharacterController3D*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref p->_grounded);
      stream.Serialize(ref p->_jumped);
      stream.Serialize(&p->BroadPhaseQuery);
      stream.Serialize(ref p->_config);
      stream.Serialize(ref p->MaxSpeed);
      stream.Serialize(ref p->Velocity);
    }
  }

  public unsafe partial struct NavMeshAvoidanceAgent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (NavMeshAvoidanceAgent*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref p->_priority);
      stream.Serialize(ref p->_avoidanceLayer);
      stream.Serialize(ref p->_membersInitialized);
      stream.Serialize(ref p->_avoidanceMask);
      stream.Serialize(ref p->_desiredDirection);
      stream.Serialize(ref p->_desiredSpeed);
    }

    /// <summary>
    /// An entity is either an avoidance agent or an avoidance obstacle (the obstacle checks the
    /// other direction). When the pathfinder is already there, its config fills the members that
    /// were not set explicitly; otherwise NavMeshPathfinder.SetConfig does that later.
    /// </summary>
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      Assert.Always(!f.Has<NavMeshAvoidanceObstacle>(entity),
        "An entity can only have a NavMeshAvoidanceObstacle or a NavMeshAvoidanceAgent component not both.");
      if (f.Unsafe.TryGetPointer<NavMeshPathfinder>(entity, out var pathfinder)) {
        ((NavMeshAvoidanceAgent*)component)->SetConfig(f, f.FindAsset<NavMeshAgentConfig>(pathfinder->ConfigId), false);
      }
    }
  }

  public unsafe partial struct NavMeshAvoidanceObstacle {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (NavMeshAvoidanceObstacle*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref p->_disabled);
      stream.Serialize(ref p->_avoidanceLayer);
      stream.Serialize(ref p->_radius);
      stream.Serialize(ref p->_velocity);
    }
  }

  public unsafe partial struct NavMeshSteeringAgent {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (NavMeshSteeringAgent*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref p->_maxSpeed);
      stream.Serialize(ref p->_acceleration);
      stream.Serialize(ref p->_velocity);
    }

    /// <summary>
    /// When the pathfinder is already there, its config fills speed and acceleration unless they
    /// were set explicitly; otherwise NavMeshPathfinder.SetConfig does that later.
    /// </summary>
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      if (f.Unsafe.TryGetPointer<NavMeshPathfinder>(entity, out var pathfinder)) {
        ((NavMeshSteeringAgent*)component)->SetConfig(f, f.FindAsset<NavMeshAgentConfig>(pathfinder->ConfigId), false);
      }
    }
  }

  public unsafe partial struct NavMeshPathfinder {
    /// <summary>
    /// The waypoint block holds _waypointCapacity points, then as many flag bytes, then as many
    /// short link indices; only the first _waypointCount entries of each are live.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (NavMeshPathfinder*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref p->_active);
      stream.Serialize(ref p->_waypointIndex);
      stream.Serialize(ref p->_waypointCount);
      stream.Serialize(ref p->_waypointCapacity);
      if (serializer.PointerSerialize(&p->_waypoints, out var key)) {
        var capacity = p->_waypointCapacity;
        var points   = (FPVector3*)serializer.PointerResolve(key, capacity * (sizeof(FPVector3) + sizeof(Byte) + sizeof(Int16)));
        var flags    = (Byte*)(points + capacity);
        var links    = (Int16*)(flags + capacity);
        for (var i = 0; i < p->_waypointCount; ++i) {
          stream.Serialize(ref points[i]);
          stream.Serialize(flags + i);
          stream.Serialize(links + i);
        }
      }
      stream.Serialize(ref p->_waypointDetectionDistanceSqr);
      stream.Serialize(ref p->_ttl);
      stream.Serialize(ref p->_configId);
      stream.Serialize(ref p->_navMeshID);
      NavMeshRegionMask.Serialize(&p->RegionMask, serializer);
      stream.Serialize(ref p->_inputTarget);
      stream.Serialize(ref p->_internalTarget);
    }
  }

  public unsafe partial struct PhysicsBody2D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (PhysicsBody2D*)ptr;
      var stream = serializer.Stream;
      stream.SerializeEnum(&p->Config);
      stream.SerializeEnum(&p->Status);
      stream.Serialize(&p->_drag);
      stream.Serialize(&p->_angularDrag);
      stream.Serialize(ref p->_massInverseRawInt);
      stream.Serialize(ref p->_gravityScaleRawInt);
      stream.Serialize(ref p->InertiaInverse);
      stream.Serialize(ref p->AngularVelocity);
      stream.Serialize(ref p->_torque);
      stream.Serialize(ref p->SleepTime);
      stream.Serialize(ref p->LastRotation);
      stream.Serialize(ref p->Velocity);
      stream.Serialize(ref p->_force);
      stream.Serialize(ref p->LastPosition);
      stream.Serialize(ref p->CenterOfMass);
    }
  }

  public unsafe partial struct PhysicsBody3D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (PhysicsBody3D*)ptr;
      var stream = serializer.Stream;
      stream.SerializeEnum(&p->Config);
      stream.SerializeEnum(&p->RotationFreeze);
      stream.SerializeEnum(&p->Status);
      stream.Serialize(&p->_drag);
      stream.Serialize(&p->_angularDrag);
      stream.Serialize(ref p->_sleepTimeRawInt);
      stream.Serialize(ref p->_massInverseRawInt);
      stream.Serialize(ref p->_gravityScaleRawInt);
      stream.Serialize(ref p->_inertiaTensorInverse);
      stream.Serialize(ref p->_centerOfMass);
      stream.Serialize(ref p->_angularImpulse);
      stream.Serialize(ref p->_lastPosition);
      stream.Serialize(ref p->_lastRotation);
      stream.Serialize(ref p->_force);
      stream.Serialize(ref p->_torque);
      stream.Serialize(ref p->Velocity);
      stream.Serialize(ref p->AngularVelocity);
    }
  }

  public unsafe partial struct PhysicsCallbacks2D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsCallbacks2D*)ptr;
      serializer.Stream.SerializeEnum(&p->Flags);
      serializer.Stream.Serialize(ref p->_listCount);
      serializer.Stream.Serialize(ref p->_listCapacity);
      serializer.SerializeBuffer<PhysicsCommon.CollisionCallbackInfo>(&p->_listBufferPtr, (int)p->_listCount, (int)p->_listCapacity, PhysicsCallbacksSerializer.SerializeEntry);
    }

    /// <summary>
    /// The callback list is filled by the physics step and only valid within it, so a component
    /// starts with no list, even when its value was copied from another entity (which would
    /// otherwise share, and later double free, that entity's buffer).
    /// </summary>
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      var callbacks = (PhysicsCallbacks2D*)component;
      callbacks->_listBufferPtr = default;
      callbacks->_listCount     = 0;
      callbacks->_listCapacity  = 0;
    }

    /// <summary>
    /// Frees the list buffer and zeroes the list fields.
    /// </summary>
    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var callbacks = (PhysicsCallbacks2D*)component;
      if (callbacks->_listBufferPtr != default) {
        f.Heap.Free(callbacks->_listBufferPtr);
        callbacks->_listBufferPtr = default;
      }

      callbacks->_listCount    = 0;
      callbacks->_listCapacity = 0;
    }
  }

  public unsafe partial struct PhysicsCallbacks3D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsCallbacks3D*)ptr;
      serializer.Stream.SerializeEnum(&p->Flags);
      serializer.Stream.Serialize(ref p->_listCount);
      serializer.Stream.Serialize(ref p->_listCapacity);
      serializer.SerializeBuffer<PhysicsCommon.CollisionCallbackInfo>(&p->_listBufferPtr, (int)p->_listCount, (int)p->_listCapacity, PhysicsCallbacksSerializer.SerializeEntry);
    }

    /// <summary>
    /// Same as PhysicsCallbacks2D.OnAdded: a new component starts with no callback list.
    /// </summary>
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      var callbacks = (PhysicsCallbacks3D*)component;
      callbacks->_listBufferPtr = default;
      callbacks->_listCount     = 0;
      callbacks->_listCapacity  = 0;
    }

    /// <summary>
    /// Frees the list buffer and zeroes the list fields.
    /// </summary>
    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var callbacks = (PhysicsCallbacks3D*)component;
      if (callbacks->_listBufferPtr != default) {
        f.Heap.Free(callbacks->_listBufferPtr);
        callbacks->_listBufferPtr = default;
      }

      callbacks->_listCount    = 0;
      callbacks->_listCapacity = 0;
    }
  }

  /// <summary>
  /// The entries of the callback list shared by PhysicsCallbacks2D and PhysicsCallbacks3D.
  /// </summary>
  internal static unsafe class PhysicsCallbacksSerializer {
    /// <summary>
    /// The flags come first because IsStatic selects which of the overlapping MapGuid and Entity
    /// is stored.
    /// </summary>
    public static void SerializeEntry(void* ptr, FrameSerializer serializer) {
      var info   = (PhysicsCommon.CollisionCallbackInfo*)ptr;
      var stream = serializer.Stream;
      // The private flags field sits at offset 0 of the explicit layout.
      stream.SerializeEnum((PhysicsCommon.CollisionCallbackInfo.Flags*)info);
      stream.Serialize(ref info->StaticColliderIndex);
      if (info->IsStatic) {
        stream.Serialize(ref info->MapGuid);
      } else {
        stream.Serialize(ref info->Entity);
      }
    }
  }

  public unsafe partial struct PhysicsCollider2D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsCollider2D*)ptr;
      serializer.Stream.SerializeEnum(&p->_flags);
      serializer.Stream.Serialize(ref p->_layer);
      serializer.Stream.Serialize(ref p->_material);
      Shape2D.Serialize(&p->Shape, serializer);
    }
  }

  public unsafe partial struct PhysicsCollider3D {
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsCollider3D*)ptr;
      serializer.Stream.SerializeEnum(&p->_flags);
      serializer.Stream.Serialize(ref p->_layer);
      serializer.Stream.Serialize(ref p->_material);
      Shape3D.Serialize(&p->Shape, serializer);
    }
  }

  public unsafe partial struct Shape2D {
    /// <summary>
    /// Type and user tag, then either the compound (which overlaps the local transform) or the
    /// local transform followed by the fields of the shape type.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (Shape2D*)ptr;
      var stream = serializer.Stream;
      stream.SerializeEnum(&p->_type);
      stream.Serialize(&p->UserTag);
      if (p->_type == Shape2DType.Compound) {
        CompoundShape2D.Serialize(&p->Compound, serializer);
        return;
      }

      Transform2D.Serialize(&p->LocalTransform, serializer);
      switch (p->_type) {
        case Shape2DType.Circle:
          stream.Serialize(ref p->Circle.Radius);
          break;
        case Shape2DType.Polygon:
          stream.Serialize(ref p->Polygon._broadRadius);
          stream.Serialize(ref p->Polygon._centroid);
          stream.Serialize(ref p->Polygon._assetRef);
          break;
        case Shape2DType.Box:
          stream.Serialize(ref p->Box._broadRadius);
          stream.Serialize(ref p->Box._extents);
          break;
        case Shape2DType.Edge:
          stream.Serialize(ref p->Edge.Extent);
          break;
        case Shape2DType.Capsule:
          stream.Serialize(ref p->Capsule._broadRadius);
          stream.Serialize(ref p->Capsule.Radius);
          stream.Serialize(ref p->Capsule.Extent);
          break;
      }
    }

    public partial struct CompoundShape2D {
      /// <summary>
      /// The shapes buffer has room for _capacity shapes, of which the first _count are live;
      /// nested compounds recurse.
      /// </summary>
      public static void Serialize(void* ptr, FrameSerializer serializer) {
        var p      = (CompoundShape2D*)ptr;
        var stream = serializer.Stream;
        stream.Serialize(ref p->_centroid);
        stream.Serialize(ref p->_area);
        stream.Serialize(ref p->_broadRadius);
        stream.Serialize(&p->_count);
        stream.Serialize(&p->_capacity);
        stream.Serialize(ref p->_isPersistent);
        serializer.SerializeBuffer<Shape2D>(&p->_shapesBuffer, p->_count, p->_capacity, Shape2D.Serialize);
      }
    }
  }

  public unsafe partial struct Shape3D {
    /// <summary>
    /// Type and user tag, then either the compound (which overlaps the local transform) or the
    /// local transform followed by the fields of the shape type.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p      = (Shape3D*)ptr;
      var stream = serializer.Stream;
      stream.SerializeEnum(&p->_type);
      stream.Serialize(&p->UserTag);
      if (p->_type == Shape3DType.Compound) {
        CompoundShape3D.Serialize(&p->Compound, serializer);
        return;
      }

      Transform3D.Serialize(&p->LocalTransform, serializer);
      switch (p->_type) {
        case Shape3DType.Sphere:
          stream.Serialize(ref p->Sphere.Radius);
          break;
        case Shape3DType.Box:
          stream.Serialize(ref p->Box._broadRadius);
          stream.Serialize(ref p->Box._extents);
          break;
        case Shape3DType.Capsule:
          stream.Serialize(ref p->Capsule._broadRadiusVal);
          stream.Serialize(ref p->Capsule.Radius);
          stream.Serialize(ref p->Capsule.Extent);
          break;
        case Shape3DType.Mesh:
          // The mesh and terrain structs leave their first 8 bytes to the shared BroadRadius.
          stream.Serialize(ref p->BroadRadius);
          stream.Serialize(ref p->Mesh.MeshIndex);
          break;
        case Shape3DType.Terrain:
          stream.Serialize(ref p->BroadRadius);
          stream.Serialize(ref p->Terrain.TerrainCollider);
          break;
      }
    }

    public partial struct CompoundShape3D {
      /// <summary>
      /// The shapes buffer has room for _capacity shapes, of which the first _count are live;
      /// nested compounds recurse.
      /// </summary>
      public static void Serialize(void* ptr, FrameSerializer serializer) {
        var p      = (CompoundShape3D*)ptr;
        var stream = serializer.Stream;
        stream.Serialize(ref p->_centroid);
        stream.Serialize(ref p->_broadRadius);
        stream.Serialize(ref p->_volume);
        stream.Serialize(&p->_count);
        stream.Serialize(&p->_capacity);
        stream.Serialize(ref p->_isPersistent);
        serializer.SerializeBuffer<Shape3D>(&p->_shapesBuffer, p->_count, p->_capacity, Shape3D.Serialize);
      }
    }
  }

  public unsafe partial struct PhysicsJoints2D {
    /// <summary>
    /// The joints buffer has room for _capacity joints, of which the first _count are live.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsJoints2D*)ptr;
      serializer.Stream.Serialize(&p->_count);
      serializer.Stream.Serialize(&p->_capacity);
      serializer.SerializeBuffer<Joint>(&p->_jointsBuffer, p->_count, p->_capacity, SerializeJoint);
    }

    /// <summary>
    /// The header and the anchors shared by all joint types, then the fields of the joint type.
    /// </summary>
    static void SerializeJoint(void* ptr, FrameSerializer serializer) {
      var joint  = (Joint*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref joint->UserTag);
      stream.SerializeEnum(&joint->_type);
      var enabled = joint->Enabled;
      stream.Serialize(ref enabled);
      if (stream.Reading) {
        joint->Enabled = enabled;
      }

      stream.Serialize(ref joint->Anchor);
      stream.Serialize(ref joint->ConnectedAnchor);
      stream.Serialize(ref joint->ConnectedEntity);
      switch (joint->_type) {
        case JointType.DistanceJoint:
          stream.Serialize(ref joint->DistanceJoint._minDistance);
          stream.Serialize(ref joint->DistanceJoint._maxDistance);
          break;
        case JointType.SpringJoint:
          stream.Serialize(ref joint->SpringJoint.Spring);
          stream.Serialize(ref joint->SpringJoint.Damper);
          stream.Serialize(ref joint->SpringJoint.Distance);
          break;
        case JointType.HingeJoint:
          stream.Serialize(ref joint->HingeJoint._useAngleLimits);
          stream.Serialize(ref joint->HingeJoint._useMotor);
          stream.Serialize(ref joint->HingeJoint.LowerLimitRad);
          stream.Serialize(ref joint->HingeJoint.UpperLimitRad);
          stream.Serialize(ref joint->HingeJoint.MotorSpeed);
          stream.Serialize(ref joint->HingeJoint.MaxMotorTorque);
          break;
      }
    }
  }

  public unsafe partial struct PhysicsJoints3D {
    /// <summary>
    /// The joints buffer has room for _capacity joints, of which the first _count are live.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (PhysicsJoints3D*)ptr;
      serializer.Stream.Serialize(&p->_count);
      serializer.Stream.Serialize(&p->_capacity);
      serializer.SerializeBuffer<Joint3D>(&p->_jointsBuffer, p->_count, p->_capacity, SerializeJoint);
    }

    /// <summary>
    /// The header and the anchors shared by all joint types, then the fields of the joint type.
    /// </summary>
    static void SerializeJoint(void* ptr, FrameSerializer serializer) {
      var joint  = (Joint3D*)ptr;
      var stream = serializer.Stream;
      stream.Serialize(ref joint->UserTag);
      stream.SerializeEnum(&joint->_type);
      var enabled = joint->Enabled;
      stream.Serialize(ref enabled);
      if (stream.Reading) {
        joint->Enabled = enabled;
      }

      stream.Serialize(ref joint->Anchor);
      stream.Serialize(ref joint->ConnectedAnchor);
      stream.Serialize(ref joint->ConnectedEntity);
      switch (joint->_type) {
        case JointType3D.DistanceJoint:
          stream.Serialize(ref joint->DistanceJoint._minDistance);
          stream.Serialize(ref joint->DistanceJoint._maxDistance);
          break;
        case JointType3D.SpringJoint:
          stream.Serialize(ref joint->SpringJoint.Spring);
          stream.Serialize(ref joint->SpringJoint.Damper);
          stream.Serialize(ref joint->SpringJoint.Distance);
          break;
        case JointType3D.HingeJoint:
          stream.Serialize(ref joint->HingeJoint._useAngleLimits);
          stream.Serialize(ref joint->HingeJoint._useMotor);
          stream.Serialize(ref joint->HingeJoint.LowerLimitRad);
          stream.Serialize(ref joint->HingeJoint.UpperLimitRad);
          stream.Serialize(ref joint->HingeJoint.MotorSpeed);
          stream.Serialize(ref joint->HingeJoint.MaxMotorTorque);
          stream.Serialize(ref joint->HingeJoint._jointAxisLocalRawInt);
          stream.Serialize(ref joint->HingeJoint._connectedAxisRawInt);
          stream.Serialize(ref joint->HingeJoint._relRotRefInv);
          break;
      }
    }
  }
}
