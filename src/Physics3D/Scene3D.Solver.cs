namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum.Task;
  using static PhysicsCommon;

  // The 3D constraint solver: contact constraints, the velocity iterations, velocity integration,
  // the joints' position iterations, penetration correction and sleep detection.
  //
  // A contact constraint pushes the two bodies apart along the manifold normal (which points from
  // entry A to entry B) when they approach at the contact point, with restitution for fast
  // impacts, and applies Coulomb friction against the sliding velocity, limited by the normal
  // impulse of the same solve. Impulses only push: a contact that separates (or rests) is solved
  // and applies nothing. Positions are not fixed by the velocity solver; the remaining penetration
  // is corrected after integration, a fraction (PenetrationCorrection) of the depth beyond the
  // allowance per step. Only bodies that are simulated (enabled, with mass, not kinematic) move.
  //
  // Hybrid Jacobi / Gauss-Seidel (the default): each iteration computes the impulses of every
  // contact from the same velocities (in parallel), averages the contacts of each manifold and the
  // triangles of each mesh manifold, sums them per body island by island (in a fixed order) and
  // applies them. Legacy Gauss-Seidel solves each island's manifolds one after another, applying
  // the impulses right away.
  internal partial struct Scene3D {

    /// <summary>
    /// Contacts that close slower than this (raw units per second) are resting and get no impulse.
    /// </summary>
    private const long SOLVED_VELOCITY_RAW = 16;

    // ---------------------------------------------------------------------------------------------
    // Helpers

    /// <summary>
    /// m times v, each product rounded; the joints use it for their other 3x3 matrices too.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static FPVector3 MultiplyInertia(ref FPMatrix3x3 m, FPVector3 v) {
      FPVector3 r;
      r.X.RawValue = (m.M00.RawValue * v.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (m.M01.RawValue * v.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (m.M02.RawValue * v.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      r.Y.RawValue = (m.M10.RawValue * v.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (m.M11.RawValue * v.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (m.M12.RawValue * v.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      r.Z.RawValue = (m.M20.RawValue * v.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (m.M21.RawValue * v.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (m.M22.RawValue * v.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      return r;
    }

    /// <summary>
    /// Drops the angular components the body has frozen.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe FPVector3 FreezeRotation(PhysicsBody3D* body, FPVector3 angular) {
      var freeze = body->RotationFreeze;
      if ((freeze & RotationFreezeFlags.FreezeX) != 0) angular.X = default;
      if ((freeze & RotationFreezeFlags.FreezeY) != 0) angular.Y = default;
      if ((freeze & RotationFreezeFlags.FreezeZ) != 0) angular.Z = default;
      return angular;
    }

    /// <summary>
    /// The entry that carries the body: the root of a compound leaf, else the entry itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Entry3D* GetBodyEntry(Entry3D* entry) {
      return entry->HasCompoundRoot ? entry->CompoundRoot : entry;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe FPVector3 GetCenterOfMass(Entry3D* entry) {
      var position = entry->Transform3D->Position;
      if (entry->HasDynamicBody) {
        position += entry->RotatedCenterOfMass;
      }
      return position;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe FP GetInverseMass(Entry3D* entry) {
      return entry->HasDynamicBody ? FP.FromRaw(entry->Body3D->_massInverseRawInt) : default;
    }

    /// <summary>
    /// The part of the inverse effective mass along <paramref name="dir"/> at offset
    /// <paramref name="r"/> that comes from the rotation of the body.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe FP GetAngularInverseMass(Entry3D* entry, FPVector3 r, FPVector3 dir, bool useRotation) {
      if (useRotation == false || entry->HasDynamicBody == false) {
        return default;
      }

      return FP.FromRaw(ComputePerceivedMassRaw(entry, ref r, ref dir));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe FPVector3 GetVelocityChange(Entry3D* entry, FPVector3 r, FPVector3 impulse, bool useRotation, out FPVector3 angularChange) {
      angularChange = default;
      if (entry->HasDynamicBody == false) {
        return default;
      }

      if (useRotation) {
        angularChange = FreezeRotation(entry->Body3D, MultiplyInertia(ref entry->WorldInertiaTensorInverse, FPVector3.Cross(r, impulse)));
      }

      return impulse * GetInverseMass(entry);
    }

    // ---------------------------------------------------------------------------------------------
    // Contact constraints

    private static unsafe void InitCollisionConstraints(Scene3D* scene, CollisionManifold3D* m, bool legacy) {
      var entryA      = m->GetEntryA(scene);
      var entryB      = m->GetEntryB(scene);
      var useRotation = scene->CachedSettings.UseAngularVelocity;

      var materialA = entryA->Material;
      var materialB = entryB->Material;
      m->CombinedRestitution     = CombineMaterial(materialA->Restitution, materialB->Restitution, materialA->RestitutionCombineFunction, materialB->RestitutionCombineFunction);
      m->CombinedStaticFriction  = CombineMaterial(materialA->FrictionStatic, materialB->FrictionStatic, materialA->FrictionCombineFunction, materialB->FrictionCombineFunction);
      m->CombinedDynamicFriction = CombineMaterial(materialA->FrictionDynamic, materialB->FrictionDynamic, materialA->FrictionCombineFunction, materialB->FrictionCombineFunction);

      var cst     = scene->_collisionSolverData.GetBuffer() + m->ConstraintDataIndex;
      var count   = m->ContactPointsCount;
      var average = CollisionManifold3D.GetAverageContactPoint(m);
      for (var i = 0; i < count; ++i) {
        // the triangles of a mesh collision are combined by the mesh aggregation: each one acts at
        // its average point, so triangles sharing contacts along an edge do not turn the body
        var point = m->TriIndex != 0 ? average : CollisionManifold3D.GetContactPoint(m, i);
        InitContactConstraint(scene, cst + i, m, entryA, entryB, point, average, useRotation);
      }

      if (legacy && count > 1) {
        InitContactConstraint(scene, cst + count, m, entryA, entryB, average, average, useRotation);
      }
    }

    /// <summary>
    /// The normal mass of every contact of a manifold is the effective mass at the manifold's
    /// average contact point: the solver averages the contacts' impulses, so the average stops the
    /// manifold's approach like one impulse at that point, and the contacts' offsets from it turn
    /// the bodies.
    /// </summary>
    private static unsafe void InitContactConstraint(Scene3D* scene, ConstraintData* cst, CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB, FPVector3 point, FPVector3 average, bool useRotation) {
      *cst = default;
      cst->HasDynamicBodyA = entryA->HasDynamicBody;
      cst->HasDynamicBodyB = entryB->HasDynamicBody;

      var c = &cst->CollisionCst;
      c->Ra          = point - GetCenterOfMass(entryA);
      c->Rb          = point - GetCenterOfMass(entryB);

      var linear = GetInverseMass(entryA) + GetInverseMass(entryB);
      var normal = m->Normal;

      var averageA  = average - GetCenterOfMass(entryA);
      var averageB  = average - GetCenterOfMass(entryB);
      var normalRaw = (linear + GetAngularInverseMass(entryA, averageA, normal, useRotation) + GetAngularInverseMass(entryB, averageB, normal, useRotation)).RawValue;
      EnsurePerceivedMassInverseRawIsWithinRange(&scene->CachedSettings, entryA, entryB, ref normalRaw, true);
      c->NormalMass.RawValue = (1L << 32) / normalRaw;

      var tangentRaw = linear.RawValue;
      EnsurePerceivedMassInverseRawIsWithinRange(&scene->CachedSettings, entryA, entryB, ref tangentRaw, false);
      c->TangentMass.RawValue = (1L << 32) / tangentRaw;
    }

    /// <summary>
    /// Impulse of one contact constraint of a manifold at its contact point (the constraint's Ra
    /// and Rb already hold <paramref name="contactPoint"/>), from the current velocities of the
    /// bodies. The impulses (linear and angular, per body) are stored in
    /// the constraint for the aggregation and the velocity changes they cause are returned.
    /// <paramref name="solved"/> is cleared when the contact needs an impulse.
    /// </summary>
    private static unsafe AccumulatedImpulseCollection ComputeImpulse(Scene3D* scene, ConstraintData* cst, CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB, ref FPVector3 contactPoint, bool useRotation, ref QBoolean solved) {
      GetBodyVelocities(entryA, out var vA, out var wA);
      GetBodyVelocities(entryB, out var vB, out var wB);

      var result = default(AccumulatedImpulseCollection);
      var c      = &cst->CollisionCst;
      var normal = m->Normal;

      var relative = vB + FPVector3.Cross(wB, c->Rb) - vA - FPVector3.Cross(wA, c->Ra);
      var normalVelocity = FPVector3.Dot(relative, normal);

      if (normalVelocity.RawValue > -SOLVED_VELOCITY_RAW) {
        // separating or resting: nothing to do
        cst->WasSolved = true;
        cst->ImpulsesA = default;
        cst->ImpulsesB = default;
        return result;
      }

      var restitution = -normalVelocity > RestitutionVelocityThreshold ? m->CombinedRestitution : FP._0;
      var normalImpulse = -(FP._1 + restitution) * normalVelocity * c->NormalMass;
      var impulse = normal * normalImpulse;

      // friction against the sliding velocity, at most friction times the normal impulse
      var tangentVelocity = relative - normal * normalVelocity;
      var tangent = FPVector3.Normalize(tangentVelocity, out var slide);
      if (slide.RawValue > 0) {
        var friction = slide < FP._0_10 ? m->CombinedStaticFriction : m->CombinedDynamicFriction;
        var inverseMass = GetInverseMass(entryA) + GetInverseMass(entryB) + GetAngularInverseMass(entryA, c->Ra, tangent, useRotation) + GetAngularInverseMass(entryB, c->Rb, tangent, useRotation);
        var tangentMass = inverseMass.RawValue > 0 ? FP._1 / inverseMass : c->TangentMass;
        var tangentImpulse = FPMath.Min(slide * tangentMass, friction * normalImpulse);
        impulse -= tangent * tangentImpulse;
      }

      cst->WasSolved        = false;
      cst->ImpulsesB.Linear = impulse;
      cst->ImpulsesA.Linear = -impulse;
      if (useRotation) {
        cst->ImpulsesB.Angular = FPVector3.Cross(c->Rb, impulse);
        cst->ImpulsesA.Angular = FPVector3.Cross(c->Ra, -impulse);
      } else {
        cst->ImpulsesB.Angular = default;
        cst->ImpulsesA.Angular = default;
      }

      result.A.Velocity = GetVelocityChange(entryA, c->Ra, -impulse, useRotation, out result.A.AngularVelocity);
      result.B.Velocity = GetVelocityChange(entryB, c->Rb, impulse, useRotation, out result.B.AngularVelocity);

      solved = false;
      return result;
    }

    /// <summary>
    /// Initializes the contact constraints of the solver manifolds; threads claim slices.
    /// </summary>
    private static unsafe void Task_CollisionSolverInit(FrameThreadSafe frame, int start, int count, void* arg) {
      CollisionSolverInit(frame, (Scene3D*)arg, false);
    }

    /// <summary>
    /// As <see cref="Task_CollisionSolverInit"/>, with the extra average-point constraint of the
    /// multi-point manifolds that the Gauss-Seidel solver uses.
    /// </summary>
    private static unsafe void Task_CollisionSolverInitLegacyGS(FrameThreadSafe frame, int start, int count, void* arg) {
      CollisionSolverInit(frame, (Scene3D*)arg, true);
    }

    private static unsafe void CollisionSolverInit(FrameThreadSafe frame, Scene3D* scene, bool legacy) {
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var manifoldsCount);
      if (manifoldsCount == 0) {
        return;
      }

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerInitCollisionSolver, manifoldsCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          InitCollisionConstraints(scene, manifolds[i], legacy);
        }
      }
    }

    /// <summary>
    /// One Jacobi pass over the contact constraints: every constraint's impulse from the current
    /// velocities. arg is the iteration's slice indexer.
    /// </summary>
    private static unsafe void Task_CollisionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene     = frame.Context.Physics3D._scene3D;
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var manifoldsCount);
      if (manifoldsCount == 0) {
        return;
      }

      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var constraints = scene->_collisionSolverData.GetBuffer();

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)arg, manifoldsCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var m      = manifolds[i];
          var entryA = m->GetEntryA(scene);
          var entryB = m->GetEntryB(scene);
          var cst    = constraints + m->ConstraintDataIndex;

          QBoolean solved = true;
          for (var c = 0; c < m->ContactPointsCount; ++c) {
            var point = CollisionManifold3D.GetContactPoint(m, c);
            ComputeImpulse(scene, cst + c, m, entryA, entryB, ref point, useRotation, ref solved);
          }
          m->Solved = solved;
        }
      }
    }

    /// <summary>
    /// Adds the impulses of the constraints of each island to the accumulators of its bodies:
    /// per manifold its aggregated constraint (the manifold's first, or for a mesh manifold the one
    /// the mesh aggregation chose), then the joints. Threads claim islands; arg is the indexer.
    /// </summary>
    private static unsafe void Task_VelocitySolverAggregate(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = frame.Context.Physics3D._scene3D;
      var indexer     = (AtomicInt*)arg;
      var islands     = scene->_islands.GetBuffer();
      var constraints = scene->_collisionSolverData.GetBuffer();

      for (;;) {
        var islandIndex = indexer->IncrementPost();
        if (islandIndex >= scene->_islands.Count) {
          break;
        }

        var island = islands + islandIndex;
        if (island->Ignore) {
          continue;
        }

        var manifolds = island->CollisionManifolds.GetBuffer(out var manifoldsCount);
        for (var i = 0; i < manifoldsCount; ++i) {
          var m   = manifolds[i];
          var cst = constraints + m->ConstraintDataIndex;
          if (cst->WasSolved) {
            continue;
          }

          AccumulateSolverImpulses(scene, m->GetEntryA(scene), m->GetEntryB(scene), cst);
        }

        for (var cst = (ConstraintData*)island->JointConstraintHeadAdr; cst != null; cst = (ConstraintData*)cst->NextInIslandAdr) {
          if (cst->IgnoreVelocitySolver || cst->WasSolved) {
            continue;
          }

          AccumulateSolverImpulses(scene, (Entry3D*)cst->JointCst.EntryAAdr, (Entry3D*)cst->JointCst.EntryBAdr, cst);
        }
      }
    }

    private static unsafe void AccumulateSolverImpulses(Scene3D* scene, Entry3D* entryA, Entry3D* entryB, ConstraintData* cst) {
      if (cst->HasDynamicBodyA) {
        AddSolverImpulse(GetBodyEntry(entryA), &cst->ImpulsesA);
      }
      if (cst->HasDynamicBodyB && entryB != null) {
        AddSolverImpulse(GetBodyEntry(entryB), &cst->ImpulsesB);
      }
    }

    /// <summary>
    /// Adds a constraint's impulse to the body's accumulator. An accumulator is no constraint's
    /// impulse, so it is in no list: its NextAdr counts the impulses added.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void AddSolverImpulse(Entry3D* entry, EntrySolverImpulses* impulse) {
      var acc = (EntrySolverImpulses*)entry->SolverImpulsesAdr;
      if (acc == null) {
        return;
      }

      acc->Linear  += impulse->Linear;
      acc->Angular += impulse->Angular;
      acc->NextAdr += 1;
    }

    /// <summary>
    /// The accumulated impulse of a body, averaged over the constraints that pushed it: every
    /// constraint was computed from the same velocities, so the body takes their mean rather than
    /// their sum, which could overshoot (the Jacobi passes stay stable that way).
    /// </summary>
    private static unsafe bool TakeSolverImpulse(EntrySolverImpulses* acc, out FPVector3 linear, out FPVector3 angular) {
      var count = acc->NextAdr;
      linear  = acc->Linear;
      angular = acc->Angular;

      acc->Linear  = default;
      acc->Angular = default;
      acc->NextAdr = 0;

      if (count <= 0) {
        return false;
      }

      if (count > 1) {
        FP divisor = (int)count;
        linear  /= divisor;
        angular /= divisor;
      }

      return true;
    }

    /// <summary>
    /// Applies the accumulated (averaged) impulses to the bodies of the solver entries; threads
    /// claim slices of the solver entries, arg is the indexer.
    /// </summary>
    private static unsafe void Task_VelocitySolverApply(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = frame.Context.Physics3D._scene3D;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var entries     = scene->_solverEntries.GetBuffer(out var entriesCount);
      if (entriesCount == 0) {
        return;
      }

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)arg, entriesCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var entry = entries[i];
          if (TakeSolverImpulse((EntrySolverImpulses*)entry->SolverImpulsesAdr, out var linear, out var angular) == false) {
            continue;
          }

          ApplyImpulse(entry, linear, useRotation ? angular : (FPVector3?)null);
        }
      }
    }

    /// <summary>
    /// Legacy Gauss-Seidel: every iteration solves the island's manifolds and joints one after the
    /// other, applying each impulse before the next is computed. Threads claim islands through the
    /// indexer in arg.
    /// </summary>
    private static unsafe void Task_VelocitySolverLegacyGS(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = frame.Context.Physics3D._scene3D;
      var indexer     = (AtomicInt*)arg;
      var islands     = scene->_islands.GetBuffer();
      var constraints = scene->_collisionSolverData.GetBuffer();
      var buckets     = scene->_buckets.GetBuffer();
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var iterations  = Math.Max(1, (int)scene->CachedSettings.SolverIterations);

      for (;;) {
        var islandIndex = indexer->IncrementPost();
        if (islandIndex >= scene->_islands.Count) {
          break;
        }

        var island = islands + islandIndex;
        if (island->Ignore) {
          continue;
        }

        var manifolds = island->CollisionManifolds.GetBuffer(out var manifoldsCount);
        for (var iteration = 0; iteration < iterations; ++iteration) {
          for (var i = 0; i < manifoldsCount; ++i) {
            var m      = manifolds[i];
            var entryA = m->GetEntryA(scene);
            var entryB = m->GetEntryB(scene);
            var impulses = default(AccumulatedImpulseCollection);
            QBoolean solved = true;

            if (IsMeshManifold(scene, m)) {
              var triManifolds = buckets[m->BucketIndex].TriangleCollisionManifolds;
              for (var next = m->NextInMesh; next != 0; next = triManifolds[next].NextInMesh) {
                var tri = triManifolds + next;
                AccumulateImpulses(scene, constraints + tri->ConstraintDataIndex, tri, entryA, entryB, useRotation, ref impulses, ref solved, AccumulatedImpulseFlags.Accumulate);
              }
            } else {
              AccumulateImpulses(scene, constraints + m->ConstraintDataIndex, m, entryA, entryB, useRotation, ref impulses, ref solved, AccumulatedImpulseFlags.Add);
            }

            if (solved == false) {
              ApplyVelocityChange(GetBodyEntry(entryA), ref impulses.A);
              ApplyVelocityChange(GetBodyEntry(entryB), ref impulses.B);
            }
          }

          for (var cst = (ConstraintData*)island->JointConstraintHeadAdr; cst != null; cst = (ConstraintData*)cst->NextInIslandAdr) {
            if (cst->IgnoreVelocitySolver) {
              continue;
            }

            ComputeJointImpulses(scene, cst);
            if (cst->WasSolved == false) {
              var entryA = (Entry3D*)cst->JointCst.EntryAAdr;
              var entryB = (Entry3D*)cst->JointCst.EntryBAdr;
              if (cst->HasDynamicBodyA) {
                ApplyImpulse(entryA, cst->ImpulsesA.Linear, useRotation ? cst->ImpulsesA.Angular : (FPVector3?)null);
              }
              if (cst->HasDynamicBodyB) {
                ApplyImpulse(entryB, cst->ImpulsesB.Linear, useRotation ? cst->ImpulsesB.Angular : (FPVector3?)null);
              }
            }
          }
        }
      }
    }

    private static unsafe void ApplyVelocityChange(Entry3D* entry, ref AccumulatedImpulse impulse) {
      if (entry->HasDynamicBody == false) {
        return;
      }

      var body = entry->Body3D;
      body->WakeUpInternal();
      entry->ShouldIntegrateVelocity = true;
      body->Velocity        += impulse.Velocity;
      body->AngularVelocity += FreezeRotation(body, impulse.AngularVelocity);
    }

    // ---------------------------------------------------------------------------------------------
    // Integration, penetration and sleep

    /// <summary>
    /// Integrates the velocities of the awake simulated bodies into their transforms; threads claim
    /// slices of the dynamic entries.
    /// </summary>
    private static unsafe void Task_IntegrateVelocity(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var settings    = &scene->CachedSettings;
      var dt          = scene->_deltaTime;
      var entries     = scene->DynamicEntries;
      var useRotation = settings->UseAngularVelocity;

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerIntegrateVelocity, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var entry = entries + i;
          if (entry->HasDynamicBody == false || entry->HasCompoundRoot || entry->Ignore) {
            continue;
          }

          if (entry->Body3D->Status != PhysicsBodyStatus.Active) {
            continue;
          }

          entry->IntegrateVelocity(GetRemainingDeltaTime(entry, dt), settings, true, useRotation);
        }
      }
    }

    /// <summary>
    /// Pushes the bodies of each island out of what they still penetrate: per manifold (per mesh
    /// manifold, its deepest triangle) a fraction of the depth beyond the allowance, shared by the
    /// inverse masses. The corrections of an island are summed before they are applied, so the
    /// order of the manifolds does not matter. Threads claim islands.
    /// </summary>
    private static unsafe void Task_PenetrationCorrection(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene      = (Scene3D*)arg;
      var islands    = scene->_islands.GetBuffer();
      var buckets    = scene->_buckets.GetBuffer();
      var allowance  = scene->CachedSettings.PenetrationAllowance;
      var correction = scene->CachedSettings.PenetrationCorrection;

      for (;;) {
        var islandIndex = Interlocked.Increment(ref scene->_islandsProcessedCorrection) - 1;
        if (islandIndex >= scene->_islands.Count) {
          break;
        }

        var island = islands + islandIndex;
        if (island->Ignore) {
          continue;
        }

        var members = island->Entries.GetBuffer(out var membersCount);
        for (var i = 0; i < membersCount; ++i) {
          members[i]->AccumulatedCorrection = default;
        }

        var manifolds = island->CollisionManifolds.GetBuffer(out var manifoldsCount);
        for (var i = 0; i < manifoldsCount; ++i) {
          var m = manifolds[i];
          if (m->Ignore) {
            continue;
          }

          var deepest = m;
          if (IsMeshManifold(scene, m)) {
            var triManifolds = buckets[m->BucketIndex].TriangleCollisionManifolds;
            deepest = null;
            for (var next = m->NextInMesh; next != 0; next = triManifolds[next].NextInMesh) {
              var tri = triManifolds + next;
              if (tri->Ignore == false && (deepest == null || tri->Penetration.RawValue > deepest->Penetration.RawValue)) {
                deepest = tri;
              }
            }

            if (deepest == null) {
              continue;
            }
          }

          var depth = deepest->Penetration - allowance;
          if (depth.RawValue <= 0) {
            continue;
          }

          var entryA = GetBodyEntry(m->GetEntryA(scene));
          var entryB = GetBodyEntry(m->GetEntryB(scene));
          var inverseMassA = GetInverseMass(entryA);
          var inverseMassB = GetInverseMass(entryB);
          var inverseMass  = inverseMassA + inverseMassB;
          if (inverseMass.RawValue <= 0) {
            continue;
          }

          var push = deepest->Normal * (depth * correction / inverseMass);
          if (entryA->HasDynamicBody) {
            entryA->AccumulatedCorrection -= push * inverseMassA;
          }
          if (entryB->HasDynamicBody) {
            entryB->AccumulatedCorrection += push * inverseMassB;
          }
        }

        for (var i = 0; i < membersCount; ++i) {
          var entry = members[i];
          if (entry->AccumulatedCorrection != FPVector3.Zero) {
            entry->Transform3D->Position += entry->AccumulatedCorrection;
            entry->AccumulatedCorrection = default;
          }
        }
      }
    }

    /// <summary>
    /// Sleep time of the awake bodies that may sleep: it grows while the body moves slower than the
    /// sleep tolerances and restarts otherwise. Threads claim slices of the dynamic entries.
    /// </summary>
    private static unsafe void Task_SleepDetectionEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var settings = &scene->CachedSettings;
      if (settings->AllowSleeping == false) {
        return;
      }

      var dt         = scene->_deltaTime;
      var entries    = scene->DynamicEntries;
      var linearTol  = settings->LinearSleepTolerance * settings->LinearSleepTolerance;
      var angularTol = settings->AngularSleepToleranceInRad * settings->AngularSleepToleranceInRad;

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerSleepDetection, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var entry = entries + i;
          if (entry->HasDynamicBody == false || entry->HasCompoundRoot || entry->Ignore) {
            continue;
          }

          var body = entry->Body3D;
          if (body->Status != PhysicsBodyStatus.Active) {
            continue;
          }

          if (body->AllowSleeping && body->Velocity.SqrMagnitude <= linearTol && body->AngularVelocity.SqrMagnitude <= angularTol) {
            body->_sleepTimeRawInt = (int)Math.Min(int.MaxValue, (long)body->_sleepTimeRawInt + dt.RawValue);
          } else {
            body->_sleepTimeRawInt = 0;
          }
        }
      }
    }
  }
}
