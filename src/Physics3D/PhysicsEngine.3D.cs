namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  public unsafe partial class PhysicsEngine3D {
    internal Scene3D* _scene3D;
    internal TriangleMesh _sceneMesh;
    Core.FrameContext _context;
    internal Core.ICollisionCallbacks3D _callbacks;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void SetCallbacks(Core.FrameBase frame, EntityRef entity, CallbackFlags flags) {
      // The callbacks component is created only when there is something to set. Setting None on an
      // entity without one does nothing, so no component is added and then immediately removed.
      if (!frame.Has<PhysicsCallbacks3D>(entity)) {
        if (flags == CallbackFlags.None) {
          return;
        }
        frame.Set<PhysicsCallbacks3D>(entity, default(PhysicsCallbacks3D));
      }

      // None removes the component entirely, so GetCallbacks later falls back to None through
      // TryGetPointer, and entities with no callbacks carry no component.
      if (flags == CallbackFlags.None) {
        frame.Remove<PhysicsCallbacks3D>(entity);
      } else {
        PhysicsCallbacks3D* callbacks = frame.Unsafe.GetPointer<PhysicsCallbacks3D>(entity);
        // The contact list is cleared only when the flags actually change. Setting the same flags
        // again keeps existing entries, while any change drops them so that they cannot be
        // reported under the new set of events.
        if (callbacks->Flags != flags) {
          callbacks->Flags = flags;
          callbacks->ListCount = 0;
        }
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    CallbackFlags GetCallbacks(Core.FrameBase frame, EntityRef entity) {
      // A missing component reads as None, which matches what SetCallbacks(None) leaves behind.
      return frame.Unsafe.TryGetPointer<PhysicsCallbacks3D>(entity, out var callbacks) ? callbacks->Flags : CallbackFlags.None;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ResetCallbacks(Core.FrameBase frame, EntityRef entity) {
      // Clears the recorded contact list but keeps the flags. An entity without the component is
      // ignored without error.
      if (frame.Unsafe.TryGetPointer<PhysicsCallbacks3D>(entity, out var callbacks)) {
        callbacks->ListCount = 0;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void Init(Core.FrameBase frame, AssetRef<Map> mapRef) {
      _scene3D->InitScene(frame, mapRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ResetScene(Core.FrameBase frame) {
      _scene3D->ResetScene(frame);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Task.TaskHandle Update(Core.FrameBase frame, Core.ICollisionCallbacks3D callbacks, FP dt, Task.TaskHandle taskHandle) {
      // The callbacks are stored before stepping because the scene update reports collisions
      // through this field. A step must not run with callbacks left over from a previous frame.
      _callbacks = callbacks;
      return _scene3D->Update(frame, dt, taskHandle);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ResetMap(Core.FrameBase f) {
      // The scene's current map is cleared first, then the static mesh. Both are reset so that
      // queries cannot mix the old map's mesh with the new scene state.
      _scene3D->ResetCurrentMap(f, default(AssetRef<Map>), 0);
      f.Context.Physics3D._sceneMesh.ResetCurrentMap();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Map Map(FrameThreadSafe frame) {
      return frame.FindAsset<Map>(_scene3D->CurrentMap.Id);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection3D* AllocatePersistentHitCollection3D(Int32 defaultCapacity = 64) {
      // The memory is cleared before the collection is constructed into it. It comes from the
      // context allocator and is owned by the caller until it is freed through the matching free
      // call.
      HitCollection3D* collection = (HitCollection3D*)_context.Allocator.AllocAndClear(sizeof(HitCollection3D));
      *collection = new HitCollection3D(defaultCapacity, HitCollection3D.Modes.Persistent, _context);
      return collection;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Boolean IsValidQueryRef(FrameThreadSafe frame, in PhysicsQueryRef queryRef) {
      Int32 index = queryRef.Index;
      // A query reference is valid only when its index is inside the current hit collection range
      // and its version matches the frame's current query version. A reference from an earlier
      // step fails the version check even if its index is still in range.
      return index >= 0 && index < _scene3D->HitCollectionsCount && queryRef.Version == Scene3D.GetPhysicsQueryVersion(frame);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection3D GetQueryHits(FrameThreadSafe frame, in PhysicsQueryRef queryRef) {
      if (!IsValidQueryRef(frame, queryRef)) {
        // The message reports the valid index range and the current version, so a caller can tell
        // an out-of-range index from a stale version.
        throw new IndexOutOfRangeException(string.Format("{0} is invalid. Valid index range is [0, {1}) and Version is {2}.", queryRef, _scene3D->HitCollectionsCount, Scene3D.GetPhysicsQueryVersion(frame)));
      }
      // The collection is returned by value. It refers to scene-owned storage that is reused on
      // the next step.
      return _scene3D->HitCollections[queryRef.Index];
    }

    Boolean TryGetQueryHits(FrameThreadSafe frame, in PhysicsQueryRef queryRef, out HitCollection3D queryHits) {
      if (IsValidQueryRef(frame, queryRef)) {
        queryHits = _scene3D->HitCollections[queryRef.Index];
        return true;
      }
      // On failure the out value is a default, empty collection, so callers that ignore the return
      // value see zero hits.
      queryHits = default(HitCollection3D);
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Boolean GetAllQueriesHits(out HitCollection3D* queriesHits, out Int32 queriesCount) {
      // With no queries the pointer is null and the count is zero, so callers must check the
      // return value before indexing.
      if (_scene3D->HitCollectionsCount > 0) {
        queriesHits = _scene3D->HitCollections;
        queriesCount = _scene3D->HitCollectionsCount;
        return true;
      }
      queriesHits = null;
      queriesCount = 0;
      return false;
    }

    Boolean IsNative(FrameThreadSafe frame) {
      // Whether native tasks are used comes from the cached scene settings together with the
      // platform info, evaluated on every call.
      return _scene3D->CachedSettings.UseNativeTasks(frame.Context.PlatformInfo);
    }

    Boolean CheckOverlap(FrameThreadSafe frame, HitCollection3D* hits, Shape3D* shapeA, Transform3D* transformA, Shape3D* shapeB, Transform3D* transformB, Hit3D* hit) {
      // Compounds are expanded recursively on both sides, so every leaf of A is tested against
      // every leaf of B. Two compounds of 3 and 4 children produce 12 leaf tests. Children use the
      // parent's transform unchanged here; any per-child offset has to be part of the child shape
      // itself.
      if (shapeA->_type == Shape3DType.Compound) {
        shapeA->Compound.GetShapes((Core.FrameBase)frame, out Shape3D* shapesA, out Int32 countA);
        if (shapeB->_type == Shape3DType.Compound) {
          shapeB->Compound.GetShapes((Core.FrameBase)frame, out Shape3D* shapesB, out Int32 countB);
          for (Int32 i = 0; i < countA; i++) {
            Shape3D* childA = shapesA + i;
            for (Int32 j = 0; j < countB; j++) {
              Shape3D* childB = shapesB + j;
              // The return value of the recursive call is ignored. Results are collected only
              // through the shared hits collection, which is checked once at the end.
              CheckOverlap(frame, hits, childA, transformA, childB, transformB, hit);
            }
          }
        } else {
          for (Int32 i = 0; i < countA; i++) {
            Shape3D* childA = shapesA + i;
            CheckOverlap(frame, hits, childA, transformA, shapeB, transformB, hit);
          }
        }
      } else if (shapeB->_type == Shape3DType.Compound) {
        shapeB->Compound.GetShapes((Core.FrameBase)frame, out Shape3D* shapesB, out Int32 countB);
        for (Int32 i = 0; i < countB; i++) {
          Shape3D* childB = shapesB + i;
          CheckOverlap(frame, hits, shapeA, transformA, childB, transformB, hit);
        }
      } else {
        // This broad-phase rejection compares squared distance with the squared sum of the
        // bounding radii, so no square root is needed. Radii 1 and 2 with centres 4 apart give 16
        // > 9, so the pair is rejected. Radii 1 and 2 with centres 3 apart give 9, which is not
        // greater than 9, so touching spheres go on to the narrow phase. This test runs only for
        // leaf shapes; compounds are split into their children first.
        if (FPVector3.DistanceSquared(transformA->Position, transformB->Position) > (shapeA->BroadRadius + shapeB->BroadRadius) * (shapeA->BroadRadius + shapeB->BroadRadius)) {
          return false;
        }

        CollisionResultInfo3D result = default(CollisionResultInfo3D);
        NarrowData3D narrowDataA = default(NarrowData3D);
        NarrowData3D.InitFromTransform(&narrowDataA, shapeA, transformA->Position, transformA->Rotation);
        NarrowData3D narrowDataB = default(NarrowData3D);
        NarrowData3D.InitFromTransform(&narrowDataB, shapeB, transformB->Position, transformB->Rotation);

        Boolean overlaps;
        // The narrow-phase routines expect the two shapes in a fixed canonical order, and
        // ShouldInvertShapes decides which order to use. When shapes are passed as (A, B) rather
        // than the default (B, A), the result normal points the other way, so InvertNormal is
        // toggled so that every hit ends up oriented the same way relative to shape A.
        Boolean invertShapes = NarrowChecks.ShouldInvertShapes(shapeB, shapeA);
        // The native and managed paths must return the same results for determinism. The only
        // choice between them is the cached per-platform setting, so a simulation that switches
        // backends mid-game would compare different code paths.
        if (IsNative(frame)) {
          if (invertShapes) {
            overlaps = Scene3D.NativeCollisionCheck3D(shapeA, shapeB, &narrowDataA, &narrowDataB, true, &result);
            // Toggle rather than set, because the native check may already have flagged the normal
            // as inverted. Two inversions must cancel out.
            result.InvertNormal = (QBoolean)!(Boolean)result.InvertNormal;
          } else {
            overlaps = Scene3D.NativeCollisionCheck3D(shapeB, shapeA, &narrowDataB, &narrowDataA, true, &result);
          }
        } else {
          if (invertShapes) {
            overlaps = NarrowChecks.Check(shapeA, shapeB, &narrowDataA, &narrowDataB, true, &result);
            // Same normal-flip toggle as the native branch, so that both backends produce hits
            // with the same orientation for the same pair.
            result.InvertNormal = (QBoolean)!(Boolean)result.InvertNormal;
          } else {
            overlaps = NarrowChecks.Check(shapeB, shapeA, &narrowDataB, &narrowDataA, true, &result);
          }
        }

        if (overlaps) {
          // Each overlap starts from a copy of the caller's template hit, so any fields the caller
          // preset (for example identifiers of what is being tested) are carried into every hit.
          // The template itself is never modified.
          Hit3D overlapHit = *hit;
          CollisionResultInfo3D.UpdateHitWithResult(&result, ref overlapHit);
          hits->Add(overlapHit, frame.Context);
        }
      }
      // The return value reports whether the collection holds any hits, not whether this call
      // added one. A collection that was not empty on entry makes the method return true even when
      // nothing overlaps.
      return hits->Count > 0;
    }

    /// <summary>
    /// Overlap of a shape, recursing through compound children, against a single counter-clockwise
    /// triangle. There is no broad-radius early-out here, unlike the shape-versus-shape overload,
    /// so every leaf goes through the narrow phase.
    /// </summary>
    Boolean CheckOverlap(FrameThreadSafe frame, HitCollection3D* hits, Shape3D* shape, Transform3D* transform, TriangleCCW* tri, Hit3D* hit) {
      if (shape->_type == Shape3DType.Compound) {
        shape->Compound.GetShapes((Core.FrameBase)frame, out Shape3D* shapes, out Int32 count);
        for (Int32 i = 0; i < count; i++) {
          Shape3D* child = shapes + i;
          CheckOverlap(frame, hits, child, transform, tri, hit);
        }
      } else {
        CollisionResultInfo3D result = default(CollisionResultInfo3D);
        NarrowData3D narrowData = default(NarrowData3D);
        NarrowData3D.InitFromTransform(&narrowData, shape, transform->Position, transform->Rotation);

        Boolean overlaps;
        if (IsNative(frame)) {
          // The native triangle check is called with its fourth flag set to true and the managed
          // one with false. The two backends take these flags in their own conventions, so the
          // values are not interchangeable between the calls.
          overlaps = Scene3D.NativeTriangleCollisionCheck3D(shape, &narrowData, tri, true, true, &result);
        } else {
          overlaps = NarrowChecks.Check(shape, &narrowData, tri, true, false, &result);
        }

        if (overlaps) {
          Hit3D overlapHit = *hit;
          CollisionResultInfo3D.UpdateHitWithResult(&result, ref overlapHit);
          // The triangle check reports its normal pointing the opposite way from
          // shape-versus-shape hits. It is negated so that mesh hits face the same way as the
          // other overlap results.
          overlapHit.Normal = -overlapHit.Normal;
          hits->Add(overlapHit, frame.Context);
        }
      }
      // As with the shape pair overload, true means the collection is not empty, which includes
      // hits that were already present before the call.
      return hits->Count > 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    PhysicsQueryRef AddLinecastQuery(Core.FrameBase frame, FPVector3* start, FPVector3* end, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      return _scene3D->AddBroadphaseLinecast(frame, start, end, firstHitOnly, layerMask, options);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection3D Linecast(FrameThreadSafe frame, FPVector3* start, FPVector3* end, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      var hits = new HitCollection3D(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _context);
      Scene3D.Linecast(frame, _scene3D, &hits, start, end, firstHitOnly, layerMask, options);
      return hits;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void Linecast(FrameThreadSafe frame, HitCollection3D* collection, FPVector3* start, FPVector3* end, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      Scene3D.Linecast(frame, _scene3D, collection, start, end, firstHitOnly, layerMask, options);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    PhysicsQueryRef AddShapeCastQuery(Core.FrameBase frame, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      return _scene3D->AddBroadphaseShapeCast(frame, start, rotation, shape, translation, firstHitOnly, layerMask, options);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection3D ShapeCast(FrameThreadSafe frame, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      var hits = new HitCollection3D(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _context);
      Scene3D.ShapeCast(frame, _scene3D, &hits, start, rotation, shape, translation, firstHitOnly, layerMask, options);
      return hits;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ShapeCast(FrameThreadSafe frame, HitCollection3D* collection, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, Boolean firstHitOnly, Int32 layerMask, QueryOptions options) {
      Scene3D.ShapeCast(frame, _scene3D, collection, start, rotation, shape, translation, firstHitOnly, layerMask, options);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    PhysicsQueryRef AddOverlapShapeQuery(Core.FrameBase frame, FPVector3* pos, FPQuaternion* rot, Shape3D* shape, Int32 layerMask, QueryOptions options) {
      return _scene3D->AddBroadphaseShapeOverlap(frame, pos, rot, shape, layerMask, options);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection3D OverlapShape(FrameThreadSafe frame, FPVector3* pos, FPQuaternion* rot, Shape3D* shape, Int32 layerMask, QueryOptions options) {
      var hits = new HitCollection3D(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _context);
      Scene3D.OverlapShape(frame, _scene3D, &hits, pos, rot, shape, layerMask, options);
      return hits;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void OverlapShape(FrameThreadSafe frame, HitCollection3D* collection, FPVector3* pos, FPQuaternion* rot, Shape3D* shape, Int32 layerMask, QueryOptions options) {
      Scene3D.OverlapShape(frame, _scene3D, collection, pos, rot, shape, layerMask, options);
    }

    void SetStaticColliderEnabled(Core.FrameBase frame, Int32 staticColliderIndex, Boolean enabled) {
      Map map = frame.Map;
      // The change is applied only while the frame's map is the one whose static collider state is
      // being tracked. Otherwise the call returns silently, without an exception.
      if ((AssetRef<Map>)map != frame._physicsStateInternal3D->MapStaticCollidersState.TrackedMap) {
        return;
      }

      // Immutable colliders throw even though the map matches. The index is used without a range
      // check, so an index outside the map's collider array fails at the array access.
      if (map.StaticColliders3D[staticColliderIndex].StaticData.MutableMode == PhysicsCommon.StaticColliderMutableMode.Immutable) {
        throw new InvalidOperationException(string.Format("Can't enable or disable static collider at index {0} as it's marked as Immutable.", staticColliderIndex));
      }

      // The enabled state lives in the frame heap, so it belongs to the frame and follows
      // rollback.
      frame._physicsStateInternal3D->MapStaticCollidersState.SetStaticColliderEnabled(frame.Heap, staticColliderIndex, enabled);

      // The shared scene mesh is updated only on verified frames and only for mesh colliders.
      // Predicted frames change the tracked state but leave the mesh as it was.
      if (frame.IsVerified && map.StaticColliders3D[staticColliderIndex].ShapeType == Shape3DType.Mesh) {
        if (enabled) {
          SceneMesh.EnableStaticColliderInternal(frame, staticColliderIndex);
        } else {
          SceneMesh.DisableStaticColliderInternal(frame, staticColliderIndex);
        }
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Boolean IsStaticColliderEnabled(Core.FrameBase frame, Int32 staticColliderIndex) {
      return frame._physicsStateInternal3D->MapStaticCollidersState.IsStaticColliderEnabled(frame.Heap, staticColliderIndex);
    }

    /// <summary>
    /// Mesh that contains all static colliders.
    /// </summary>
    public TriangleMesh SceneMesh {
      get {
        return _sceneMesh;
      }
    }

    internal PhysicsEngine3D(Core.FrameContext context) {
      // Query manifold pointers must fit in 64 bits, because they are stored in ulong-sized slots.
      Assert.Check(sizeof(QueryManifold3D*) <= sizeof(ulong));

      _context = context;
      // The scene is allocated from the context allocator and must later be released with
      // Scene3D.Free on the same allocator.
      _scene3D = Scene3D.Allocate(context);
      _sceneMesh = new TriangleMesh(context);
    }

    internal void Dispose() {
      _sceneMesh.Dispose();

      // The null check and the reset to null make a second Dispose a no-op for the scene. The mesh
      // is disposed first, unconditionally.
      if (_scene3D != null) {
        Scene3D.Free(_scene3D, _context.Allocator);
        _scene3D = null;
      }
    }

    internal void OnFrameSimulationBegin(Core.FrameBase f) {
      // The mesh is marked as predicted for the duration of the frame, and the scene is reset
      // before any step runs, so query results from earlier frames do not carry over.
      _sceneMesh.Predicted = f.IsPredicted;
      _scene3D->ResetScene(f);
    }

    internal void OnFrameSimulationEnd() {
      // Between frames the mesh is treated as predicted by default.
      _sceneMesh.Predicted = true;
    }

    internal static void RegisterInternalTypes(TypeRegistry typeRegistry) {
      // These flag enums must have Int32 as their underlying type; the assertions fail at
      // registration if one changes.
      PhysicsCommon.Utils.AssertEnumUnderlyingType(typeof(CollisionManifold3D.Flags), typeof(Int32));
      PhysicsCommon.Utils.AssertEnumUnderlyingType(typeof(ManifoldData3D.Flags), typeof(Int32));
      PhysicsCommon.Utils.AssertEnumUnderlyingType(typeof(PhysicsCollider3D.Flags), typeof(Int32));
      PhysicsCommon.Utils.AssertEnumUnderlyingType(typeof(Entry3D.Flags), typeof(Int32));
      Assert.Always(true, 0);

      // Each type is registered with a fixed size in bytes. Changing a struct layout requires
      // updating its size here.
      typeRegistry.Register(typeof(PhysicsJoints3D), 8);
      typeRegistry.Register(typeof(PhysicsCallbacks3D), 16);

      typeRegistry.Register(typeof(FPVector3RawInt), 12);
      typeRegistry.Register(typeof(FPQuaternionRawInt), 16);
      typeRegistry.Register(typeof(FPMatrix3x3RawInt), 40);

      typeRegistry.Register(typeof(ManifoldData3D), 40);
      typeRegistry.Register(typeof(CollisionManifold3D), 208);
      typeRegistry.Register(typeof(QueryManifold3D), 12);
      typeRegistry.Register(typeof(Entry3D), 2224);
      typeRegistry.Register(typeof(Island3D), 72);
      typeRegistry.Register(typeof(Bucket3D), 312);
      typeRegistry.Register(typeof(Query3D), 224);

      typeRegistry.Register(typeof(Tls), 3408);

      typeRegistry.Register(typeof(CustomLine), 48);
      typeRegistry.Register(typeof(CustomPlane), 56);
      typeRegistry.Register(typeof(CustomVertexTriangle), 72);
      typeRegistry.Register(typeof(CustomEdgesTriangle), 144);
      typeRegistry.Register(typeof(CustomEdgesBox), 576);
      typeRegistry.Register(typeof(CustomPlanesBox), 336);

      typeRegistry.Register(typeof(NarrowData3D), 1952);

      typeRegistry.Register(typeof(IntAABB), 24);

      typeRegistry.Register(typeof(EntrySolverImpulses), 56);
      typeRegistry.Register(typeof(ConstraintData), 552);
      typeRegistry.Register(typeof(CollisionConstraintData), 72);
      typeRegistry.Register(typeof(JointConstraint), 176);
      typeRegistry.Register(typeof(DistanceJointConstraint), 224);
      typeRegistry.Register(typeof(SpringJointConstraint), 232);
      typeRegistry.Register(typeof(HingeJointConstraint), 424);

      typeRegistry.Register(typeof(Gjk3D.SimplexVertex3D), 72);
      typeRegistry.Register(typeof(Gjk3D.SimplexData3D), 320);
      typeRegistry.Register(typeof(Gjk3D.SimplexDataPointers3D), 56);

      typeRegistry.Register(typeof(Hit3D), 88);

      typeRegistry.Register(typeof(QueryParameters3D), 192);
      typeRegistry.Register(typeof(QueryParameters3D.ShapeOverlapParameters3D), 168);
      typeRegistry.Register(typeof(QueryParameters3D.ShapeCastParameters3D), 192);
      typeRegistry.Register(typeof(QueryParameters3D.LinecastParameters3D), 48);
    }

    /// <summary>
    /// The main-thread wrapper, used from simulation code. Every call goes through thread 0's frame
    /// view.
    /// </summary>
    public class Api {
      /// <summary>
      /// Basically, <see cref="ThreadSafe"/>[0], used when accessing the Api from safe methods.
      /// </summary>
      ThreadSafeApi _mainThread;

      /// <summary>
      /// Array of Api instances for the respective threads.
      /// </summary>
      internal ThreadSafeApi[] ThreadSafe;

      /// <summary>
      /// Sets callback flags notifying which events should be triggered for a specific dynamic body.
      /// </summary>
      /// <param name="entity">Entity handle to the dynamic body.</param>
      /// <param name="flags">Flags describing active triggers.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetCallbacks(EntityRef entity, CallbackFlags flags) {
        _mainThread.PhysicsEngine3D.SetCallbacks(_mainThread.Frame, entity, flags);
      }

      /// <summary>
      /// Returns current callback flags for a dynamic body.
      /// </summary>
      /// <param name="entity">Entity handle to the dynamic body.</param>
      /// <returns>Flags describing active triggers.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public CallbackFlags GetCallbacks(EntityRef entity) {
        return _mainThread.PhysicsEngine3D.GetCallbacks(_mainThread.Frame, entity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetCallbacks(EntityRef entity) {
        _mainThread.PhysicsEngine3D.ResetCallbacks(_mainThread.Frame, entity);
      }

      public Api(Core.FrameBase frame, Int32 threadCount) {
        var physics = frame.Context.Physics3D;

        // One thread-safe wrapper per worker thread, each with a FrameThreadSafe view bound to its
        // thread index. Entry 0 doubles as the main-thread wrapper.
        ThreadSafe = new ThreadSafeApi[threadCount];
        for (Int32 i = 0; i < threadCount; i++) {
          ThreadSafe[i] = new ThreadSafeApi {
            Frame = new FrameThreadSafe(frame, i),
            PhysicsEngine3D = physics
          };
        }
        // A threadCount of zero leaves the array empty, and indexing it here throws.
        _mainThread = ThreadSafe[0];
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Init() {
        // The null-conditional operator makes Init a no-op when 3D physics is not present in the
        // context.
        _mainThread.PhysicsEngine3D?.Init(_mainThread.Frame, _mainThread.Frame.Map);
      }

      /// <summary>
      /// Creates new <see cref="Core.ColliderComponent"/>s and <see cref="Collider3D"/>s described by the used frame Map asset.
      /// Called internally by a frame constructor, no need to call manually.
      /// </summary>
      /// <param name="mapRef">Map asset reference to be used as a scene geometry.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Init(AssetRef<Map> mapRef) {
        _mainThread.PhysicsEngine3D?.Init(_mainThread.Frame, mapRef);
      }

      /// <summary>
      /// Resets the Physics3D scene and re-creates colliders described by a current Map asset.
      /// Once called, all existing scene hits, contacts, etc. become invalidated regardless of when they're used.
      /// Note that this does not reset collider components, but recreates actual native colliders.
      /// This is usually called internally, no need to call it manually unless required for your specific case.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetScene() {
        _mainThread.PhysicsEngine3D.ResetScene(_mainThread.Frame);
      }

      /// <summary>
      /// Performs a single physics step: broadphase, narrowphase, then solver.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Task.TaskHandle Update(Core.ICollisionCallbacks3D callbacks, FP dt, Task.TaskHandle taskHandle) {
        // With no 3D physics, the incoming task handle is passed through unchanged, so the task
        // graph stays intact.
        return _mainThread.PhysicsEngine3D?.Update(_mainThread.Frame, callbacks, dt, taskHandle) ?? taskHandle;
      }

      /// <summary>
      /// Resets current map Physics3D state and re-creates all static colliders provided by a new current Map asset afterwards.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetMap() {
        _mainThread.PhysicsEngine3D.ResetMap(_mainThread.Frame);
      }

      /// <summary>
      /// Current Map asset provided by the frame.
      /// </summary>
      public Map Map {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _mainThread.Map;
      }

      /// <summary>
      /// Returns an entry containing a collider for an entity without physics stepping.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry3D* GetDynamicEntry(EntityRef entity) {
        return _mainThread.PhysicsEngine3D._scene3D->GetDynamicEntry(entity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Boolean TryGetDynamicEntry(EntityRef entity, out Entry3D* entry) {
        return _mainThread.PhysicsEngine3D._scene3D->TryGetDynamicEntry(entity, out entry);
      }

      /// <summary>
      /// Returns an entry containing a collider for a child collider entity that's a part of a compound rigid body.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry3D* GetDynamicCompoundEntry(EntityRef entity, Int32 offsetInCompound) {
        return _mainThread.PhysicsEngine3D._scene3D->GetDynamicCompoundEntry(entity, offsetInCompound);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Boolean TryGetDynamicCompoundEntry(EntityRef entity, Int32 offsetInCompound, out Entry3D* entry) {
        return _mainThread.PhysicsEngine3D._scene3D->TryGetDynamicCompoundEntry(entity, offsetInCompound, out entry);
      }

      /// <summary>
      /// Returns an entry containing a collider for a static map.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry3D* GetStaticEntry(AssetGuid map, Int32 staticColliderIdx) {
        return _mainThread.PhysicsEngine3D._scene3D->GetStaticEntry(map, staticColliderIdx);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Boolean TryGetStaticEntry(AssetGuid map, Int32 staticColliderIdx, out Entry3D* entry) {
        return _mainThread.PhysicsEngine3D._scene3D->TryGetStaticEntry(map, staticColliderIdx, out entry);
      }

      /// <summary>
      /// Allocates a persistent <see cref="HitCollection3D"/> (native array list).
      /// Does not resize the array when overflown, but ignores all new entries.
      /// Don't forget to de-allocate (free) it once you don't need it anymore.
      /// </summary>
      /// <param name="defaultCapacity">Default capacity of the collection. When the capacity is created is <b>not</b> guaranteed, it depends on how the collection will be used. Can't be zero. Set this to an estimated number of elements to avoid arrays being re-created, but not higher than the actual number of elements to avoid unnecessary memory usage.</param>
      /// <returns>Allocated persistent <see cref="HitCollection3D"/>.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D* AllocatePersistentHitCollection3D(Int32 defaultCapacity = 64) {
        return _mainThread.AllocatePersistentHitCollection3D(defaultCapacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void FreePersistentHitCollection3D(HitCollection3D* collection) {
        _mainThread.FreePersistentHitCollection3D(collection);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Boolean IsValidQueryRef(in PhysicsQueryRef queryRef) {
        return _mainThread.IsValidQueryRef(queryRef);
      }

      /// <summary>
      /// Returns the list of hits registered by Raycast, Linecast or ShapeCast and their All variants done during the last step.
      /// The version is ignored and the request is validated by index.
      /// </summary>
      /// <param name="index">Index of a query, this HitCollection3D belongs to.</param>
      /// <returns>Hit collection associated with a corresponding index.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [Obsolete("Use 'GetQueryHits(in PhysicsQueryRef)' overload instead.")]
      public HitCollection3D GetQueryHits(Int32 index) {
        return _mainThread.GetQueryHits(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D GetQueryHits(in PhysicsQueryRef queryRef) {
        return _mainThread.GetQueryHits(queryRef);
      }

      /// <summary>
      /// Tries to return bucket of hits registered by Raycast, Linecast or ShapeCast and their All variants done during the last step.
      /// The version is ignored and the request is validated by index.
      /// </summary>
      /// <param name="index">Index of a query, this HitCollection3D belongs to.</param>
      /// <param name="queryHits">Hit collection associated with a corresponding index.</param>
      /// <returns>False if the queryIndex is invalid and hits was set to an empty array, otherwise true.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [Obsolete("Use 'TryGetQueryHits(in PhysicsQueryRef, out HitCollection3D)' overload instead.")]
      public Boolean TryGetQueryHits(Int32 index, out HitCollection3D queryHits) {
        return _mainThread.TryGetQueryHits(index, out queryHits);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Boolean TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection3D queryHits) {
        return _mainThread.TryGetQueryHits(queryRef, out queryHits);
      }

      /// <summary>
      /// Returns the pointer to the list of hits registered by Raycast, Linecast or ShapeCast and their All variants done during the last step.
      /// </summary>
      /// <param name="queriesHits">Pointer to the query hits collection.</param>
      /// <param name="queriesCount">Query hits count.</param>
      /// <returns>False if the queries count is zero, otherwise true.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Boolean GetAllQueriesHits(out HitCollection3D* queriesHits, out Int32 queriesCount) {
        return _mainThread.GetAllQueriesHits(out queriesHits, out queriesCount);
      }

      /// <summary>
      /// Checks if two shapes are overlapping, and returns information on what is overlapping with what and how deeply.
      /// Convex shapes are only checked for the single deepest overlap, while compound shapes check against all children shapes.
      /// </summary>
      /// <param name="shapeA">First shape to check.</param>
      /// <returns>True if any overlap is found.</returns>
      public Boolean CheckOverlap(HitCollection3D* hits, Shape3D* shapeA, Transform3D* transformA, Hit3D* hit) {
        return _mainThread.PhysicsEngine3D.CheckOverlap(_mainThread.Frame, hits, shapeA, transformA, hit);
      }
      /// <summary>
      /// Checks if two shapes are overlapping, and returns information on what is overlapping with what and how deeply.
      /// Convex shapes are only checked for the single deepest overlap, while compound shapes check against all children shapes.
      /// </summary>
      /// <param name="shapeA">First shape to check.</param>
      /// <returns>Collection of the found overlaps.</returns>
      public HitCollection3D CheckOverlap(Shape3D* shapeA, Transform3D* transformA, Hit3D* hit) {
        var hits = new HitCollection3D(_mainThread.Frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _mainThread.Frame.Context);
        CheckOverlap(&hits, shapeA, transformA, hit);
        return hits;
      }

      /// <summary>
      /// Checks if two spheres are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.SphereShape shapeA, FPVector3 positionA,
        Shape3D.SphereShape shapeB, FPVector3 positionB,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(shapeA, shapeB, positionA, positionB, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a sphere and a box are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
        Shape3D.BoxShape boxShape, Transform3D* boxTransform,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(sphereShape, boxShape, spherePosition, boxTransform, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a sphere and a box are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform,
        Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShape, sphereShape, boxTransform, spherePosition, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a sphere and a capsule are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 sphereposition,
        Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(sphereShape, capsuleShape, sphereposition, capsuleTransform, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a sphere and a capsule are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
        Shape3D.SphereShape sphereShape, FPVector3 sphereposition,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShape, sphereShape, capsuleTransform, sphereposition, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a sphere and a triangle are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
        TriangleCCW* tri, Boolean smoothSphereMeshCollision,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(sphereShape, tri, spherePosition, smoothSphereMeshCollision, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if two boxes are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.BoxShape boxShapeA, Transform3D* transformA,
        Shape3D.BoxShape boxShapeB, Transform3D* transformB,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShapeA, boxShapeB, transformA, transformB, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a box and a capsule are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform,
        Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShape, capsuleShape, boxTransform, capsuleTransform, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a capsule and a box are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
        Shape3D.BoxShape boxShape, Transform3D* boxTransform,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShape, boxShape, capsuleTransform, boxTransform, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a box and a triangle are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform,
        TriangleCCW* tri,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShape, boxTransform, tri, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if two capsules are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShapeA, Transform3D* capsuleTransformA,
        Shape3D.CapsuleShape capsuleShapeB, Transform3D* capsuleTransformB,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShapeA, capsuleShapeB, capsuleTransformA, capsuleTransformB, out result, useNativeCheck);
      }

      /// <summary>
      /// Checks if a capsule and a triangle are overlapping and provides information on the overlap.
      /// </summary>
      /// <param name="result">Overlap test results.</param>
      /// <returns>True if an overlap is detected.</returns>
      public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
        TriangleCCW* tri, Boolean smoothSphereMeshCollision,
        out CollisionResultInfo3D result) {
        Boolean useNativeCheck = _mainThread.PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShape, capsuleTransform, tri, smoothSphereMeshCollision, out result, useNativeCheck);
      }

      /// <summary>
      /// Run a raycast query mid-frame, or later during the frame updates themselves, not in OnUpdateView/Render.
      /// It's durable and can be called from Update, Signal handlers, etc., repeatedly.
      /// </summary>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Reference to the created query. Use this reference to read the hit result during the next simulation frame.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddRaycastQuery(FPVector3 origin, FPVector3 direction, FP distance,
        Boolean firstHitOnly = false, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        // The ray is turned into a linecast by overwriting the direction argument with the end
        // point, origin + direction * distance, computed per axis on raw fixed-point values.
        // Adding the raw value of one half before the right shift rounds the product to the
        // nearest step instead of flooring it. With a 16-bit shift, direction X = 1.0 (raw 65536),
        // distance = 10 (raw 655360) and origin X = 2.0 give a product of 42949672960; adding
        // 32768 and shifting by 16 gives 655360 (10.0), so end X = 12.0. The full 64-bit product
        // is kept before shifting, so large direction-times-distance values lose range in the
        // shift, not in the multiply.
        direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
        direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
        direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
        return _mainThread.PhysicsEngine3D.AddLinecastQuery(_mainThread.Frame,
          &origin, &direction, firstHitOnly, layerMask, options);
      }

      /// <summary>
      /// Run a linecast query mid-frame, or later during the frame updates themselves, not in OnUpdateView/Render.
      /// It's durable and can be called from Update, Signal handlers, etc., repeatedly.
      /// </summary>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Reference to the created query. Use this reference to read the hit result during the next simulation frame.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddLinecastQuery(FPVector3 start, FPVector3 end,
        Boolean firstHitOnly = false, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.PhysicsEngine3D.AddLinecastQuery(_mainThread.Frame,
          &start, &end, firstHitOnly, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces the closest shape that contains the starting point
      /// to cover up to specified distance in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. As oppose to <see cref="RaycastAll"/>, only the closest hit point will be returned.
      /// </summary>
      /// <param name="origin">The starting point of the raycast.</param>
      /// <param name="direction">Direction of the cast.</param>
      /// <param name="distance">Maximum distance and limit of the query, 
      /// knowing your query limit in advance increases performance.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit3D? Raycast(FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1,
        QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.Raycast(origin, direction, distance, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces the closest shape that contains the starting point
      /// to cover up to specified distance in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. As oppose to <see cref="RaycastAll"/>, only the closest hit point will be returned.
      /// This one writes the closest hit into the given collection and doesn't allocate extra memory.
      /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
      /// </summary>
      /// <param name="origin">The starting point of the raycast.</param>
      /// <param name="direction">Direction of the cast.</param>
      /// <param name="distance">Maximum distance and limit of the query, 
      /// knowing your query limit in advance increases performance.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="collection">Collection containing the closest <see cref="Hit3D"/>, if it exists. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Raycast(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1,
        QueryOptions options = QueryOptions.HitAll) {
        _mainThread.Raycast(collection, origin, direction, distance, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces only the closest shape found to cover up to a given point.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="start">Line start.</param>
      /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit3D? Linecast(FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.Linecast(start, end, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces only the closest shape found to cover up to a given point.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. This one writes the closest hit into the given collection and doesn't allocate extra memory.
      /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
      /// </summary>
      /// <param name="start">Line start.</param>
      /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="collection">Collection containing the closest <see cref="Hit3D"/>, if it exists. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Linecast(HitCollection3D* collection,
        FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.Linecast(collection, start, end, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. As oppose to <see cref="Raycast"/>, all hit points will be returned.
      /// </summary>
      /// <param name="origin">The starting point of the raycast.</param>
      /// <param name="direction">Direction of the cast.</param>
      /// <param name="distance">Maximum distance and limit of the query, 
      /// knowing your query limit in advance increases performance.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D RaycastAll(FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.RaycastAll(origin, direction, distance, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. As oppose to <see cref="Raycast"/>, all hit points will be returned.
      /// This one returns all hits and doesn't allocate extra memory and doesn't require consecutive allocation (doesn't use a copied list).
      /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
      /// </summary>
      /// <param name="origin">The starting point of the raycast.</param>
      /// <param name="direction">Direction of the cast.</param>
      /// <param name="distance">Maximum distance and limit of the query, 
      /// knowing your query limit in advance increases performance.</param>
      /// <param name="collection">All hits along the way if any existed. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RaycastAll(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.RaycastAll(collection, origin, direction, distance, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line to a defined target.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. As oppose to <see cref="Linecast"/>, all hit points will be returned.
      /// </summary>
      /// <param name="start">Line start.</param>
      /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D LinecastAll(FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.LinecastAll(start, end, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line to a defined target.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. As oppose to <see cref="Linecast"/>, all hit points will be returned.
      /// This one returns all hits and doesn't allocate extra memory + does not require consecutive allocation (doesn't use a copied list).
      /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
      /// </summary>
      /// <param name="start">Line start.</param>
      /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="collection">All hits along the way if any existed. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void LinecastAll(HitCollection3D* collection,
        FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.LinecastAll(collection, start, end, layerMask, options);
      }

      /// <summary>
      /// Mesh that contains all static colliders.
      /// </summary>
      public TriangleMesh SceneMesh {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _mainThread.SceneMesh;
      }

      /// <summary>
      /// Add a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Reference to the created query. Use this reference to read the hit result during the next simulation frame.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddShapeCastQuery(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, Boolean firstHitOnly = false, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.PhysicsEngine3D.AddShapeCastQuery(_mainThread.Frame, &start, &rotation, shape, &translation, firstHitOnly, layerMask, options);
      }

      /// <summary>
      /// Add a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Reference to the created query. Use this reference to read the hit result during the next simulation frame.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddShapeCastQuery(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation, Boolean firstHitOnly = false, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.PhysicsEngine3D.AddShapeCastQuery(_mainThread.Frame, &start, &rotation, &shape, &translation, firstHitOnly, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.ShapeCast(start, rotation, shape, translation, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return ShapeCast(start, rotation, &shape, translation, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// This one writes the closest result into the given collection and doesn't allocate extra memory.
      /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="collection">Collection containing the closest <see cref="Hit3D"/>, if it exists. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ShapeCast(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.ShapeCast(collection, start, rotation, shape, translation, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line and defines its direction through the provided shape translation.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.ShapeCastAll(start, rotation, shape, translation, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line and defines its direction through the provided shape translation.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.ShapeCastAll(start, rotation, shape, translation, layerMask, options);
      }

      /// <summary>
      /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line and defines its direction through the provided shape translation.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved. This one returns all results and doesn't allocate extra memory.
      /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
      /// </summary>
      /// <param name="start">Starting point of the shape with specific rotation.</param>
      /// <param name="rotation">Starting point rotation of the shape.</param>
      /// <param name="shape">Shape that is being cast through the query.</param>
      /// <param name="translation">Cast shape path.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="collection">Collection containing all hits along the way, if any existed. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ShapeCastAll(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.ShapeCastAll(collection, start, rotation, shape, translation, layerMask, options);
      }

      /// <summary>
      /// Add a mid-frame query that checks a shape for overlaps.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="transform">Shape position and the rotation.</param>
      /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Reference to the created query. Use this reference to read the hit result during the next simulation frame.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddOverlapShapeQuery(Transform3D transform, Shape3D shape,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.PhysicsEngine3D.AddOverlapShapeQuery(_mainThread.Frame,
          &transform.Position, &transform.Rotation, &shape, layerMask, options);
      }

      /// <summary>
      /// Add a mid-frame query that checks a shape for overlaps.
      /// If the query is defined at the time when a body is supposed to be moved,
      /// it will act as if the body was actually moved.
      /// </summary>
      /// <param name="position">Position of the checked shape.</param>
      /// <param name="rotation">Rotation of the checked shape.</param>
      /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>Reference to the created query. Use this reference to read the hit result during the next simulation frame.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddOverlapShapeQuery(FPVector3 position, FPQuaternion rotation, Shape3D shape,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.PhysicsEngine3D.AddOverlapShapeQuery(_mainThread.Frame,
          &position, &rotation, &shape, layerMask, options);
      }

      /// <summary>
      /// Checks for shapes overlap within a given radius or shape transform and returns this information.
      /// </summary>
      /// <param name="transform">Shape position and rotation.</param>
      /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
      /// <param name="collection">All overlaps if any existed. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void OverlapShape(HitCollection3D* collection, Transform3D transform, Shape3D shape,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.OverlapShape(collection, transform, shape, layerMask, options);
      }

      /// <summary>
      /// Checks for shapes overlap within a given radius or shape transform and returns this information.
      /// </summary>
      /// <param name="position">Position of the checked shape.</param>
      /// <param name="rotation">Rotation of the checked shape.</param>
      /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
      /// <param name="collection">All overlaps if any existed. 
      /// Make sure to allocate this collection in advance for collectable results.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void OverlapShape(HitCollection3D* collection, FPVector3 position, FPQuaternion rotation, Shape3D shape,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.OverlapShape(collection, position, rotation, shape, layerMask, options);
      }

      /// <summary>
      /// Checks for shapes overlap within a given radius or shape transform and returns this information.
      /// </summary>
      /// <param name="transform">Shape position and rotation.</param>
      /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>All overlaps if any existed. 
      /// Remember to return or free when done to save memory.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D OverlapShape(Transform3D transform, Shape3D shape,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.OverlapShape(transform, shape, layerMask, options);
      }

      /// <summary>
      /// Checks for shapes overlap within a given radius or shape transform and returns this information.
      /// </summary>
      /// <param name="position">Position of the checked shape.</param>
      /// <param name="rotation">Rotation of the checked shape.</param>
      /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
      /// <param name="layerMask">Physics layer mask.</param>
      /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
      /// <returns>All overlaps if any existed. 
      /// Remember to return or free when done to save memory.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection3D OverlapShape(FPVector3 position, FPQuaternion rotation, Shape3D shape,
        Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.OverlapShape(position, rotation, shape, layerMask, options);
      }

      /// <summary>
      /// Enabled or disables a static colliders with a given index if it's not Immutable.
      /// </summary>
      /// <param name="staticColliderIndex">A valid index to a static collider for the currently set <see cref="Map"/>.</param>
      /// <param name="enabled">Enabled flag of <b>true</b> or disabled flag of <b>false</b> that needs to be set.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetStaticColliderEnabled(Int32 staticColliderIndex, Boolean enabled) {
        _mainThread.PhysicsEngine3D.SetStaticColliderEnabled(_mainThread.Frame, staticColliderIndex, enabled);
      }

      /// <summary>
      /// Returns enabled or disabled state of a static collider with a given index.
      /// </summary>
      /// <param name="staticColliderIndex">A valid index to a static collider for the currently set <see cref="Map"/>.</param>
      /// <returns>An enabled state aka <b>true</b> or a disabled state aka <b>false</b>.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Boolean IsStaticColliderEnabled(Int32 staticColliderIndex) {
        return _mainThread.PhysicsEngine3D.IsStaticColliderEnabled(_mainThread.Frame, staticColliderIndex);
      }

      public struct ThreadSafeApi {
        internal FrameThreadSafe Frame;
        internal PhysicsEngine3D PhysicsEngine3D;

        /// <summary>
        /// Returns current callback flags for a dynamic body.
        /// </summary>
        /// <param name="entity">Entity handle to the dynamic body.</param>
        /// <returns>Flags describing active triggers.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public CallbackFlags GetCallbacks(EntityRef entity) {
          return PhysicsEngine3D.GetCallbacks(Frame, entity);
        }

        public Map Map {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => PhysicsEngine3D.Map(Frame);
        }

        /// <summary>
        /// Allocates a persistent <see cref="HitCollection3D"/> (native array list).
        /// Does not resize the array when overflown, but ignores all new entries.
        /// Don't forget to de-allocate (free) it once you don't need it anymore.
        /// </summary>
        /// <param name="defaultCapacity">Default capacity of the collection. When the capacity is created is <b>not</b> guaranteed, it depends on how the collection will be used. Can't be zero. Set this to an estimated number of elements to avoid arrays being re-created, but not higher than the actual number of elements to avoid unnecessary memory usage.</param>
        /// <returns>Allocated persistent <see cref="HitCollection3D"/>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D* AllocatePersistentHitCollection3D(Int32 defaultCapacity = 64) {
          return PhysicsEngine3D.AllocatePersistentHitCollection3D(defaultCapacity);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void FreePersistentHitCollection3D(HitCollection3D* collection) {
          PhysicsEngine3D.FreePersistentHitCollection3D(collection);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean IsValidQueryRef(in PhysicsQueryRef queryRef) {
          return PhysicsEngine3D.IsValidQueryRef(Frame, queryRef);
        }

        /// <summary>
        /// Returns the list of hits registered by Raycast, Linecast or ShapeCast and their All variants done during the last step.
        /// The version is ignored and the request is validated by index.
        /// </summary>
        /// <param name="index">Index of a query, this HitCollection3D belongs to.</param>
        /// <returns>Hit collection associated with a corresponding index.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use 'GetQueryHits(in PhysicsQueryRef)' overload instead.")]
        public HitCollection3D GetQueryHits(Int32 index) {
          // The reference is built with the frame's current version, so only the index range
          // decides validity for this overload.
          return PhysicsEngine3D.GetQueryHits(Frame, new PhysicsQueryRef(index, Scene3D.GetPhysicsQueryVersion(Frame)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D GetQueryHits(in PhysicsQueryRef queryRef) {
          return PhysicsEngine3D.GetQueryHits(Frame, queryRef);
        }

        /// <summary>
        /// Tries to return bucket of hits registered by Raycast, Linecast or ShapeCast and their All variants done during the last step.
        /// The version is ignored and the request is validated by index.
        /// </summary>
        /// <param name="index">Index of a query, this HitCollection3D belongs to.</param>
        /// <param name="queryHits">Hit collection associated with a corresponding index.</param>
        /// <returns>False if the queryIndex is invalid and hits was set to an empty array, otherwise true.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use 'TryGetQueryHits(in PhysicsQueryRef, out HitCollection3D)' overload instead.")]
        public Boolean TryGetQueryHits(Int32 index, out HitCollection3D queryHits) {
          // As with the index-based getter, the current version is supplied, so only the index is
          // actually checked.
          return PhysicsEngine3D.TryGetQueryHits(Frame, new PhysicsQueryRef(index, Scene3D.GetPhysicsQueryVersion(Frame)), out queryHits);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection3D queryHits) {
          return PhysicsEngine3D.TryGetQueryHits(Frame, queryRef, out queryHits);
        }

        /// <summary>
        /// Returns the pointer to the list of hits registered by Raycast, Linecast or ShapeCast and their All variants done during the last step.
        /// </summary>
        /// <param name="queriesHits">Pointer to the query hits collection.</param>
        /// <param name="queriesCount">Query hits count.</param>
        /// <returns>False if the queries count is zero, otherwise true.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean GetAllQueriesHits(out HitCollection3D* queriesHits, out Int32 queriesCount) {
          return PhysicsEngine3D.GetAllQueriesHits(out queriesHits, out queriesCount);
        }

        /// <summary>
        /// Checks if two shapes are overlapping, and returns information on what is overlapping with what and how deeply.
        /// Convex shapes are only checked for the single deepest overlap, while compound shapes check against all children shapes.
        /// </summary>
        /// <param name="shapeA">First shape to check.</param>
        /// <returns>True if any overlap is found.</returns>
        public Boolean CheckOverlap(HitCollection3D* hits, Shape3D* shapeA, Transform3D* transformA, Hit3D* hit) {
          return PhysicsEngine3D.CheckOverlap(Frame, hits, shapeA, transformA, hit);
        }

        /// <summary>
        /// Checks if two shapes are overlapping, and returns information on what is overlapping with what and how deeply.
        /// Convex shapes are only checked for the single deepest overlap, while compound shapes check against all children shapes.
        /// </summary>
        /// <param name="shapeA">First shape to check.</param>
        /// <returns>Collection of the found overlaps.</returns>
        public HitCollection3D CheckOverlap(Shape3D* shapeA, Transform3D* transformA, Hit3D* hit) {
          var hits = new HitCollection3D(Frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, Frame.Context);
          PhysicsEngine3D.CheckOverlap(Frame, &hits, shapeA, transformA, hit);
          return hits;
        }

        /// <summary>
        /// Checks if two spheres are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.SphereShape shapeA, FPVector3 positionA,
          Shape3D.SphereShape shapeB, FPVector3 positionB,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(shapeA, shapeB, positionA, positionB, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a sphere and a box are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
          Shape3D.BoxShape boxShape, Transform3D* boxTransform,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(sphereShape, boxShape, spherePosition, boxTransform, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a sphere and a box are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform,
          Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShape, sphereShape, boxTransform, spherePosition, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a sphere and a capsule are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 sphereposition,
          Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(sphereShape, capsuleShape, sphereposition, capsuleTransform, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a sphere and a capsule are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
          Shape3D.SphereShape sphereShape, FPVector3 sphereposition,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShape, sphereShape, capsuleTransform, sphereposition, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a sphere and a triangle are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 sphereposition,
          TriangleCCW* tri, Boolean smoothSphereMeshCollision,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(sphereShape, tri, sphereposition, smoothSphereMeshCollision, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if two boxes are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.BoxShape boxShapeA, Transform3D* transformA,
          Shape3D.BoxShape boxShapeB, Transform3D* transformB,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShapeA, boxShapeB, transformA, transformB, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a box and a capsule are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform,
          Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShape, capsuleShape, boxTransform, capsuleTransform, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a capsule and a box are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
          Shape3D.BoxShape boxShape, Transform3D* boxTransform,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShape, boxShape, capsuleTransform, boxTransform, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a box and a triangle are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform,
          TriangleCCW* tri,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShape, boxTransform, tri, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if two capsules are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShapeA, Transform3D* capsuleTransformA,
          Shape3D.CapsuleShape capsuleShapeB, Transform3D* capsuleTransformB,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShapeA, capsuleShapeB, capsuleTransformA, capsuleTransformB, out result, useNativeCheck);
        }

        /// <summary>
        /// Checks if a capsule and a triangle are overlapping and provides information on the overlap.
        /// </summary>
        /// <param name="result">Overlap test results.</param>
        /// <returns>True if an overlap is detected.</returns>
        public Boolean CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* cpasuleTransform,
          TriangleCCW* tri, Boolean smoothSphereMeshCollision,
          out CollisionResultInfo3D result) {
          Boolean useNativeCheck = PhysicsEngine3D._scene3D->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShape, cpasuleTransform, tri, smoothSphereMeshCollision, out result, useNativeCheck);
        }

        /// <summary>
        /// Make a mid-frame query that pierces the closest shape that contains the starting point
        /// to cover up to specified distance in a straight line defined by direction.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. As oppose to <see cref="RaycastAll"/>, only the closest hit point will be returned.
        /// </summary>
        /// <param name="origin">The starting point of the raycast.</param>
        /// <param name="direction">Direction of the cast.</param>
        /// <param name="distance">Maximum distance and limit of the query, 
        /// knowing your query limit in advance increases performance.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit3D? Raycast(FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1,
          QueryOptions options = QueryOptions.HitAll) {
          // Same end-point computation as the Api raycast query: direction is reused to hold
          // origin + direction * distance, rounded to nearest by adding one half in raw units
          // before shifting. Because the parameter is passed by value, the caller's vector is left
          // unchanged. A zero distance or zero direction gives end == origin, which is then passed
          // to the linecast as a degenerate line.
          direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          HitCollection3D hits = PhysicsEngine3D.Linecast(Frame, &origin, &direction, true, layerMask, options);

          // The hits are sorted by distance from the ray origin and the first one is returned;
          // null means no hit at all.
          if (hits.Count > 0) {
            hits.Sort(origin);
            return hits[0];
          }
          return null;
        }

        /// <summary>
        /// Make a mid-frame query that pierces the closest shape that contains the starting point
        /// to cover up to specified distance in a straight line defined by direction.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. As oppose to <see cref="RaycastAll"/>, only the closest hit point will be returned.
        /// This one writes the closest hit into the given collection and doesn't allocate extra memory.
        /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
        /// </summary>
        /// <param name="origin">The starting point of the raycast.</param>
        /// <param name="direction">Direction of the cast.</param>
        /// <param name="distance">Maximum distance and limit of the query, 
        /// knowing your query limit in advance increases performance.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="collection">Collection containing the closest <see cref="Hit3D"/>, if it exists. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Raycast(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1,
          QueryOptions options = QueryOptions.HitAll) {
          // The end point is built the same way as the other raycasts, with raw multiply,
          // half-step rounding and shift. Because firstHitOnly is true, the scene may still leave
          // more than one candidate in the collection; the trim below keeps only the nearest.
          direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          PhysicsEngine3D.Linecast(Frame, collection, &origin, &direction, true, layerMask, options);

          // Only collections with more than one entry are sorted. Setting Count to 1 keeps the
          // nearest hit, which stays in the caller's storage.
          if (collection->Count > 1) {
            collection->Sort(origin);
            collection->Count = 1;
          }
        }

        /// <summary>
        /// Make a mid-frame query that pierces only the closest shape found to cover up to a given point.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved.
        /// </summary>
        /// <param name="start">Line start.</param>
        /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit3D? Linecast(FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          // This linecast allocates a temporary collection using the configured default capacity.
          HitCollection3D hits = PhysicsEngine3D.Linecast(Frame, &start, &end, true, layerMask, options);

          if (hits.Count > 0) {
            hits.Sort(start);
            return hits[0];
          }
          return null;
        }

        /// <summary>
        /// Make a mid-frame query that pierces only the closest shape found to cover up to a given point.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. This one writes the closest hit into the given collection and doesn't allocate extra memory.
        /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
        /// </summary>
        /// <param name="start">Line start.</param>
        /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="collection">Collection containing the closest <see cref="Hit3D"/>, if it exists. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Linecast(HitCollection3D* collection,
          FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          PhysicsEngine3D.Linecast(Frame, collection, &start, &end, true, layerMask, options);

          // The caller's collection is trimmed to the single hit nearest to start. Hits that were
          // already present before the call are included in the sort.
          if (collection->Count > 1) {
            collection->Sort(start);
            collection->Count = 1;
          }
        }

        /// <summary>
        /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line defined by direction.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. As oppose to <see cref="Raycast"/>, all hit points will be returned.
        /// </summary>
        /// <param name="origin">The starting point of the raycast.</param>
        /// <param name="direction">Direction of the cast.</param>
        /// <param name="distance">Maximum distance and limit of the query, 
        /// knowing your query limit in advance increases performance.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D RaycastAll(FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          // End point = origin + direction * distance, rounded to nearest in raw fixed point. The
          // direction is not normalised here, so a direction of length 2 with distance 5 reaches
          // 10 units away.
          direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          return PhysicsEngine3D.Linecast(Frame, &origin, &direction, false, layerMask, options);
        }

        /// <summary>
        /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line defined by direction.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. As oppose to <see cref="Raycast"/>, all hit points will be returned.
        /// This one returns all hits and doesn't allocate extra memory and doesn't require consecutive allocation (doesn't use a copied list).
        /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
        /// </summary>
        /// <param name="origin">The starting point of the raycast.</param>
        /// <param name="direction">Direction of the cast.</param>
        /// <param name="distance">Maximum distance and limit of the query, 
        /// knowing your query limit in advance increases performance.</param>
        /// <param name="collection">All hits along the way if any existed. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RaycastAll(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          // End point = origin + direction * distance, rounded in raw fixed point as in the other
          // raycasts. Hits are appended to the caller's collection without sorting or trimming, so
          // their order is whatever the scene produced.
          direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + FP._0_50.RawValue >> FP.SHIFT_AMOUNT);
          PhysicsEngine3D.Linecast(Frame, collection, &origin, &direction, false, layerMask, options);
        }

        /// <summary>
        /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line to a defined target.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. As oppose to <see cref="Linecast"/>, all hit points will be returned.
        /// </summary>
        /// <param name="start">Line start.</param>
        /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D LinecastAll(FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          return PhysicsEngine3D.Linecast(Frame, &start, &end, false, layerMask, options);
        }

        /// <summary>
        /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line to a defined target.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. As oppose to <see cref="Linecast"/>, all hit points will be returned.
        /// This one returns all hits and doesn't allocate extra memory + does not require consecutive allocation (doesn't use a copied list).
        /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
        /// </summary>
        /// <param name="start">Line start.</param>
        /// <param name="end">Line end, the raycast will cross the shape if the ray has passed through the shape.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="collection">All hits along the way if any existed. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void LinecastAll(HitCollection3D* collection,
          FPVector3 start, FPVector3 end, Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          PhysicsEngine3D.Linecast(Frame, collection, &start, &end, false, layerMask, options);
        }

        /// <summary>
        /// Mesh that contains all static colliders.
        /// </summary>
        public TriangleMesh SceneMesh {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => PhysicsEngine3D?.SceneMesh;
        }

        /// <summary>
        /// Add a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved.
        /// </summary>
        /// <param name="start">Starting point of the shape with specific rotation.</param>
        /// <param name="rotation">Starting point rotation of the shape.</param>
        /// <param name="shape">Shape that is being cast through the query.</param>
        /// <param name="translation">Cast shape path.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          HitCollection3D hits = PhysicsEngine3D.ShapeCast(Frame, &start, &rotation, shape, &translation, true, layerMask, options);

          if (hits.Count > 0) {
            // Shape-cast hits are ordered by cast distance along the translation, not by distance
            // from the start point as in line casts.
            hits.SortCastDistance();
            return hits[0];
          }
          return null;
        }

        /// <summary>
        /// Make a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved.
        /// </summary>
        /// <param name="start">Starting point of the shape with specific rotation.</param>
        /// <param name="rotation">Starting point rotation of the shape.</param>
        /// <param name="shape">Shape that is being cast through the query.</param>
        /// <param name="translation">Cast shape path.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>Closest hit as info if it was hit at all, otherwise <b>null</b>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          return ShapeCast(start, rotation, &shape, translation, layerMask, options);
        }

        /// <summary>
        /// Make a mid-frame query that pierces the closest shape found to cover up to specified distance in a straight line defined by direction.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved.
        /// This one writes the closest result into the given collection and doesn't allocate extra memory.
        /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
        /// </summary>
        /// <param name="start">Starting point of the shape with specific rotation.</param>
        /// <param name="rotation">Starting point rotation of the shape.</param>
        /// <param name="shape">Shape that is being cast through the query.</param>
        /// <param name="translation">Cast shape path.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="collection">Collection containing the closest <see cref="Hit3D"/>, if it exists. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ShapeCast(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          PhysicsEngine3D.ShapeCast(Frame, collection, &start, &rotation, shape, &translation, true, layerMask, options);

          // The nearest hit by cast distance is kept and the rest are dropped by setting Count to
          // 1.
          if (collection->Count > 1) {
            collection->SortCastDistance();
            collection->Count = 1;
          }
        }

        /// <summary>
        /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line and defines its direction through the provided shape translation.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved.
        /// </summary>
        /// <param name="start">Starting point of the shape with specific rotation.</param>
        /// <param name="rotation">Starting point rotation of the shape.</param>
        /// <param name="shape">Shape that is being cast through the query.</param>
        /// <param name="translation">Cast shape path.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          return PhysicsEngine3D.ShapeCast(Frame, &start, &rotation, shape, &translation, false, layerMask, options);
        }

        /// <summary>
        /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line and defines its direction through the provided shape translation.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved.
        /// </summary>
        /// <param name="start">Starting point of the shape with specific rotation.</param>
        /// <param name="rotation">Starting point rotation of the shape.</param>
        /// <param name="shape">Shape that is being cast through the query.</param>
        /// <param name="translation">Cast shape path.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>All hits along the way if any existed. Remember to return or free when done to save memory.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          return PhysicsEngine3D.ShapeCast(Frame, &start, &rotation, &shape, &translation, false, layerMask, options);
        }

        /// <summary>
        /// Make a mid-frame query that pierces through all shapes encountered within a specific distance from the starting point in a straight line and defines its direction through the provided shape translation.
        /// If the query is defined at the time when a body is supposed to be moved,
        /// it will act as if the body was actually moved. This one returns all results and doesn't allocate extra memory.
        /// It can also, by spawning multiple queries using different layer masks, check multiple target groups.
        /// </summary>
        /// <param name="start">Starting point of the shape with specific rotation.</param>
        /// <param name="rotation">Starting point rotation of the shape.</param>
        /// <param name="shape">Shape that is being cast through the query.</param>
        /// <param name="translation">Cast shape path.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="collection">Collection containing all hits along the way, if any existed. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ShapeCastAll(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          PhysicsEngine3D.ShapeCast(Frame, collection, &start, &rotation, shape, &translation, false, layerMask, options);
        }

        /// <summary>
        /// Checks for shapes overlap within a given radius or shape transform and returns this information.
        /// </summary>
        /// <param name="transform">Shape position and rotation.</param>
        /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
        /// <param name="collection">All overlaps if any existed. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OverlapShape(HitCollection3D* collection, Transform3D transform, Shape3D shape,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          PhysicsEngine3D.OverlapShape(Frame, collection, &transform.Position, &transform.Rotation, &shape, layerMask, options);
        }

        /// <summary>
        /// Checks for shapes overlap within a given radius or shape transform and returns this information.
        /// </summary>
        /// <param name="position">Position of the checked shape.</param>
        /// <param name="rotation">Rotation of the checked shape.</param>
        /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
        /// <param name="collection">All overlaps if any existed. 
        /// Make sure to allocate this collection in advance for collectable results.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OverlapShape(HitCollection3D* collection, FPVector3 position, FPQuaternion rotation, Shape3D shape,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          PhysicsEngine3D.OverlapShape(Frame, collection, &position, &rotation, &shape, layerMask, options);
        }

        /// <summary>
        /// Checks for shapes overlap within a given radius or shape transform and returns this information.
        /// </summary>
        /// <param name="transform">Shape position and rotation.</param>
        /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>All overlaps if any existed. 
        /// Remember to return or free when done to save memory.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D OverlapShape(Transform3D transform, Shape3D shape,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          return PhysicsEngine3D.OverlapShape(Frame, &transform.Position, &transform.Rotation, &shape, layerMask, options);
        }

        /// <summary>
        /// Checks for shapes overlap within a given radius or shape transform and returns this information.
        /// </summary>
        /// <param name="position">Position of the checked shape.</param>
        /// <param name="rotation">Rotation of the checked shape.</param>
        /// <param name="shape">Shape that needs to check neighbors for overlaps.</param>
        /// <param name="layerMask">Physics layer mask.</param>
        /// <param name="options">Options for the hit generation. E.g.: whether the hit should be precise and/or double-sided.</param>
        /// <returns>All overlaps if any existed. 
        /// Remember to return or free when done to save memory.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection3D OverlapShape(FPVector3 position, FPQuaternion rotation, Shape3D shape,
          Int32 layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          return PhysicsEngine3D.OverlapShape(Frame, &position, &rotation, &shape, layerMask, options);
        }
      }
    }
  }
}
