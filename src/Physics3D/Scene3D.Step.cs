namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Task;
  using Quantum.Collections;
  using static PhysicsCommon;
  using NativeAllocator = Photon.Deterministic.Native.Allocator;

  // The 3D physics step, first part: map loading (static entries), the entries of the step, the
  // broad phase, the post-callback refresh, joints caching, island building, CCD and the task
  // schedule.
  //
  // Entries: _entries[0, statics) are the static colliders of the map (entry index == static
  // collider index), then the entries of the broad-phase queries, then the dynamic entries created
  // each step from the entities with a Transform3D and an enabled PhysicsCollider3D. A compound
  // collider gets a root entry (never in the broad phase) followed by one entry per leaf shape.
  // An entry "has a dynamic body" when its PhysicsBody3D is enabled, not kinematic and has mass:
  // only those bodies are moved by the solver (kinematic bodies are never pushed).
  //
  // Broad phase: each bucket sorts its end points on the sort axis and sweeps them together with
  // the (load-time sorted) static end points. The end point index carries the entry index (or the
  // query index, with QUERY_FLAG) and the STATIC/TRIGGER/KINEMATIC flags that choose the active
  // list of the thread storage: Dynamic (simulated bodies, not triggers), Kinematic (other
  // non-trigger entities), KinematicTrigger (all entity triggers), Static, StaticTrigger. A pair is
  // made in exactly one bucket: the later of the two start buckets. Mesh triangles are collected
  // per entry from the scene mesh grid, in the entry's start bucket only.
  internal partial struct Scene3D {

    /// <summary>
    /// Restitution is only applied when the contact closes faster than this (units per second).
    /// </summary>
    private static FP RestitutionVelocityThreshold => FP._1;

    /// <summary>
    /// Union-find parents, island indices and wake flags of the dynamic entries, three ints per
    /// entry.
    /// </summary>
    private UnsafeBuffer<int> _islandUnion;

    /// <summary>
    /// The impulse (and position correction) accumulators of the solver entries; each solver entry
    /// points at its own through SolverImpulsesAdr.
    /// </summary>
    private UnsafeBuffer<EntrySolverImpulses> _solverImpulses;

    private unsafe partial struct TaskManagementData {
      /// <summary>
      /// Schedules the tasks of one physics step after <paramref name="taskHandle"/> and returns the
      /// handle of the last one: entries, forces, broad phase (entries and queries), then the
      /// narrow phase while the broad-phase queries resolve, CCD, callbacks, islands, the velocity
      /// iterations of the chosen solver, integration, the joints' position iterations,
      /// penetration correction and sleep detection.
      /// </summary>
      internal TaskHandle ScheduleTasks(FrameContext context, TaskHandle taskHandle) {
        var tc        = context.TaskContext;
        var allocator = context.Allocator;
        var scene     = context.Physics3D._scene3D;
        var settings  = &scene->CachedSettings;
        var native    = settings->UseNativeTasks(context.PlatformInfo);
        var allowCcd  = settings->CCDSettings.AllowCCD;
        var useJoints = settings->UseJoints;

        var handle = tc.AddMainThreadTask(_taskCreateEntries, scene, taskHandle);
        handle = tc.AddSingletonTask(_taskCreateEntriesMapping, scene, handle);
        handle = tc.AddThreadedTask(GetTaskIntegrateForcesFirstHalf(native), scene, handle);

        var entryPreStep = tc.AddThreadedTask(GetTaskBroadPhaseEntryPreStep(native), scene, handle);
        var queryPreStep = tc.AddThreadedTask(_taskBroadPhaseQueryPreStep, scene, handle);
        var broadPhase   = tc.AddThreadedTask(GetTaskBroadPhase(native), scene, entryPreStep);
        broadPhase.AddDependency(queryPreStep);

        // the queries resolve next to the narrow phase, before any callback can change the frame
        var queries = tc.AddThreadedTask(_taskQueryResolve, scene, broadPhase);

        handle = tc.AddThreadedTask(GetTaskNarrowPhase(native), scene, broadPhase);
        handle = tc.AddThreadedTask(GetTaskNarrowPhaseMeshes(native), scene, handle);

        if (allowCcd) {
          handle = tc.AddSingletonTask(_taskSortCcdManifolds, scene, handle);
          handle.AddDependency(queries);
          handle = tc.AddMainThreadTask(_taskCcdCallbacks, scene, handle);
        }

        handle = tc.AddMainThreadTask(_taskCallbacks, scene, handle);
        handle.AddDependency(queries);
        handle = tc.AddSingletonTask(_taskCallbacksUpdateEntries, scene, handle);
        handle = tc.AddThreadedTask(GetTaskCallbacksUpdateManifolds(native), scene, handle);

        if (allowCcd) {
          handle = tc.AddThreadedTask(_taskIntegrateFirstToi, scene, handle);
        }

        if (useJoints) {
          handle = tc.AddSingletonTask(_taskJointsCacheEntries, scene, handle);
        }
        handle = tc.AddSingletonTask(GetTaskBuildIslands(native), scene, handle);
        if (useJoints) {
          handle = tc.AddSingletonTask(_taskBuildJointIslands, scene, handle);
        }
        handle = tc.AddSingletonTask(GetTaskCollisionSolverCacheManifolds(native), scene, handle);

        var iterations = Math.Max(1, (int)settings->SolverIterations);
        if (settings->SolverType == ConstraintsSolverType.LegacyGaussSeidel) {
          EnsureVelocitySolverIndexerCapacity(allocator, CollisionSolverGsTasksCount * iterations);

          var init = tc.AddThreadedTask(GetTaskCollisionSolverInitLegacyGS(native), scene, handle);
          if (useJoints) {
            init.AddDependency(tc.AddThreadedTask(_taskJointVelocitySolverInit, scene, handle));
          }

          // each island runs all its iterations at once
          handle = tc.AddThreadedTask(GetTaskVelocitySolverLegacyGS(native), _indexerVelocitySolverTasks, init);
        } else {
          EnsureVelocitySolverIndexerCapacity(allocator, CollisionSolverHjgsTasksCount * iterations);

          var previous = tc.AddThreadedTask(GetTaskCollisionSolverInit(native), scene, handle);
          if (useJoints) {
            previous.AddDependency(tc.AddThreadedTask(_taskJointVelocitySolverInit, scene, handle));
          }

          for (var i = 0; i < iterations; ++i) {
            var indexers = _indexerVelocitySolverTasks + i * CollisionSolverHjgsTasksCount;

            var compute   = tc.AddThreadedTask(GetTaskCollisionSolverCompute(native), indexers + 0, previous);
            var aggregate = tc.AddThreadedTask(GetTaskCollisionSolverAggregate(native), indexers + 1, compute);
            aggregate     = tc.AddThreadedTask(GetTaskCollisionSolverAggregateMesh(native), indexers + 2, aggregate);
            aggregate     = tc.AddThreadedTask(GetTaskVelocitySolverAggregate(native), indexers + 3, aggregate);
            if (useJoints) {
              aggregate.AddDependency(tc.AddSingletonTask(_taskJointVelocitySolverCompute, scene, previous));
            }
            previous = tc.AddThreadedTask(GetTaskVelocitySolverApply(native), indexers + 4, aggregate);
          }

          handle = previous;
        }

        handle = tc.AddThreadedTask(GetTaskIntegrateVelocity(native), scene, handle);

        if (useJoints) {
          var positionIterations = (int)settings->PositionSolverIterations;
          EnsurePositionSolverIndexerCapacity(allocator, Math.Max(1, JointPosSolverIterationTasksCount * positionIterations));
          for (var i = 0; i < positionIterations; ++i) {
            var indexers = _indexerPositionSolverTasks + i * JointPosSolverIterationTasksCount;
            handle = tc.AddThreadedTask(_taskPosSolverCompute, indexers + 0, handle);
            handle = tc.AddThreadedTask(_taskPosSolverAggregate, indexers + 1, handle);
            handle = tc.AddThreadedTask(_taskPosSolverApply, indexers + 2, handle);
          }
        }

        handle = tc.AddThreadedTask(_taskPenetrationCorrection, scene, handle);

        if (settings->AllowSleeping) {
          handle = tc.AddThreadedTask(GetTaskSleepDetection(native), scene, handle);
          handle = tc.AddThreadedTask(GetTaskSleepDetectionIslands(native), scene, handle);
        }

        return handle;
      }
    }

    // ---------------------------------------------------------------------------------------------
    // Free / map

    /// <summary>
    /// Frees everything <see cref="Allocate"/> allocated for the scene, and the scene itself.
    /// </summary>
    public static unsafe void Free(Scene3D* scene, NativeAllocator allocator) {
      if (scene == null) {
        return;
      }

      var buckets = scene->_buckets.GetBuffer();
      for (var b = 0; b < scene->_buckets.Capacity; ++b) {
        FreeBucket(allocator, buckets + b);
      }
      scene->_buckets.Dispose(allocator);

      scene->_taskData.Dispose(allocator);

      if (scene->_tls != null) {
        for (var t = 0; t < scene->_tlsCount; ++t) {
          scene->_tls[t].Free(allocator);
        }
        allocator.Free(scene->_tls);
        scene->_tls = null;
      }

      if (scene->_entries != null) {
        allocator.Free(scene->_entries);
        scene->_entries = null;
      }

      if (scene->_queries != null) {
        allocator.Free(scene->_queries);
        scene->_queries = null;
      }

      if (scene->_queriesPerBucketManifolds != null) {
        allocator.Free(scene->_queriesPerBucketManifolds);
        scene->_queriesPerBucketManifolds = null;
      }

      if (scene->HitCollections != null) {
        for (var i = 0; i < scene->_hitCollectionsCapacity; ++i) {
          scene->HitCollections[i].Free(allocator);
        }
        allocator.Free(scene->HitCollections);
        scene->HitCollections = null;
      }

      var islands = scene->_islands.GetBuffer();
      for (var i = 0; i < scene->_islands.Capacity; ++i) {
        islands[i].Dispose(allocator);
      }
      scene->_islands.Dispose(allocator);

      scene->_collisionSolverManifolds.Dispose(allocator);
      scene->_collisionSolverData.Dispose(allocator);
      scene->_jointEntries.Dispose(allocator);
      scene->_jointConstraintData.Dispose(allocator);
      scene->_solverEntries.Dispose(allocator);
      scene->_ccdManifolds.Dispose(allocator);
      scene->_islandUnion.Dispose(allocator);
      scene->_solverImpulses.Dispose(allocator);

      if (scene->_dynamicEntityRefToEntryIndex != null) {
        UnsafeHashMap.Free(allocator, scene->_dynamicEntityRefToEntryIndex);
        scene->_dynamicEntityRefToEntryIndex = null;
      }

      if (scene->_staticComponents != null) {
        allocator.Free(scene->_staticComponents);
        scene->_staticComponents = null;
      }

      allocator.Free(scene);
    }

    /// <summary>
    /// Makes <paramref name="map"/> the scene's current map, rebuilding the static entries when it
    /// changed: one entry per static collider of the map (the collider index is the entry index),
    /// with its transform, collider and material kept in the static components, its end points in
    /// the buckets (sorted once here) and, for mesh and terrain colliders, its triangles in the
    /// scene mesh. The static entries come first, so a map change drops the broad-phase queries
    /// added in the same frame.
    /// </summary>
    internal unsafe void UpdateMap(FrameBase frame, AssetRef<Map> map) {
      if (map == CurrentMap && (map.Id.IsValid == false || _mapPhysicsData.IsValid)) {
        return;
      }

      var context   = frame.Context;
      var allocator = context.Allocator;

      if (_fallbackMaterialData.FrictionCombineFunction == 0) {
        _fallbackMaterialData = PhysicsMaterialData.GetDefaultPhysicsMaterialData();
      }

      var mapAsset  = map.Id.IsValid ? frame.FindAsset<Map>(map.Id) : null;
      var colliders = mapAsset?.StaticColliders3D ?? Array.Empty<MapStaticCollider3D>();

      ResetCurrentMap(frame, mapAsset != null ? map : default, colliders.Length);

      // buckets of the new layout
      var bucketCount = _mapPhysicsData.BucketCount;
      EnsureBucketsCapacity(context, bucketCount);
      var buckets = _buckets.GetBuffer();
      for (var b = 0; b < bucketCount; ++b) {
        buckets[b].EndPointData.ResetAndEnsureStaticEndPointsCapacity(allocator, Math.Max(2, colliders.Length * 2));
      }

      // static entries: they are the first entries, so everything else is dropped
      ResetAndEnsureStaticComponentsCapacity(allocator, Math.Max(1, colliders.Length));
      _entriesCount        = 0;
      _queriesCount        = 1;
      _queriesProcessed    = 1;
      HitCollectionsCount  = 0;
      _meshEntriesCount    = 0;

      for (var i = 0; i < colliders.Length; ++i) {
        ref var collider = ref colliders[i];
        var components = _staticComponents + i;
        *components = default;

        var rotation = FPQuaternion.IsZero(collider.Rotation) ? FPQuaternion.Identity : collider.Rotation;
        components->Transform.Position = collider.Position;
        components->Transform.Rotation = rotation;

        components->Collider.IsTrigger = collider.StaticData.IsTrigger;
        components->Collider.Layer     = collider.StaticData.Layer;
        components->Collider._material = collider.PhysicsMaterial;

        var isMesh = false;
        switch (collider.ShapeType) {
          case Shape3DType.Sphere:
            components->Collider.Shape = Shape3D.CreateSphere(collider.SphereRadius);
            break;
          case Shape3DType.Box:
            components->Collider.Shape = Shape3D.CreateBox(collider.BoxExtents);
            break;
          case Shape3DType.Capsule:
            components->Collider.Shape = Shape3D.CreateCapsule(collider.CapsuleRadius, collider.CapsuleExtent);
            break;
          case Shape3DType.Mesh:
          case Shape3DType.Terrain:
            components->Collider.Shape = Shape3D.CreateMesh(_meshEntriesCount++);
            isMesh = true;
            break;
          default:
            throw new InvalidOperationException($"Static collider {i} of map {map} has the unsupported shape type {collider.ShapeType}.");
        }

        components->Material = *GetMaterial((FrameThreadSafe)frame, context.Physics3D._scene3D, &components->Collider);

        var entry = GetNextEntry(allocator, out var index);
        Assert.Check(index == i, index, i);
        *entry = default;
        entry->Index                        = index;
        entry->StaticColliderIndex          = i;
        entry->Transform3D                  = &components->Transform;
        entry->Collider3D                   = &components->Collider;
        entry->Shape                        = &components->Collider.Shape;
        entry->Material                     = &components->Material;
        entry->UseSmoothSphereMeshCollision = collider.SmoothSphereMeshCollisions;

        NarrowData3D.InitFromTransform(&entry->Narrow, entry->Shape, collider.Position, rotation);

        if (isMesh) {
          continue;
        }

        Entry3D.ComputeAabb(entry, default);
        var index2 = index | Radix.EndPoint.STATIC_FLAG;
        if (collider.StaticData.IsTrigger) {
          index2 |= Radix.EndPoint.TRIGGER_FLAG;
        }
        InsertEndPoints(entry->AABB, index2, ref _mapPhysicsData, buckets, out var minBucket, out var maxBucket);
        entry->BucketStart     = minBucket;
        entry->BucketEnd       = maxBucket;
        entry->BucketIncrement = 1;
      }

      _staticComponentsCount = colliders.Length;
      Assert.Check(_entriesCount == _staticComponentsCount);

      // the static end points never move: they are sorted once
      if (_tlsCount > 0) {
        var tls = _tls;
        for (var b = 0; b < bucketCount; ++b) {
          var endPoints = buckets[b].EndPointData.GetStaticEndPoints(out var count);
          if (count > 1) {
            tls->EnsureTempEndPointsCapacity(allocator, count);
            Radix.SortEndPoints(endPoints, tls->EndPointsSortTemp, count, tls->RadixPref, tls->RadixCount);
          }
        }
      }

      // the scene mesh holds the triangles of the mesh and terrain colliders
      var mesh = context.Physics3D._sceneMesh;
      if (mapAsset != null) {
        mesh.InitializeFromMap(frame, mapAsset);
      } else {
        mesh.ResetCurrentMap();
      }

      for (var t = 0; t < _tlsCount; ++t) {
        var tls = _tls + t;
        tls->TrianglesMailboxes.EnsureCapacity(allocator, Math.Max(1, mesh.TriangleCount));
        tls->TrianglesMailboxes.Count = Math.Max(1, mesh.TriangleCount);
      }
    }

    /// <summary>
    /// Grows the bucket array to hold <paramref name="bucketCount"/> buckets of the map.
    /// </summary>
    private unsafe void EnsureBucketsCapacity(FrameContext context, int bucketCount) {
      var oldCapacity = _buckets.Capacity;
      if (oldCapacity >= bucketCount) {
        return;
      }

      var config    = context._physicsConfig;
      var allocator = context.Allocator;
      var buckets   = _buckets.EnsureCapacity(allocator, bucketCount);
      for (var b = oldCapacity; b < _buckets.Capacity; ++b) {
        AllocateBroadphaseBucket(buckets + b, allocator, b,
          Math.Max(config.DefaultEntriesCapacity, MIN_ENTRY_CAPACITY),
          Math.Max(config.DefaultQueriesCapacity, MIN_QUERY_CAPACITY),
          Math.Max(config.DefaultQueryItemsCapacity, MIN_QUERY_ITEM_CAPACITY),
          Math.Max(config.DefaultManifoldsCapacity, MIN_MANIFOLD_CAPACITY));
      }
    }

    // ---------------------------------------------------------------------------------------------
    // Entries

    /// <summary>
    /// Creates the dynamic entries of the step: one per entity with a Transform3D and an enabled
    /// PhysicsCollider3D (plus one per leaf shape of a compound collider), after the static and the
    /// query entries.
    /// </summary>
    private static unsafe void CreateEntries(FrameThreadSafe frame, Scene3D* scene) {
      var f         = (FrameBase)frame;
      var allocator = frame.Context.Allocator;

      Assert.Check(scene->_entriesCount >= scene->_staticComponentsCount);

      var filter = f.Filter<Transform3D, PhysicsCollider3D>();
      while (filter.NextUnsafe(out var entity, out var transform, out var collider)) {
        if (collider->Enabled == false) {
          continue;
        }

        var type = collider->Shape._type;
        if (type != Shape3DType.Sphere && type != Shape3DType.Box && type != Shape3DType.Capsule && type != Shape3DType.Compound) {
          // meshes and terrains are static colliders of the map only
          continue;
        }

        if (type == Shape3DType.Compound && collider->Shape.Compound._count == 0) {
          continue;
        }

        var entry = scene->GetNextEntry(allocator, out var index);
        *entry = default;
        entry->Index               = index;
        entry->Ref                 = entity;
        entry->StaticColliderIndex = -1;
        entry->CompoundRootIndex   = -1;
        entry->Transform3D         = transform;
        entry->Collider3D          = collider;
        entry->Shape               = &collider->Shape;
        entry->Material            = GetMaterial(frame, scene, collider);

        SetEntityComponents(frame, scene, entry);

        if (type == Shape3DType.Compound) {
          CreateCompoundEntries(frame, scene, index, &collider->Shape);
        }
      }
    }

    /// <summary>
    /// Reads the body, callbacks and joints of the entry's entity and sets the entry flags that
    /// come from them.
    /// </summary>
    private static unsafe void SetEntityComponents(FrameThreadSafe frame, Scene3D* scene, Entry3D* entry) {
      var entity = entry->Ref;

      entry->Body3D         = null;
      entry->HasDynamicBody = false;
      if (frame.TryGetPointer<PhysicsBody3D>(entity, out var body)) {
        entry->Body3D         = body;
        entry->HasDynamicBody = body->Enabled && body->IsKinematic == false && body->_massInverseRawInt > 0;
      }

      entry->Callbacks                  = null;
      entry->HasDynamicTriggerCallbacks = false;
      entry->HasStaticTriggerCallbacks  = false;
      if (frame.TryGetPointer<PhysicsCallbacks3D>(entity, out var callbacks)) {
        entry->Callbacks                  = callbacks;
        entry->HasDynamicTriggerCallbacks = (callbacks->Flags & DynamicTriggerCallbacks) != 0;
        entry->HasStaticTriggerCallbacks  = (callbacks->Flags & StaticTriggerCallbacks) != 0;
      }

      entry->Joints = null;
      if (scene->CachedSettings.UseJoints && frame.TryGetPointer<PhysicsJoints3D>(entity, out var joints)) {
        entry->Joints = joints;
      }
    }

    private static unsafe PhysicsMaterialData* GetMaterial(FrameThreadSafe frame, Scene3D* scene, PhysicsCollider3D* collider) {
      var id = collider->_material.Id;
      if (id.IsValid == false) {
        id = frame.Context.PhysicsConfig.DefaultPhysicsMaterial.Id;
      }

      if (id.IsValid) {
        var material = frame.FindAsset<PhysicsMaterial>(id);
        if (material != null && material.MaterialData != null) {
          return material.MaterialData;
        }
      }

      return &scene->_fallbackMaterialData;
    }

    /// <summary>
    /// Resolves the compound roots of the dynamic entries (the entry array may have moved while it
    /// grew) and maps each entity to its (root) entry for the joints.
    /// </summary>
    private static unsafe void Task_CreateEntriesMapping(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene     = (Scene3D*)arg;
      var allocator = frame.Context.Allocator;
      var entries   = scene->DynamicEntries;
      var dynamics  = scene->DynamicEntriesCount;

      var map = scene->_dynamicEntityRefToEntryIndex;
      if (map != null) {
        UnsafeHashMap.Clear(map);
      }

      for (var i = 0; i < dynamics; ++i) {
        var entry = entries + i;
        entry->Init(scene);

        if (map != null && entry->HasCompoundRoot == false) {
          UnsafeHashMap.TryAdd<EntityRef, int>(allocator, map, entry->Ref, entry->Index);
        }
      }
    }

    /// <summary>
    /// Applies gravity, forces, torques and the angular impulses of the step to the velocities of
    /// the awake simulated bodies; the forces are cleared afterwards. Threads claim slices of the
    /// dynamic entries.
    /// </summary>
    private static unsafe void Task_IntegrateForcesFirstHalf(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var settings = &scene->CachedSettings;
      var dt       = scene->_deltaTime;
      var gravity  = settings->Gravity;
      var entries  = scene->DynamicEntries;

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerForcesFirstHalf, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var entry = entries + i;
          if (entry->HasDynamicBody == false || entry->HasCompoundRoot) {
            continue;
          }

          var body = entry->Body3D;
          Entry3D.CalculateWorldBodySettings(entry, entry->Transform3D->Rotation);

          if (body->Status != PhysicsBodyStatus.Active) {
            continue;
          }

          entry->ShouldIntegrateVelocity = true;

          // linear: gravity (scaled per body) and force / mass
          var acceleration = gravity * body->GravityScale + body->Force * body->MassInverse;
          body->Velocity += acceleration * dt;

          // angular: torque over the step plus the angular impulses added since the last step
          if (settings->UseAngularVelocity) {
            var angular = body->Torque * dt + (FPVector3)body->_angularImpulse;
            if (angular != FPVector3.Zero) {
              body->AngularVelocity += FreezeRotation(body, MultiplyInertia(ref entry->WorldInertiaTensorInverse, angular));
            }
          }

          body->ClearForce();
          body->ClearTorque();
        }
      }
    }

    /// <summary>
    /// Prepares the dynamic entries for the broad phase: narrow data, world inertia, CCD state and
    /// AABB, and inserts their end points into the buckets they cover. Threads claim slices of the
    /// dynamic entries; the end points are inserted atomically.
    /// </summary>
    private static unsafe void Task_BroadPhaseEntryPreStep(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var settings = &scene->CachedSettings;
      var dt       = scene->_deltaTime;
      var entries  = scene->DynamicEntries;
      var buckets  = scene->_buckets.GetBuffer();
      var allowCcd = settings->CCDSettings.AllowCCD;

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerEntryPreBuckets, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var entry     = entries + i;
          var transform = entry->Transform3D;

          // a body uses CCD this step when it moves fast enough (a compound's leaves follow their
          // root)
          entry->UsesCcd = false;
          entry->FirstTimeOfImpact = dt;
          if (allowCcd && entry->HasDynamicBody) {
            var body = entry->Body3D;
            if (body->UseContinuousCollisionDetection && body->Status == PhysicsBodyStatus.Active &&
                (body->Velocity.SqrMagnitude > settings->CCDSettings._linearVelocityThresholdSqr || body->AngularVelocity.SqrMagnitude > settings->CCDSettings._angularVelocityThresholdSqr)) {
              entry->UsesCcd = true;
            }
          }

          if (entry->Shape->_type == Shape3DType.Compound) {
            // the root of a compound only carries the body; its leaves are in the broad phase
            continue;
          }

          NarrowData3D.InitFromTransform(&entry->Narrow, entry->Shape, transform->Position, transform->Rotation);

          if (entry->HasDynamicBody) {
            Entry3D.CalculateWorldBodySettings(entry, transform->Rotation);
          }

          Entry3D.ComputeAabb(entry, entry->UseCCD ? dt : default(FP));

          var index = entry->Index;
          if (entry->Collider3D->IsTrigger) {
            index |= Radix.EndPoint.TRIGGER_FLAG;
          }
          if (entry->HasDynamicBody == false) {
            index |= Radix.EndPoint.KINEMATIC_FLAG;
          }

          InsertEndPoints(entry->AABB, index, ref scene->_mapPhysicsData, buckets, out var minBucket, out var maxBucket);
          entry->BucketStart     = minBucket;
          entry->BucketEnd       = maxBucket;
          entry->BucketIncrement = 1;
        }
      }
    }
  }
}
