/*
 * Runs the 3D physics step stages in the native library, one method per stage. Each method builds
 * a task-data struct on its own stack that points into the scene's buffers. It then claims work
 * from a counter shared by every thread running the same stage, sets the claimed range on the
 * struct and passes the struct's address to the native entry point. Dynamic entries, solver
 * manifolds and solver entries are claimed in slices through an AtomicInt indexer. Buckets and
 * islands are claimed one at a time. Island building, manifold caching and both narrow phases run
 * as a single call over the whole bucket range. Where arg is not the scene, it is the AtomicInt to
 * claim from, and the scene is read from frame.Context.Physics3D.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum.Task;
  using static PhysicsCommon;

  // The native variants of the 3D step tasks: each hands its task data (with the same work split
  // as the managed task) to its import of the native physics library. They are only scheduled
  // when PhysicsSceneSettings.UseNativeTasks allows it.
  internal partial struct Scene3D {

    /// <summary>
    /// Threads running this stage divide the dynamic entries through the shared
    /// IndexerForcesFirstHalf, so a range claimed by one thread is not taken by another.
    /// </summary>
    private static unsafe void Task_IntegrateForcesFirstHalfNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      // Create takes the step time by ref, so the field is copied into a local first.
      var dt       = scene->_deltaTime;
      var taskData = TaskDataIntegrateForcesFirstHalf.Create(ref dt, &scene->CachedSettings, scene->_entries, scene->DynamicEntries);

      // The slice buffer lives on this stack frame and holds up to SlicePerThreadMaxCount slices,
      // which is the most SlicePerThread hands out per call.
      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerForcesFirstHalf, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        // The same taskData is reused for every slice; only its range changes. Its address is
        // valid only until this method returns.
        taskData.SetDynamicEntriesRange(slice.StartInclusive, slice.EndExclusive);
        task_integrateForcesFirstHalf3D((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_BroadPhaseEntryPreStepNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var dt       = scene->_deltaTime;
      var taskData = TaskDataBroadPhaseEntryPreStep.Create(scene->DynamicEntries, &scene->_mapPhysicsData, &scene->_buckets, ref dt);

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      // Uses the stage's own IndexerEntryPreBuckets, so its claims don't mix with those of the
      // force integration over the same dynamic entries.
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerEntryPreBuckets, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        taskData.SetDynamicEntriesRange(slice.StartInclusive, slice.EndExclusive);
        task_broadPhaseEntryPreStep3D((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_BroadPhaseNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      // The static collider state and the mesh data are held in locals because the task data
      // stores their addresses.
      var state       = GetStaticCollidersState(frame);
      var mesh        = frame.Context.Physics3D._sceneMesh.DataNative;
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      // GetTLS(frame.Thread) gives each thread its own scratch data, so threads working on
      // different buckets don't write to shared temporaries.
      var taskData    = Physics3D.TaskDataBroadPhase.Create(&scene->CachedSettings, &scene->_mapPhysicsData, scene->GetTLS(frame.Thread), &state, &mesh,
        scene->HitCollections, scene->_entries, scene->_queries, scene->_queriesCount, scene->_queriesPerBucketManifolds, scene->_buckets.GetBuffer());

      for (;;) {
        // Interlocked.Increment returns the new value, so subtracting 1 gives a zero-based claim.
        // From a counter at 0, the first caller gets bucket 0 and the next gets bucket 1.
        var bucketIndex = Interlocked.Increment(ref scene->_bucketsProcessedBroadPhase) - 1;
        // Once the counter passes BucketCount, each thread makes one last increment and leaves.
        // The counter then ends above the bucket count.
        if (bucketIndex >= bucketCount) {
          break;
        }

        taskData.SetBucketsRange(bucketIndex, bucketIndex + 1);
        task_broadPhase3D((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_NarrowPhaseNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var mesh     = frame.Context.Physics3D._sceneMesh.DataNative;
      // Covers buckets 0 to BucketCount in a single native call; there is no slicing on this side.
      var taskData = Physics3D.TaskDataNarrowPhase.Create(&mesh, scene->_entries, scene->GetTLS(frame.Thread), scene->_buckets.GetBuffer(), scene->_deltaTime, &scene->CachedSettings, 0, scene->_mapPhysicsData.BucketCount);
      task_narrowPhase3D((IntPtr)(&taskData));
    }

    private static unsafe void Task_NarrowPhaseMeshesNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var mesh     = frame.Context.Physics3D._sceneMesh.DataNative;
      // Builds the same task data as the narrow phase but hands it to the mesh entry point, which
      // keeps mesh contacts in a separate stage.
      var taskData = Physics3D.TaskDataNarrowPhase.Create(&mesh, scene->_entries, scene->GetTLS(frame.Thread), scene->_buckets.GetBuffer(), scene->_deltaTime, &scene->CachedSettings, 0, scene->_mapPhysicsData.BucketCount);
      task_narrowPhase3D_Meshes((IntPtr)(&taskData));
    }

    private static unsafe void Task_BuildIslandsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      // Writes _solverEntries and _islands. The velocity, apply and island sleep stages later size
      // their loops from these counts.
      var taskData = TaskDataBuildIslands.Create(scene->_entries, &scene->_solverEntries, &scene->_islands, scene->_buckets.GetBuffer(), scene->_mapPhysicsData.BucketCount);
      task_BuildIslands3D((IntPtr)(&taskData));
    }

    private static unsafe void Task_CollisionSolverCacheManifoldsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      // Fills _collisionSolverManifolds, whose Count bounds the slicing of the solver init,
      // compute and aggregate stages.
      var taskData = TaskDataCollisionSolverCacheManifolds.Create(scene->_mapPhysicsData.BucketCount, scene->_buckets.GetBuffer(), &scene->_collisionSolverManifolds, &scene->_collisionSolverData, &scene->CachedSettings);
      task_collisionSolverCacheManifolds((IntPtr)(&taskData));
    }

    private static unsafe void Task_CollisionSolverInitNative(FrameThreadSafe frame, int start, int count, void* arg) {
      // Shares its body with the legacy variant below; only the native entry point differs.
      CollisionSolverInitNative(frame, (Scene3D*)arg, false);
    }

    private static unsafe void Task_CollisionSolverInitLegacyGSNative(FrameThreadSafe frame, int start, int count, void* arg) {
      CollisionSolverInitNative(frame, (Scene3D*)arg, true);
    }

    private static unsafe void CollisionSolverInitNative(FrameThreadSafe frame, Scene3D* scene, bool legacy) {
      var taskData = TaskDataCollisionSolverInit.Create(&scene->CachedSettings, scene->_entries, &scene->_collisionSolverManifolds, &scene->_collisionSolverData);

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      // Slices over manifolds rather than entries, so the manifold cache must already be filled
      // when this stage runs.
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerInitCollisionSolver, scene->_collisionSolverManifolds.Count, slices);
      while (slicer.Next(out var slice)) {
        taskData.SetSolverManifoldsRange(slice.StartInclusive, slice.EndExclusive);
        // The same flag holds for every slice, so one call never mixes the two solver paths.
        if (legacy) {
          task_CollisionSolverInitLegacyGS3D((IntPtr)(&taskData));
        } else {
          task_collisionSolverInit((IntPtr)(&taskData));
        }
      }
    }

    private static unsafe void Task_CollisionSolverComputeNative(FrameThreadSafe frame, int start, int count, void* arg) {
      // arg holds the indexer here, not the scene, so the scene pointer comes from the frame's
      // physics context.
      var scene    = frame.Context.Physics3D._scene3D;
      // The step time is passed as its raw fixed-point value.
      var taskData = TaskDataCollisionSolverCompute.Create(scene->_entries, &scene->_collisionSolverManifolds, &scene->_collisionSolverData, &scene->CachedSettings, scene->_deltaTime.RawValue);

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      // The slicer claims from whatever AtomicInt the scheduler passed in arg.
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)arg, scene->_collisionSolverManifolds.Count, slices);
      while (slicer.Next(out var slice)) {
        taskData.SetSolverManifoldsRange(slice.StartInclusive, slice.EndExclusive);
        task_collisionSolverCompute((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_CollisionSolverAggregateContactsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = frame.Context.Physics3D._scene3D;
      var taskData = TaskDataCollisionAggregateContacts.Create(&scene->_collisionSolverManifolds, &scene->_collisionSolverData, &scene->CachedSettings);

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)arg, scene->_collisionSolverManifolds.Count, slices);
      while (slicer.Next(out var slice)) {
        taskData.SetSolverManifoldsRange(slice.StartInclusive, slice.EndExclusive);
        task_collisionSolverAggregateContacts((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_CollisionSolverAggregateMeshNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = frame.Context.Physics3D._scene3D;
      var indexer     = (AtomicInt*)arg;
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var taskData    = TaskDataCollisionSolverAggregateMesh.Create(scene->_buckets.GetBuffer(), &scene->_collisionSolverManifolds, &scene->_collisionSolverData, &scene->CachedSettings);

      for (;;) {
        // IncrementPost returns the value before the increment, which is the bucket to process, so
        // no subtraction is needed here.
        var bucketIndex = indexer->IncrementPost();
        if (bucketIndex >= bucketCount) {
          break;
        }

        // Only one bucket is processed per native call, and the index is reset before each call.
        taskData.SetBucketIndex(bucketIndex);
        task_collisionSolverAggregateMesh((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_VelocitySolverAggregateNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = frame.Context.Physics3D._scene3D;
      var indexer  = (AtomicInt*)arg;
      var taskData = TaskDataVelocitySolverAggregate.Create(scene->_entries, &scene->_collisionSolverData, &scene->_islands);

      for (;;) {
        // Islands are claimed one at a time, since the size of each island varies.
        var islandIndex = indexer->IncrementPost();
        // _islands.Count is read again on every pass. It comes from the island build, which
        // precedes this stage.
        if (islandIndex >= scene->_islands.Count) {
          break;
        }

        taskData.SetIslandIndex(islandIndex);
        task_velocitySolverAggregate((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_VelocitySolverApplyNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = frame.Context.Physics3D._scene3D;
      var taskData = TaskDataVelocitySolverApply.Create(scene->_solverEntries.GetBuffer(), &scene->CachedSettings);

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      // Slices over the flat _solverEntries buffer, not per island, so application is split evenly
      // regardless of island sizes.
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)arg, scene->_solverEntries.Count, slices);
      while (slicer.Next(out var slice)) {
        taskData.SetIndexRange(slice.StartInclusive, slice.EndExclusive);
        task_velocitySolverApply((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_VelocitySolverLegacyGSNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = frame.Context.Physics3D._scene3D;
      var indexer  = (AtomicInt*)arg;
      // The legacy solver gets every buffer in one task data. It then solves a whole island per
      // call, as the loop below sets a single island index.
      var taskData = TaskDataVelocitySolver.Create(scene->_entries, scene->_buckets.GetBuffer(), &scene->_collisionSolverManifolds, &scene->_collisionSolverData, &scene->_islands, &scene->CachedSettings, scene->_deltaTime);

      for (;;) {
        var islandIndex = indexer->IncrementPost();
        if (islandIndex >= scene->_islands.Count) {
          break;
        }

        taskData.SetIslandIndex(islandIndex);
        task_VelocitySolverLegacyGS3D((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_IntegrateVelocityNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var dt       = scene->_deltaTime;
      // Reads the dynamic entries as set up earlier in the step. The count used for slicing is
      // DynamicEntriesCount.
      var taskData = TaskDataIntegrateVelocity.Create(ref dt, &scene->CachedSettings, scene->DynamicEntries);

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerIntegrateVelocity, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        taskData.SetDynamicEntriesRange(slice.StartInclusive, slice.EndExclusive);
        task_IntegrateVelocity3D((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_SleepDetectionEntriesNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      var dt       = scene->_deltaTime;
      // Same slicing as the velocity integration, but with its own IndexerSleepDetection so the
      // two stages claim independently.
      var taskData = TaskDataSleepDetection.Create(ref dt, &scene->CachedSettings, scene->DynamicEntries);

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerSleepDetection, scene->DynamicEntriesCount, slices);
      while (slicer.Next(out var slice)) {
        taskData.SetDynamicEntriesRange(slice.StartInclusive, slice.EndExclusive);
        task_SleepDetection((IntPtr)(&taskData));
      }
    }

    private static unsafe void Task_SleepDetectionIslandsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene    = (Scene3D*)arg;
      // Island sleep reads only the settings and the islands, so no entries or buckets are passed.
      var taskData = TaskDataSleepDetectionIsland.Create(&scene->CachedSettings, &scene->_islands);

      for (;;) {
        // Uses its own counter, _islandsProcessedSleepDetection, separate from the AtomicInt
        // indexers used by the solver island loops.
        var islandIndex = Interlocked.Increment(ref scene->_islandsProcessedSleepDetection) - 1;
        if (islandIndex >= scene->_islands.Count) {
          break;
        }

        taskData.SetIslandIndex(islandIndex);
        task_SleepDetectionIslands((IntPtr)(&taskData));
      }
    }
  }
}
