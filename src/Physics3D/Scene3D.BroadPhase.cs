/*
 * Runs the broad phase for each spatial bucket and turns overlapping AABBs into collision,
 * trigger, mesh and query manifolds stored in that bucket. Threads claim buckets through an atomic
 * counter. In each bucket the non-static end points are radix sorted, merged in value order with
 * the bucket's static end points, and swept once. Per-thread active lists, one per body category
 * and one per query category, are cleared at the start of each bucket. When an entry starts, it is
 * paired against the lists it may interact with, linked to active queries, and may collect scene
 * mesh triangles; when it ends, it leaves its list. The bucket's EntryMeshManifolds slots must be
 * all zero between entries, and CollectMeshTriangles restores this before it returns.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Threading;
  using Photon.Deterministic;
  using static PhysicsCommon;

  // The broad phase of the 3D step (see Scene3D.Step.cs for the end point flags and the lists).
  internal partial struct Scene3D {

    /// <summary>
    /// The low 16 bits of an end point's Index hold the entry or query index and the higher bits
    /// hold the flags, so an index can be at most 65535.
    /// </summary>
    private const int END_POINT_INDEX_MASK = 0xFFFF;

    /// <summary>
    /// Sweeps the buckets: threads claim buckets one at a time through
    /// _bucketsProcessedBroadPhase and each bucket is swept by one thread, so a bucket's manifolds
    /// and query items are written by that thread only, in end point order.
    /// </summary>
    private static unsafe void Task_BroadPhase(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var tls         = scene->GetTLS(frame.Thread);
      // The static collider state is resolved once per task and shared by every bucket this thread
      // sweeps.
      var state       = GetStaticCollidersState(frame);

      var allocator = frame.Context.Allocator;
      // Capacity follows the scene's entry count, with Math.Max keeping the request at least 1
      // when the scene has no entries.
      tls->Static.ResetAndEnsureCapacity(allocator, Math.Max(1, scene->_entriesCount));
      tls->StaticTrigger.ResetAndEnsureCapacity(allocator, Math.Max(1, scene->_entriesCount));

      for (;;) {
        // Interlocked.Increment returns the new value, so subtracting 1 gives the claimed index:
        // the first caller gets 0. Once the counter reaches bucketCount every thread leaves. This
        // method only increments the counter.
        var bucketIndex = Interlocked.Increment(ref scene->_bucketsProcessedBroadPhase) - 1;
        if (bucketIndex >= bucketCount) {
          break;
        }

        scene->SweepBucket(frame, tls, bucketIndex, &state);
      }
    }

    private unsafe void SweepBucket(FrameThreadSafe frame, Tls* tls, int bucketIndex, StaticCollidersState.Resolved* staticState) {
      var allocator = frame.Context.Allocator;
      var buckets   = _buckets.GetBuffer();
      var bucket    = buckets + bucketIndex;

      var endPoints = bucket->EndPointData.GetEndPoints(out var endPointsCount);
      if (endPointsCount == 0) {
        // static colliders never pair among themselves
        return;
      }

      // A single end point is already in order, so sorting only runs for two or more, using the
      // thread's temp buffer grown to the count. The static end points are not sorted here, and
      // the merge below takes them in stored order.
      if (endPointsCount > 1) {
        tls->EnsureTempEndPointsCapacity(allocator, endPointsCount);
        Radix.SortEndPoints(endPoints, tls->EndPointsSortTemp, endPointsCount, tls->RadixPref, tls->RadixCount);
      }

      var staticEndPoints = bucket->EndPointData.GetStaticEndPoints(out var staticEndPointsCount);

      // All lists start empty in every bucket, because an entry that spans several buckets is
      // swept again in each of them.
      tls->Dynamic.ResetCount();
      tls->Kinematic.ResetCount();
      tls->KinematicTrigger.ResetCount();
      tls->Static.ResetCount();
      tls->StaticTrigger.ResetCount();
      tls->QueryDynamic.ResetCount();
      tls->QueryKinematic.ResetCount();
      tls->QueryKinematicTrigger.ResetCount();
      tls->QueryStatic.ResetCount();
      tls->QueryStaticTrigger.ResetCount();

      // queryHeads is this bucket's row of _queriesCount list heads in a flat array. For example,
      // bucket 2 with 5 queries starts at element 10.
      var queryHeads = _queriesPerBucketManifolds + bucketIndex * _queriesCount;

      // The loop stops once the non-static end points run out. Static end points left over are
      // skipped: every non-static entry and query has ended by then, so they would find no
      // partner.
      int d = 0, s = 0;
      while (d < endPointsCount) {
        Radix.EndPoint ep;
        if (s < staticEndPointsCount && TakeStaticFirst(staticEndPoints + s, endPoints + d)) {
          ep = staticEndPoints[s++];
        } else {
          ep = endPoints[d++];
        }

        // For example, flags holding index 18 with MIN_FLAG set is the start end point of entry
        // 18.
        var flags    = ep.Index;
        var index    = flags & END_POINT_INDEX_MASK;
        var isStart  = (flags & Radix.EndPoint.MIN_FLAG) != 0;

        // Query end points only update the query lists and never enter an entry list.
        if ((flags & Radix.EndPoint.QUERY_FLAG) != 0) {
          SweepQuery(frame, tls, bucket, index, isStart, queryHeads + index, staticState);
          continue;
        }

        var entry = _entries + index;
        var list  = GetActiveList(tls, flags);

        // The check runs before the start/end branch, so a disabled static collider is neither
        // added to nor removed from its list.
        if ((flags & Radix.EndPoint.STATIC_FLAG) != 0 && staticState->IsStaticColliderEnabled(index) == false) {
          // a disabled static collider takes no part in the step
          continue;
        }

        // Pairs were already made at the start end point, so reaching the end only removes the
        // entry from its list.
        if (isStart == false) {
          list->Remove(index);
          continue;
        }

        // Pairing runs before the Add, so the entry never meets itself in its own list.
        PairStartingEntry(frame, tls, bucket, entry, flags, queryHeads, staticState);

        list->Add(GetActiveEntry(index, entry));
      }
    }

    /// <summary>
    /// Merge order of a static and a dynamic end point: by value, and at equal values start end
    /// points first, so touching AABBs pair.
    /// </summary>
    private static unsafe bool TakeStaticFirst(Radix.EndPoint* staticEndPoint, Radix.EndPoint* endPoint) {
      // values are stored offset to be non-negative, so they compare as plain ints
      if (staticEndPoint->Value != endPoint->Value) {
        // Different values simply order by value.
        return staticEndPoint->Value < endPoint->Value;
      }

      var staticStart = (staticEndPoint->Index & Radix.EndPoint.MIN_FLAG) != 0;
      var start       = (endPoint->Index & Radix.EndPoint.MIN_FLAG) != 0;
      // At equal values the static end point goes first only when it starts and the other ends.
      // For example, if a dynamic AABB ends at 100 and a static one starts at 100, the static
      // start is taken first and still finds the dynamic entry active. In every other tie the
      // non-static end point goes first.
      return staticStart && start == false;
    }

    private static unsafe ActiveEntryList* GetActiveList(Tls* tls, int flags) {
      // Any non-static trigger, whether its body is dynamic or kinematic, goes to
      // KinematicTrigger. Static entries are split only by the trigger flag.
      var trigger = (flags & Radix.EndPoint.TRIGGER_FLAG) != 0;
      if ((flags & Radix.EndPoint.STATIC_FLAG) != 0) {
        return trigger ? &tls->StaticTrigger : &tls->Static;
      }

      if (trigger) {
        return &tls->KinematicTrigger;
      }

      return (flags & Radix.EndPoint.KINEMATIC_FLAG) != 0 ? &tls->Kinematic : &tls->Dynamic;
    }

    /// <summary>
    /// The active entry keeps the extent on the horizontal axis that is not the sort axis.
    /// </summary>
    private unsafe ActiveEntry GetActiveEntry(int index, Entry3D* entry) {
      // Lists are sorted on one horizontal axis by the sweep, so the active entry stores the other
      // one. Y is tested later, against the full AABB in PairWithList.
      ActiveEntry active;
      active.Index = index;
      if (_mapPhysicsData.SortOnX) {
        active.Min = entry->AABB.MinZ;
        active.Max = entry->AABB.MaxZ;
      } else {
        active.Min = entry->AABB.MinX;
        active.Max = entry->AABB.MaxX;
      }
      return active;
    }

    private unsafe void SweepQuery(FrameThreadSafe frame, Tls* tls, Bucket3D* bucket, int queryIndex, bool isStart, int* queryHead, StaticCollidersState.Resolved* staticState) {
      var query      = _queries + queryIndex;
      var options    = query->Options;
      var dynamics   = (options & QueryOptions.HitDynamics) != 0;
      var kinematics = (options & QueryOptions.HitKinematics) != 0;
      var triggers   = (options & QueryOptions.HitTriggers) != 0;
      var statics    = (options & QueryOptions.HitStatics) != 0;

      // On the end end point the query leaves exactly the lists the option flags put it in at its
      // start, mirroring the Add calls below.
      if (isStart == false) {
        if (dynamics)             tls->QueryDynamic.Remove(queryIndex);
        if (kinematics)           tls->QueryKinematic.Remove(queryIndex);
        if (triggers)             tls->QueryKinematicTrigger.Remove(queryIndex);
        if (statics)              tls->QueryStatic.Remove(queryIndex);
        if (statics && triggers)  tls->QueryStaticTrigger.Remove(queryIndex);
        return;
      }

      var allocator  = frame.Context.Allocator;
      var buckets    = _buckets.GetBuffer();
      var bucketIdx  = bucket->Index;
      var queryEntry = _entries + query->EntryIndex;

      // At its start a query tests the entries that are already active. Entries that start later
      // find the query in the Query lists through EntryCheckQueryList, so each overlap is found
      // from one side only.
      if (dynamics)            QueryCheckEntryList(allocator, &tls->Dynamic, buckets, bucketIdx, queryIndex, queryHead);
      if (kinematics)          QueryCheckEntryList(allocator, &tls->Kinematic, buckets, bucketIdx, queryIndex, queryHead);
      if (triggers)            QueryCheckEntryList(allocator, &tls->KinematicTrigger, buckets, bucketIdx, queryIndex, queryHead);
      if (statics)             QueryCheckEntryList(allocator, &tls->Static, buckets, bucketIdx, queryIndex, queryHead);
      if (statics && triggers) QueryCheckEntryList(allocator, &tls->StaticTrigger, buckets, bucketIdx, queryIndex, queryHead);

      var mesh = frame.Context.Physics3D._sceneMesh;
      // Triangles are checked only when the query hits statics, mesh entries exist, and the scene
      // mesh has more than one triangle.
      if (statics && _meshEntriesCount > 0 && mesh.TriangleCount > 1) {
        var info = default(QueryContextInfo3D);
        info.Frame                         = frame;
        info.Scene                         = (Scene3D*)frame.Context.Physics3D._scene3D;
        info.SceneMesh                     = mesh;
        info.CurrentTls                    = tls;
        info.Query                         = query;
        info.QueryEntry                    = queryEntry;
        info.GjkSettings                   = &info.Scene->CachedSettings.GJKSettings;
        info.BroadphaseBucketIndex         = bucketIdx;
        info.BroadphaseBucket              = bucket;
        info.BroadphaseQueryBucketManifold = queryHead;
        info.staticCollidersState          = staticState;
        QueryCheckTriangles(ref info);
      }

      // The query is added after its checks, so it is visible only to entries that start later.
      var active = GetActiveEntry(queryIndex, queryEntry);
      if (dynamics)            tls->QueryDynamic.Add(active);
      if (kinematics)          tls->QueryKinematic.Add(active);
      if (triggers)            tls->QueryKinematicTrigger.Add(active);
      if (statics)             tls->QueryStatic.Add(active);
      if (statics && triggers) tls->QueryStaticTrigger.Add(active);
    }

    /// <summary>
    /// Pairs an entry whose start end point was reached with the active entries it can interact
    /// with, collects its mesh triangles and links it to the active queries that can hit it.
    /// </summary>
    private unsafe void PairStartingEntry(FrameThreadSafe frame, Tls* tls, Bucket3D* bucket, Entry3D* entry, int flags, int* queryHeads, StaticCollidersState.Resolved* staticState) {
      var allocator = frame.Context.Allocator;
      var buckets   = _buckets.GetBuffer();
      var bucketIdx = bucket->Index;
      var index     = entry->Index;
      var trigger   = (flags & Radix.EndPoint.TRIGGER_FLAG) != 0;

      // Static entries never pair with static lists. A static trigger pairs as a trigger with
      // non-trigger dynamic and kinematic entries. A solid static collides with dynamic entries
      // and acts as a trigger with non-static triggers.
      if ((flags & Radix.EndPoint.STATIC_FLAG) != 0) {
        if (trigger) {
          PairWithList(frame, bucket, entry, &tls->Dynamic, true);
          PairWithList(frame, bucket, entry, &tls->Kinematic, true);
          EntryCheckQueryList(allocator, &tls->QueryStaticTrigger, buckets, bucketIdx, index, queryHeads);
        } else {
          PairWithList(frame, bucket, entry, &tls->Dynamic, false);
          PairWithList(frame, bucket, entry, &tls->KinematicTrigger, true);
          EntryCheckQueryList(allocator, &tls->QueryStatic, buckets, bucketIdx, index, queryHeads);
        }
        return;
      }

      // A non-static trigger pairs with the non-trigger lists only, so two triggers never pair. A
      // kinematic entry collides only with dynamic entries. A dynamic entry collides with dynamic,
      // kinematic and static entries and meets triggers as a trigger.
      if (trigger) {
        PairWithList(frame, bucket, entry, &tls->Dynamic, true);
        PairWithList(frame, bucket, entry, &tls->Kinematic, true);
        PairWithList(frame, bucket, entry, &tls->Static, true);
        EntryCheckQueryList(allocator, &tls->QueryKinematicTrigger, buckets, bucketIdx, index, queryHeads);
      } else if ((flags & Radix.EndPoint.KINEMATIC_FLAG) != 0) {
        PairWithList(frame, bucket, entry, &tls->Dynamic, false);
        PairWithList(frame, bucket, entry, &tls->KinematicTrigger, true);
        PairWithList(frame, bucket, entry, &tls->StaticTrigger, true);
        EntryCheckQueryList(allocator, &tls->QueryKinematic, buckets, bucketIdx, index, queryHeads);
      } else {
        PairWithList(frame, bucket, entry, &tls->Dynamic, false);
        PairWithList(frame, bucket, entry, &tls->Kinematic, false);
        PairWithList(frame, bucket, entry, &tls->KinematicTrigger, true);
        PairWithList(frame, bucket, entry, &tls->Static, false);
        PairWithList(frame, bucket, entry, &tls->StaticTrigger, true);
        EntryCheckQueryList(allocator, &tls->QueryDynamic, buckets, bucketIdx, index, queryHeads);
      }

      // the mesh triangles are collected once, in the entry's first bucket
      if (entry->BucketStart == bucketIdx && _meshEntriesCount > 0 && (trigger || entry->HasDynamicBody)) {
        CollectMeshTriangles(frame, tls, bucket, entry, staticState);
      }
    }

    private unsafe void PairWithList(FrameThreadSafe frame, Bucket3D* bucket, Entry3D* entry, ActiveEntryList* list, bool isTrigger) {
      var activeCount = list->Count;
      if (activeCount == 0) {
        return;
      }

      var sortOnX = _mapPhysicsData.SortOnX;
      // This is the test on the secondary horizontal axis, against the extent stored in the active
      // entry.
      var min     = sortOnX ? entry->AABB.MinZ : entry->AABB.MinX;
      var max     = sortOnX ? entry->AABB.MaxZ : entry->AABB.MaxX;
      // isStart is true when this bucket is the entry's first bucket.
      var isStart = entry->BucketStart == bucket->Index;
      var self    = GetSelf(frame);
      var layers  = self->CachedSettings.Layers;
      var layer   = entry->Collider3D->Layer;

      var actives = list->Entries;
      for (var i = 0; i < activeCount; ++i) {
        var active = actives[i];
        if (min > active.Max || max < active.Min) {
          continue;
        }

        var other = _entries + active.Index;
        if (entry->AABB.MinY > other->AABB.MaxY || other->AABB.MinY > entry->AABB.MaxY) {
          continue;
        }

        // a pair is made in the later of the two start buckets only
        if (isStart == false && other->BucketStart != bucket->Index) {
          continue;
        }

        // Only the entry's layer mask is consulted. For example, entry layer 2 with mask 0b1010
        // accepts another entry on layer 1, because bit 1 is set.
        if ((layers[layer] & (1 << other->Collider3D->Layer)) == 0) {
          continue;
        }

        // leaves of the same compound collider do not collide with each other
        if (entry->IsDynamic && other->IsDynamic && entry->Ref == other->Ref) {
          continue;
        }

        if (IsPairAwake(entry, other, isTrigger) == false) {
          continue;
        }

        // entities first (the lower index first), static colliders second
        int indexA, indexB;
        // For example, dynamic entries 7 and 4 give A = 4. A static entry is always B, whichever
        // of the two is being swept.
        if (other->IsDynamic == false || (entry->IsDynamic && entry->Index < other->Index)) {
          indexA = entry->Index;
          indexB = other->Index;
        } else {
          indexA = other->Index;
          indexB = entry->Index;
        }

        var allocator = frame.Context.Allocator;
        if (isTrigger) {
          // The trigger manifold's index is not needed here. Collision manifolds take an extra 0
          // argument that trigger manifolds do not.
          var manifold = bucket->GetNextTriggerManifold(allocator, out _);
          manifold->SetEntries(self, indexA, indexB);
        } else {
          var manifold = bucket->GetNextCollisionManifold(allocator);
          manifold->SetEntries(self, indexA, indexB, 0);
        }
      }
    }

    private static unsafe Scene3D* GetSelf(FrameThreadSafe frame) {
      return frame.Context.Physics3D._scene3D;
    }

    /// <summary>
    /// Whether a pair needs to be checked this step: a simulated body of it is awake, or a moving
    /// kinematic body touches a sleeping body that kinematics wake up. Triggers with a collider
    /// that is not simulated (static or kinematic) are checked unless the only body is asleep.
    /// </summary>
    private static unsafe bool IsPairAwake(Entry3D* a, Entry3D* b, bool isTrigger) {
      var awakeA = IsAwakeBody(a);
      var awakeB = IsAwakeBody(b);
      if (awakeA || awakeB) {
        return true;
      }

      // This point is reached only when neither body is awake and simulated.
      if (a->HasDynamicBody == false && b->HasDynamicBody == false) {
        // neither is simulated: only triggers between an entity and anything else
        return isTrigger && (a->IsDynamic || b->IsDynamic);
      }

      // one of them is a sleeping body, the other is not simulated
      return KinematicWakes(a, b) || KinematicWakes(b, a);
    }

    private static unsafe bool IsAwakeBody(Entry3D* entry) {
      return entry->HasDynamicBody && entry->Body3D->Status == PhysicsBodyStatus.Active;
    }

    /// <summary>
    /// A moving kinematic body wakes a sleeping body that is awakened by kinematics.
    /// </summary>
    private static unsafe bool KinematicWakes(Entry3D* sleeping, Entry3D* kinematic) {
      // Waking needs a sleeping body that accepts kinematic wake-ups, and an enabled kinematic
      // body with non-zero linear or angular velocity.
      if (sleeping->HasDynamicBody == false || sleeping->Body3D->IsAwakenedByKinematics == false) {
        return false;
      }

      var body = kinematic->Body3D;
      return kinematic->IsDynamic && body != null && body->IsKinematic && body->Enabled &&
             (body->Velocity != FPVector3.Zero || body->AngularVelocity != FPVector3.Zero);
    }

    /// <summary>
    /// Collects the scene mesh triangles the entry's AABB overlaps. Per static mesh collider one
    /// mesh manifold (collision or trigger) is made, its triangle manifolds linked through
    /// NextInMesh; EntryMeshManifolds maps the mesh index to the manifold while the entry is
    /// processed.
    /// </summary>
    private unsafe void CollectMeshTriangles(FrameThreadSafe frame, Tls* tls, Bucket3D* bucket, Entry3D* entry, StaticCollidersState.Resolved* staticState) {
      var mesh = frame.Context.Physics3D._sceneMesh;
      // With one triangle or none, nothing is collected.
      if (mesh.TriangleCount <= 1) {
        return;
      }

      var isTriggerEntry = entry->Collider3D->IsTrigger;
      var awake          = IsAwakeBody(entry);
      if (entry->HasDynamicBody && awake == false) {
        // a sleeping body keeps its contacts with the static scene as they are
        return;
      }

      var allocator    = frame.Context.Allocator;
      var self         = GetSelf(frame);
      var layers       = self->CachedSettings.Layers;
      var layer        = entry->Collider3D->Layer;
      var aabb         = entry->AABB;
      var meshSlots    = bucket->EntryMeshManifolds;
      // The buffer counts are recorded so the slot cleanup at the end only visits manifolds added
      // by this call.
      var triggerStart = bucket->TriggerManifoldsBuffer.Count;
      var meshStart    = bucket->MeshCollisionManifoldsBuffer.Count;

      // Grid cell range of the AABB. Each cell yields candidate triangles that are then tested
      // exactly.
      var bounds  = mesh.GetBounds(aabb);
      var mail    = tls->TrianglesMailboxes.GetBuffer();
      // A triangle can sit in several cells. Stamping mail[node] with a sequence value that rises
      // on every call skips repeats without clearing the mailbox array, and stamps left by earlier
      // calls never match.
      var current = ++tls->OverlapSequence;

      for (var z = bounds.MinZ; z <= bounds.MaxZ; ++z) {
        for (var y = bounds.MinY; y <= bounds.MaxY; ++y) {
          for (var x = bounds.MinX; x <= bounds.MaxX; ++x) {
            if (mesh.TryGetTriangles(x, y, z, out var triangles, out var count) == false) {
              continue;
            }

            for (var k = 0; k < count; ++k) {
              var node = triangles[k];
              if (mail[node] == current) {
                continue;
              }
              mail[node] = current;

              var tri = mesh.GetTriangle(node);
              var staticIndex = tri->StaticDataIndex;
              // The triangle's owner is the static collider at StaticDataIndex, and a disabled
              // owner drops the triangle.
              if (staticState->IsStaticColliderEnabled(staticIndex) == false) {
                continue;
              }

              var meshEntry = _entries + staticIndex;
              Assert.Check(meshEntry->Shape->_type == Shape3DType.Mesh);

              var meshCollider = meshEntry->Collider3D;
              if ((layers[layer] & (1 << meshCollider->Layer)) == 0) {
                continue;
              }

              // The pair is a trigger when either side is a trigger, but a trigger against a
              // trigger mesh is skipped.
              var isTrigger = isTriggerEntry || meshCollider->IsTrigger;
              if (isTriggerEntry && meshCollider->IsTrigger) {
                continue;
              }

              // A collision manifold needs an awake simulated body.
              if (isTrigger == false && awake == false) {
                continue;
              }

              // the triangle's bounds against the entry's AABB
              var min = tri->Min3();
              var max = tri->Max3();
              // The AABB holds raw fixed-point values, so the triangle bounds are compared through
              // RawValue.
              if (max.X.RawValue < aabb.MinX || min.X.RawValue > aabb.MaxX ||
                  max.Y.RawValue < aabb.MinY || min.Y.RawValue > aabb.MaxY ||
                  max.Z.RawValue < aabb.MinZ || min.Z.RawValue > aabb.MaxZ) {
                continue;
              }

              var meshIndex = meshEntry->Shape->Mesh.MeshIndex;
              if (isTrigger) {
                // A slot value of 0 means this entry has no manifold yet for that mesh, so the
                // first matching triangle creates one.
                if (meshSlots[meshIndex] == 0) {
                  var meshManifold = bucket->GetNextTriggerManifold(allocator, out var meshManifoldIndex);
                  meshManifold->SetEntries(self, entry->Index, staticIndex);
                  meshSlots[meshIndex] = meshManifoldIndex;
                }

                var triManifold = bucket->GetNextTriangleTriggerManifold(allocator, out var triIndex);
                triManifold->SetEntries(self, entry->Index, staticIndex, node);
                // The triangle manifold is pushed to the front of the mesh manifold's NextInMesh
                // list. For example, adding t1 and then t2 gives head → t2 → t1.
                var head = bucket->TriggerManifolds + meshSlots[meshIndex];
                triManifold->NextInMesh = head->NextInMesh;
                head->NextInMesh        = triIndex;
              } else {
                if (meshSlots[meshIndex] == 0) {
                  var meshManifold = bucket->GetNextMeshCollisionManifold(allocator, out var meshManifoldIndex);
                  meshManifold->SetEntries(self, entry->Index, staticIndex, 0);
                  meshSlots[meshIndex] = meshManifoldIndex;
                }

                var triManifold = bucket->GetNextTriangleCollisionManifold(allocator, out var triIndex);
                triManifold->SetEntries(self, entry->Index, staticIndex, node);
                var head = bucket->MeshCollisionManifolds + meshSlots[meshIndex];
                triManifold->NextInMesh = head->NextInMesh;
                head->NextInMesh        = triIndex;
              }
            }
          }
        }
      }

      // free the slots for the next entry
      for (var i = triggerStart; i < bucket->TriggerManifoldsBuffer.Count; ++i) {
        // Trigger manifolds include the per-mesh ones added above. Those with a mesh as entry B
        // have their slot reset, so the next entry starts with empty slots.
        var manifold = bucket->TriggerManifolds + i;
        var other    = manifold->GetEntryB(self);
        if (other->Shape->_type == Shape3DType.Mesh) {
          meshSlots[other->Shape->Mesh.MeshIndex] = 0;
        }
      }

      for (var i = meshStart; i < bucket->MeshCollisionManifoldsBuffer.Count; ++i) {
        var manifold = bucket->MeshCollisionManifolds + i;
        // Every mesh collision manifold has a mesh as entry B, so each one added by this call
        // resets its slot.
        meshSlots[manifold->GetEntryB(self)->Shape->Mesh.MeshIndex] = 0;
      }
    }
  }
}
