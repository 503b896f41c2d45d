namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum.Core;
  using static PhysicsCommon;

  // The 3D physics queries: line casts, shape casts and shape overlaps, resolved right away against
  // the static colliders, the scene mesh triangles and the collider components of the frame, or
  // added to the step as broad-phase queries and resolved against the candidates the broad phase
  // found for them.
  //
  // A broad-phase query owns one entry, allocated when the query is added: before the step creates
  // the dynamic entries, so the query entries sit between the static and the dynamic ones. A
  // compound shape query is split into one query per leaf shape, linked through NextInCompound from
  // the root; all of them write into the root's hit collection. The query pre-step fills the query
  // entries (narrow data and AABB) and inserts their end points, flagged with QUERY_FLAG, into the
  // buckets. The broad phase then links the candidates of query q in bucket b into the bucket's
  // query manifolds, the list head being _queriesPerBucketManifolds[b * _queriesCount + q].
  internal partial struct Scene3D {

    /// <summary>
    /// Queries claimed at once by a thread of the query pre-step.
    /// </summary>
    private const int QUERY_PRE_STEP_BATCH = 16;

    /// <summary>
    /// Iteration limit of the closest point search between two shape cores.
    /// </summary>
    private const int GJK_MAX_ITERATIONS = 32;

    // -- Immediate queries --

    internal static unsafe void Linecast(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      AssertLineSquaredMagnitudeInUsableRange(*start, *end);

      var query = default(Query3D);
      query.Type                      = QueryType.Linecast;
      query.Options                   = options;
      query.LayerMask                 = layerMask;
      query.FirstHitOnly              = firstHitOnly;
      query.Parameters.Linecast.Start = *start;
      query.Parameters.Linecast.End   = *end;

      var queryEntry = default(Entry3D);
      InitLinecastEntry(&query, &queryEntry);

      ResolveQuery(frame, scene, hits, &query, &queryEntry);
    }

    internal static unsafe void ShapeCast(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      AssertLineSquaredMagnitudeInUsableRange(*start, *start + *translation);

      var query = default(Query3D);
      query.Type                                 = QueryType.ShapeCast;
      query.Options                              = options;
      query.LayerMask                            = layerMask;
      query.FirstHitOnly                         = firstHitOnly;
      query.Parameters.ShapeCast.Shape           = *shape;
      query.Parameters.ShapeCast.Transform       = new Transform3D { Position = *start, Rotation = *rotation };
      query.Parameters.ShapeCast.Translation     = *translation;

      var queryEntry = default(Entry3D);

      if (shape->_type == Shape3DType.Compound) {
        var firstHit = hits->Count;
        CompoundShapeCast(frame, scene, &query, &queryEntry, hits, &query.Parameters.ShapeCast.Shape);
        // Every leaf kept its own closest hit; the compound keeps the closest of those.
        if (firstHitOnly) {
          KeepClosestHit(hits, firstHit);
        }
      } else {
        InitShapeCastEntry(scene, &query, &query.Parameters.ShapeCast.Shape, &queryEntry);
        ResolveQuery(frame, scene, hits, &query, &queryEntry);
      }
    }

    internal static unsafe void OverlapShape(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* position, FPQuaternion* rotation, Shape3D* shape, int layerMask, QueryOptions options) {
      var query = default(Query3D);
      query.Type                              = QueryType.ShapeOverlap;
      query.Options                           = options;
      query.LayerMask                         = layerMask;
      query.Parameters.ShapeOverlap.Shape     = *shape;
      query.Parameters.ShapeOverlap.Transform = new Transform3D { Position = *position, Rotation = *rotation };

      var queryEntry = default(Entry3D);

      if (shape->_type == Shape3DType.Compound) {
        OverlapCompoundShape(frame, scene, &query, &queryEntry, hits, &query.Parameters.ShapeOverlap.Shape);
      } else {
        InitShapeOverlapEntry(scene, &query, &query.Parameters.ShapeOverlap.Shape, &queryEntry);
        ResolveQuery(frame, scene, hits, &query, &queryEntry);
      }
    }

    /// <summary>
    /// The query entry of a line cast only carries the AABB of the segment.
    /// </summary>
    private static unsafe void InitLinecastEntry(Query3D* query, Entry3D* queryEntry) {
      var start = query->Parameters.Linecast.Start;
      var end   = query->Parameters.Linecast.End;

      queryEntry->Shape               = null;
      queryEntry->StaticColliderIndex = -1;
      queryEntry->Narrow.Position     = start;

      SetSweptAabb(queryEntry, start, end, 0);
    }

    /// <summary>
    /// Places the (leaf) shape at the start of the cast and bounds the whole sweep: the AABB holds
    /// the shape's broad sphere at the start and at the end of the translation.
    /// </summary>
    private static unsafe void InitShapeCastEntry(Scene3D* scene, Query3D* query, Shape3D* shape, Entry3D* queryEntry) {
      CheckQueryShape(shape);

      var transform = &query->Parameters.ShapeCast.Transform;
      NarrowData3D.InitFromTransform(&queryEntry->Narrow, shape, transform->Position, transform->Rotation);
      queryEntry->Shape               = shape;
      queryEntry->StaticColliderIndex = -1;

      var start = queryEntry->Narrow.Position;
      SetSweptAabb(queryEntry, start, start + query->Parameters.ShapeCast.Translation, shape->BroadRadius.RawValue);
    }

    /// <summary>
    /// Places the (leaf) shape of an overlap query; the AABB holds the shape's broad sphere.
    /// </summary>
    private static unsafe void InitShapeOverlapEntry(Scene3D* scene, Query3D* query, Shape3D* shape, Entry3D* queryEntry) {
      CheckQueryShape(shape);

      var transform = &query->Parameters.ShapeOverlap.Transform;
      NarrowData3D.InitFromTransform(&queryEntry->Narrow, shape, transform->Position, transform->Rotation);
      queryEntry->Shape               = shape;
      queryEntry->StaticColliderIndex = -1;

      var position = queryEntry->Narrow.Position;
      SetSweptAabb(queryEntry, position, position, shape->BroadRadius.RawValue);
    }

    /// <summary>
    /// The AABB of the segment from start to end, grown by radiusRaw on every side.
    /// </summary>
    private static unsafe void SetSweptAabb(Entry3D* entry, FPVector3 start, FPVector3 end, long radiusRaw) {
      entry->AABB.MinX = (Int32)(Math.Min(start.X.RawValue, end.X.RawValue) - radiusRaw);
      entry->AABB.MaxX = (Int32)(Math.Max(start.X.RawValue, end.X.RawValue) + radiusRaw);
      entry->AABB.MinY = (Int32)(Math.Min(start.Y.RawValue, end.Y.RawValue) - radiusRaw);
      entry->AABB.MaxY = (Int32)(Math.Max(start.Y.RawValue, end.Y.RawValue) + radiusRaw);
      entry->AABB.MinZ = (Int32)(Math.Min(start.Z.RawValue, end.Z.RawValue) - radiusRaw);
      entry->AABB.MaxZ = (Int32)(Math.Max(start.Z.RawValue, end.Z.RawValue) + radiusRaw);
    }

    /// <summary>
    /// Only spheres, boxes and capsules (and compounds of them, split into their leaves) can be
    /// cast or overlapped: meshes and terrains have no volume to test.
    /// </summary>
    private static unsafe void CheckQueryShape(Shape3D* shape) {
      if (shape->_type != Shape3DType.Sphere && shape->_type != Shape3DType.Box && shape->_type != Shape3DType.Capsule) {
        throw new ArgumentException($"A 3D physics query can't use a shape of type {shape->_type}; use a sphere, box, capsule or a compound of them.");
      }
    }

    /// <summary>
    /// Checks the shape of a broad-phase query, and every leaf of a compound one, before the query
    /// is added, as the step can't reject it.
    /// </summary>
    private static unsafe void CheckQueryShapes(FrameBase frame, Shape3D* shape) {
      if (shape->_type != Shape3DType.Compound) {
        CheckQueryShape(shape);
      } else if (shape->Compound.GetShapes(frame, out var shapes, out var count)) {
        for (var i = 0; i < count; ++i) {
          CheckQueryShapes(frame, shapes + i);
        }
      }
    }

    /// <summary>
    /// Resolves one (leaf) query right away: against the static colliders of the scene, the
    /// triangles of the scene mesh and the collider components of the frame, as they are now.
    /// </summary>
    private static unsafe void ResolveQuery(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, Query3D* query, Entry3D* queryEntry) {
      var firstHit             = hits->Count;
      var staticCollidersState = GetStaticCollidersState(frame);
      var info                 = CreateQueryContext(frame, scene, hits, query, queryEntry, &staticCollidersState);

      if ((query->Options & QueryOptions.HitStatics) != 0) {
        for (var i = 0; i < scene->_staticComponentsCount; ++i) {
          var entry = scene->_entries + i;
          // Mesh and terrain colliders are tested triangle by triangle through the scene mesh.
          if (entry->Shape == null || entry->Shape->_type == Shape3DType.Mesh || entry->Shape->_type == Shape3DType.Terrain) {
            continue;
          }

          if (PassesQueryFilter(info.Query, info.staticCollidersState, entry)) {
            TestQueryEntry(ref info, entry, 0);
          }
        }

        TestQuerySceneMesh(ref info);
      }

      if ((query->Options & (QueryOptions.HitDynamics | QueryOptions.HitKinematics | QueryOptions.HitTriggers)) != 0) {
        TestQueryComponents(ref info);
      }

      if (query->FirstHitOnly) {
        KeepClosestHit(hits, firstHit);
      }
    }

    /// <summary>
    /// Tests the query against every enabled collider component of the frame. Each collider is
    /// put into the thread's scratch entry; the leaves of a compound collider follow in the order
    /// the step gives their entries, so a hit's offset in the compound names the same leaf.
    /// </summary>
    private static unsafe void TestQueryComponents(ref QueryContextInfo3D info) {
      var frame    = info.Frame;
      var entry    = &info.CurrentTls->Entry;
      var iterator = frame.GetComponentBlockIterator<PhysicsCollider3D>();

      while (iterator.Next(out var entity, out var collider)) {
        if (collider->Enabled == false || frame.TryGetPointer<Transform3D>(entity, out var transform) == false) {
          continue;
        }

        frame.TryGetPointer<PhysicsBody3D>(entity, out var body);

        entry->Ref                 = entity;
        entry->StaticColliderIndex = -1;
        entry->Transform3D         = transform;
        entry->Collider3D          = collider;
        entry->Body3D              = body;
        // as the step: only an enabled, not kinematic body with mass is simulated
        entry->HasDynamicBody      = body != null && body->Enabled && body->IsKinematic == false && body->_massInverseRawInt > 0;
        entry->Shape               = &collider->Shape;

        if (PassesQueryFilter(info.Query, info.staticCollidersState, entry) == false) {
          continue;
        }

        if (collider->Shape._type == Shape3DType.Compound) {
          var offset = 0;
          TestQueryCompoundComponent(ref info, entry, &collider->Shape, transform, ref offset);
        } else {
          NarrowData3D.InitFromTransform(&entry->Narrow, entry->Shape, transform->Position, transform->Rotation);
          TestQueryEntry(ref info, entry, 0);
        }
      }
    }

    private static unsafe void TestQueryCompoundComponent(ref QueryContextInfo3D info, Entry3D* entry, Shape3D* compound, Transform3D* transform, ref int offset) {
      if (compound->Compound.GetShapes((FrameBase)info.Frame, out var shapes, out var count) == false) {
        return;
      }

      for (var i = 0; i < count; ++i) {
        var shape = shapes + i;
        if (shape->_type == Shape3DType.Compound) {
          if (shape->Compound._count > 0) {
            TestQueryCompoundComponent(ref info, entry, shape, transform, ref offset);
          }
        } else {
          offset++;
          entry->Shape = shape;
          NarrowData3D.InitFromTransform(&entry->Narrow, shape, transform->Position, transform->Rotation);
          TestQueryEntry(ref info, entry, offset);
        }
      }
    }

    /// <summary>
    /// Tests the query against the triangles of the scene mesh it reaches.
    /// </summary>
    private static unsafe void TestQuerySceneMesh(ref QueryContextInfo3D info) {
      var mesh = info.SceneMesh;
      if (mesh == null || mesh.CellCapacity <= 0 || mesh.CellCount <= 1) {
        return;
      }

      // The mailboxes hold one stamp per mesh triangle; the mesh may have grown since the scene
      // sized them.
      var mailboxes = &info.CurrentTls->TrianglesMailboxes;
      if (mailboxes->Count < mesh.TriangleCount) {
        mailboxes->EnsureCapacity(info.Frame.Context.Allocator, mesh.TriangleCount);
        mailboxes->Count = mesh.TriangleCount;
      }

      switch (info.Query->Type) {
        case QueryType.Linecast:
          TraverseSceneMeshLinecast(ref info, static (ref QueryContextInfo3D triInfo) => TestQueryTriangle(ref triInfo));
          break;
        case QueryType.ShapeCast:
          TraverseSceneMeshShapeCast(ref info, static (ref QueryContextInfo3D triInfo) => TestQueryTriangle(ref triInfo));
          break;
        case QueryType.ShapeOverlap:
          TraverseSceneMeshShapeOverlap(ref info, static (ref QueryContextInfo3D triInfo) => TestQueryTriangle(ref triInfo));
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    private static unsafe QueryContextInfo3D CreateQueryContext(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, Query3D* query, Entry3D* queryEntry, StaticCollidersState.Resolved* staticCollidersState) {
      Assert.Check(frame.Thread < scene->_tlsCount, frame.Thread, scene->_tlsCount);

      var info = default(QueryContextInfo3D);
      info.Frame                 = frame;
      info.Scene                 = scene;
      info.SceneMesh             = frame.Context.Physics3D._sceneMesh;
      info.HitCollection         = hits;
      info.CurrentTls            = scene->GetTLS(frame.Thread);
      info.Query                 = query;
      info.QueryEntry            = queryEntry;
      info.ComputeDetailedInfo   = (query->Options & QueryOptions.ComputeDetailedInfo) != 0;
      info.GjkSettings           = &scene->CachedSettings.GJKSettings;
      info.BroadphaseBucketIndex = -1;
      info.staticCollidersState  = staticCollidersState;
      return info;
    }

    private static unsafe StaticCollidersState.Resolved GetStaticCollidersState(FrameThreadSafe frame) {
      var f = (FrameBase)frame;
      return f._physicsStateInternal3D->MapStaticCollidersState.GetResolvedStaticColliderState(f.Heap);
    }

    /// <summary>
    /// Whether the query sees the entry, the way the broad phase pairs them: its layer is in the
    /// query's mask; a static collider (if enabled) needs HitStatics, and HitTriggers too when it
    /// is a trigger; an entity's trigger needs HitTriggers; any other entity collider needs
    /// HitDynamics when its body is simulated and HitKinematics otherwise (no body, a kinematic,
    /// disabled or massless one).
    /// </summary>
    private static unsafe bool PassesQueryFilter(Query3D* query, StaticCollidersState.Resolved* staticCollidersState, Entry3D* entry) {
      var collider = entry->Collider3D;
      if (entry->Shape == null || collider == null) {
        return false;
      }

      if ((query->LayerMask & (1 << collider->Layer)) == 0) {
        return false;
      }

      if (collider->IsTrigger && (query->Options & QueryOptions.HitTriggers) == 0) {
        return false;
      }

      if (entry->StaticColliderIndex >= 0) {
        return (query->Options & QueryOptions.HitStatics) != 0 && staticCollidersState->IsStaticColliderEnabled(entry->StaticColliderIndex);
      }

      if (collider->IsTrigger) {
        return true;
      }

      return (query->Options & (entry->HasDynamicBody ? QueryOptions.HitDynamics : QueryOptions.HitKinematics)) != 0;
    }

    /// <summary>
    /// Tests the query against one sphere, box or capsule entry and adds the hit.
    /// </summary>
    private static unsafe void TestQueryEntry(ref QueryContextInfo3D info, Entry3D* entry, int offsetInCompound) {
      var query = info.Query;
      var hit   = default(Hit3D);

      // Broad rejection: the entry's broad sphere is outside the box of the whole query.
      var bounds   = &info.QueryEntry->AABB;
      var position = entry->Narrow.Position;
      var radius   = entry->Shape->BroadRadius.RawValue;
      if (position.X.RawValue + radius < bounds->MinX || position.X.RawValue - radius > bounds->MaxX ||
          position.Y.RawValue + radius < bounds->MinY || position.Y.RawValue - radius > bounds->MaxY ||
          position.Z.RawValue + radius < bounds->MinZ || position.Z.RawValue - radius > bounds->MaxZ) {
        return;
      }

      switch (query->Type) {
        case QueryType.Linecast: {
          var start = query->Parameters.Linecast.Start;
          var end   = query->Parameters.Linecast.End;
          if (NarrowChecks.LinecastBody.Check(info.Scene->CurrentMap.Id, entry, ref start, ref end, info.ComputeDetailedInfo, out hit, query->DetectOverlapsAtCastOrigin) == false) {
            return;
          }
          break;
        }

        case QueryType.ShapeCast:
          if (CastQueryEntry(ref info, entry, null, out hit) == false) {
            return;
          }
          break;

        case QueryType.ShapeOverlap: {
          var queryEntry = info.QueryEntry;
          var queryShape = queryEntry->Shape;
          var shape      = entry->Shape;

          // Broad rejection: the broad spheres around the two shapes do not touch.
          var radii = queryShape->BroadRadius + shape->BroadRadius;
          if (FPVector3.DistanceSquared(queryEntry->Narrow.Position, entry->Narrow.Position) > radii * radii) {
            return;
          }

          var result = default(CollisionResultInfo3D);
          Boolean overlaps;
          // Same shape order and normal handling as PhysicsEngine3D.CheckOverlap: the hit normal
          // points from the hit collider towards the query shape.
          if (NarrowChecks.ShouldInvertShapes(shape, queryShape)) {
            overlaps = NarrowChecks.Check(queryShape, shape, &queryEntry->Narrow, &entry->Narrow, info.ComputeDetailedInfo, &result);
            result.InvertNormal = (QBoolean)!(Boolean)result.InvertNormal;
          } else {
            overlaps = NarrowChecks.Check(shape, queryShape, &entry->Narrow, &queryEntry->Narrow, info.ComputeDetailedInfo, &result);
          }

          if (overlaps == false) {
            return;
          }

          if (info.ComputeDetailedInfo) {
            CollisionResultInfo3D.UpdateHitWithResult(&result, ref hit);
          }
          break;
        }

        default:
          throw new ArgumentOutOfRangeException();
      }

      SetHitCollider(info.Scene, entry, offsetInCompound, ref hit);
      info.HitCollection->Add(hit, info.Frame.Context);
    }

    /// <summary>
    /// Tests the query against the scene mesh triangle in info (Tri, TriIndex, MeshEntry) and adds
    /// the hit. Layer and trigger filtering of the mesh collider is done by the mesh traversal.
    /// </summary>
    private static unsafe void TestQueryTriangle(ref QueryContextInfo3D info) {
      var query = info.Query;
      var tri   = info.Tri;
      var hit   = default(Hit3D);

      switch (query->Type) {
        case QueryType.Linecast: {
          var start = query->Parameters.Linecast.Start;
          var end   = query->Parameters.Linecast.End;
          // The triangle is hit from its front side only.
          if (tri->RayIntersectsTriangle(ref start, end - start, out var point, out var distance, query->DetectOverlapsAtCastOrigin) == false) {
            return;
          }

          hit.Point                  = point;
          hit.CastDistanceNormalized = distance;
          if (info.ComputeDetailedInfo) {
            hit.Normal = tri->Normal;
          }
          break;
        }

        case QueryType.ShapeCast:
          if (CastQueryEntry(ref info, info.MeshEntry, tri, out hit) == false) {
            return;
          }
          break;

        case QueryType.ShapeOverlap: {
          var queryEntry = info.QueryEntry;
          var result     = default(CollisionResultInfo3D);
          if (NarrowChecks.Check(queryEntry->Shape, &queryEntry->Narrow, tri, info.ComputeDetailedInfo, info.MeshEntry->UseSmoothSphereMeshCollision, &result) == false) {
            return;
          }

          if (info.ComputeDetailedInfo) {
            CollisionResultInfo3D.UpdateHitWithResult(&result, ref hit);
            // The triangle checks give the normal from the shape into the triangle; hits face the
            // query shape, as in PhysicsEngine3D.CheckOverlap.
            hit.Normal = -hit.Normal;
          }
          break;
        }

        default:
          throw new ArgumentOutOfRangeException();
      }

      hit.SetHitStaticCollider(tri->StaticDataIndex, info.Scene->CurrentMap);
      hit.TriangleIndex = info.TriIndex;
      hit.IsTrigger     = info.MeshEntry->Collider3D->IsTrigger;
#pragma warning disable 0618
      hit.ShapeUserTag  = info.MeshEntry->Shape->UserTag;
#pragma warning restore 0618
      info.HitCollection->Add(hit, info.Frame.Context);
    }

    private static unsafe void SetHitCollider(Scene3D* scene, Entry3D* entry, int offsetInCompound, ref Hit3D hit) {
      if (entry->StaticColliderIndex >= 0) {
        hit.SetHitStaticCollider(entry->StaticColliderIndex, scene->CurrentMap);
      } else {
        hit.SetHitEntity(entry->Ref);
      }

      hit.OffsetInCompound = offsetInCompound;
      hit.IsTrigger        = entry->Collider3D->IsTrigger;
#pragma warning disable 0618
      hit.ShapeUserTag     = entry->Shape->UserTag;
#pragma warning restore 0618
    }

    /// <summary>
    /// Keeps only the hit with the smallest cast distance among the hits added from firstHit on.
    /// </summary>
    private static unsafe void KeepClosestHit(HitCollection3D* hits, int firstHit) {
      if (hits->Count - firstHit <= 1) {
        return;
      }

      var buffer  = hits->HitsBuffer;
      var closest = firstHit;
      for (var i = firstHit + 1; i < hits->Count; ++i) {
        if (buffer[i].CastDistanceNormalized.RawValue < buffer[closest].CastDistanceNormalized.RawValue) {
          closest = i;
        }
      }

      buffer[firstHit] = buffer[closest];
      hits->Count      = firstHit + 1;
    }

    // -- Shape casts --

    /// <summary>
    /// Sweeps the query entry (placed at the start of the cast) along the translation against a
    /// sphere, box or capsule entry, or against a mesh triangle (target is then the mesh entry),
    /// by conservative advancement: the closest points of the two shape cores give the gap and
    /// the direction towards the target, and the shape is moved forward by the gap divided by the
    /// speed it closes along that direction, which never passes the first contact of two convex
    /// shapes. A cast that starts touching or overlapping its target only hits with
    /// DetectOverlapsAtCastOrigin, at distance 0. The hit normal points from the target towards
    /// the cast shape and the point lies on the target's surface.
    /// </summary>
    private static unsafe bool CastQueryEntry(ref QueryContextInfo3D info, Entry3D* target, TriangleCCW* tri, out Hit3D hit) {
      hit = default;

      var query        = info.Query;
      var queryEntry   = info.QueryEntry;
      var settings     = info.GjkSettings;
      var translation  = query->Parameters.ShapeCast.Translation;
      var start        = queryEntry->Narrow.Position;
      var targetMargin = tri != null ? FP._0 : GetCoreMargin(target->Shape);
      var margin       = GetCoreMargin(queryEntry->Shape) + targetMargin;
      var hardTolerance = settings->ShapeCastHardTolerance;
      var softTolerance = settings->ShapeCastSoftTolerance;

      var t      = FP._0;
      var result = false;

      for (var iteration = 0; iteration < settings->ShapeCastMaxIterations; ++iteration) {
        queryEntry->Narrow.Position = start + translation * t;

        var separated = GetClosestCorePoints(queryEntry, target, tri, hardTolerance.RawValue, out var pointB, out var normal, out var distance);
        var separation = distance - margin;

        if (t.RawValue == 0 && (separated == false || separation <= hardTolerance)) {
          result = query->DetectOverlapsAtCastOrigin && GetCastOriginHit(queryEntry, target, tri, separated, pointB - normal * targetMargin, normal, ref hit);
          break;
        }

        if (separated == false) {
          // The cores met although the last step stopped short of them: numerical slack at a
          // contact, which is where the cast stops.
          hit.Point  = queryEntry->Narrow.Position;
          hit.Normal = -translation.Normalized;
          hit.CastDistanceNormalized = t;
          result = true;
          break;
        }

        var approach = FPVector3.Dot(translation, normal);

        if (separation <= softTolerance) {
          // Close enough to take the last bit along the current normal.
          if (separation > hardTolerance) {
            if (approach.RawValue <= 0) {
              break;
            }
            t += separation / approach;
            if (t > FP._1) {
              break;
            }
          }

          hit.Point                  = pointB - normal * targetMargin;
          hit.Normal                 = -normal;
          hit.CastDistanceNormalized = t;
          result = true;
          break;
        }

        if (approach.RawValue <= 0) {
          // Moving away from (or along) the target: the gap no longer closes.
          break;
        }

        // Stop half the soft tolerance short of the contact, where the normal is still well
        // defined.
        t += (separation - FP.FromRaw(softTolerance.RawValue >> 1)) / approach;
        if (t > FP._1) {
          break;
        }
      }

      queryEntry->Narrow.Position = start;
      return result;
    }

    /// <summary>
    /// The hit of a cast whose shape already touches or overlaps the target at its start: the
    /// overlap's contact and normal when the shapes overlap, otherwise the touching point.
    /// </summary>
    private static unsafe bool GetCastOriginHit(Entry3D* queryEntry, Entry3D* target, TriangleCCW* tri, bool separated, FPVector3 point, FPVector3 normal, ref Hit3D hit) {
      var result = default(CollisionResultInfo3D);
      Boolean overlaps;
      if (tri != null) {
        overlaps = NarrowChecks.Check(queryEntry->Shape, &queryEntry->Narrow, tri, true, target->UseSmoothSphereMeshCollision, &result);
        result.InvertNormal = (QBoolean)true;
      } else if (NarrowChecks.ShouldInvertShapes(target->Shape, queryEntry->Shape)) {
        overlaps = NarrowChecks.Check(queryEntry->Shape, target->Shape, &queryEntry->Narrow, &target->Narrow, true, &result);
        result.InvertNormal = (QBoolean)!(Boolean)result.InvertNormal;
      } else {
        overlaps = NarrowChecks.Check(target->Shape, queryEntry->Shape, &target->Narrow, &queryEntry->Narrow, true, &result);
      }

      if (overlaps) {
        CollisionResultInfo3D.UpdateHitWithResult(&result, ref hit);
      } else if (separated) {
        hit.Point  = point;
        hit.Normal = -normal;
      } else {
        hit.Point = queryEntry->Narrow.Position;
      }

      // The overlap penetration shares its bytes with the cast distance.
      hit.CastDistanceNormalized = FP._0;
      return true;
    }

    /// <summary>
    /// The radius a sphere or a capsule keeps around its core (a point or a segment): the support
    /// points of Entry3D.GetSupportOffset leave it out.
    /// </summary>
    private static unsafe FP GetCoreMargin(Shape3D* shape) {
      switch (shape->_type) {
        case Shape3DType.Sphere:  return shape->Sphere.Radius;
        case Shape3DType.Capsule: return shape->Capsule.Radius;
        default:                  return FP._0;
      }
    }

    /// <summary>
    /// Closest points of the cores of entry A and entry B (or the triangle, when B is the mesh
    /// entry), by GJK on the Minkowski difference A - B: pointB on B, the unit normal
    /// from A towards B and their distance, exact to toleranceRaw. Returns false when the cores
    /// overlap.
    /// </summary>
    private static unsafe bool GetClosestCorePoints(Entry3D* entryA, Entry3D* entryB, TriangleCCW* tri, long toleranceRaw, out FPVector3 pointB, out FPVector3 normal, out FP distance) {
      pointB   = default;
      normal   = default;
      distance = default;

      var simplex  = default(Gjk3D.SimplexData3D);
      var vertices = &simplex.Vertex0;
      var lambdas  = &simplex.Lambda0;
      var keep     = stackalloc int[4];
      var weights  = stackalloc long[4];

      // Any point of A - B starts the search: the difference of the core centres.
      var centerB = tri != null ? tri->Center : entryB->Narrow.Position;
      var v       = entryA->Narrow.Position - centerB;

      var direction = FPVector3.Normalize(-v, out var length);
      if (length.RawValue == 0) {
        return false;
      }

      Gjk3D.GetSimplexVertex(entryA, entryB, tri, direction, vertices);
      lambdas[0] = FP._1;
      var count  = 1;
      v          = vertices[0].Point;

      for (var iteration = 0; iteration < GJK_MAX_ITERATIONS; ++iteration) {
        direction = FPVector3.Normalize(-v, out length);
        if (length.RawValue == 0) {
          return false;
        }

        var w = default(Gjk3D.SimplexVertex3D);
        Gjk3D.GetSimplexVertex(entryA, entryB, tri, direction, &w);

        // v . (v - w) bounds how much closer to the origin the difference can get than |v|.
        var vv = Dot32(v, v);
        if (vv - Dot32(v, w.Point) <= toleranceRaw * length.RawValue) {
          break;
        }

        var known = false;
        for (var i = 0; i < count; ++i) {
          if (vertices[i].Point == w.Point) {
            known = true;
            break;
          }
        }
        if (known) {
          break;
        }

        vertices[count++] = w;
        count = ReduceSimplex(vertices, count, keep, weights);
        if (count == 4) {
          // The origin is inside the tetrahedron: the cores overlap.
          return false;
        }

        for (var i = 0; i < count; ++i) {
          lambdas[i].RawValue = weights[i];
        }

        var next = GetSimplexPoint(vertices, lambdas, count);
        var nextLengthSqr = Dot32(next, next);
        v = next;
        if (nextLengthSqr == 0) {
          return false;
        }
        if (nextLengthSqr >= vv) {
          // No more progress within the fixed point precision.
          break;
        }
      }

      for (var i = 0; i < count; ++i) {
        var lambda = lambdas[i].RawValue;
        pointB.X.RawValue += (vertices[i].SupportB.X.RawValue * lambda + 32768L) >> 16;
        pointB.Y.RawValue += (vertices[i].SupportB.Y.RawValue * lambda + 32768L) >> 16;
        pointB.Z.RawValue += (vertices[i].SupportB.Z.RawValue * lambda + 32768L) >> 16;
      }

      normal = FPVector3.Normalize(-v, out distance);
      return distance.RawValue > 0;
    }

    /// <summary>
    /// Dot product of two vectors in raw units squared (32 fractional bits, not rounded).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long Dot32(FPVector3 a, FPVector3 b) {
      return a.X.RawValue * b.X.RawValue + a.Y.RawValue * b.Y.RawValue + a.Z.RawValue * b.Z.RawValue;
    }

    private static unsafe FPVector3 GetSimplexPoint(Gjk3D.SimplexVertex3D* vertices, FP* lambdas, int count) {
      var point = default(FPVector3);
      for (var i = 0; i < count; ++i) {
        var lambda = lambdas[i].RawValue;
        point.X.RawValue += (vertices[i].Point.X.RawValue * lambda + 32768L) >> 16;
        point.Y.RawValue += (vertices[i].Point.Y.RawValue * lambda + 32768L) >> 16;
        point.Z.RawValue += (vertices[i].Point.Z.RawValue * lambda + 32768L) >> 16;
      }
      return point;
    }

    /// <summary>
    /// Reduces the simplex to the feature (vertex, edge, face) closest to the origin and writes the
    /// barycentric weights (16 fractional bits) of the remaining vertices. Returns the remaining
    /// vertex count; 4 means the origin is inside the tetrahedron.
    /// </summary>
    private static unsafe int ReduceSimplex(Gjk3D.SimplexVertex3D* vertices, int count, int* keep, long* weights) {
      int kept;
      switch (count) {
        case 1:
          weights[0] = 65536;
          return 1;
        case 2:
          kept = ClosestOnSegment(vertices, 0, 1, keep, weights);
          break;
        case 3:
          kept = ClosestOnTriangle(vertices, 0, 1, 2, keep, weights);
          break;
        default:
          kept = ClosestOnTetrahedron(vertices, keep, weights);
          if (kept == 4) {
            return 4;
          }
          break;
      }

      var reduced = stackalloc Gjk3D.SimplexVertex3D[3];
      for (var i = 0; i < kept; ++i) {
        reduced[i] = vertices[keep[i]];
      }
      for (var i = 0; i < kept; ++i) {
        vertices[i] = reduced[i];
      }
      return kept;
    }

    private static unsafe int ClosestOnSegment(Gjk3D.SimplexVertex3D* vertices, int ia, int ib, int* keep, long* weights) {
      var a  = vertices[ia].Point;
      var ab = vertices[ib].Point - a;

      var num = -Dot32(a, ab);
      var den = Dot32(ab, ab);
      if (num <= 0 || den <= 0) {
        keep[0] = ia;
        weights[0] = 65536;
        return 1;
      }
      if (num >= den) {
        keep[0] = ib;
        weights[0] = 65536;
        return 1;
      }

      var t = (long)(((Int128)num << 16) / den);
      keep[0] = ia;
      keep[1] = ib;
      weights[0] = 65536 - t;
      weights[1] = t;
      return 2;
    }

    /// <summary>
    /// Closest point of triangle abc to the origin by its Voronoi regions (vertex, edge or face),
    /// in raw products kept at full precision.
    /// </summary>
    private static unsafe int ClosestOnTriangle(Gjk3D.SimplexVertex3D* vertices, int ia, int ib, int ic, int* keep, long* weights) {
      var a  = vertices[ia].Point;
      var b  = vertices[ib].Point;
      var c  = vertices[ic].Point;
      var ab = b - a;
      var ac = c - a;

      var d1 = -Dot32(ab, a);
      var d2 = -Dot32(ac, a);
      if (d1 <= 0 && d2 <= 0) {
        keep[0] = ia;
        weights[0] = 65536;
        return 1;
      }

      var d3 = -Dot32(ab, b);
      var d4 = -Dot32(ac, b);
      if (d3 >= 0 && d4 <= d3) {
        keep[0] = ib;
        weights[0] = 65536;
        return 1;
      }

      var vc = (Int128)d1 * d4 - (Int128)d3 * d2;
      if (vc <= 0 && d1 >= 0 && d3 <= 0) {
        return ClosestOnSegment(vertices, ia, ib, keep, weights);
      }

      var d5 = -Dot32(ab, c);
      var d6 = -Dot32(ac, c);
      if (d6 >= 0 && d5 <= d6) {
        keep[0] = ic;
        weights[0] = 65536;
        return 1;
      }

      var vb = (Int128)d5 * d2 - (Int128)d1 * d6;
      if (vb <= 0 && d2 >= 0 && d6 <= 0) {
        return ClosestOnSegment(vertices, ia, ic, keep, weights);
      }

      var va = (Int128)d3 * d6 - (Int128)d5 * d4;
      if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) {
        return ClosestOnSegment(vertices, ib, ic, keep, weights);
      }

      var denom = va + vb + vc;
      if (denom <= 0) {
        // A degenerate (flat) triangle: its closest edge.
        return ClosestOnTriangleEdges(vertices, ia, ib, ic, keep, weights);
      }

      var v = (long)((vb << 16) / denom);
      var w = (long)((vc << 16) / denom);
      keep[0] = ia;
      keep[1] = ib;
      keep[2] = ic;
      weights[0] = 65536 - v - w;
      weights[1] = v;
      weights[2] = w;
      return 3;
    }

    private static unsafe int ClosestOnTriangleEdges(Gjk3D.SimplexVertex3D* vertices, int ia, int ib, int ic, int* keep, long* weights) {
      var bestKeep    = stackalloc int[2];
      var bestWeights = stackalloc long[2];
      var best        = 0;
      var bestDistance = long.MaxValue;

      for (var edge = 0; edge < 3; ++edge) {
        var i0 = edge == 2 ? ib : ia;
        var i1 = edge == 0 ? ib : ic;
        var kept = ClosestOnSegment(vertices, i0, i1, keep, weights);
        var point = GetWeightedPoint(vertices, keep, weights, kept);
        var distance = Dot32(point, point);
        if (distance < bestDistance) {
          bestDistance = distance;
          best = kept;
          for (var i = 0; i < kept; ++i) {
            bestKeep[i]    = keep[i];
            bestWeights[i] = weights[i];
          }
        }
      }

      for (var i = 0; i < best; ++i) {
        keep[i]    = bestKeep[i];
        weights[i] = bestWeights[i];
      }
      return best;
    }

    /// <summary>
    /// Closest point of tetrahedron abcd to the origin: the closest of the faces the origin lies
    /// outside of, or 4 when it is inside all of them.
    /// </summary>
    private static unsafe int ClosestOnTetrahedron(Gjk3D.SimplexVertex3D* vertices, int* keep, long* weights) {
      var faceKeep     = stackalloc int[3];
      var faceWeights  = stackalloc long[3];
      var best         = 4;
      var bestDistance = long.MaxValue;

      for (var face = 0; face < 4; ++face) {
        // faces abc, acd, adb and bdc, each with the vertex opposite to it
        int ia, ib, ic, id;
        switch (face) {
          case 0:  ia = 0; ib = 1; ic = 2; id = 3; break;
          case 1:  ia = 0; ib = 2; ic = 3; id = 1; break;
          case 2:  ia = 0; ib = 3; ic = 1; id = 2; break;
          default: ia = 1; ib = 3; ic = 2; id = 0; break;
        }

        if (IsOriginOutsideFace(vertices[ia].Point, vertices[ib].Point, vertices[ic].Point, vertices[id].Point) == false) {
          continue;
        }

        var kept     = ClosestOnTriangle(vertices, ia, ib, ic, faceKeep, faceWeights);
        var point    = GetWeightedPoint(vertices, faceKeep, faceWeights, kept);
        var distance = Dot32(point, point);
        if (distance < bestDistance) {
          bestDistance = distance;
          best = kept;
          for (var i = 0; i < kept; ++i) {
            keep[i]    = faceKeep[i];
            weights[i] = faceWeights[i];
          }
        }
      }

      return best;
    }

    /// <summary>
    /// Whether the origin and d lie on different sides of the plane of abc. A flat tetrahedron
    /// (d in the plane) counts every face as outside, so the closest face is taken.
    /// </summary>
    private static bool IsOriginOutsideFace(FPVector3 a, FPVector3 b, FPVector3 c, FPVector3 d) {
      var ab = b - a;
      var ac = c - a;
      // the normal in raw units squared
      var nx = ab.Y.RawValue * ac.Z.RawValue - ab.Z.RawValue * ac.Y.RawValue;
      var ny = ab.Z.RawValue * ac.X.RawValue - ab.X.RawValue * ac.Z.RawValue;
      var nz = ab.X.RawValue * ac.Y.RawValue - ab.Y.RawValue * ac.X.RawValue;

      var signOrigin = -((Int128)a.X.RawValue * nx + (Int128)a.Y.RawValue * ny + (Int128)a.Z.RawValue * nz);
      var ad         = d - a;
      var signD      = (Int128)ad.X.RawValue * nx + (Int128)ad.Y.RawValue * ny + (Int128)ad.Z.RawValue * nz;

      if (signD == 0) {
        return true;
      }

      return signOrigin != 0 && (signOrigin < 0) != (signD < 0);
    }

    private static unsafe FPVector3 GetWeightedPoint(Gjk3D.SimplexVertex3D* vertices, int* keep, long* weights, int count) {
      var point = default(FPVector3);
      for (var i = 0; i < count; ++i) {
        var p = vertices[keep[i]].Point;
        point.X.RawValue += (p.X.RawValue * weights[i] + 32768L) >> 16;
        point.Y.RawValue += (p.Y.RawValue * weights[i] + 32768L) >> 16;
        point.Z.RawValue += (p.Z.RawValue * weights[i] + 32768L) >> 16;
      }
      return point;
    }

    // -- Broad-phase queries (resolved during the step) --

    internal unsafe PhysicsQueryRef AddBroadphaseLinecast(FrameBase frame, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      AssertLineSquaredMagnitudeInUsableRange(*start, *end);

      var query = AddBroadphaseQuery(frame, QueryType.Linecast, layerMask, options, out _, out var queryRef);
      query->FirstHitOnly              = firstHitOnly;
      query->Parameters.Linecast.Start = *start;
      query->Parameters.Linecast.End   = *end;
      GetNextEntry(frame.Context.Allocator, out query->EntryIndex);
      return queryRef;
    }

    internal unsafe PhysicsQueryRef AddBroadphaseShapeCast(FrameBase frame, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      AssertLineSquaredMagnitudeInUsableRange(*start, *start + *translation);
      CheckQueryShapes(frame, shape);

      var query = AddBroadphaseQuery(frame, QueryType.ShapeCast, layerMask, options, out var queryIndex, out var queryRef);
      query->FirstHitOnly                     = firstHitOnly;
      query->Parameters.ShapeCast.Shape       = *shape;
      query->Parameters.ShapeCast.Transform   = new Transform3D { Position = *start, Rotation = *rotation };
      query->Parameters.ShapeCast.Translation = *translation;

      if (shape->_type == Shape3DType.Compound) {
        // One query per leaf shape, the first one being this query.
        query->EntryIndex = -1;
        AddBroadphaseCompoundShapeCast(frame, queryIndex, shape);
        AddEmptyCompoundQueryEntry(frame, queryIndex);
      } else {
        GetNextEntry(frame.Context.Allocator, out query->EntryIndex);
      }
      return queryRef;
    }

    internal unsafe PhysicsQueryRef AddBroadphaseShapeOverlap(FrameBase frame, FPVector3* position, FPQuaternion* rotation, Shape3D* shape, int layerMask, QueryOptions options) {
      CheckQueryShapes(frame, shape);

      var query = AddBroadphaseQuery(frame, QueryType.ShapeOverlap, layerMask, options, out var queryIndex, out var queryRef);
      query->Parameters.ShapeOverlap.Shape     = *shape;
      query->Parameters.ShapeOverlap.Transform = new Transform3D { Position = *position, Rotation = *rotation };

      if (shape->_type == Shape3DType.Compound) {
        query->EntryIndex = -1;
        AddBroadphaseCompoundShapeOverlap(frame, queryIndex, shape);
        AddEmptyCompoundQueryEntry(frame, queryIndex);
      } else {
        GetNextEntry(frame.Context.Allocator, out query->EntryIndex);
      }
      return queryRef;
    }

    /// <summary>
    /// Adds a query and its hit collection; the caller fills the parameters and the entry.
    /// </summary>
    private unsafe Query3D* AddBroadphaseQuery(FrameBase frame, QueryType type, int layerMask, QueryOptions options, out int queryIndex, out PhysicsQueryRef queryRef) {
      // Every query owns the entry that follows the ones of the queries before it, so the query
      // entries come before the dynamic entries, which the step creates.
      Assert.Always(_entriesCount == _staticComponentsCount + _queriesCount - 1, "Physics 3D broad-phase queries must be added before the physics step of the frame.");

      var query = GetNextQuery(frame.Context.Allocator, out queryIndex);
      *query = default;
      query->Type      = type;
      query->Options   = options;
      query->LayerMask = layerMask;

      GetNextHitCollection(frame, out queryRef);
      query->HitCollectionRef = queryRef;
      return query;
    }

    /// <summary>
    /// A compound without leaves gets no leaf query; its root still takes an entry (so that every
    /// query owns one) but keeps the compound shape, which marks it as having nothing to test.
    /// </summary>
    private unsafe void AddEmptyCompoundQueryEntry(FrameBase frame, int queryIndex) {
      var query = _queries + queryIndex;
      if (query->EntryIndex < 0) {
        GetNextEntry(frame.Context.Allocator, out query->EntryIndex);
      }
    }

    /// <summary>
    /// Whether a broad-phase query has nothing to test: the root of a compound without leaves.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool IsEmptyQuery(Query3D* query) {
      return query->EntryIndex < 0 || (query->Type != QueryType.Linecast && query->Parameters.Shape._type == Shape3DType.Compound);
    }

    // -- Step tasks --

    /// <summary>
    /// Fills the entries of the broad-phase queries (narrow data and AABB, now that no more
    /// queries can move the query array) and inserts their end points into the buckets. Threads
    /// claim batches of queries through IndexerQueryPreBuckets; arg is the scene.
    /// </summary>
    private static unsafe void Task_BroadPhaseQueryPreStep(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene = (Scene3D*)arg;

      if (scene->CachedSettings.UseNativeTasks(frame.Context.PlatformInfo)) {
        Task_BroadPhaseQueryPreStepNative(frame, start, count, arg);
        return;
      }

      var buckets = scene->_buckets.GetBuffer();
      for (;;) {
        var first = 1 + scene->_taskData.IndexerQueryPreBuckets.IncrementPost() * QUERY_PRE_STEP_BATCH;
        if (first >= scene->_queriesCount) {
          break;
        }

        var last = Math.Min(first + QUERY_PRE_STEP_BATCH, scene->_queriesCount);
        for (var queryIndex = first; queryIndex < last; ++queryIndex) {
          var query = scene->_queries + queryIndex;
          if (IsEmptyQuery(query)) {
            continue;
          }

          var queryEntry = scene->GetEntryUnchecked(query->EntryIndex);
          switch (query->Type) {
            case QueryType.Linecast:
              InitLinecastEntry(query, queryEntry);
              break;
            case QueryType.ShapeCast:
              InitShapeCastEntry(scene, query, &query->Parameters.ShapeCast.Shape, queryEntry);
              break;
            case QueryType.ShapeOverlap:
              InitShapeOverlapEntry(scene, query, &query->Parameters.ShapeOverlap.Shape, queryEntry);
              break;
            default:
              throw new ArgumentOutOfRangeException();
          }

          InsertEndPoints(queryEntry->AABB, queryIndex | Radix.EndPoint.QUERY_FLAG, ref scene->_mapPhysicsData, buckets, out var minBucket, out var maxBucket);
          queryEntry->BucketStart     = minBucket;
          queryEntry->BucketEnd       = maxBucket;
          queryEntry->BucketIncrement = 1;
        }
      }
    }

    private static unsafe void Task_BroadPhaseQueryPreStepNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var taskData = TaskDataBroadPhaseQueryPreStep.Create(scene->_queries, scene->_entries, &scene->_mapPhysicsData, &scene->_buckets);

      for (;;) {
        var first = 1 + scene->_taskData.IndexerQueryPreBuckets.IncrementPost() * QUERY_PRE_STEP_BATCH;
        if (first >= scene->_queriesCount) {
          break;
        }

        taskData.SetQueriesRange(first, Math.Min(first + QUERY_PRE_STEP_BATCH, scene->_queriesCount));
        task_broadPhaseQueryPreStep3D((IntPtr)(&taskData));
      }
    }

    /// <summary>
    /// Resolves the broad-phase queries against the candidates the broad phase linked for them in
    /// every bucket (entries, and mesh triangles in the query's start bucket); first-hit queries
    /// walk the scene mesh themselves. A compound query is resolved with all its leaf queries by
    /// the thread that claims its root. Threads claim queries through _queriesProcessed; arg is
    /// the scene.
    /// </summary>
    private static unsafe void Task_QueryResolve(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene                = (Scene3D*)arg;
      var staticCollidersState = GetStaticCollidersState(frame);

      for (;;) {
        var queryIndex = Interlocked.Increment(ref scene->_queriesProcessed) - 1;
        if (queryIndex >= scene->_queriesCount) {
          break;
        }

        var query = scene->_queries + queryIndex;
        if (query->IsPartOfCompound || IsEmptyQuery(query)) {
          continue;
        }

        var hits     = scene->HitCollections + query->HitCollectionRef.Index;
        var firstHit = hits->Count;

        ResolveBroadphaseQuery(frame, scene, hits, queryIndex, &staticCollidersState);
        for (var child = query->NextInCompound; child != 0; child = scene->_queries[child].NextInCompound) {
          ResolveBroadphaseQuery(frame, scene, hits, child, &staticCollidersState);
        }

        if (query->FirstHitOnly) {
          KeepClosestHit(hits, firstHit);
        }
      }
    }

    private static unsafe void ResolveBroadphaseQuery(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, int queryIndex, StaticCollidersState.Resolved* staticCollidersState) {
      var query      = scene->_queries + queryIndex;
      var queryEntry = scene->GetEntryUnchecked(query->EntryIndex);
      var info       = CreateQueryContext(frame, scene, hits, query, queryEntry, staticCollidersState);

      var buckets     = scene->_buckets.GetBuffer();
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var hitStatics  = (query->Options & QueryOptions.HitStatics) != 0;

      for (var b = 0; b < bucketCount; ++b) {
        info.BroadphaseBucketIndex = b;
        info.BroadphaseBucket      = buckets + b;

        var items = buckets[b].QueryManifolds;
        for (var item = scene->_queriesPerBucketManifolds[b * scene->_queriesCount + queryIndex]; item != 0; item = items[item].NextInBucket) {
          var candidate = scene->GetEntryUnchecked(items[item].Entry);

          if (items[item].TriIndex >= 0) {
            if (hitStatics) {
              info.MeshEntry = candidate;
              info.TriIndex  = items[item].TriIndex;
              info.Tri       = info.SceneMesh.GetTriangle(info.TriIndex);
              TestQueryTriangle(ref info);
            }
          } else if (candidate->Shape != null && (candidate->Shape->_type & (Shape3DType.Sphere | Shape3DType.Box | Shape3DType.Capsule)) != 0 && PassesQueryFilter(info.Query, info.staticCollidersState, candidate)) {
            TestQueryEntry(ref info, candidate, candidate->HasCompoundRoot ? candidate->OffsetInCompound : 0);
          }
        }
      }

      // The broad phase leaves the mesh to first-hit queries, which stop walking it at the first
      // cells with hits.
      if (query->FirstHitOnly && hitStatics) {
        TestQuerySceneMesh(ref info);
      }
    }
  }

  public unsafe partial class PhysicsEngine3D {
    /// <summary>
    /// Frees a collection allocated with AllocatePersistentHitCollection3D: its hit buffer and the
    /// collection itself.
    /// </summary>
    void FreePersistentHitCollection3D(HitCollection3D* collection) {
      if (collection == null) {
        return;
      }

      if (collection->Mode != HitCollection3D.Modes.Persistent) {
        throw new ArgumentException("Only a collection allocated with AllocatePersistentHitCollection3D can be freed.", nameof(collection));
      }

      collection->Free(_context.Allocator);
      _context.Allocator.Free(collection);
    }
  }
}
