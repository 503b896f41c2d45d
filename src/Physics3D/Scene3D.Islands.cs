namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Task;
  using static PhysicsCommon;

  // The 3D step between the callbacks and the solver: entries refreshed after user callbacks,
  // joints cached, islands built (waking the sleeping bodies an awake body touches), the solver
  // manifolds and constraints laid out, and continuous collision detection.
  //
  // An island holds the root entries of simulated bodies (a compound's leaves belong to their
  // root) connected by contacts or joints, its collision manifolds (the regular ones and the mesh
  // manifolds, whose triangle manifolds are solved one by one) and its joint constraints. An island
  // whose bodies all sleep is ignored by the solver.
  internal partial struct Scene3D {

    /// <summary>
    /// After user callbacks ran, the component pointers of the dynamic entries are read again and
    /// entries whose entity or collider is gone are ignored.
    /// </summary>
    private static unsafe void Task_PostCallbacksUpdateEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene = (Scene3D*)arg;
      if (scene->_callbacksWereCalled == false) {
        return;
      }

      var entries  = scene->DynamicEntries;
      var dynamics = scene->DynamicEntriesCount;
      for (var i = 0; i < dynamics; ++i) {
        var entry = entries + i;
        var ref_  = entry->Ref;

        if (frame.Exists(ref_) == false ||
            frame.TryGetPointer<Transform3D>(ref_, out var transform) == false ||
            frame.TryGetPointer<PhysicsCollider3D>(ref_, out var collider) == false ||
            collider->Enabled == false) {
          entry->Ignore         = true;
          entry->HasDynamicBody = false;
          continue;
        }

        entry->Transform3D = transform;
        entry->Collider3D  = collider;
        if (entry->HasCompoundRoot == false) {
          entry->Shape = &collider->Shape;
        }

        SetEntityComponents(frame, scene, entry);
      }
    }

    /// <summary>
    /// Caches one joint constraint per enabled joint of the dynamic entries whose bodies can be
    /// moved (the joint's entity, its connected entity or both). A joint whose connected entity
    /// has no collider in the step is skipped.
    /// </summary>
    private static unsafe void Task_JointsCacheEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene     = (Scene3D*)arg;
      var f         = (FrameBase)frame;
      var allocator = frame.Context.Allocator;

      scene->_jointConstraintData.Reset();

      var entries  = scene->DynamicEntries;
      var dynamics = scene->DynamicEntriesCount;
      for (var i = 0; i < dynamics; ++i) {
        var entry = entries + i;
        if (entry->Joints == null || entry->HasCompoundRoot || entry->Ignore) {
          continue;
        }

        if (entry->Joints->TryGetJoints(f, out var joints, out var jointsCount) == false) {
          continue;
        }

        for (var j = 0; j < jointsCount; ++j) {
          var joint = joints + j;
          if (joint->Enabled == false || joint->Type == JointType3D.None) {
            continue;
          }

          Entry3D* connected = null;
          if (joint->ConnectedEntity != default(EntityRef)) {
            if (scene->TryGetDynamicEntry(joint->ConnectedEntity, out connected) == false || connected->Ignore) {
              continue;
            }
          }

          var dynamicA = entry->HasDynamicBody;
          var dynamicB = connected != null && connected->HasDynamicBody;
          if (dynamicA == false && dynamicB == false) {
            continue;
          }

          var cst = scene->_jointConstraintData.GetNextEntry(allocator, out _);
          *cst = default;
          cst->HasDynamicBodyA = dynamicA;
          cst->HasDynamicBodyB = dynamicB;

          cst->JointCst.Type         = joint->Type;
          cst->JointCst.EntryAAdr    = (long)entry;
          cst->JointCst.EntryBAdr    = (long)connected;
          cst->JointCst.JointAdr     = (long)joint;
          cst->JointCst.LocalAnchorA = joint->Anchor;
          cst->JointCst.LocalAnchorB = joint->ConnectedAnchor;
        }
      }
    }

    /// <summary>
    /// The island node of an entry: the index of its root among the dynamic entries, or -1 when
    /// the entry is no simulated body.
    /// </summary>
    private static unsafe int GetIslandNode(Entry3D* entry, int dynamicStart) {
      if (entry == null) {
        return -1;
      }

      if (entry->HasCompoundRoot) {
        entry = entry->CompoundRoot;
      }

      if (entry->IsDynamic == false || entry->HasDynamicBody == false || entry->Ignore) {
        return -1;
      }

      return entry->Index - dynamicStart;
    }

    /// <summary>
    /// Builds the islands of the step from the solver manifolds and the joints, wakes the sleeping
    /// bodies of islands that have an awake body (or a moving kinematic that wakes them), ignores
    /// the islands that sleep and lists the entries the solver moves.
    /// </summary>
    private static unsafe void Task_BuildIslands(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene        = (Scene3D*)arg;
      var allocator    = frame.Context.Allocator;
      var entries      = scene->DynamicEntries;
      var dynamics     = scene->DynamicEntriesCount;
      var dynamicStart = scene->_entriesCount - dynamics;
      var buckets      = scene->_buckets.GetBuffer();
      var bucketCount  = scene->_mapPhysicsData.BucketCount;

      scene->_islands.Reset();
      scene->_solverEntries.Reset();

      if (scene->_islandUnion.IsInitialized() == false) {
        scene->_islandUnion = new UnsafeBuffer<int>(allocator, Math.Max(1, dynamics * 3));
      }
      var parents = scene->_islandUnion.EnsureCapacity(allocator, Math.Max(1, dynamics * 3));
      var islandOf = parents + dynamics;
      var wake     = islandOf + dynamics;

      for (var i = 0; i < dynamics; ++i) {
        var entry = entries + i;
        parents[i]  = GetIslandNode(entry, dynamicStart) == i ? i : -1;
        islandOf[i] = -1;
        wake[i]     = 0;
        entry->Island = null;
        entry->SolverImpulsesAdr = 0;
      }

      // contacts
      for (var b = 0; b < bucketCount; ++b) {
        var bucket    = buckets + b;
        var manifolds = bucket->SolverManifolds;
        var mCount    = bucket->SolverManifoldsBuffer.Count;
        for (var i = 0; i < mCount; ++i) {
          var m = manifolds[i];
          if (m->Ignore) {
            continue;
          }

          var entryA = m->GetEntryA(scene);
          var entryB = m->GetEntryB(scene);
          var nodeA  = GetIslandNode(entryA, dynamicStart);
          var nodeB  = GetIslandNode(entryB, dynamicStart);
          UniteIslandNodes(parents, nodeA, nodeB);

          if (nodeA >= 0 && nodeB < 0 && KinematicWakes(entryA, entryB)) {
            wake[nodeA] = 1;
          } else if (nodeB >= 0 && nodeA < 0 && KinematicWakes(entryB, entryA)) {
            wake[nodeB] = 1;
          }
        }
      }

      // joints
      var joints      = scene->_jointConstraintData.GetBuffer();
      var jointsCount = scene->_jointConstraintData.Count;
      for (var i = 0; i < jointsCount; ++i) {
        var cst = joints + i;
        UniteIslandNodes(parents, GetIslandNode((Entry3D*)cst->JointCst.EntryAAdr, dynamicStart), GetIslandNode((Entry3D*)cst->JointCst.EntryBAdr, dynamicStart));
      }

      // one island per set, in entry order
      var islandsCount = 0;
      for (var i = 0; i < dynamics; ++i) {
        if (parents[i] < 0) {
          continue;
        }

        var root = FindIslandRoot(parents, i);
        if (islandOf[root] < 0) {
          islandOf[root] = islandsCount++;
          GetNextIsland(allocator, &scene->_islands);
        }
        islandOf[i] = islandOf[root];
      }

      var islands = scene->_islands.GetBuffer();
      for (var i = 0; i < dynamics; ++i) {
        if (islandOf[i] < 0) {
          continue;
        }

        var entry  = entries + i;
        var island = islands + islandOf[i];
        island->Entries.Add(allocator, entry);
        entry->Island = island;
      }

      // an island with an awake body wakes up as a whole; otherwise it sleeps and is not solved
      var solverEntriesCount = 0;
      for (var k = 0; k < islandsCount; ++k) {
        var island  = islands + k;
        var members = island->Entries.GetBuffer(out var membersCount);

        var awake = false;
        for (var i = 0; i < membersCount && awake == false; ++i) {
          var entry = members[i];
          awake = entry->Body3D->Status == PhysicsBodyStatus.Active || wake[entry->Index - dynamicStart] != 0;
        }

        if (awake == false) {
          island->Ignore = true;
          continue;
        }

        for (var i = 0; i < membersCount; ++i) {
          var entry = members[i];
          entry->Body3D->WakeUpInternal();
          entry->ShouldIntegrateVelocity = true;
        }

        solverEntriesCount += membersCount;
      }

      // the manifolds of each island, bucket by bucket: regular ones, then the mesh ones
      for (var b = 0; b < bucketCount; ++b) {
        var bucket    = buckets + b;
        var manifolds = bucket->SolverManifolds;
        var mCount    = bucket->SolverManifoldsBuffer.Count;
        for (var i = 0; i < mCount; ++i) {
          var m = manifolds[i];
          if (m->Ignore || m->TriIndex != 0) {
            continue;
          }

          AddManifoldToIsland(scene, m, islands, islandOf, dynamicStart, allocator);
        }

        var meshManifolds = bucket->MeshCollisionManifolds;
        var meshCount     = bucket->MeshCollisionManifoldsBuffer.Count;
        for (var i = 1; i < meshCount; ++i) {
          var m = meshManifolds + i;
          if (m->Ignore || m->NextInMesh == 0) {
            continue;
          }

          AddManifoldToIsland(scene, m, islands, islandOf, dynamicStart, allocator);
        }
      }

      // the entries the solver moves, each with its impulse accumulator
      if (scene->_solverImpulses.IsInitialized() == false) {
        scene->_solverImpulses = new UnsafeBuffer<EntrySolverImpulses>(allocator, Math.Max(1, solverEntriesCount));
      }
      var impulses = scene->_solverImpulses.EnsureCapacity(allocator, Math.Max(1, solverEntriesCount));
      Native.Utils.Clear(impulses, sizeof(EntrySolverImpulses) * Math.Max(1, solverEntriesCount));
      scene->_solverEntries.EnsureCapacity(allocator, Math.Max(1, solverEntriesCount));

      var solverIndex = 0;
      for (var k = 0; k < islandsCount; ++k) {
        var island = islands + k;
        if (island->Ignore) {
          continue;
        }

        var members = island->Entries.GetBuffer(out var membersCount);
        for (var i = 0; i < membersCount; ++i) {
          var entry = members[i];
          entry->SolverImpulsesAdr = (long)(impulses + solverIndex++);
          scene->_solverEntries.AddUnchecked(entry);
        }
      }
    }

    private static unsafe void AddManifoldToIsland(Scene3D* scene, CollisionManifold3D* m, Island3D* islands, int* islandOf, int dynamicStart, Photon.Deterministic.Native.Allocator allocator) {
      var nodeA = GetIslandNode(m->GetEntryA(scene), dynamicStart);
      var nodeB = GetIslandNode(m->GetEntryB(scene), dynamicStart);
      var node  = nodeA >= 0 ? nodeA : nodeB;
      if (node < 0 || islandOf[node] < 0) {
        return;
      }

      islands[islandOf[node]].CollisionManifolds.Add(allocator, m);
    }

    /// <summary>
    /// Adds the joint constraints to the islands of their bodies.
    /// </summary>
    private static unsafe void Task_BuildJointIslands(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var joints      = scene->_jointConstraintData.GetBuffer();
      var jointsCount = scene->_jointConstraintData.Count;

      for (var i = 0; i < jointsCount; ++i) {
        var cst    = joints + i;
        var entryA = (Entry3D*)cst->JointCst.EntryAAdr;
        var entryB = (Entry3D*)cst->JointCst.EntryBAdr;

        var island = entryA->HasDynamicBody ? entryA->Island : null;
        if (island == null && entryB != null && entryB->HasDynamicBody) {
          island = entryB->Island;
        }

        if (island == null) {
          cst->IgnoreVelocitySolver = true;
          cst->IgnorePositionSolver = true;
          continue;
        }

        island->AddJointConstraint(cst);
      }
    }

    /// <summary>
    /// Lays out the manifolds the solver works on (the regular manifolds and the triangle manifolds
    /// of the mesh manifolds of the awake islands) and their constraints: one per contact point,
    /// plus one for the average contact point of a multi-point manifold with the Gauss-Seidel
    /// solver.
    /// </summary>
    private static unsafe void Task_CollisionSolverCacheManifolds(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var allocator   = frame.Context.Allocator;
      var buckets     = scene->_buckets.GetBuffer();
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var legacy      = scene->CachedSettings.SolverType == ConstraintsSolverType.LegacyGaussSeidel;

      // mesh manifolds outside the solved islands are left alone by the mesh aggregation
      for (var b = 0; b < bucketCount; ++b) {
        var bucket = buckets + b;
        for (var i = 1; i < bucket->MeshCollisionManifoldsBuffer.Count; ++i) {
          bucket->MeshCollisionManifolds[i].Solved = true;
        }
      }

      scene->_collisionSolverManifolds.Reset();
      scene->_collisionSolverData.Reset();

      var islands      = scene->_islands.GetBuffer();
      var islandsCount = scene->_islands.Count;

      // sizes first, so no buffer moves once constraints are handed out
      int manifoldsCount = 0, constraintsCount = 0;
      for (var k = 0; k < islandsCount; ++k) {
        if (islands[k].Ignore) {
          continue;
        }

        var manifolds = islands[k].CollisionManifolds.GetBuffer(out var mCount);
        for (var i = 0; i < mCount; ++i) {
          var m = manifolds[i];
          if (IsMeshManifold(scene, m)) {
            var triManifolds = buckets[m->BucketIndex].TriangleCollisionManifolds;
            for (var next = m->NextInMesh; next != 0; next = triManifolds[next].NextInMesh) {
              manifoldsCount   += 1;
              constraintsCount += GetConstraintsCount(triManifolds + next, legacy);
            }
          } else {
            manifoldsCount   += 1;
            constraintsCount += GetConstraintsCount(m, legacy);
          }
        }
      }

      scene->_collisionSolverManifolds.EnsureCapacity(allocator, Math.Max(1, manifoldsCount));
      scene->_collisionSolverData.EnsureCapacity(allocator, Math.Max(1, constraintsCount));
      scene->_collisionSolverData.Count = constraintsCount;
      scene->_collisionSolverData.Clear(true);

      var constraintIndex = 0;
      for (var k = 0; k < islandsCount; ++k) {
        if (islands[k].Ignore) {
          continue;
        }

        var manifolds = islands[k].CollisionManifolds.GetBuffer(out var mCount);
        for (var i = 0; i < mCount; ++i) {
          var m = manifolds[i];
          m->Solved = false;

          if (IsMeshManifold(scene, m)) {
            var triManifolds = buckets[m->BucketIndex].TriangleCollisionManifolds;
            for (var next = m->NextInMesh; next != 0; next = triManifolds[next].NextInMesh) {
              var tri = triManifolds + next;
              tri->Solved              = false;
              tri->ConstraintDataIndex = constraintIndex;
              m->ConstraintDataIndex   = constraintIndex;
              constraintIndex         += GetConstraintsCount(tri, legacy);
              scene->_collisionSolverManifolds.AddUnchecked(tri);
            }
          } else {
            m->ConstraintDataIndex = constraintIndex;
            constraintIndex       += GetConstraintsCount(m, legacy);
            scene->_collisionSolverManifolds.AddUnchecked(m);
          }
        }
      }

      Assert.Check(constraintIndex == constraintsCount);
    }

    private static unsafe bool IsMeshManifold(Scene3D* scene, CollisionManifold3D* m) {
      return m->TriIndex == 0 && m->GetEntryB(scene)->Shape->_type == Shape3DType.Mesh;
    }

    private static unsafe int GetConstraintsCount(CollisionManifold3D* m, bool legacy) {
      var contacts = m->ContactPointsCount;
      return legacy && contacts > 1 ? contacts + 1 : contacts;
    }

    // ---------------------------------------------------------------------------------------------
    // Continuous collision detection

    /// <summary>
    /// Lists the manifolds of the step that use CCD (collisions, mesh collisions and triggers),
    /// ordered by their time of impact; equal times keep the bucket order.
    /// </summary>
    private static unsafe void Task_SortCcdManifolds(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene = (Scene3D*)arg;
      if (scene->CachedSettings.CCDSettings.AllowCCD == false) {
        return;
      }

      var allocator = frame.Context.Allocator;
      if (scene->_ccdManifolds.IsInitialized() == false) {
        scene->_ccdManifolds = new UnsafePointerBuffer<ManifoldData3D>(allocator, MIN_MANIFOLD_CAPACITY);
      }
      scene->_ccdManifolds.Reset();

      var buckets     = scene->_buckets.GetBuffer();
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      for (var b = 0; b < bucketCount; ++b) {
        var bucket = buckets + b;

        for (var i = 1; i < bucket->CollisionManifoldsBuffer.Count; ++i) {
          var m = bucket->CollisionManifolds + i;
          if (m->Ignore == false && m->UsesCcd) {
            scene->_ccdManifolds.Add(allocator, (ManifoldData3D*)m);
          }
        }

        for (var i = 1; i < bucket->MeshCollisionManifoldsBuffer.Count; ++i) {
          var m = bucket->MeshCollisionManifolds + i;
          if (m->Ignore == false && m->UsesCcd && m->NextInMesh != 0) {
            scene->_ccdManifolds.Add(allocator, (ManifoldData3D*)m);
          }
        }

        for (var i = 1; i < bucket->TriggerManifoldsBuffer.Count; ++i) {
          var m = bucket->TriggerManifolds + i;
          if (m->Ignore == false && m->UsesCcd) {
            scene->_ccdManifolds.Add(allocator, m);
          }
        }
      }

      // stable insertion sort on the time of impact
      var list = scene->_ccdManifolds.GetBuffer(out var listCount);
      for (var i = 1; i < listCount; ++i) {
        var item = list[i];
        var j    = i - 1;
        while (j >= 0 && list[j]->TimeOfImpact.RawValue > item->TimeOfImpact.RawValue) {
          list[j + 1] = list[j];
          --j;
        }
        list[j + 1] = item;
      }
    }

    /// <summary>
    /// Sends the callbacks of the CCD manifolds in time of impact order (the regular callbacks
    /// skip them) and records, per body, the first time of impact of its collisions.
    /// </summary>
    private static unsafe void Task_CcdCallbacks(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene = (Scene3D*)arg;
      if (scene->CachedSettings.CCDSettings.AllowCCD == false || scene->_ccdManifolds.IsInitialized() == false) {
        return;
      }

      Assert.Check(frame.Thread == 0);

      var f               = (FrameBase)frame;
      var callbacks       = frame.Context.Physics3D._callbacks;
      var callbacksCmpIdx = ComponentTypeId<PhysicsCallbacks3D>.Id;
      var minComponentSet = scene->_minComponentSet;
      var mesh            = frame.Context.Physics3D._sceneMesh;
      var map             = frame.FindAsset<Map>(scene->CurrentMap.Id);
      var buckets         = scene->_buckets.GetBuffer();

      var list = scene->_ccdManifolds.GetBuffer(out var listCount);
      for (var i = 0; i < listCount; ++i) {
        var m      = list[i];
        var entryA = m->GetEntryA(scene);
        var entryB = m->GetEntryB(scene);

        if (m->Ignore) {
          continue;
        }

        if (m->IsTrigger) {
          if (scene->_callbacksWereCalled && CheckIgnoreTriggerManifold(frame, f, minComponentSet, callbacksCmpIdx, m, entryA, entryB)) {
            continue;
          }

          if (callbacks != null) {
            if (m->IsDynamic) {
              HandleDynamicTrigger(f, callbacks, m, entryA, entryB, ref scene->_callbacksWereCalled);
            } else {
              HandleStaticTrigger(f, callbacks, map, m, entryA, entryB, ref scene->_callbacksWereCalled);
            }
          }
          continue;
        }

        var manifold = (CollisionManifold3D*)m;
        var isMesh   = entryB->Shape->_type == Shape3DType.Mesh;

        if (scene->_callbacksWereCalled) {
          var ignore = isMesh
            ? CheckIgnoreMeshCollisionManifold(frame, f, minComponentSet, callbacksCmpIdx, m, entryA)
            : CheckIgnoreCollisionManifold(frame, f, minComponentSet, callbacksCmpIdx, m, entryA, entryB);
          if (ignore) {
            continue;
          }
        }

        if (callbacks != null) {
          if (isMesh) {
            HandleMeshCollision(f, callbacks, map, mesh, manifold, entryA, entryB, buckets[m->BucketIndex].TriangleCollisionManifolds, ref scene->_callbacksWereCalled);
          } else if (m->IsDynamic) {
            HandleDynamicCollision(f, callbacks, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
          } else {
            HandleStaticCollision(f, callbacks, map, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
          }
        }

        if (m->Ignore) {
          continue;
        }

        SetFirstTimeOfImpact(entryA, m->TimeOfImpact);
        SetFirstTimeOfImpact(entryB, m->TimeOfImpact);
      }
    }

    private static unsafe void SetFirstTimeOfImpact(Entry3D* entry, FP timeOfImpact) {
      if (entry->HasCompoundRoot) {
        entry = entry->CompoundRoot;
      }

      if (entry->UseCCD && entry->HasDynamicBody && timeOfImpact.RawValue < entry->_firstTimeOfImpact.RawValue) {
        entry->_firstTimeOfImpact = timeOfImpact;
      }
    }

    /// <summary>
    /// Moves the CCD bodies that hit something during the step to their first time of impact, so
    /// the solver handles the contact where it happens; the rest of the step is integrated later.
    /// </summary>
    private static unsafe void Task_IntegrateFirstTOI(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene   = (Scene3D*)arg;
      var dt      = scene->_deltaTime;
      var entries = scene->DynamicEntries;

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerIntegrateFirstToi, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var entry = entries + i;
          if (entry->HasCompoundRoot || entry->UseCCD == false || entry->HasDynamicBody == false) {
            continue;
          }

          var toi = entry->_firstTimeOfImpact;
          if (toi.RawValue >= dt.RawValue || entry->Body3D->Status != PhysicsBodyStatus.Active) {
            continue;
          }

          var body      = entry->Body3D;
          var transform = entry->Transform3D;
          transform->Position += body->Velocity * toi;
        }
      }
    }

    /// <summary>
    /// The time the velocity of the entry is integrated over in this step: a CCD body already
    /// moved to its first time of impact integrates the rest of the step.
    /// </summary>
    private static unsafe FP GetRemainingDeltaTime(Entry3D* entry, FP dt) {
      if (entry->UseCCD && entry->_firstTimeOfImpact.RawValue < dt.RawValue) {
        return dt - entry->_firstTimeOfImpact;
      }

      return dt;
    }
  }
}
