/*
 * Runs one 3D physics step over a scene of entries, queries, broadphase buckets, islands and
 * solver buffers, all held in unmanaged memory that Allocate creates once and ResetScene clears
 * each step. Update stores the step time, refreshes the map and hands scheduling to
 * TaskManagementData; the scheduled tasks receive the scene as a void pointer and split work
 * through shared atomic counters that TaskManagementData.Reset zeroes. Several stages have a
 * managed and a native task variant, and a getter picks one by flag. Scene-mesh traversals walk
 * the triangle grid for line casts, shape casts and overlaps and pass each surviving triangle to a
 * delegate. Later tasks run narrowphase checks per bucket, fire enter, stay and exit callbacks on
 * the main thread, rebuild the solver manifold lists, average contact impulses and put quiet
 * islands to sleep.
 */
namespace Quantum.Physics3D {
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;
  using System;
  using System.Diagnostics;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Threading;
  using Quantum;
  using Utils = Quantum.Utils;
  using Quantum.Core;
  using Quantum.Collections;
  using Quantum.Task;
  using Quantum.Profiling;
  using static PhysicsCommon;
  using static Shape3D;
  using static PhysicsSceneSettings;

  internal partial struct Scene3D {

    private unsafe partial struct TaskManagementData {

      /// <summary>
      /// Number of velocity-solver tasks per solver iteration for the hybrid solver;
      /// GetSolverTypeTaskCount returns it and Allocate multiplies it by SolverIterations to size
      /// the per-task indexer array, so 4 iterations need 5 * 4 = 20 counters.
      /// </summary>
      const int CollisionSolverHjgsTasksCount = 5;
      /// <summary>
      /// Task count per iteration for the legacy Gauss-Seidel solver, so 10 iterations need 1 * 10
      /// = 10 velocity indexer counters.
      /// </summary>
      const int CollisionSolverGsTasksCount   = 1;
      /// <summary>
      /// Task count per iteration for the joint velocity solver.
      /// </summary>
      const int JointsVelSolverIterationTasksCount = 1;
      /// <summary>
      /// Tasks per position-solver iteration; Allocate sizes the position indexer array as this
      /// times PositionSolverIterations, so 2 iterations need 6 counters.
      /// </summary>
      const int JointPosSolverIterationTasksCount = 3;

      /// <summary>
      /// Handles for the managed task delegates; RegisterCallbacks fills each one by ref, and
      /// scheduling code reads them to queue work, so they hold no valid value until
      /// RegisterCallbacks has run.
      /// </summary>
      TaskDelegateHandle _taskCreateEntries;
      TaskDelegateHandle _taskCreateEntriesMapping;
      TaskDelegateHandle _taskIntegrateForcesFirstHalf;
      TaskDelegateHandle _taskBroadPhaseEntryPreStep;
      TaskDelegateHandle _taskBroadPhaseQueryPreStep;
      TaskDelegateHandle _taskBroadPhase;
      TaskDelegateHandle _taskNarrowPhase;
      TaskDelegateHandle _taskNarrowPhaseMeshes;
      TaskDelegateHandle _taskSortCcdManifolds;
      TaskDelegateHandle _taskCcdCallbacks;
      TaskDelegateHandle _taskCallbacks;
      TaskDelegateHandle _taskCallbacksUpdateEntries;
      TaskDelegateHandle _taskCallbacksUpdateManifolds;
      TaskDelegateHandle _taskBuildIslands;
      TaskDelegateHandle _taskBuildJointIslands;
      TaskDelegateHandle _taskIntegrateFirstToi;
      TaskDelegateHandle _taskCollisionSolverInitLegacyGS;
      TaskDelegateHandle _taskVelocitySolverLegacyGS;
      TaskDelegateHandle _taskCollisionSolverCacheManifolds;
      TaskDelegateHandle _taskCollisionSolverInit;
      TaskDelegateHandle _taskCollisionSolverCompute;
      TaskDelegateHandle _taskCollisionSolverAggregateMesh;
      TaskDelegateHandle _taskCollisionSolverAggregate;
      TaskDelegateHandle _taskJointsCacheEntries;
      TaskDelegateHandle _taskJointVelocitySolverInit;
      TaskDelegateHandle _taskJointVelocitySolverCompute;
      TaskDelegateHandle _taskVelocitySolverAggregate;
      TaskDelegateHandle _taskVelocitySolverApply;
      TaskDelegateHandle _taskIntegrateVelocity;
      TaskDelegateHandle _taskPenetrationCorrection;
      TaskDelegateHandle _taskPosSolverCompute;
      TaskDelegateHandle _taskPosSolverAggregate;
      TaskDelegateHandle _taskPosSolverApply;
      TaskDelegateHandle _taskSleepDetectionEntries;
      TaskDelegateHandle _taskSleepDetectionIslands;
      TaskDelegateHandle _taskQueryResolve;
      TaskDelegateHandle _taskEmptyBarrier;

      /// <summary>
      /// Handles for the native variants of the same stages; the paired getters below return these
      /// in place of the managed handles when shouldUseNative is true.
      /// </summary>
      TaskDelegateHandle _taskIntegrateForcesFirstHalfNative;
      TaskDelegateHandle _taskBroadPhaseEntryPreStepNative;
      TaskDelegateHandle _taskBroadPhaseNative;
      TaskDelegateHandle _taskNarrowPhaseNative;
      TaskDelegateHandle _taskNarrowPhaseMeshesNative;
      TaskDelegateHandle _taskCallbacksUpdateManifoldsNative;
      TaskDelegateHandle _taskBuildIslandsNative;
      TaskDelegateHandle _taskCollisionSolverInitLegacyGSNative;
      TaskDelegateHandle _taskVelocitySolverLegacyGSNative;
      TaskDelegateHandle _taskCollisionSolverCacheManifoldsNative;
      TaskDelegateHandle _taskCollisionSolverInitNative;
      TaskDelegateHandle _taskCollisionSolverComputeNative;
      TaskDelegateHandle _taskCollisionSolverAggregateNative;
      TaskDelegateHandle _taskCollisionSolverAggregateMeshNative;
      TaskDelegateHandle _taskVelocitySolverAggregateNative;
      TaskDelegateHandle _taskVelocitySolverApplyNative;
      TaskDelegateHandle _taskIntegrateVelocityNative;
      TaskDelegateHandle _taskSleepDetectionEntriesNative;
      TaskDelegateHandle _taskSleepDetectionIslandsNative;

      /// <summary>
      /// Shared work cursors: parallel tasks draw their next bucket or item index from these
      /// counters so that each index is handed to one worker. Reset sets them back to 0, so it must
      /// run before a step's tasks are scheduled, or workers would start past the end and skip all
      /// work.
      /// </summary>
      internal AtomicInt IndexerForcesFirstHalf;
      internal AtomicInt IndexerEntryPreBuckets;
      internal AtomicInt IndexerQueryPreBuckets;
      internal AtomicInt IndexerPostCallbacksUpdateEntries;
      internal AtomicInt IndexerPostCallbacksUpdateManifolds;
      internal AtomicInt IndexerJointVelocitySolverInit;
      internal AtomicInt IndexerIntegrateFirstToi;
      internal AtomicInt IndexerInitCollisionSolver;
      internal AtomicInt IndexerIntegrateVelocity;
      internal AtomicInt IndexerSleepDetection;
      /// <summary>
      /// Array of counters, one per velocity-solver task per iteration, laid out contiguously with
      /// _indexerVelocitySolverTasksCapacity slots; Reset clears the whole array each step.
      /// </summary>
      AtomicInt*       _indexerVelocitySolverTasks;

      /// <summary>
      /// Each getter returns the native handle when the flag is true and the managed handle
      /// otherwise, with false as the default, so callers only name the stage once.
      /// </summary>
      TaskDelegateHandle GetTaskIntegrateForcesFirstHalf(bool shouldUseNative = false) =>
        shouldUseNative ? _taskIntegrateForcesFirstHalfNative : _taskIntegrateForcesFirstHalf;

      TaskDelegateHandle GetTaskBroadPhaseEntryPreStep(bool shouldUseNative = false) =>
        shouldUseNative ? _taskBroadPhaseEntryPreStepNative : _taskBroadPhaseEntryPreStep;

      TaskDelegateHandle GetTaskBroadPhase(bool shouldUseNative = false) =>
        shouldUseNative ? _taskBroadPhaseNative : _taskBroadPhase;

      TaskDelegateHandle GetTaskNarrowPhase(bool shouldUseNative = false) =>
        shouldUseNative ? _taskNarrowPhaseNative : _taskNarrowPhase;

      TaskDelegateHandle GetTaskNarrowPhaseMeshes(bool shouldUseNative = false) =>
        shouldUseNative ? _taskNarrowPhaseMeshesNative : _taskNarrowPhaseMeshes;

      TaskDelegateHandle GetTaskCallbacksUpdateManifolds(bool shouldUseNative = false) =>
        shouldUseNative ? _taskCallbacksUpdateManifoldsNative : _taskCallbacksUpdateManifolds;

      TaskDelegateHandle GetTaskBuildIslands(bool shouldUseNative = false) =>
        shouldUseNative ? _taskBuildIslandsNative : _taskBuildIslands;

      TaskDelegateHandle GetTaskCollisionSolverInitLegacyGS(bool shouldUseNative = false) =>
        shouldUseNative ? _taskCollisionSolverInitLegacyGSNative : _taskCollisionSolverInitLegacyGS;

      TaskDelegateHandle GetTaskVelocitySolverLegacyGS(bool shouldUseNative = false) =>
        shouldUseNative ? _taskVelocitySolverLegacyGSNative : _taskVelocitySolverLegacyGS;

      TaskDelegateHandle GetTaskCollisionSolverCacheManifolds(bool shouldUseNative = false) =>
        shouldUseNative ? _taskCollisionSolverCacheManifoldsNative : _taskCollisionSolverCacheManifolds;

      TaskDelegateHandle GetTaskCollisionSolverInit(bool shouldUseNative = false) =>
        shouldUseNative ? _taskCollisionSolverInitNative : _taskCollisionSolverInit;

      TaskDelegateHandle GetTaskCollisionSolverCompute(bool shouldUseNative = false) =>
        shouldUseNative ? _taskCollisionSolverComputeNative : _taskCollisionSolverCompute;

      TaskDelegateHandle GetTaskCollisionSolverAggregate(bool shouldUseNative = false) =>
        shouldUseNative ? _taskCollisionSolverAggregateNative : _taskCollisionSolverAggregate;

      TaskDelegateHandle GetTaskCollisionSolverAggregateMesh(bool shouldUseNative = false) =>
        shouldUseNative ? _taskCollisionSolverAggregateMeshNative : _taskCollisionSolverAggregateMesh;

      TaskDelegateHandle GetTaskVelocitySolverAggregate(bool shouldUseNative = false) =>
        shouldUseNative ? _taskVelocitySolverAggregateNative : _taskVelocitySolverAggregate;

      TaskDelegateHandle GetTaskVelocitySolverApply(bool shouldUseNative = false) =>
        shouldUseNative ? _taskVelocitySolverApplyNative : _taskVelocitySolverApply;

      TaskDelegateHandle GetTaskIntegrateVelocity(bool shouldUseNative = false) =>
        shouldUseNative ? _taskIntegrateVelocityNative : _taskIntegrateVelocity;

      /// <summary>
      /// This getter maps to the per-entry sleep detection handles; the island variant follows.
      /// </summary>
      TaskDelegateHandle GetTaskSleepDetection(bool shouldUseNative = false) =>
        shouldUseNative ? _taskSleepDetectionEntriesNative : _taskSleepDetectionEntries;

      TaskDelegateHandle GetTaskSleepDetectionIslands(bool shouldUseNative = false) =>
        shouldUseNative ? _taskSleepDetectionIslandsNative : _taskSleepDetectionIslands;

      /// <summary>
      /// Slot count of _indexerVelocitySolverTasks; Reset and the ensure method read it, and it
      /// stays 0 while no array exists.
      /// </summary>
      int _indexerVelocitySolverTasksCapacity;

      /// <summary>
      /// Counters for the position solver tasks, sized like the velocity array but from
      /// JointPosSolverIterationTasksCount.
      /// </summary>
      AtomicInt* _indexerPositionSolverTasks;

      int _indexerPositionSolverTasksCapacity;

      /// <summary>
      /// Zeroes every cursor and both counter arrays so the next step's tasks hand out indices from
      /// 0 again. The arrays are cleared over their full capacity in bytes, not just the part the
      /// current settings use.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void Reset() {
        IndexerForcesFirstHalf.Exchange(0);
        IndexerEntryPreBuckets.Exchange(0);
        IndexerQueryPreBuckets.Exchange(0);
        IndexerInitCollisionSolver.Exchange(0);
        IndexerPostCallbacksUpdateEntries.Exchange(0);
        IndexerPostCallbacksUpdateManifolds.Exchange(0);
        IndexerJointVelocitySolverInit.Exchange(0);
        IndexerIntegrateVelocity.Exchange(0);
        IndexerSleepDetection.Exchange(0);
        IndexerIntegrateFirstToi.Exchange(0);
        // The byte count is sizeof(AtomicInt) times the slot count; with a null pointer and
        // capacity 0 the clear length is 0.
        Utils.Clear(_indexerVelocitySolverTasks, sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
        Utils.Clear(_indexerPositionSolverTasks, sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
      }

      /// <summary>
      /// Grows the velocity counter array only when it is too small, discarding the old contents;
      /// the new capacity is rounded up to a power of two, so a request for 20 gives 32 cleared
      /// slots.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void EnsureVelocitySolverIndexerCapacity(Allocator allocator, int capacity) {
        if (_indexerVelocitySolverTasksCapacity >= capacity) {
          return;
        }
        if (_indexerVelocitySolverTasks != null) {
          allocator.Free(_indexerVelocitySolverTasks);
          // Capacity is dropped to 0 right after the free so the field never describes freed
          // memory.
          _indexerVelocitySolverTasksCapacity = 0;
        }
        _indexerVelocitySolverTasksCapacity = Utils.GetNextPowerOfTwo(capacity);
        _indexerVelocitySolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void EnsurePositionSolverIndexerCapacity(Allocator allocator, int capacity) {
        if (_indexerPositionSolverTasksCapacity >= capacity) {
          return;
        }
        if (_indexerPositionSolverTasks != null) {
          allocator.Free(_indexerPositionSolverTasks);
          _indexerPositionSolverTasksCapacity = 0;
        }
        _indexerPositionSolverTasksCapacity = Utils.GetNextPowerOfTwo(capacity);
        _indexerPositionSolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
      }

      /// <summary>
      /// Calls Dispose first, so calling Allocate again replaces the arrays instead of leaking
      /// them. Unlike the ensure methods, capacities here are the exact product with no rounding,
      /// and an unknown solver type throws from GetSolverTypeTaskCount before anything is
      /// allocated.
      /// </summary>
      internal void Allocate(Allocator allocator, PhysicsCommon.Config config) {
        Dispose(allocator);
        _indexerVelocitySolverTasksCapacity = GetSolverTypeTaskCount(config.SolverType) * config.SolverIterations;
        _indexerVelocitySolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
        _indexerPositionSolverTasksCapacity = JointPosSolverIterationTasksCount * config.PositionSolverIterations;
        _indexerPositionSolverTasks = (AtomicInt*)allocator.AllocAndClear(sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
      }

      /// <summary>
      /// Frees both counter arrays and zeroes pointers and capacities; a second call finds default
      /// pointers and only zeroes the capacities again.
      /// </summary>
      internal void Dispose(Allocator allocator) {
        if (_indexerVelocitySolverTasks != default) {
          allocator.Free(_indexerVelocitySolverTasks);
          _indexerVelocitySolverTasks = default;
        }
        _indexerVelocitySolverTasksCapacity = 0;
        if (_indexerPositionSolverTasks != default) {
          allocator.Free(_indexerPositionSolverTasks);
          _indexerPositionSolverTasks = default;
        }
        _indexerPositionSolverTasksCapacity = 0;
      }

      /// <summary>
      /// Maps the configured solver type to its per-iteration task count; any value other than the
      /// two handled types throws ArgumentOutOfRangeException.
      /// </summary>
      int GetSolverTypeTaskCount(ConstraintsSolverType solverType) {
        switch (solverType) {
          case ConstraintsSolverType.LegacyGaussSeidel:             return CollisionSolverGsTasksCount;
          case ConstraintsSolverType.HybridJacobiGaussSeidel:       return CollisionSolverHjgsTasksCount;
          default:                                                  throw new ArgumentOutOfRangeException(nameof(solverType), solverType, null);
        }
      }

      /// <summary>
      /// Registers every task method with the task context under a profiling name and stores the
      /// returned handle in the matching field. Scene3D.Allocate calls this as its last step, so
      /// handles are valid before the first Update schedules work.
      /// </summary>
      internal void RegisterCallbacks(TaskContext context) {
        // broadphase preparation
        context.RegisterDelegate(Task_CreateEntries, "Physics3D.CreateEntries", ref _taskCreateEntries);
        context.RegisterDelegate(Task_CreateEntriesMapping, "Physics3D.CreateEntriesMapping", ref _taskCreateEntriesMapping);
        // integrate forces
        context.RegisterDelegate(Task_IntegrateForcesFirstHalf, "Physics3D.IntegrateForces", ref _taskIntegrateForcesFirstHalf);
        // broadphase
        context.RegisterDelegate(Task_BroadPhaseEntryPreStep, "Physics3D.EntryPreStep", ref _taskBroadPhaseEntryPreStep);
        context.RegisterDelegate(Task_BroadPhaseQueryPreStep, "Physics3D.QueryPreStep", ref _taskBroadPhaseQueryPreStep);
        context.RegisterDelegate(Task_BroadPhase, "Physics3D.BroadPhase", ref _taskBroadPhase);
        // narrowphase
        context.RegisterDelegate(Task_NarrowPhase, "Physics3D.NarrowPhase", ref _taskNarrowPhase);
        context.RegisterDelegate(Task_NarrowPhaseMeshes, "Physics3D.NarrowPhase.Meshes", ref _taskNarrowPhaseMeshes);
        // CCD sorting
        context.RegisterDelegate(Task_SortCcdManifolds, "Physics3D.SortCcdManifolds", ref _taskSortCcdManifolds);
        // CCD
        context.RegisterDelegate(Task_CcdCallbacks, "Physics3D.Callbacks.CCD", ref _taskCcdCallbacks);
        // post narrow checks includes callbacks and solver aggregation
        context.RegisterDelegate(Task_Callbacks, "Physics3D.Callbacks", ref _taskCallbacks);
        context.RegisterDelegate(Task_PostCallbacksUpdateEntries, "Physics3D.Callbacks.UpdateEntries", ref _taskCallbacksUpdateEntries);
        context.RegisterDelegate(Task_PostCallbacksUpdateManifolds, "Physics3D.Callbacks.UpdateManifolds", ref _taskCallbacksUpdateManifolds);
        context.RegisterDelegate(Task_JointsCacheEntries, "Physics3D.Joints.CacheEntries", ref _taskJointsCacheEntries);
        // island generation
        context.RegisterDelegate(Task_BuildIslands, "Physics3D.IslandGeneration", ref _taskBuildIslands);
        context.RegisterDelegate(Task_BuildJointIslands, "Physics3D.Islands.Joints", ref _taskBuildJointIslands);
        // CCD
        context.RegisterDelegate(Task_IntegrateFirstTOI, "Physics3D.CCD.IntegrateFirstTOI", ref _taskIntegrateFirstToi);
        // velocity solver LGS
        context.RegisterDelegate(Task_VelocitySolverLegacyGS, "Physics3D.VelocitySolver.LGS", ref _taskVelocitySolverLegacyGS);
        context.RegisterDelegate(Task_CollisionSolverInitLegacyGS, "Physics3D.CollisionSolver.InitLGS", ref _taskCollisionSolverInitLegacyGS);
        // velocity solver HJGS
        context.RegisterDelegate(Task_CollisionSolverCacheManifolds, "Physics3D.CollisionSolver.CacheManifolds", ref _taskCollisionSolverCacheManifolds);
        context.RegisterDelegate(Task_CollisionSolverInit, "Physics3D.CollisionSolver.Init", ref _taskCollisionSolverInit);
        context.RegisterDelegate(Task_CollisionSolverCompute, "Physics3D.CollisionSolver.Compute", ref _taskCollisionSolverCompute);
        context.RegisterDelegate(Task_CollisionSolverAggregateContacts, "Physics3D.CollisionSolver.Aggregate", ref _taskCollisionSolverAggregate);
        context.RegisterDelegate(Task_CollisionSolverAggregateMesh, "Physics3D.CollisionSolver.AggregateMesh", ref _taskCollisionSolverAggregateMesh);
        // velocity solver joints
        context.RegisterDelegate(Task_JointVelocitySolverInit, "Physics3D.JointsVelocity.Init", ref _taskJointVelocitySolverInit);
        context.RegisterDelegate(Task_JointVelocitySolverCompute, "Physics3D.JointsVelocity.Compute", ref _taskJointVelocitySolverCompute);
        // velocity solver general
        context.RegisterDelegate(Task_VelocitySolverAggregate, "Physics3D.VelocitySolver.Aggregate", ref _taskVelocitySolverAggregate);
        context.RegisterDelegate(Task_VelocitySolverApply, "Physics3D.VelocitySolver.Apply", ref _taskVelocitySolverApply);
        context.RegisterDelegate(Task_PenetrationCorrection, "Physics3D.PenetrationCorrection", ref _taskPenetrationCorrection);
        // integrate velocity
        context.RegisterDelegate(Task_IntegrateVelocity, "Physics3D.VelocityIntegration", ref _taskIntegrateVelocity);
        // position solver
        context.RegisterDelegate(Task_PositionSolverCompute, "Physics3D.PositionSolver.Compute", ref _taskPosSolverCompute);
        context.RegisterDelegate(Task_PositionSolverAggregate, "Physics3D.PositionSolver.Aggregate", ref _taskPosSolverAggregate);
        context.RegisterDelegate(Task_PositionSolverApply, "Physics3D.PositionSolver.Apply", ref _taskPosSolverApply);
        // sleep detection
        context.RegisterDelegate(Task_SleepDetectionEntries, "Physics3D.SleepDetection.Entries", ref _taskSleepDetectionEntries);
        context.RegisterDelegate(Task_SleepDetectionIslands, "Physics3D.SleepDetection.Islands", ref _taskSleepDetectionIslands);
        // queries
        context.RegisterDelegate(Task_QueryResolve, "Physics3D.QueryResolve", ref _taskQueryResolve);
        // no-op
        context.RegisterDelegate(Task_EmptyBarrier, "Physics3D.Barrier", ref _taskEmptyBarrier);

        // integrate forces (native)
        context.RegisterDelegate(Task_IntegrateForcesFirstHalfNative, "Physics3D.Native.IntegrateForces", ref _taskIntegrateForcesFirstHalfNative);
        // broadphase (native)
        context.RegisterDelegate(Task_BroadPhaseEntryPreStepNative, "Physics3D.Native.EntryPreStep", ref _taskBroadPhaseEntryPreStepNative);
        context.RegisterDelegate(Task_BroadPhaseNative, "Physics3D.Native.BroadPhase", ref _taskBroadPhaseNative);
        // narrowphase (native)
        context.RegisterDelegate(Task_NarrowPhaseNative, "Physics3D.Native.NarrowPhase", ref _taskNarrowPhaseNative);
        context.RegisterDelegate(Task_NarrowPhaseMeshesNative, "Physics3D.Native.NarrowPhase.Meshes", ref _taskNarrowPhaseMeshesNative);
        // post narrow checks includes callbacks and solver aggregation
        context.RegisterDelegate(Task_PostCallbacksUpdateManifoldsNative, "Physics3D.Native.Callbacks.UpdateManifolds", ref _taskCallbacksUpdateManifoldsNative);
        // island generation (native)
        context.RegisterDelegate(Task_BuildIslandsNative, "Physics3D.Native.IslandGeneration", ref _taskBuildIslandsNative);
        // velocity solver LGS (native)
        context.RegisterDelegate(Task_CollisionSolverInitLegacyGSNative, "Physics3D.Native.CollisionSolver.InitLGS", ref _taskCollisionSolverInitLegacyGSNative);
        context.RegisterDelegate(Task_VelocitySolverLegacyGSNative, "Physics3D.Native.VelocitySolver.LGS", ref _taskVelocitySolverLegacyGSNative);
        // velocity solver HJGS (native)
        context.RegisterDelegate(Task_CollisionSolverCacheManifoldsNative, "Physics3D.Native.CollisionSolver.CacheManifolds", ref _taskCollisionSolverCacheManifoldsNative);
        context.RegisterDelegate(Task_CollisionSolverComputeNative, "Physics3D.Native.CollisionSolver.Compute", ref _taskCollisionSolverComputeNative);
        context.RegisterDelegate(Task_CollisionSolverInitNative, "Physics3D.Native.CollisionSolver.Init", ref _taskCollisionSolverInitNative);
        context.RegisterDelegate(Task_CollisionSolverAggregateContactsNative, "Physics3D.Native.CollisionSolver.Aggregate", ref _taskCollisionSolverAggregateNative);
        context.RegisterDelegate(Task_CollisionSolverAggregateMeshNative, "Physics3D.Native.CollisionSolver.AggregateMesh", ref _taskCollisionSolverAggregateMeshNative);
        // velocity solver general (native)
        context.RegisterDelegate(Task_VelocitySolverAggregateNative, "Physics3D.Native.VelocitySolver.Aggregate", ref _taskVelocitySolverAggregateNative);
        context.RegisterDelegate(Task_VelocitySolverApplyNative, "Physics3D.Native.VelocitySolver.Apply", ref _taskVelocitySolverApplyNative);
        // integrate velocity (native)
        context.RegisterDelegate(Task_IntegrateVelocityNative, "Physics3D.Native.VelocityIntegration", ref _taskIntegrateVelocityNative);
        // sleep detection (native)
        context.RegisterDelegate(Task_SleepDetectionEntriesNative, "Physics3D.Native.SleepDetectionEntries", ref _taskSleepDetectionEntriesNative);
        context.RegisterDelegate(Task_SleepDetectionIslandsNative, "Physics3D.Native.SleepDetectionIslands", ref _taskSleepDetectionIslandsNative);
      }

      /// <summary>
      /// Does nothing; its registered handle gives the task graph a point where earlier tasks must
      /// finish before later ones start.
      /// </summary>
      static void Task_EmptyBarrier(FrameThreadSafe frame, int start, int count, void* arg) {
      }
    }

    /// <summary>
    /// Bit flags for AccumulatedImpulse.Accumulate: Linear and Angular choose which velocity parts
    /// change, while Add and Accumulate choose the combining rule and exactly one of the two must
    /// be set. All covers both parts but no rule, so callers OR a rule in.
    /// </summary>
    [Flags]
    enum AccumulatedImpulseFlags
    {
      Linear = 1 << 0,
      Angular = 1 << 1,
      Add = 1 << 2,
      Accumulate = 1 << 3,
      All = Linear | Angular,
    }

    /// <summary>
    /// Velocity change for one body, built up from several impulses before being applied; values
    /// are raw fixed-point with 16 fractional bits, as the &gt;&gt; 16 shifts in the methods show.
    /// </summary>
    struct AccumulatedImpulse {
      public FPVector3 Velocity;
      public FPVector3 AngularVelocity;

      /// <summary>
      /// Add mode sums components. Accumulate mode adds only as much of the impulse as is missing
      /// along its own direction: with existing velocity (1,0,0) and impulse (2,0,0), dot 2 and
      /// squared length 4 give factor (4-2)/4 = 0.5, so (1,0,0) is added and the result is (2,0,0);
      /// with existing (3,0,0), dot 6 is not below 4 and nothing changes. Opposing impulses (dot
      /// &lt;= 0) are added whole. Angular uses the same rule.
      /// </summary>
      public void Accumulate(AccumulatedImpulse impulse, AccumulatedImpulseFlags flags) {
        var add = (flags & AccumulatedImpulseFlags.Add) == AccumulatedImpulseFlags.Add;
        // Exactly one of Add and Accumulate must be present; with both or neither the combining
        // rule would be undefined.
        Assert.Check(add != ((flags & AccumulatedImpulseFlags.Accumulate) == AccumulatedImpulseFlags.Accumulate));

        if ((flags & AccumulatedImpulseFlags.Linear) == AccumulatedImpulseFlags.Linear) {
          if (add) {
            Velocity.X.RawValue += impulse.Velocity.X.RawValue;
            Velocity.Y.RawValue += impulse.Velocity.Y.RawValue;
            Velocity.Z.RawValue += impulse.Velocity.Z.RawValue;
          } else {
            // Fixed-point dot product of the current and incoming linear velocity, each product
            // shifted by 16 to stay in 16.16.
            var dotVel = (Velocity.X.RawValue * impulse.Velocity.X.RawValue >> 16) + (Velocity.Y.RawValue * impulse.Velocity.Y.RawValue >> 16) + (Velocity.Z.RawValue * impulse.Velocity.Z.RawValue >> 16);
            if (dotVel <= 0) {
              Velocity.X.RawValue += impulse.Velocity.X.RawValue;
              Velocity.Y.RawValue += impulse.Velocity.Y.RawValue;
              Velocity.Z.RawValue += impulse.Velocity.Z.RawValue;
            } else {
              var dotImp = (impulse.Velocity.X.RawValue * impulse.Velocity.X.RawValue >> 16) + (impulse.Velocity.Y.RawValue * impulse.Velocity.Y.RawValue >> 16) + (impulse.Velocity.Z.RawValue * impulse.Velocity.Z.RawValue >> 16);
              // When the current velocity already reaches the impulse's length along its
              // direction, the impulse adds nothing.
              if (dotVel < dotImp) {
                // Scale factor 1 - dot/|impulse|^2 in 16.16; adding the impulse times this factor
                // makes the velocity's component along the impulse equal to the impulse.
                dotVel = (dotImp - dotVel << 16) / dotImp;
                Velocity.X.RawValue += impulse.Velocity.X.RawValue * dotVel >> 16;
                Velocity.Y.RawValue += impulse.Velocity.Y.RawValue * dotVel >> 16;
                Velocity.Z.RawValue += impulse.Velocity.Z.RawValue * dotVel >> 16;
              }
            }
          }
        }

        if ((flags & AccumulatedImpulseFlags.Angular) == AccumulatedImpulseFlags.Angular) {
          if (add) {
            AngularVelocity.X.RawValue += impulse.AngularVelocity.X.RawValue;
            AngularVelocity.Y.RawValue += impulse.AngularVelocity.Y.RawValue;
            AngularVelocity.Z.RawValue += impulse.AngularVelocity.Z.RawValue;
          } else {
            var dotVel = (AngularVelocity.X.RawValue * impulse.AngularVelocity.X.RawValue >> 16) + (AngularVelocity.Y.RawValue * impulse.AngularVelocity.Y.RawValue >> 16) + (AngularVelocity.Z.RawValue * impulse.AngularVelocity.Z.RawValue >> 16);
            if (dotVel <= 0) {
              AngularVelocity.X.RawValue += impulse.AngularVelocity.X.RawValue;
              AngularVelocity.Y.RawValue += impulse.AngularVelocity.Y.RawValue;
              AngularVelocity.Z.RawValue += impulse.AngularVelocity.Z.RawValue;
            } else {
              var dotImp = (impulse.AngularVelocity.X.RawValue * impulse.AngularVelocity.X.RawValue >> 16) + (impulse.AngularVelocity.Y.RawValue * impulse.AngularVelocity.Y.RawValue >> 16) + (impulse.AngularVelocity.Z.RawValue * impulse.AngularVelocity.Z.RawValue >> 16);
              if (dotVel < dotImp) {
                dotVel = (dotImp - dotVel << 16) / dotImp;
                AngularVelocity.X.RawValue += impulse.AngularVelocity.X.RawValue * dotVel >> 16;
                AngularVelocity.Y.RawValue += impulse.AngularVelocity.Y.RawValue * dotVel >> 16;
                AngularVelocity.Z.RawValue += impulse.AngularVelocity.Z.RawValue * dotVel >> 16;
              }
            }
          }
        }
      }

      /// <summary>
      /// Adds a linear impulse im times the body's inverse mass to Velocity. With rotation, the
      /// cross product of cv and im is formed and scaled by body-&gt;_inertiaTensorInverse.RawIntX
      /// on all three axes before being added to AngularVelocity.
      /// </summary>
      public unsafe void Integrate(PhysicsBody3D* body, ref FPVector3 im, ref FPVector3 cv, bool useRotation) {
        Velocity.X.RawValue += im.X.RawValue * body->_massInverseRawInt >> 16;
        Velocity.Y.RawValue += im.Y.RawValue * body->_massInverseRawInt >> 16;
        Velocity.Z.RawValue += im.Z.RawValue * body->_massInverseRawInt >> 16;
        if (useRotation) {
          FPVector3 wc;
          // Cross product cv x im in 16.16, giving the torque of the impulse about the point
          // offset cv.
          wc.X.RawValue = (cv.Y.RawValue * im.Z.RawValue >> 16) - (cv.Z.RawValue * im.Y.RawValue >> 16);
          wc.Y.RawValue = (cv.Z.RawValue * im.X.RawValue >> 16) - (cv.X.RawValue * im.Z.RawValue >> 16);
          wc.Z.RawValue = (cv.X.RawValue * im.Y.RawValue >> 16) - (cv.Y.RawValue * im.X.RawValue >> 16);

          AngularVelocity.X.RawValue += body->_inertiaTensorInverse.RawIntX * wc.X.RawValue >> 16;
          AngularVelocity.Y.RawValue += body->_inertiaTensorInverse.RawIntX * wc.Y.RawValue >> 16;
          AngularVelocity.Z.RawValue += body->_inertiaTensorInverse.RawIntX * wc.Z.RawValue >> 16;
        }
      }
    }

    /// <summary>
    /// Velocity changes for both bodies of a contact pair; Accumulate applies the same flags to A
    /// and B independently.
    /// </summary>
    struct AccumulatedImpulseCollection {
      public AccumulatedImpulse A;
      public AccumulatedImpulse B;

      public void Accumulate(AccumulatedImpulseCollection impulses, AccumulatedImpulseFlags flags) {
        A.Accumulate(impulses.A, flags);
        B.Accumulate(impulses.B, flags);
      }
    }

    /// <summary>
    /// Bundle passed by ref through the scene-mesh traversals and their triangle delegates. Callers
    /// set the frame, scene, mesh, query and thread fields; the traversal writes MeshEntry, Tri and
    /// TriIndex before each delegate call; the Broadphase fields are read only by delegates that
    /// append query items to a bucket.
    /// </summary>
    private struct QueryContextInfo3D {
      // General
      public FrameThreadSafe Frame;
      public unsafe Scene3D* Scene;
      public TriangleMesh    SceneMesh;
      // Result
      public unsafe HitCollection3D* HitCollection;
      // Threading
      public unsafe Tls* CurrentTls;
      // Query
      public unsafe Query3D* Query;
      public bool            ComputeDetailedInfo;
      // Scene Mesh Entry
      public unsafe Entry3D*       QueryEntry;
      public unsafe Entry3D*       MeshEntry;
      public unsafe TriangleCCW*   Tri;
      public int                   TriIndex;
      public unsafe GJKSettings*   GjkSettings;
      // Optimization data for shape casts
      public int               BroadphaseBucketIndex;
      public unsafe Bucket3D* BroadphaseBucket;
      public unsafe int* BroadphaseQueryBucketManifold;
      // Static State At job creation - assume there's no caching
      public unsafe PhysicsCommon.StaticCollidersState.Resolved* staticCollidersState;
    }

    /// <summary>
    /// Callback a traversal invokes once for each triangle that passes its mailbox, enabled, layer
    /// and trigger filters.
    /// </summary>
    delegate void TriTraversalDelegate(ref QueryContextInfo3D info);

    /// <summary>
    /// Floors applied by Allocate with Math.Max, so a configured entry capacity of 10 still
    /// allocates 32; the joint floor of 0 lets joint buffers start empty.
    /// </summary>
    private const int MIN_STATIC_CAPACITY       = 64;
    private const int MIN_ENTRY_CAPACITY        = 32;
    private const int MIN_QUERY_CAPACITY        = 32;
    private const int MIN_QUERY_ITEM_CAPACITY   = 128;
    private const int MIN_ISLAND_CAPACITY       = 16;
    private const int MIN_MANIFOLD_CAPACITY     = 32;
    private const int MIN_BUCKETS_CAPACITY      = 4;
    private const int MIN_JOINTS_CAPACITY       = 0;

    /// <summary>
    /// Bucketing data for the current map: bucket count and size, world offset and the sort and
    /// bucket axes; ResetMap sets it to default and ResetCurrentMap rebuilds it from the map asset.
    /// </summary>
    private MapPhysicsData _mapPhysicsData;

    /// <summary>
    /// Broadphase buckets; the buffer may hold more buckets than the map uses, and per-step code
    /// only touches the first _mapPhysicsData.BucketCount of them.
    /// </summary>
    private UnsafeBuffer<Bucket3D>        _buckets;
    /// <summary>
    /// Shared cursor for broadphase bucket processing, zeroed in ResetScene.
    /// </summary>
    private int                           _bucketsProcessedBroadPhase;

    /// <summary>
    /// Set when any user callback fires during the callbacks task; once true, later passes recheck
    /// entity existence, component set and collider state, since callbacks may have changed them.
    /// ResetScene clears it.
    /// </summary>
    private bool                          _callbacksWereCalled;

    /// <summary>
    /// One thread-local storage block per task-context thread, indexed by thread number through
    /// GetTLS.
    /// </summary>
    private unsafe Tls*                   _tls;
    private int                           _tlsCount;

    /// <summary>
    /// Islands plus two cursors that parallel workers advance with Interlocked to claim islands;
    /// ResetScene zeroes both cursors.
    /// </summary>
    private UnsafeBuffer<Island3D>         _islands;
    private int                           _islandsProcessedCorrection;
    private int                           _islandsProcessedSleepDetection;

    /// <summary>
    /// Entry storage; GetNextEntry doubles it when full, which moves the array, so any Entry3D
    /// pointer held across a GetNextEntry call must be fetched again from its index.
    /// </summary>
    private unsafe Entry3D*               _entries;
    private int                           _entriesCount;
    /// <summary>
    /// Number of mesh entries; ResetBucketsAndTls sizes each bucket's EntryMeshManifoldsBuffer to
    /// it.
    /// </summary>
    private int                           _meshEntriesCount;
    private int                           _entriesCapacity;

    /// <summary>
    /// Query storage; index 0 is reserved and never handed out, since ResetScene restarts the count
    /// at 1.
    /// </summary>
    private unsafe Query3D*               _queries;
    private int                           _queriesCount;
    private int                           _queriesCapacity;
    private int                           _queriesProcessed;

    /// <summary>
    /// Flat array of list heads, queriesCount * bucketCount ints, each the first query item of one
    /// query in one bucket; AddQueryItem pushes onto these heads and ResetScene zeroes them.
    /// </summary>
    private unsafe int*                   _queriesPerBucketManifolds;
    private int                           _queriesPerBucketManifoldsCapacity;
    /// <summary>
    /// Result collections handed out per query by GetNextHitCollection; each one is built in
    /// persistent mode so its item buffer survives between steps.
    /// </summary>
    internal unsafe HitCollection3D*     HitCollections;
    internal int                         HitCollectionsCount;
    private int                           _hitCollectionsCapacity;

    /// <summary>
    /// Static collider data; its count also marks where static entries end inside _entries.
    /// </summary>
    private unsafe StaticComponents3D*              _staticComponents;
    private int                           _staticComponentsCount;
    private int                           _staticComponentsCapacity;

    /// <summary>
    /// Step length stored by Update and read through DeltaTime.
    /// </summary>
    private FP                            _deltaTime;

    // Only use for flags, thread dependent settings in tasks
    internal PhysicsSceneSettings         CachedSettings;

    /// <summary>
    /// Components an entity must have to take part: Transform3D and PhysicsCollider3D.
    /// Task_CreateEntries fills it once when empty, and callback checks treat entities lacking it
    /// as stale.
    /// </summary>
    private ComponentSet64 _minComponentSet;

    /// <summary>
    /// Task handles and work counters for the step pipeline.
    /// </summary>
    private TaskManagementData _taskData;

    // Solver data
    private UnsafePointerBuffer<CollisionManifold3D> _collisionSolverManifolds;
    /// <summary>
    /// Solver inputs: manifolds chosen for the collision solver, their constraint records
    /// (allocated at four per manifold), joint entries with their constraints, and the entries the
    /// solver touches.
    /// </summary>
    private UnsafeBuffer<ConstraintData>             _collisionSolverData;
    private UnsafePointerBuffer<Entry3D>             _jointEntries;
    private UnsafeBuffer<ConstraintData>             _jointConstraintData;
    private UnsafePointerBuffer<Entry3D>             _solverEntries;

    // CCD data
    private UnsafePointerBuffer<ManifoldData3D> _ccdManifolds;

    // Joints
    private unsafe UnsafeHashMap* _dynamicEntityRefToEntryIndex;

    /// <summary>
    /// Material data used when an entry has no material of its own; InitScene fills it with the
    /// default material.
    /// </summary>
    private PhysicsMaterialData _fallbackMaterialData;

    /// <summary>
    /// All static trigger callback flags in one mask.
    /// </summary>
    private const CallbackFlags StaticTriggerCallbacks = CallbackFlags.OnStaticTrigger | CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit;

    /// <summary>
    /// All dynamic trigger callback flags in one mask.
    /// </summary>
    private const CallbackFlags DynamicTriggerCallbacks = CallbackFlags.OnDynamicTrigger | CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit;

    /// <summary>
    /// Native entry points for the step stages; each takes a pointer to a task data struct built by
    /// the matching managed wrapper.
    /// </summary>
    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_integrateForcesFirstHalf3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_broadPhaseEntryPreStep3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_broadPhase3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_narrowPhase3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_narrowPhase3D_Meshes(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_postCallbacksUpdateManifolds3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_BuildIslands3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_VelocitySolverLegacyGS3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_CollisionSolverInitLegacyGS3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_collisionSolverCacheManifolds(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_collisionSolverInit(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_collisionSolverCompute(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_collisionSolverAggregateContacts(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_collisionSolverAggregateMesh(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_velocitySolverAggregate(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_velocitySolverApply(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_IntegrateVelocity3D(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_SleepDetection(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_SleepDetectionIslands(IntPtr taskData);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] static extern void task_broadPhaseQueryPreStep3D(IntPtr taskData);

    /// <summary>
    /// Native narrowphase and shape-pair collision routines; the NativeNarrowCheck3D overload at
    /// the end of this struct forwards to the first one with the scene's entry array.
    /// </summary>
    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeNarrowCheck3D(Tls* tls, Entry3D* entries, CollisionManifoldInfo3D* mInfo, bool detailedManifold);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DSphereSphere(FP radiusA, FPVector3 aPos, FP radiusB, FPVector3 bPos, bool detailed, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DSphereBox(FP sphereRadius, FPVector3 aPos, FPVector3 boxExtents, NarrowData3D* boxNarrow, bool detailed, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DCapsuleSphere(FP capsuleRadius, FP capsuleExtent, FP sphereRadius, NarrowData3D* capsuleNarrow, FPVector3 spherePosition, bool detailed, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DSphereTriangle(FP sphereRadius, FPVector3 center, TriangleCCW* tri, bool detailed, bool smoothSphereMeshCollision, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DBoxBox(FPVector3 aExtents, FPVector3 bExtents, NarrowData3D* aNarrow, NarrowData3D* bNarrow, bool detailed, CollisionResultInfo3D* narrowResult);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DCapsuleBox(FP capsuleExtent, FP capsuleRadius, FPVector3 extents, NarrowData3D* capsuleNarrow, NarrowData3D* boxNarrow, bool detailed, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DBoxTriangle(FPVector3 boxExtents, NarrowData3D* boxNarrow, TriangleCCW* tri, bool detailed, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DCapsuleCapsule(FP capsuleExtentA, FP capsuleRadiusA, FP capsuleExtentB, FP capsuleRadiusB, NarrowData3D* aNarrow, NarrowData3D* bNarrow, bool detailed, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollision3DCapsuleTriangle(FP radius, FP extent, NarrowData3D* capsuleNarrow, TriangleCCW* tri, bool detailed, bool smoothSphereMeshCollision, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeTriangleCollisionCheck3D(Shape3D* shapeA, NarrowData3D* narrowA, TriangleCCW* tri, bool detailed, bool useSmoothSphereMeshCollision, CollisionResultInfo3D* result);

    [DllImport("Quantum.Corium.Windows.x64.Debug", CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe bool NativeCollisionCheck3D(Shape3D* shapeA, Shape3D* shapeB, NarrowData3D* narrowA, NarrowData3D* narrowB, bool detailedManifold, CollisionResultInfo3D* result);

    /// <summary>
    /// Allocates and zeroes the scene, applies the minimum capacities, and builds buckets,
    /// per-thread storage, entry and query arrays, per-bucket query heads, hit collections,
    /// islands, solver buffers and, when enabled, CCD and joint lookup storage. Task delegates are
    /// registered last. The returned pointer is owned by the caller and lives in the context
    /// allocator.
    /// </summary>
    public static unsafe Scene3D* Allocate(FrameContext context) {
      var allocator = context.Allocator;
      var scene     = (Scene3D*)allocator.AllocAndClear(sizeof(Scene3D));
      var config    = context._physicsConfig;

      // Each capacity is the configured default or the floor, whichever is larger.
      var bucketsCapacity    = Math.Max(config.DefaultBucketsCapacity, MIN_BUCKETS_CAPACITY);
      var entriesCapacity    = Math.Max(config.DefaultEntriesCapacity, MIN_ENTRY_CAPACITY);
      var manifoldsCapacity  = Math.Max(config.DefaultManifoldsCapacity, MIN_MANIFOLD_CAPACITY);
      var queriesCapacity    = Math.Max(config.DefaultQueriesCapacity, MIN_QUERY_CAPACITY);
      var queryItemsCapacity = Math.Max(config.DefaultQueryItemsCapacity, MIN_QUERY_ITEM_CAPACITY);
      var islandsCapacity    = Math.Max(config.DefaultIslandsCapacity, MIN_ISLAND_CAPACITY);
      var staticsCapacity    = Math.Max(config.DefaultStaticsCapacity, MIN_STATIC_CAPACITY);
      var jointsCapacity     = Math.Max(config.DefaultJointsCapacity, MIN_JOINTS_CAPACITY);

      // Broadphase buckets
      Assert.Check(scene->_buckets.Capacity == 0, scene->_buckets.Capacity);
      // Every bucket in the buffer's capacity is prepared, not only the map's bucket count, so
      // later maps with more buckets up to that capacity need no new buckets here.
      scene->_buckets = new UnsafeBuffer<Bucket3D>(allocator, bucketsCapacity);
      var buckets = scene->_buckets.GetBuffer();
      for (var b = 0; b < scene->_buckets.Capacity; ++b) {
        AllocateBroadphaseBucket(buckets + b, allocator, b, entriesCapacity, queriesCapacity, queryItemsCapacity, manifoldsCapacity);
      }

      // Checks that the buffer is at least as large as asked and that each bucket's Index matches
      // its slot.
      Assert.Check(scene->_buckets.Capacity >= bucketsCapacity);
      for (var b = 0; b < scene->_buckets.Capacity; ++b) {
        Assert.Check(buckets[b].Index == b);
      }

      // Counter arrays are sized from the solver type and iteration counts in the config.
      scene->_taskData.Allocate(allocator, config);

      // Thread local storage
      scene->_tls      = (Tls*)allocator.AllocAndClear(sizeof(Tls) * context.TaskContext.ThreadCount);
      // One storage block per task thread, matching the indices workers pass to GetTLS.
      scene->_tlsCount = context.TaskContext.ThreadCount;
      // Two endpoints per entry and per query, so 32 entries and 32 queries need 128 temporary
      // endpoint slots per thread.
      var tempEndPointsLength = entriesCapacity * 2 + queriesCapacity * 2;
      for (var t = 0; t < scene->_tlsCount; ++t) {
        Tls.Init(scene->_tls + t, allocator, tempEndPointsLength);
      }

      // Entries and queries
      scene->_entries         = (Entry3D*)allocator.AllocAndClear(sizeof(Entry3D) * entriesCapacity);
      // Entries and queries start zeroed; counts stay at 0 here and ResetScene sets them per step.
      scene->_entriesCapacity = entriesCapacity;
      scene->_queries         = (Query3D*)allocator.AllocAndClear(sizeof(Query3D) * queriesCapacity);
      scene->_queriesCapacity = queriesCapacity;
      // One list head per query per bucket, so 32 queries and 4 buckets give 128 ints.
      scene->_queriesPerBucketManifoldsCapacity = queriesCapacity * bucketsCapacity;
      scene->_queriesPerBucketManifolds         = (int*)allocator.AllocAndClear(sizeof(int) * scene->_queriesPerBucketManifoldsCapacity);

      // Hit collections
      scene->HitCollections         = (HitCollection3D*)allocator.AllocAndClear(sizeof(HitCollection3D) * queriesCapacity);
      // Every slot gets a persistent hit collection up front, so GetNextHitCollection only builds
      // new ones when the array grows.
      scene->_hitCollectionsCapacity = queriesCapacity;
      for (var i = 0; i < queriesCapacity; ++i) {
        var hitCollection = scene->HitCollections + i;
        *hitCollection = new HitCollection3D(config.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Persistent, context);
      }

      // Islands
      scene->_islands = new UnsafeBuffer<Island3D>(allocator, islandsCapacity);
      // Each island gets its own manifold and entry buffers sized from the same capacities as the
      // scene.
      var islands = scene->_islands.GetBuffer();
      for (var i = 0; i < scene->_islands.Capacity; ++i) {
        var island = islands + i;
        island->Init(allocator, manifoldsCapacity, entriesCapacity);
      }

      // Solver data
      scene->_collisionSolverManifolds = new UnsafePointerBuffer<CollisionManifold3D>(allocator, manifoldsCapacity);
      // Four constraint records per manifold capacity; joints get one record per joint capacity.
      scene->_collisionSolverData      = new UnsafeBuffer<ConstraintData>(allocator, manifoldsCapacity * 4);
      scene->_jointEntries             = new UnsafePointerBuffer<Entry3D>(allocator, jointsCapacity);
      scene->_jointConstraintData      = new UnsafeBuffer<ConstraintData>(allocator, jointsCapacity);
      scene->_solverEntries            = new UnsafePointerBuffer<Entry3D>(allocator, entriesCapacity);

      // The CCD manifold buffer exists only when CCD is allowed in the config.
      if (config.AllowCCD) {
        scene->_ccdManifolds = new UnsafePointerBuffer<ManifoldData3D>(allocator, manifoldsCapacity);
      }

      // The entity-to-entry map exists only when joints are used; lookups through GetDynamicEntry
      // and similar methods need it.
      if (config.UseJoints) {
        Assert.Check(scene->_dynamicEntityRefToEntryIndex == null);
        scene->_dynamicEntityRefToEntryIndex = UnsafeHashMap.Allocate<EntityRef, int>(allocator, entriesCapacity, false);
      }

      // Static components
      scene->_staticComponents         = (StaticComponents3D*)allocator.AllocAndClear(sizeof(StaticComponents3D) * staticsCapacity);
      // Static storage uses the clamped static capacity; the count stays 0 until static components
      // are loaded.
      scene->_staticComponentsCapacity = staticsCapacity;

      // Registration must come after the task data arrays exist and before the first Update
      // schedules tasks.
      scene->_taskData.RegisterCallbacks(context.TaskContext);

      return scene;
    }

    /// <summary>
    /// Makes the flat per-query, per-bucket head array hold queriesCount * bucketCount ints. It
    /// first tries doubling, and jumps to the next power of two if doubling is not enough: with
    /// capacity 128 and 300 needed, 256 is too small so 512 is used. Task_CreateEntries calls it
    /// after entries and queries are created, when _queriesCount is final.
    /// </summary>
    private static unsafe void EnsurePerBucketBuffersCapacity(Allocator allocator, Scene3D* scene) {
      Assert.Check(scene->_queriesPerBucketManifolds != null);

      var bucketCount      = scene->_mapPhysicsData.BucketCount;
      var requiredCapacity = scene->_queriesCount * bucketCount;

      // Nothing changes when the array is already large enough, so steps with few queries reuse
      // the buffer.
      if (requiredCapacity > scene->_queriesPerBucketManifoldsCapacity) {
        Assert.Check(scene->_queriesPerBucketManifoldsCapacity > 0);
        var newCapacity = scene->_queriesPerBucketManifoldsCapacity * 2;
        if (newCapacity < requiredCapacity) {
          newCapacity = Utils.GetNextPowerOfTwo(requiredCapacity);
          Assert.Check(newCapacity >= requiredCapacity);
        }

        scene->_queriesPerBucketManifolds         = allocator.ExpandArray(scene->_queriesPerBucketManifolds, scene->_queriesPerBucketManifoldsCapacity, newCapacity);
        scene->_queriesPerBucketManifoldsCapacity = newCapacity;
      }
    }

    /// <summary>
    /// Sets up one bucket: its endpoint store sized at two endpoints per entry and per query, and
    /// its query, collision, trigger, solver, mesh and triangle manifold buffers. The
    /// entry-to-mesh-manifold buffer starts empty and is sized later by ResetBucketsAndTls.
    /// </summary>
    private static unsafe void AllocateBroadphaseBucket(Bucket3D* b, Allocator allocator, int index, int entryCapacity, int queryCapacity, int queryItemCapacity, int manifoldCapacity) {
      b->Index = index;

      var endPointsCapacity = entryCapacity * 2 + queryCapacity * 2;
      b->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, endPointsCapacity);

      b->QueryManifoldsBuffer             = new UnsafeBuffer<QueryManifold3D>(allocator, queryItemCapacity);
      b->CollisionManifoldsBuffer         = new UnsafeBuffer<CollisionManifold3D>(allocator, manifoldCapacity);
      b->TriggerManifoldsBuffer           = new UnsafeBuffer<ManifoldData3D>(allocator, manifoldCapacity);
      b->SolverManifoldsBuffer            = new UnsafePointerBuffer<CollisionManifold3D>(allocator, manifoldCapacity);
      b->MeshCollisionManifoldsBuffer     = new UnsafeBuffer<CollisionManifold3D>(allocator, manifoldCapacity);
      b->TriangleCollisionManifoldsBuffer = new UnsafeBuffer<CollisionManifold3D>(allocator, manifoldCapacity);
      b->TriangleTriggerManifoldsBuffer   = new UnsafeBuffer<ManifoldData3D>(allocator, manifoldCapacity);
      b->EntryMeshManifoldsBuffer         = new UnsafeBuffer<int>(allocator, 0);
    }

    /// <summary>
    /// Releases every buffer the bucket owns, including both stabbing lists; the bucket must not be
    /// used afterwards without being set up again.
    /// </summary>
    private static unsafe void FreeBucket(Allocator allocator, Bucket3D* b) {
      Assert.Check(b != null);

      b->StaticsStabbingList.Free(allocator);
      b->DynamicsStabbingList.Free(allocator);
      b->CollisionManifoldsBuffer.Dispose(allocator);
      b->TriggerManifoldsBuffer.Dispose(allocator);
      b->SolverManifoldsBuffer.Dispose(allocator);
      b->QueryManifoldsBuffer.Dispose(allocator);
      b->EndPointData.Free(allocator);
      b->MeshCollisionManifoldsBuffer.Dispose(allocator);
      b->TriangleCollisionManifoldsBuffer.Dispose(allocator);
      b->TriangleTriggerManifoldsBuffer.Dispose(allocator);
      b->EntryMeshManifoldsBuffer.Dispose(allocator);
    }

    /// <summary>
    /// Map reference held by the current map physics data.
    /// </summary>
    internal AssetRef<Map> CurrentMap {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _mapPhysicsData.CurrentMap;
    }

    /// <summary>
    /// Clears the map physics data so no map is considered loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ResetMap() {
      _mapPhysicsData = default;
    }

    /// <summary>
    /// The dynamic range starts after the static entries and the slots reserved for queries: with 5
    /// statics and _queriesCount 3 it starts at index 7.
    /// </summary>
    public unsafe Entry3D* DynamicEntries {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        // _entries[0] is defaultEntry;
        // all static entries follow. Dynamics begin AFTER the static ranger
        // For efficiency and counting purposes, we reserve an entry for the Query3D struct + extra 'default' entry for queries' results
        return _entries + _staticComponentsCount + _queriesCount - 1;
      }
    }
    /// <summary>
    /// Count of entries after that start: with 12 entries, 5 statics and _queriesCount 3, 12 - 7 =
    /// 5 dynamic entries.
    /// </summary>
    public int DynamicEntriesCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        // _entries[0] is defaultEntry;
        // all static entries follow. Dynamics begin AFTER the static ranger
        // For efficiency and counting purposes, we reserve an entry for the Query3D struct + extra 'default' entry for queries' results
        return _entriesCount - (_staticComponentsCount + _queriesCount - 1);
      }
    }

    /// <summary>
    /// Rebuilds the map physics data from the map asset when mapId is valid, or to an empty default
    /// otherwise. The static collider state on the frame is kept when it already tracks this map,
    /// with only a capacity check; for any other map it is reset and sized for staticCollidersCount
    /// on the frame heap.
    /// </summary>
    internal unsafe void ResetCurrentMap(Quantum.Core.FrameBase f, AssetRef<Map> mapId, int staticCollidersCount = 0) {
      if (mapId.Id.IsValid) {
        _mapPhysicsData = new PhysicsCommon.MapPhysicsData(f.FindAsset<Map>(mapId));
      } else {
        _mapPhysicsData = new MapPhysicsData();
      }

      if (f._physicsStateInternal3D->MapStaticCollidersState.TrackedMap == mapId) {
        Assert.Check(f._physicsStateInternal3D->MapStaticCollidersState.StaticCollidersCapacity >= staticCollidersCount);
      } else {
        f._physicsStateInternal3D->MapStaticCollidersState.ResetAndEnsureStaticColliderCapacity(f.Heap, mapId, staticCollidersCount);
      }
    }

    /// <summary>
    /// Looks up the root entry of an entity through the entity map; returns null when the entity
    /// has no entry. A found index is asserted valid, and GetEntry still throws if it is out of
    /// range.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Entry3D* GetDynamicEntry(EntityRef entity) {
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx)) {
        Assert.Check(EntryIndexIsValid(entryIdx));

        var e = GetEntry(entryIdx);
        // Return the root entry, let the caller get compound entries if necessary
        return e;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Like GetDynamicEntry but without throwing: it also fails when the stored index is out of
    /// range or when the entry found belongs to a different entity, which can happen if the map
    /// still holds an index from an earlier layout.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetDynamicEntry(EntityRef entity, out Entry3D* entry)
    {
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx) && EntryIndexIsValid(entryIdx))
      {
        entry = GetEntry(entryIdx);
        // Return the root entry, let the caller get compound entries if necessary
        return entry->Ref == entity;
      }
      else
      {
        entry = default;
        return false;
      }
    }

    /// <summary>
    /// Returns the entry offsetInCompound slots after the entity's root, for example root 40 and
    /// offset 2 give entry 42, and asserts that it points back to root 40 through
    /// CompoundRootIndex.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Entry3D* GetDynamicCompoundEntry(EntityRef entity, int offsetInCompound) {
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx)) {
        var offsetedIdx = entryIdx + offsetInCompound;

        Assert.Check(EntryIndexIsValid(entryIdx));
        Assert.Check(EntryIndexIsValid(offsetedIdx));

        var e = GetEntry(offsetedIdx);
        Assert.Check(e->CompoundRootIndex == entryIdx, e->CompoundRootIndex, entryIdx);
        return e;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Non-throwing compound lookup: fails when the offset index is out of range, and otherwise
    /// succeeds only when the entry belongs to the same entity, names this root, and the slot after
    /// the root exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetDynamicCompoundEntry(EntityRef entity, int offsetInCompound, out Entry3D* entry)
    {
      if (UnsafeHashMap.TryGetValue<EntityRef, int>(_dynamicEntityRefToEntryIndex, entity, out var entryIdx))
      {
        var offsetedIdx = entryIdx + offsetInCompound;
        if (!EntryIndexIsValid(offsetedIdx))
        {
          entry = default;
          return false;
        }

        entry = GetEntry(offsetedIdx);
        return entry->Ref == entity
               && entry->CompoundRootIndex == entryIdx
               && EntryIndexIsValid(entryIdx + 1); // Verify next index is this root's compound that it's not the root's dynamic index
      }
      else
      {
        entry = default;
        return false;
      }
    }

    /// <summary>
    /// Static entries sit at the index equal to their static collider index, so the lookup is
    /// direct; it returns null when map is not the current map.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Entry3D* GetStaticEntry(AssetGuid map, int staticColliderIdx) {
      if (_mapPhysicsData.CurrentMap.Id == map) {
        Assert.Check(staticColliderIdx < _staticComponentsCount, staticColliderIdx, _staticComponentsCount);
        Assert.Check(EntryIndexIsValid(staticColliderIdx));

        var e = GetEntry(staticColliderIdx);
        // Fast path for no compound colliders.
        Assert.Check(e->StaticColliderIndex == staticColliderIdx);
        return e;
      } else {
        return null;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetStaticEntry(AssetGuid map, int staticColliderIdx, out Entry3D* entry) {
      // Fails without asserting when the map differs or the index is outside the entry range, and
      // returns false if the entry at that index is not the one for this static collider.
      if (_mapPhysicsData.CurrentMap.Id == map && EntryIndexIsValid(staticColliderIdx))
      {
        Assert.Check(staticColliderIdx < _staticComponentsCount, staticColliderIdx, _staticComponentsCount);

        entry = GetEntry(staticColliderIdx);
        // Fast path for no compound colliders.
        return entry->StaticColliderIndex == staticColliderIdx;
      }
      else
      {
        entry = default;
        return false;
      }
    }

    /// <summary>
    /// Valid indices run from 0 up to but excluding _entriesCount; negative values are invalid.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool EntryIndexIsValid(int entryIdx) {
      return entryIdx >= 0 && entryIdx < _entriesCount;
    }

    /// <summary>
    /// Range-checked entry access; the cast to uint turns a negative index into a huge value, so -1
    /// also throws IndexOutOfRangeException.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Entry3D* GetEntry(int index)
    {
      if ((uint)index >= _entriesCount) {
        throw new System.IndexOutOfRangeException($"Index: {index}, Range: (0, {_entriesCount}]");
      }
      return _entries + index;
    }

    /// <summary>
    /// Same access checked only by assertion, for hot paths where the index is already known to be
    /// in range.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Entry3D* GetEntryUnchecked(int index) {
      Assert.Check((uint)index < _entriesCount, "Entry index out of range: {0}, Range: (0, {1}]", index, _entriesCount);
      return _entries + index;
    }

    /// <summary>
    /// No bounds check; thread must be below _tlsCount.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Tls* GetTLS(int thread) {
      return _tls + thread;
    }

    /// <summary>
    /// Static collider entries occupy the first _staticComponentsCount slots; any other index
    /// throws with the current map in the message.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Entry3D* GetStaticColliderEntry(int staticColliderIndex) {
      if ((uint)staticColliderIndex < _staticComponentsCount) {
        return _entries + staticColliderIndex;
      } else {
        throw new ArgumentOutOfRangeException($"Static Collider of index {staticColliderIndex} is not loaded in the current static physics scene. Current Physics Map: {CurrentMap}");
      }
    }

    public FP DeltaTime {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _deltaTime; }
    }

    /// <summary>
    /// Bucket index that holds point, as computed by the map physics data.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe int GetPointBucket(FPVector3* point) {
      return _mapPhysicsData.GetBucketForPoint(point);
    }

    /// <summary>
    /// Inserts an AABB's start and end endpoints on the sort axis into every bucket the AABB covers
    /// on the bucket axis. Values are clamped to fit 30 bits with start below end, then shifted so
    /// all are non-negative for radix sorting. Bit 31 of the endpoint index marks a start, and bit
    /// 30 of index sends the endpoints to the static list instead of the dynamic one.
    /// </summary>
    public static unsafe void InsertEndPoints(IntAABB aabb, int index, ref MapPhysicsData mapPhysicsData, Bucket3D* buckets, out int minBucket, out int maxBucket) {
      int bucketCount = mapPhysicsData.BucketCount;
      var worldOffset = mapPhysicsData.WorldOffsetRaw;
      var bucketSize = mapPhysicsData.BucketsSizeRaw;
      bool sortOnX = mapPhysicsData.SortOnX;
      bool bucketOnX = mapPhysicsData.BucketOnX;

      var ep0 = default(Radix.EndPoint);
      var ep1 = default(Radix.EndPoint);

      // The start endpoint carries the index with bit 31 set; the end endpoint carries the plain
      // index, so a sort pass can tell them apart.
      ep0.Index = (int)((uint)index | (1 << 31));
      ep1.Index = (int)index;
      // The sort axis is X when SortOnX is set, otherwise Z; overlap on the other two axes is
      // tested later against the active lists.
      if (sortOnX) {
        ep0.Value = aabb.MinX;
        ep1.Value = aabb.MaxX;
      } else {
        ep0.Value = aabb.MinZ;
        ep1.Value = aabb.MaxZ;
      }

      // max should be greater than or equal to min, start must be less than end
      if (ep1.Value > (1 << 30) - 1) {
        // The end value is held between -(2^30) + 2 and 2^30 - 1, so a max of 2^31 becomes 2^30 -
        // 1.
        ep1.Value = (1 << 30) - 1;
      } else if (ep1.Value < -(1 << 30) + 2) {
        ep1.Value = -(1 << 30) + 2;
      }
      // The start must be strictly below the end: a flat AABB with min = max = 5 becomes start 4
      // and end 5; a start below -(2^30) + 1 is raised to that value.
      if (ep0.Value >= ep1.Value) {
        ep0.Value = ep1.Value - 1;
      } else if (ep0.Value < -(1 << 30) + 1) {
        ep0.Value = -(1 << 30) + 1;
      }

      // The issue here *is* that we don't have quantized integers, since that would overflow.
      // Adding extra capacity for the world offset (because an extra bucket could be used) works around the issue, but doesn't solve it
      ep0.Value += (1 << 30) - 1;
      // Adding 2^30 - 1 moves the range so the lowest allowed start, -(2^30) + 1, becomes 0 and
      // the highest end, 2^30 - 1, becomes 2^31 - 2, still within int.
      ep1.Value += (1 << 30) - 1;
      // converted AABB should store non-negative values
      Assert.Check(ep0.Value >= 0, ep0.Value);
      // The asserts check that the shift left values non-negative and ordered, and that clamping
      // never made the span wider than the original AABB on the sort axis.
      Assert.Check(ep0.Value <= int.MaxValue - 1, ep0.Value);
      Assert.Check(ep1.Value > ep0.Value, ep1.Value, ep0.Value);
      Assert.Check(ep1.Value - ep0.Value - 1 <= (sortOnX ? (aabb.MaxX - aabb.MinX) : (aabb.MaxZ - aabb.MinZ)), 
        ep1.Value, ep0.Value, aabb);

      // Bucket index is (world offset + coordinate) / bucket size on the bucket axis: offset 1000,
      // size 500 and MinX -200 give 800 / 500 = bucket 1.
      minBucket = (int)((worldOffset + (bucketOnX ? aabb.MinX : aabb.MinZ)) / bucketSize);
      maxBucket = (int)((worldOffset + (bucketOnX ? aabb.MaxX : aabb.MaxZ)) / bucketSize);

      // Both bucket indices are clamped to 0 .. bucketCount - 1, so AABBs outside the map still
      // land in the edge buckets.
      if (minBucket < 0) {
        minBucket = 0;
      } else if (minBucket >= bucketCount) {
        minBucket = bucketCount - 1;
      }

      if (maxBucket < 0) {
        maxBucket = 0;
      } else if (maxBucket >= bucketCount) {
        maxBucket = bucketCount - 1;
      }

      // Bit 30 of index is clear for dynamic endpoints and set for static ones, which go through
      // InsertStaticEndPoints.
      if ((index & (1 << 30)) == 0) {
        for (var i = minBucket; i <= maxBucket; ++i) {
          buckets[i].EndPointData.InsertEndPoints(ep0, ep1);
        }
      } else {
        for (var i = minBucket; i <= maxBucket; ++i) {
          buckets[i].EndPointData.InsertStaticEndPoints(ep0, ep1);
        }
      }
    }

    /// <summary>
    /// Stores the step time, updates the map from the frame, and returns the incoming handle
    /// unchanged when no valid map is loaded, so no physics tasks run for that frame. Otherwise the
    /// task graph is scheduled after taskHandle and its final handle is returned.
    /// </summary>
    public Task.TaskHandle Update(Core.FrameBase frame, FP dt, TaskHandle taskHandle) {
      _deltaTime = dt;

      // The map must be refreshed before CurrentMap is read, since UpdateMap can switch it.
      UpdateMap(frame, frame.Map);
      var currentMap = CurrentMap;
      if (currentMap.Id.IsValid == false) {
        return taskHandle;
      }

      return _taskData.ScheduleTasks(frame.Context, taskHandle);
    }

    /// <summary>
    /// Sets the fallback material, ensures map data exists, clears the per-step state and then
    /// loads the given map.
    /// </summary>
    internal void InitScene(FrameBase frame, AssetRef<Map> mapRef) {
      _fallbackMaterialData = PhysicsMaterialData.GetDefaultPhysicsMaterialData();

      if (_mapPhysicsData.IsValid == false) {
        _mapPhysicsData = new MapPhysicsData();
      }

      // ResetScene asserts valid map data, which is why the empty map data is created before it.
      ResetScene(frame);
      UpdateMap(frame, mapRef);
    }

    /// <summary>
    /// Prepares the scene for a new step: copies the frame's scene settings, clears the dynamic
    /// part of the entries, all queries and the per-bucket query heads, empties the solver and CCD
    /// buffers, resets counts and cursors, zeroes the task counters and sizes each thread's
    /// triangle mailbox to the scene mesh.
    /// </summary>
    internal unsafe void ResetScene(FrameBase frame) {
      // Settings are copied by value, so tasks read a fixed snapshot even if the frame's settings
      // change during the step.
      CachedSettings         = *frame.PhysicsSceneSettings;
      _callbacksWereCalled = false;
      // Scenes without map data get an empty one so the assertion and bucket count below have
      // something to read.
      if (_mapPhysicsData.IsValid == false) {
        _mapPhysicsData = new MapPhysicsData();
      }

      // Not a huge deal if the map is null? But if the scene is working without one,
      // almost certainly someone misconfigured something
      Assert.Check(_mapPhysicsData.IsValid);
      int mapBucketCount = _mapPhysicsData.BucketCount;

      // Only reset dynamic components
      Utils.Clear(_entries   + _staticComponentsCount, sizeof(Entry3D)     * (_entriesCount - _staticComponentsCount));
      // Only the range past the statics is cleared, so static entries built for the map stay in
      // place between steps.
      Utils.Clear(_queries,   sizeof(Query3D)     * _queriesCount);
      // Four bytes per int head, one head per query per bucket.
      Utils.Clear(_queriesPerBucketManifolds, 4 * _queriesCount * mapBucketCount);

      // Each solver buffer is both cleared and reset, emptying its memory as well as its count
      // before the step refills it.
      _collisionSolverManifolds.Clear();
      _collisionSolverManifolds.Reset();
      _collisionSolverData.Clear();
      _collisionSolverData.Reset();
      _jointEntries.Clear();
      _jointEntries.Reset();
      _jointConstraintData.Clear();
      _jointConstraintData.Reset();
      _solverEntries.Clear();
      _solverEntries.Reset();
      _ccdManifolds.Clear();
      _ccdManifolds.Reset();

      // Dynamic entries will be appended again from this index.
      _entriesCount  = _staticComponentsCount;
      _islands.Reset();
      // Query index 0 is reserved, so counting starts at 1; the processed cursor below starts at 1
      // for the same reason.
      _queriesCount   = 1; // 0 is invalid
      HitCollectionsCount = 0;

      _bucketsProcessedBroadPhase = 0;
      _islandsProcessedCorrection = 0;
      _islandsProcessedSleepDetection = 0;
      _queriesProcessed = 1; // 0 is invalid

      // The task counters must be zero before the step's tasks start claiming work.
      _taskData.Reset();

      var allocator = frame.Context.Allocator;
      var mesh = frame.Context.Physics3D._sceneMesh;

      // Each thread's mailbox has one slot per scene-mesh triangle; traversals store a per-query
      // stamp in these slots to skip triangles already visited.
      for (int t = 0; t < _tlsCount; ++t) {
        var tls = _tls + t;
        tls->TrianglesMailboxes.EnsureCapacity(allocator, mesh.TriangleCount);
        tls->TrianglesMailboxes.Count = mesh.TriangleCount;
      }
    }

    /// <summary>
    /// Resizes per-thread lists and per-bucket buffers for the entry and query counts just created,
    /// then resets them. Only the buckets the current map uses are touched.
    /// </summary>
    private static unsafe void ResetBucketsAndTls(Allocator allocator, Scene3D* scene) {
      // Same two-per-entry, two-per-query rule as Allocate, but using the current counts.
      var tempEndPointsLength = scene->_entriesCount * 2 + scene->_queriesCount * 2;

      for (var t = 0; t < scene->_tlsCount; ++t) {
        Tls* tls = scene->_tls + t;
        tls->Dynamic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
        tls->Kinematic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
        tls->KinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
        // Static block lists only need their counts reset.
        tls->Static.ResetCount(); // Static and Static trigger block lists require no capacity
        tls->StaticTrigger.ResetCount();
        tls->QueryAll.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryDynamic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryKinematic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryKinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryStatic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->QueryStaticTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
        tls->EnsureTempEndPointsCapacity(allocator, tempEndPointsLength);
        Assert.Check(tls->EndPointsSortTempCapacity >= tempEndPointsLength);
      }

      // Bucket subdivisions size each bucket's dynamic stabbing list.
      var bucketCount        = scene->_mapPhysicsData.BucketCount;
      var bucketSubdivisions = scene->_mapPhysicsData.BucketSubdivisions;

      Bucket3D* bucket = scene->_buckets.GetBuffer();
      for (var b = 0; b < bucketCount; ++b, ++bucket) {
        bucket->DynamicsStabbingList.ResetAndEnsureCapacity(allocator, bucketSubdivisions, scene->_entriesCount);
        bucket->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, tempEndPointsLength);
        bucket->ClearAndResetBuffers();
        // The mesh manifold buffer gets one slot per mesh entry and its count is set to match, so
        // it can be indexed directly by mesh entry.
        bucket->EntryMeshManifoldsBuffer.EnsureCapacity(allocator, scene->_meshEntriesCount);
        bucket->EntryMeshManifoldsBuffer.Count = scene->_meshEntriesCount;
      }
    }

    /// <summary>
    /// Grows the static component array to the next power of two when capacity is too small,
    /// dropping the old contents, and always sets the count to 0, so callers must reload all static
    /// components afterwards.
    /// </summary>
    private unsafe void ResetAndEnsureStaticComponentsCapacity(Allocator allocator, int capacity) {
      bool expand = _staticComponentsCapacity < capacity;
      if (expand) {
        bool needsAlloc = _staticComponents != null;
        if (needsAlloc) {
          allocator.Free(_staticComponents);
        }

        _staticComponentsCapacity = Utils.GetNextPowerOfTwo(capacity);
        _staticComponents         = (StaticComponents3D*)allocator.AllocAndClear(sizeof(StaticComponents3D) * _staticComponentsCapacity);
      }

      Assert.Check(_staticComponentsCapacity >= capacity);
      _staticComponentsCount = default;
    }

    /// <summary>
    /// Appends one entry and returns a pointer to it with its Index set. When full, capacity
    /// doubles, so the 33rd entry of a 32-slot array moves storage to 64 slots and invalidates
    /// earlier pointers.
    /// </summary>
    private unsafe Entry3D* GetNextEntry(Allocator allocator, out int index) {
      Entry3D* entry;

      if (_entriesCount == _entriesCapacity) {
        Assert.Check(_entriesCapacity > 0);
        var newEntriesCapacity = _entriesCapacity * 2;

        _entries         = allocator.ExpandArray(_entries, _entriesCapacity, newEntriesCapacity);
        _entriesCapacity = newEntriesCapacity;
      }

      // The returned index is the entry's position in _entries, which other structures store in
      // place of pointers.
      index  = _entriesCount++;
      entry  = _entries + index;
      entry->Index = index;

      return entry;
    }

    /// <summary>
    /// Takes the next island from the buffer and clears it. When the buffer has just grown, each
    /// new island slot is set up with fixed manifold and entry capacities of 1024 and 2048.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe Island3D* GetNextIsland(Allocator allocator, UnsafeBuffer<Island3D>* islandsBuffer) {
      int oldIslandCapacity = islandsBuffer->Capacity;
      var island        = islandsBuffer->GetNextEntry(allocator, out var index);
      // Reused islands keep their buffers but lose their old contents here.
      island->ClearAndReset();

      if (islandsBuffer->Capacity > oldIslandCapacity) {
        Island3D* buffer = islandsBuffer->GetBuffer();
        for (int i = oldIslandCapacity; i < islandsBuffer->Capacity; ++i) {
          buffer[i].Init(allocator, 1024, 2048);
        }
      }

      return island;
    }

    /// <summary>
    /// Appends one query slot, doubling the array when full; pointers to earlier queries must be
    /// fetched again from their index after this call.
    /// </summary>
    private unsafe Query3D* GetNextQuery(Allocator allocator, out int index) {
      Query3D* query;

      if (_queriesCount == _queriesCapacity) {
        Assert.Check(_queriesCapacity > 0);
        var newQueriessCapacity = _queriesCapacity * 2;

        _queries         = allocator.ExpandArray(_queries, _queriesCapacity, newQueriessCapacity);
        _queriesCapacity = newQueriessCapacity;
      }

      index  = _queriesCount++;
      query  = _queries + index;

      return query;
    }

    /// <summary>
    /// Version stamp for query results: the frame number with bit 30 set, so frame 5 gives 5 | 2^30
    /// = 1073741829 and even frame 0 gives a non-zero version.
    /// </summary>
    internal static int GetPhysicsQueryVersion(FrameThreadSafe frame) {
      return frame.Number | (1 << 30);
    }

    internal static int GetPhysicsQueryVersion(FrameBase frame)
    {
      return frame.Number | (1 << 30);
    }

    /// <summary>
    /// Hands out the next hit collection and a reference holding its index and the frame's query
    /// version. When the array is full it doubles, and each new slot gets a fresh persistent
    /// collection. The returned collection is reset before use.
    /// </summary>
    private unsafe HitCollection3D* GetNextHitCollection(FrameBase frame, out PhysicsQueryRef queryRef) {
      HitCollection3D* queryHitCollection;

      if (HitCollectionsCount == _hitCollectionsCapacity) {
        var context = frame.Context;
        var allocator = context.Allocator;
        Assert.Check(_hitCollectionsCapacity > 0);
        var newHitCollectionsCapacity = _hitCollectionsCapacity * 2;

        // Once configurable initial HitCollection3D items capacity, expected the value here to always be valid, and to not expand this at runtime (log warning?)
        HitCollections         = allocator.ExpandArray(HitCollections, _hitCollectionsCapacity, newHitCollectionsCapacity);

        // Expand the hit collections as well
        for (var i = _hitCollectionsCapacity; i < newHitCollectionsCapacity; ++i) {
          var nextCollection       = HitCollections + i;
          *nextCollection = new HitCollection3D(context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Persistent, context);
        }

        _hitCollectionsCapacity = newHitCollectionsCapacity;
      }

      // The index is taken before HitCollectionsCount increments, so the first collection handed
      // out in a step has index 0.
      queryRef = new PhysicsQueryRef(HitCollectionsCount, GetPhysicsQueryVersion(frame));
      HitCollectionsCount++;
      queryHitCollection = HitCollections + queryRef.Index;
      queryHitCollection->Reset();

      return queryHitCollection;
    }

    /// <summary>
    /// Debug views copy unmanaged buckets and islands into managed arrays.
    /// </summary>
    public unsafe Bucket3D[] BucketsDebug   => UnmanagedUtils.ToManagedArray(_buckets.GetBuffer(), _mapPhysicsData.BucketCount);
    public unsafe Island3D[]  IslandsDebug  => UnmanagedUtils.ToManagedArray(_islands.GetBuffer(), _islands.Count);

    /// <summary>
    /// Compiled only when DEBUG_PHYSICS is defined. Scans each bucket's collision manifolds from
    /// slot 1 and asserts that no other manifold joins the same two entries, also requiring the
    /// same triangle when check has a triangle index.
    /// </summary>
    [Conditional("DEBUG_PHYSICS")]
    private static unsafe void CheckDuplicateManifold(CollisionManifold3D* check, Scene3D* scene) {
      var checkEntryA = check->GetEntryA(scene);
      var checkEntryB = check->GetEntryB(scene);
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var buckets     = scene->_buckets.GetBuffer();
      for (int bucketIdx = 0; bucketIdx < bucketCount; ++bucketIdx) {
        var bucket = buckets + bucketIdx;

        for (int i = 1; i < bucket->CollisionManifoldsBuffer.Count; ++i) {
          CollisionManifold3D* m = bucket->CollisionManifolds + i;
          if (m == check) {
            continue;
          }

          var mEntryA = m->GetEntryA(scene);
          var mEntryB = m->GetEntryB(scene);

          bool dup;
          if (check->TriIndex != 0) {
            dup = mEntryA == checkEntryA && mEntryB == checkEntryB && m->TriIndex == check->TriIndex;
          } else {
            dup = mEntryA == checkEntryA && mEntryB == checkEntryB;
          }

          Assert.Check(!dup);
        }
      }
    }

    /// <summary>
    /// Walks the scene-mesh grid cell by cell along the segment from start to end with a 3D DDA.
    /// Each triangle in a visited cell is checked once per query through the thread's mailbox, then
    /// filtered by enabled state, layer mask and trigger option before triDelegate runs.
    /// FirstHitOnly queries stop once a new hit cannot be beaten by cells still ahead.
    /// </summary>
    private static unsafe void TraverseSceneMeshLinecast(ref QueryContextInfo3D info, TriTraversalDelegate triDelegate) {
      Assert.Check(info.Query->Type == QueryType.Linecast);

      // Visit unsafely fast by skipping any check or assertion, this method has a single caller
      var queryStart  = info.Query->Parameters.Linecast.Start;
      var queryEnd    = info.Query->Parameters.Linecast.End;

      // Bumping the thread's sequence gives this query a stamp that no mailbox slot holds yet, so
      // triangles seen by earlier queries are visited again.
      var current = ++info.CurrentTls->OverlapSequence;

      var scene3D     = info.Frame.Context.Physics3D._scene3D;
      // Hits already in the collection before this traversal are not counted when judging new
      // hits.
      var maxResults = info.HitCollection != default ? info.HitCollection->Count : 0;

      UInt64* mail = info.CurrentTls->TrianglesMailboxes.GetBuffer();

      // tOp is 1/CellSize in 16.16 raw units, so multiplying a raw coordinate by it and shifting
      // gives the position in cell units; e.g. CellSize 2 gives tOp 32768 (0.5).
      var tOp = 65536L / info.SceneMesh.CellSize;

      var qStartIndexOp     = default(FPVector3);
      // Start position converted to cell units in 16.16, rounded by adding half a raw unit before
      // the shift.
      qStartIndexOp.X.RawValue = (queryStart.X.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qStartIndexOp.Y.RawValue = (queryStart.Y.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qStartIndexOp.Z.RawValue = (queryStart.Z.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      var qEndIndexOp       = default(FPVector3);
      qEndIndexOp.X.RawValue = (queryEnd.X.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qEndIndexOp.Y.RawValue = (queryEnd.Y.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qEndIndexOp.Z.RawValue = (queryEnd.Z.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;

      // Integer cell coordinates come from dropping the fractional bits; the arithmetic shift
      // floors, so -0.5 maps to cell -1.
      var cx = (int)(qStartIndexOp.X.RawValue >> FP.FRACTIONAL_BITS);
      var cy = (int)(qStartIndexOp.Y.RawValue >> FP.FRACTIONAL_BITS);
      var cz = (int)(qStartIndexOp.Z.RawValue >> FP.FRACTIONAL_BITS);
      var ex = (int)(qEndIndexOp.X.RawValue >> FP.FRACTIONAL_BITS);
      var ey = (int)(qEndIndexOp.Y.RawValue >> FP.FRACTIONAL_BITS);
      var ez = (int)(qEndIndexOp.Z.RawValue >> FP.FRACTIONAL_BITS);

      // One cell for the start plus the cells crossed on each axis: start cell (0,0,0) and end
      // cell (2,1,0) visit 1 + 2 + 1 = 4 cells.
      var totalCells  = 1;
      int dx, dy, dz;

      FPVector3 t;
      FPVector3 dt;

      // An axis with no movement gets long.MaxValue for both its next-crossing value and its step,
      // so it never wins the comparison that picks the next axis.
      if (queryEnd.X.RawValue == queryStart.X.RawValue) {
        dx              = 1;
        t.X.RawValue   = long.MaxValue;
        dt.X.RawValue  = long.MaxValue;
      } else if (queryEnd.X.RawValue > queryStart.X.RawValue) {
        dx             = 1;
        totalCells     += (ex - cx);
        // dt is 2^32 / raw delta, the reciprocal of the axis extent in 16.16: a delta of 4 gives
        // 0.25. t starts as the distance to the next cell boundary in the direction of travel
        // times dt.
        dt.X.RawValue  = 0x100000000L / (queryEnd.X.RawValue - queryStart.X.RawValue);
        t.X.RawValue    = ((((long)cx + 1) << FP.FRACTIONAL_BITS) - qStartIndexOp.X.RawValue) * dt.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      } else {
        // Moving in the negative direction, the distance is measured back to the current cell's
        // lower boundary.
        dx             = -1;
        totalCells     += (cx - ex);
        dt.X.RawValue  = 0x100000000L / (queryStart.X.RawValue - queryEnd.X.RawValue);
        t.X.RawValue    = ((qStartIndexOp.X.RawValue - ((long)cx << FP.FRACTIONAL_BITS)) * dt.X.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }

      if (queryEnd.Y.RawValue == queryStart.Y.RawValue) {
        dy              = 1;
        t.Y.RawValue   = long.MaxValue;
        dt.Y.RawValue  = long.MaxValue;
      } else if (queryEnd.Y.RawValue > queryStart.Y.RawValue) {
        dy             = 1;
        totalCells     += (ey - cy);
        dt.Y.RawValue  = 0x100000000L / (queryEnd.Y.RawValue - queryStart.Y.RawValue);
        t.Y.RawValue    = ((((long)cy + 1) << FP.FRACTIONAL_BITS) - qStartIndexOp.Y.RawValue) * dt.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      } else {
        dy             = -1;
        totalCells     += (cy - ey);
        dt.Y.RawValue  = 0x100000000L / (queryStart.Y.RawValue - queryEnd.Y.RawValue);
        t.Y.RawValue    = ((qStartIndexOp.Y.RawValue - ((long)cy << FP.FRACTIONAL_BITS)) * dt.Y.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }

      if (queryEnd.Z.RawValue == queryStart.Z.RawValue) {
        dz              = 1;
        t.Z.RawValue   = long.MaxValue;
        dt.Z.RawValue  = long.MaxValue;
      } else if (queryEnd.Z.RawValue > queryStart.Z.RawValue) {
        dz             = 1;
        totalCells     += (ez - cz);
        dt.Z.RawValue  = 0x100000000L / (queryEnd.Z.RawValue - queryStart.Z.RawValue);
        t.Z.RawValue    = ((((long)cz + 1) << FP.FRACTIONAL_BITS) - qStartIndexOp.Z.RawValue) * dt.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      } else {
        dz             = -1;
        totalCells     += (cz - ez);
        dt.Z.RawValue  = 0x100000000L / (queryStart.Z.RawValue - queryEnd.Z.RawValue);
        t.Z.RawValue    = ((qStartIndexOp.Z.RawValue - ((long)cz << FP.FRACTIONAL_BITS)) * dt.Z.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }

      // Each pass visits the current cell and then steps to one neighbour, so exactly totalCells
      // cells are visited unless FirstHitOnly stops the walk early.
      for (; totalCells > 0; --totalCells) {
        if (info.SceneMesh.TryGetTriangles(cx, cy, cz, out var tris, out var count)) {
          for (int i = 0; i < count; ++i) {
            var triIdx = tris[i];
            // A triangle spanning several cells is stamped on first visit and skipped afterwards
            // in the same query.
            if (mail[triIdx] == current) {
              continue;
            }

            mail[triIdx]          = current;
            var tri = info.SceneMesh.GetTriangle(triIdx);
            // Triangles of static colliders disabled in the state captured for the query are
            // skipped.
            if (info.staticCollidersState->IsStaticColliderEnabled(tri->StaticDataIndex) == false) {
              continue;
            }
            // The mesh's entry sits at the index equal to the triangle's static collider index,
            // which the asserts below check.
            var meshEntry = (scene3D->_entries) + tri->StaticDataIndex;
            Assert.Check(meshEntry->Shape->_type == Shape3DType.Mesh);
            Assert.Check(meshEntry->StaticColliderIndex == tri->StaticDataIndex);

            var meshCollider = meshEntry->Collider3D;
            // A layer outside the query mask, or a trigger collider when the query does not ask
            // for triggers, skips the triangle.
            if ((info.Query->LayerMask & (1 << meshCollider->Layer)) == 0) {
              continue;
            } else if (meshCollider->IsTrigger == true && (info.Query->Options & QueryOptions.HitTriggers) == 0) {
              continue;
            }

            info.MeshEntry = meshEntry;
            info.Tri = tri;
            info.TriIndex = triIdx;
            triDelegate(ref info);
          }
        }

        // For a first-hit query, the walk stops when some new hit lies in a cell that is not ahead
        // of the current cell on any axis; with dx = 1, cx = 5 and a hit in cell 4, (4 - 5) * 1 =
        // -1 <= 0.
        if (info.Query->FirstHitOnly && info.HitCollection->Count > maxResults) {
          var foundCloserHit = false;

          for (int i = maxResults; i < info.HitCollection->Count; ++i) {
            var h = info.HitCollection->HitsBuffer + i;

            info.SceneMesh.ToCell(h->Point, out var hx, out var hy, out var hz);

            // Is this hit closer than any possible new ones?
            // Hits that are not in the order points can end up in the buffer and intersect the ray (multi square hits).
            // We're not 100% sure that at this point the Hits buffer has at least one result that actually intersects the ray, but it's quite likely
            if ((hx - cx) * dx <= 0 && (hy - cy) * dy <= 0 && (hz - cz) * dz <= 0) {
              foundCloserHit = true;
              break;
            }
          }

          if (foundCloserHit) {
            break;
          }
        }

        // Steps along the axis whose next boundary is nearest; on ties Z is chosen over X, and Y
        // or Z over X when X is not strictly smaller.
        if (t.X.RawValue < t.Y.RawValue) {
          if (t.X.RawValue < t.Z.RawValue) {
            cx   += dx;
            t.X.RawValue += dt.X.RawValue;
          } else {
            cz   += dz;
            t.Z.RawValue += dt.Z.RawValue;
          }
        } else {
          if (t.Y.RawValue < t.Z.RawValue) {
            cy   += dy;
            t.Y.RawValue += dt.Y.RawValue;
          } else {
            cz   += dz;
            t.Z.RawValue += dt.Z.RawValue;
          }
        }
      }
    }

    /// <summary>
    /// Compiled only with DEBUG. Computes the squared length of end - start in checked arithmetic,
    /// so any overflow in the products or sums throws and is turned into an assertion failure
    /// naming both points; the result itself is not used.
    /// </summary>
    [Conditional("DEBUG")]
    private static void AssertLineSquaredMagnitudeInUsableRange(FPVector3 start, FPVector3 end) {
      var c = end - start;
      try {
        var squaredMagnitude = checked(
            ((c.X.RawValue * c.X.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) +
            ((c.Y.RawValue * c.Y.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS) +
            ((c.Z.RawValue * c.Z.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS)
        );
      } catch (OverflowException) {
        Assert.Fail($"An FP multiplication overflow occurred while computing the squared magnitude of a linecast query. Start {start.ToString()}, End {end.ToString()}");
      }
    }

    /// <summary>
    /// Resolves a shape cast for a compound shape by walking its parts depth-first. For each
    /// non-compound part, qEntry is pointed at that part and re-initialised before ResolveQuery
    /// adds its hits to the same collection; nested compounds with no parts are skipped. Afterwards
    /// qEntry refers to the last part visited.
    /// </summary>
    private static unsafe void CompoundShapeCast(FrameThreadSafe f, Scene3D* scene, Query3D* query, Entry3D* qEntry, HitCollection3D* hits, Shape3D* rootShape) {
      Assert.Check(rootShape->_type == Shape3DType.Compound);

      if (rootShape->Compound.GetShapes((FrameBase)f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; ++i) {
          var f2 = shapes + i;
          if (f2->_type == Shape3DType.Compound) {
            if (f2->Compound._count > 0) {
              CompoundShapeCast(f, scene, query, qEntry, hits, f2);
            }
          } else {
            qEntry->Shape = f2;
            InitShapeCastEntry(scene, query, f2, qEntry);

            ResolveQuery(f, scene, hits, query, qEntry);
          }
        }
      }
    }

    /// <summary>
    /// Turns a compound cast into a chain of queries, one per non-compound part, reached from the
    /// root through NextInCompound. When the root has no entry yet it takes the first part itself;
    /// every later part gets a copy of the root flagged IsPartOfCompound. Each part query gets a
    /// new entry and its own shape.
    /// </summary>
    private unsafe void AddBroadphaseCompoundShapeCast(FrameBase f, int rootQueryIdx, Shape3D* cmpShape) {
      Assert.Check(cmpShape->_type == Shape3DType.Compound);

      var context = f.Context;
      var allocator = context.Allocator;

      if (cmpShape->Compound.GetShapes(f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; ++i) {
          var f2 = shapes + i;
          if (f2->_type == Shape3DType.Compound) {
            AddBroadphaseCompoundShapeCast(f, rootQueryIdx, f2);
          } else {
            Query3D* childQuery;
            int indexChildQuery;

            var rootQuery = _queries + rootQueryIdx;
            // An EntryIndex of -1 marks a root not yet bound to a part, so it is reused as the
            // first part.
            if (rootQuery->EntryIndex == -1) {
              childQuery = rootQuery;
              indexChildQuery = 0;
            } else {
              childQuery = GetNextQuery(allocator, out indexChildQuery);
              // GetNextQuery may have moved the array, so the root pointer is fetched again before
              // copying from it.
              rootQuery = _queries + rootQueryIdx; // Array reallocs
              *childQuery = *rootQuery;
              childQuery->IsPartOfCompound = true;
            }

            // The new entry's index is written straight into the part query.
            GetNextEntry(allocator, out childQuery->EntryIndex);
            childQuery->Parameters.Shape = *f2;

            // Link
            childQuery->NextInCompound = rootQuery->NextInCompound;
            // Each part is inserted right after the root, so parts c1 then c2 give root, c2, c1.
            // When the root itself is the part, this sets its NextInCompound to index 0, the
            // reserved query slot, which ends the chain.
            rootQuery->NextInCompound = indexChildQuery;
          }
        }
      }
    }

    /// <summary>
    /// Finds scene-mesh triangles near a moving shape. A DDA walks cells from the shape's position
    /// to position + translation, and at each step scans a box of cells reaching cellsUp cells
    /// around the current one. A cell is kept when its centre lies within hitRadius of the cast
    /// line, and its triangles pass the same mailbox, enabled, layer and trigger filters as line
    /// casts.
    /// </summary>
    private static unsafe void TraverseSceneMeshShapeCast(
      ref QueryContextInfo3D info, TriTraversalDelegate triDelegate) {

      Assert.Check(info.Query->Type == QueryType.ShapeCast);

      // visit unsafely fast by skipping any check or assertion
      var sOrig      = info.QueryEntry->Narrow.Position;
      // Direction is normalized once; the cell test measures distance from the line through the
      // start along it.
      var delta      = info.Query->Parameters.ShapeCast.Translation;
      var dir        = delta.Normalized;
      // A fresh stamp per traversal, as in the line cast.
      var current    =  ++info.CurrentTls->OverlapSequence;

      var scene3D = info.Frame.Context.Physics3D._scene3D;
      var maxResults = info.HitCollection != default ? info.HitCollection->Count : 0;
      UInt64* mail = info.CurrentTls->TrianglesMailboxes.GetBuffer();

      var endP       = sOrig + delta;
      // cellsUp is how many cells the broad radius reaches, plus one: broad radius 3 and cell size
      // 2 give 1.5 floored to 1, plus 1 = 2.
      var cellOffset = info.Query->Parameters.ShapeCast.Shape.BroadRadius;
      var cellsUp    = (int)(cellOffset.RawValue / info.SceneMesh.CellSize >> FP.FRACTIONAL_BITS) + 1;
      // hitRadius adds the cell's own broad radius once per cell reached, so cells whose triangles
      // might touch the swept shape are not culled.
      var hitRadius  = cellOffset.RawValue + info.SceneMesh.CellBroadRadius.RawValue * cellsUp;
      // Squared in 16.16 to compare with squared distances without a square root.
      var hitAABBSquaredSize = (hitRadius * hitRadius + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;

      // Half-widths of the scan box per axis; a negative direction flips their sign below so the
      // box bounds follow the walk.
      var totalX = cellsUp;
      var totalY = cellsUp;
      var totalZ = cellsUp;

      // Same scale factor as the line cast: the reciprocal of the integer cell size in 16.16.
      var tOp = 65536L / info.SceneMesh.CellSize;

      var qStartIndexOp = default(FPVector3);
      qStartIndexOp.X.RawValue = (sOrig.X.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qStartIndexOp.Y.RawValue = (sOrig.Y.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qStartIndexOp.Z.RawValue = (sOrig.Z.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;

      // Jump to end for simplicity
      var qEndIndexOp   = default(FPVector3);
      qEndIndexOp.X.RawValue = (endP.X.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qEndIndexOp.Y.RawValue = (endP.Y.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      qEndIndexOp.Z.RawValue = (endP.Z.RawValue * tOp + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;

      // Start and end cells; the names min and max only mean start and end, as the walk may run in
      // the negative direction.
      var minX  = (int)(qStartIndexOp.X.RawValue >> FP.FRACTIONAL_BITS);
      var minY = (int)(qStartIndexOp.Y.RawValue >> FP.FRACTIONAL_BITS);
      var minZ = (int)(qStartIndexOp.Z.RawValue >> FP.FRACTIONAL_BITS);
      var maxX  = (int)(qEndIndexOp.X.RawValue >> FP.FRACTIONAL_BITS);
      var maxY = (int)(qEndIndexOp.Y.RawValue >> FP.FRACTIONAL_BITS);
      var maxZ = (int)(qEndIndexOp.Z.RawValue >> FP.FRACTIONAL_BITS);

      // The step count follows the same rule as the line cast.
      var totalCells = 1;
      int dx, dy, dz;

      int cx  = minX;
      int cy = minY;
      int cz = minZ;

      FPVector3 t;
      FPVector3 dt;
      // As in the line cast, an axis with no motion never becomes the next step.
      if (endP.X.RawValue == sOrig.X.RawValue) {
        dx             = 1;
        t.X.RawValue    = long.MaxValue;
        dt.X.RawValue   = long.MaxValue;
      } else if (endP.X.RawValue > sOrig.X.RawValue) {
        dx             = 1;
        totalCells     += (maxX - cx);
        dt.X.RawValue   = 0x100000000L / (endP.X.RawValue - sOrig.X.RawValue);
        t.X.RawValue    = ((((long)cx + 1) << FP.FRACTIONAL_BITS) - qStartIndexOp.X.RawValue) * dt.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      } else {
        // Negating the half-width lets the box loops count toward the travel direction.
        totalX              = -totalX;
        dx             = -1;
        totalCells     += (cx - maxX);
        dt.X.RawValue   = 0x100000000L / (sOrig.X.RawValue - endP.X.RawValue);
        t.X.RawValue    = ((qStartIndexOp.X.RawValue - ((long)cx << FP.FRACTIONAL_BITS)) * dt.X.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }
      if (endP.Y.RawValue == sOrig.Y.RawValue) {
        dy             = 1;
        t.Y.RawValue    = long.MaxValue;
        dt.Y.RawValue   = long.MaxValue;
      } else if (endP.Y.RawValue > sOrig.Y.RawValue) {
        dy             = 1;
        totalCells     += (maxY - cy);
        dt.Y.RawValue   = 0x100000000L / (endP.Y.RawValue - sOrig.Y.RawValue);
        t.Y.RawValue    = ((((long)cy + 1) << FP.FRACTIONAL_BITS) - qStartIndexOp.Y.RawValue) * dt.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      } else {
        totalY              = -totalY;
        dy             = -1;
        totalCells     += (cy - maxY);
        dt.Y.RawValue   = 0x100000000L / (sOrig.Y.RawValue - endP.Y.RawValue);
        t.Y.RawValue    = ((qStartIndexOp.Y.RawValue - ((long)cy << FP.FRACTIONAL_BITS)) * dt.Y.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }
      if (endP.Z.RawValue == sOrig.Z.RawValue) {
        dz             = 1;
        t.Z.RawValue    = long.MaxValue;
        dt.Z.RawValue   = long.MaxValue;
      } else if (endP.Z.RawValue > sOrig.Z.RawValue) {
        dz             = 1;
        totalCells     += (maxZ - cz);
        dt.Z.RawValue   = 0x100000000L / (endP.Z.RawValue - sOrig.Z.RawValue);
        t.Z.RawValue    = ((((long)cz + 1) << FP.FRACTIONAL_BITS) - qStartIndexOp.Z.RawValue) * dt.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      } else {
        totalZ              = -totalZ;
        dz             = -1;
        totalCells     += (cz - maxZ);
        dt.Z.RawValue   = 0x100000000L / (sOrig.Z.RawValue - endP.Z.RawValue);
        t.Z.RawValue    = ((qStartIndexOp.Z.RawValue - ((long)cz << FP.FRACTIONAL_BITS)) * dt.Z.RawValue + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS;
      }

      // mm* is the corner of the box behind the travel direction and mod* is one past the far
      // corner, so the != loops run in the dx direction: minX 10, totalX 2, dx 1 scan 8 to 12;
      // with dx -1 and totalX -2 they scan 12 down to 8.
      var mmx = minX - totalX;
      var mmy = minY - totalY;
      var mmz = minZ - totalZ;

      var modx = minX + totalX + dx;
      var mody = minY + totalY + dy;
      var modz = minZ + totalZ + dz;

      // Classic 3D DDA traversal, widened by the shape's broad radius
      for (; totalCells > 0; --totalCells) {

        // Totally inside meshes that are close
        for (int i = mmx; i != modx; i += dx) {
          // The loops end on inequality, so mm and mod must differ by a multiple of the step; the
          // setup and updates keep that true.
          for (int j = mmy; j != mody; j += dy) {
            for (int k = mmz; k != modz; k += dz) {
              // Empty cells are skipped before the distance test.
              if (info.SceneMesh.TryGetTriangles(i, j, k, out var tris, out var count) == false) continue;

              // Cell centre in world units, then made relative to the cast start.
              var pos = new FPVector3((i) * info.SceneMesh.CellSize + info.SceneMesh.CellExtent, (j) * info.SceneMesh.CellSize + info.SceneMesh.CellExtent, (k) * info.SceneMesh.CellSize + info.SceneMesh.CellExtent);
              pos -= sOrig;

              // The projection onto the cast direction is subtracted, leaving the perpendicular
              // offset of the cell centre from the cast line.
              var dp = ((pos.X.RawValue * dir.X.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS) +
                       ((pos.Y.RawValue * dir.Y.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS) +
                       ((pos.Z.RawValue * dir.Z.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS);
              pos.X.RawValue -=  (dp * dir.X.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
              pos.Y.RawValue -=  (dp * dir.Y.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
              pos.Z.RawValue -=  (dp * dir.Z.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;

              // Squared perpendicular distance; cells farther than hitRadius are culled.
              var dist = (pos.X.RawValue * pos.X.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
              dist += (pos.Y.RawValue * pos.Y.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;
              dist += (pos.Z.RawValue * pos.Z.RawValue + FP._0_50.RawValue ) >> FP.FRACTIONAL_BITS;

              if (dist > hitAABBSquaredSize) continue;
              // Triangles of a kept cell go through the same filters as in the line cast before
              // the delegate runs.
              for (int h = 0; h < count; ++h) {
                var triIdx = tris[h];
                if (mail[triIdx] == current) {
                  continue;
                }

                mail[triIdx] = current;
                var tri = info.SceneMesh.GetTriangle(triIdx);
 
                if (info.staticCollidersState->IsStaticColliderEnabled(tri->StaticDataIndex) == false) {
                  continue;
                }
                var meshEntry = (scene3D->_entries) + tri->StaticDataIndex;
                Assert.Check(meshEntry->Shape->_type == Shape3DType.Mesh);
                Assert.Check(meshEntry->StaticColliderIndex == tri->StaticDataIndex);

                var meshCollider = meshEntry->Collider3D;
                if ((info.Query->LayerMask & (1 << meshCollider->Layer)) == 0) {
                  continue;
                } else if (meshCollider->IsTrigger == true && (info.Query->Options & QueryOptions.HitTriggers) == 0) {
                  continue;
                }

                info.MeshEntry = meshEntry;
                info.Tri = tri;
                info.TriIndex = triIdx;
                triDelegate(ref info);
              }
            }
          }
        }

        if (info.Query->FirstHitOnly && info.HitCollection->Count > maxResults) {
          var foundCloserHit = false;

          for (int i = maxResults; i < info.HitCollection->Count; ++i) {
            var h = info.HitCollection->HitsBuffer + i;

            info.SceneMesh.ToCell(h->Point, out var hx, out var hy, out var hz);

            // Is this hit closer than any possible new ones?
            // Hits that are not in the order points can end up in the buffer and intersect the ray (multi square hits).
            // We're not 100% sure that at this point the Hits buffer has at least one result that actually intersects the ray, but it's quite likely
            if ((hx - cx) * dx <= cellsUp && (hy - cy) * dy <= cellsUp && (hz - cz) * dz <= cellsUp) {
              // First-hit check with cellsUp cells of slack per axis, since the box reaches that
              // far around the current cell.
              foundCloserHit = true;
              break;
            }
          }

          if (foundCloserHit) {
            break;
          }
        }

        // After a step, the box's start on the stepped axis jumps to the leading face, cx +
        // totalX, so only the newly entered slab is scanned; the other two axes return to their
        // full span around the new cell.
        if (t.X.RawValue < t.Y.RawValue) {
          if (t.X.RawValue < t.Z.RawValue) {
            cx   += dx;
            modx += dx;
            mmx   = cx + totalX;
            mmy  = cy - totalY;
            mmz  = cz - totalZ;
            t.X.RawValue += dt.X.RawValue;
          } else {
            cz   += dz;
            modz += dz;
            mmz   = cz + totalZ;
            mmx  = cx - totalX;
            mmy  = cy - totalY;
            t.Z.RawValue += dt.Z.RawValue;
          }
        } else {
          if (t.Y.RawValue < t.Z.RawValue) {
            cy   += dy;
            mody += dy;
            mmy   = cy + totalY;
            mmx  = cx - totalX;
            mmz  = cz - totalZ;
            t.Y.RawValue += dt.Y.RawValue;
          } else {
            cz   += dz;
            modz += dz;
            mmz   = cz + totalZ;
            mmx  = cx - totalX;
            mmy  = cy - totalY;
            t.Z.RawValue += dt.Z.RawValue;
          }
        }
      }
    }

    /// <summary>
    /// Runs an overlap query for each non-compound part of a compound shape, depth-first,
    /// re-initialising qEntry for each part and adding hits to the same collection.
    /// </summary>
    private static unsafe void OverlapCompoundShape(FrameThreadSafe f, Scene3D* scene, Query3D* query, Entry3D* qEntry, HitCollection3D* hits, Shape3D* rootShape) {
      Assert.Check(rootShape->_type == Shape3DType.Compound);

      if (rootShape->Compound.GetShapes((FrameBase)f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; ++i) {
          var f2 = shapes + i;
          if (f2->_type == Shape3DType.Compound) {
            OverlapCompoundShape(f, scene, query, qEntry, hits, f2);
          } else {
            qEntry->Shape = f2;
            InitShapeOverlapEntry(scene, query, f2, qEntry);

            ResolveQuery(f, scene, hits, query, qEntry);
          }
        }
      }
    }

    /// <summary>
    /// Builds the chain of part queries for a compound overlap, with the same reuse, copy and
    /// linking rules as AddBroadphaseCompoundShapeCast.
    /// </summary>
    private unsafe void AddBroadphaseCompoundShapeOverlap(FrameBase f, int rootQueryIdx, Shape3D* cmpShape) {
      Assert.Check(cmpShape->_type == Shape3DType.Compound);

      var context = f.Context;
      var allocator = context.Allocator;

      if (cmpShape->Compound.GetShapes(f, out var shapes, out var shapeCount)) {
        for (int i = 0; i < shapeCount; ++i) {
          var f2 = shapes + i;
          if (f2->_type == Shape3DType.Compound) {
            AddBroadphaseCompoundShapeOverlap(f, rootQueryIdx, f2);
          } else {
            Query3D* childQuery;
            int indexChildQuery;

            var rootQuery = _queries + rootQueryIdx;
            // A root with EntryIndex -1 takes the first part itself.
            if (rootQuery->EntryIndex == -1) {
              childQuery = rootQuery;
              indexChildQuery = 0;
            } else {
              childQuery = GetNextQuery(allocator, out indexChildQuery);
              rootQuery = _queries + rootQueryIdx; // Array reallocs
              *childQuery = *rootQuery;
              childQuery->IsPartOfCompound = true;
            }

            // Each part query gets its own new entry and the part's shape.
            GetNextEntry(allocator, out childQuery->EntryIndex);
            childQuery->Parameters.Shape = *f2;

            // Link
            childQuery->NextInCompound = rootQuery->NextInCompound;
            // Parts are inserted right after the root in the chain.
            rootQuery->NextInCompound = indexChildQuery;
          }
        }
      }
    }

    /// <summary>
    /// Finds scene-mesh triangles that may overlap a query shape. It visits every grid cell covered
    /// by the query entry's AABB, z outermost, and keeps a triangle when the distance from its
    /// centre to the shape's position is within the sum of both broad radii. Mailbox, enabled,
    /// layer and trigger filters apply as in the casts.
    /// </summary>
    private static unsafe void TraverseSceneMeshShapeOverlap(
      ref QueryContextInfo3D info, TriTraversalDelegate triDelegate) {

      Assert.Check(info.Query->Type == QueryType.ShapeOverlap);
      var current =  ++info.CurrentTls->OverlapSequence;

      var sOrig      = info.QueryEntry->Narrow.Position;
      // The shape's broad radius; each triangle's own broad radius is added to it for the distance
      // test.
      var cOffset = info.Query->Parameters.ShapeOverlap.Shape.BroadRadius;
      // Cell range covered by the query entry's AABB.
      var bounds = info.SceneMesh.GetBounds(info.QueryEntry->AABB);

      var scene3D = info.Frame.Context.Physics3D._scene3D;
      UInt64* mail = info.CurrentTls->TrianglesMailboxes.GetBuffer();

      // Unsafe code with potential calculation overflow here if there it's a FP.MaxInt AABB somehow
      // The bounding box we are using is an AABB, but the test itself is distance-based, not box

      for (var z = bounds.MinZ; z <= bounds.MaxZ; ++z) {
        // Every cell in the range is visited; there is no early out here, even for first-hit
        // queries.
        for (var y = bounds.MinY; y <= bounds.MaxY; ++y) {
          for (var x = bounds.MinX; x <= bounds.MaxX; ++x) {
            if (info.SceneMesh.TryGetTriangles(x, y, z, out var tris, out var count) == false) continue;

            for (int i = 0; i < count; ++i) {
              var triIdx = tris[i];
              // Triangles spanning several cells are visited once per query.
              if (mail[triIdx] == current) {
                continue;
              }

              mail[triIdx]    = current;

              var tri = info.SceneMesh.GetTriangle(triIdx);
 
              if (info.staticCollidersState->IsStaticColliderEnabled(tri->StaticDataIndex) == false) {
                continue;
              }
              var meshEntry = (scene3D->_entries) + (int)tri->StaticDataIndex;
              Assert.Check(meshEntry->Shape->_type == Shape3DType.Mesh);
              Assert.Check(meshEntry->StaticColliderIndex == tri->StaticDataIndex);

              var meshCollider = meshEntry->Collider3D;
              if ((info.Query->LayerMask & (1 << meshCollider->Layer)) == 0) {
                continue;
              } else if (meshCollider->IsTrigger == true && (info.Query->Options & QueryOptions.HitTriggers) == 0) {
                continue;
              }

              // Offset from the shape position to the triangle's centre in raw units.
              var diff = default(FPVector3);
              diff.X.RawValue = tri->RawCenter.RawIntX - sOrig.X.RawValue;
              diff.Y.RawValue = tri->RawCenter.RawIntY - sOrig.Y.RawValue;
              diff.Z.RawValue = tri->RawCenter.RawIntZ - sOrig.Z.RawValue;
              var dist = diff.SqrMagnitude.RawValue;
              // Triangle broad radius 1 plus shape broad radius 2 gives 3, squared 9; a centre 4
              // units away has squared distance 16 > 9 and is skipped.
              var rad  = tri->RawBroadRadius + cOffset.RawValue;
              var adist = ((rad * rad + FP._0_50.RawValue) >> FP.FRACTIONAL_BITS);
              if (adist < dist) continue;

              info.MeshEntry = meshEntry;
              info.Tri = tri;
              info.TriIndex = triIdx;
              triDelegate(ref info);
            }

          }
        }
      }

    }

    /// <summary>
    /// Native variant of the post-callback manifold update. It builds one task data struct from the
    /// callback flag, the entries and the buckets, then each worker repeatedly claims a bucket from
    /// the shared counter, sets it in the struct and calls the native routine. It draws from the
    /// same counter as the managed version.
    /// </summary>
    private static unsafe void Task_PostCallbacksUpdateManifoldsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene3D = (Scene3D*)arg;
      var buckets = scene3D->_buckets.GetBuffer();
      var bucketCount = scene3D->_mapPhysicsData.BucketCount;
      var taskData = TaskDataPostCallbacksUpdateManifolds.Create(
        scene3D->_callbacksWereCalled,
        scene3D->_entries,
        buckets
      );

      while (true) {
        // When the claimed index reaches bucketCount, every bucket has been handed out and the
        // worker stops.
        var bucketStart = scene3D->_taskData.IndexerPostCallbacksUpdateManifolds.IncrementPost();
        if (bucketStart >= bucketCount) {
          break;
        }
        taskData.SetBucket(bucketStart);

        task_postCallbacksUpdateManifolds3D((IntPtr)(&taskData));
      }
    }

    /// <summary>
    /// Main-thread setup for a step: builds the minimum component set on first use, creates all
    /// entries, then resizes buckets and per-thread storage for the new counts, resets the solver
    /// entry list with room for every dynamic entry, and grows the per-bucket query heads.
    /// </summary>
    private static unsafe void Task_CreateEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      // Entry creation appends to shared arrays without locks, so it must run on the main thread.
      Assert.Check(frame.IsMainThread);

      var scene  = (Scene3D*)arg;
      var context = frame.Context;
      var allocator = context.Allocator;
      // Setup what kind of physics components we should collect when ticking the simulation here
      if (scene->_minComponentSet.IsEmpty) {
        // Entities need at least a transform and a collider to be collected.
        var set = default(ComponentSet64);
        set.Add(ComponentTypeId<Transform3D>.Id);
        set.Add(ComponentTypeId<PhysicsCollider3D>.Id);
        scene->_minComponentSet = set;
      }

      // Creation must come first, as every resize below depends on the counts it produces.
      CreateEntries(frame, scene);

      // Ensure we can handle a number of entries and tweak buffer and tls capacities accordingly
      ResetBucketsAndTls(allocator, scene);

      
      // The solver entry list can hold every dynamic entry, so later additions need no growth.
      scene->_solverEntries.Reset();
      scene->_solverEntries.EnsureCapacity(allocator, scene->DynamicEntriesCount);
  
      EnsurePerBucketBuffersCapacity(allocator, scene);
    }

    /// <summary>
    /// Appends one entry per non-compound part of a compound shape, depth-first, each copying the
    /// root entry's entity, transform, collider, material, body and callback data, taking the
    /// part's shape and pointing back to the root through CompoundRootIndex. Nested compounds with
    /// no parts are skipped.
    /// </summary>
    private static unsafe void CreateCompoundEntries(FrameThreadSafe frame, Scene3D* scene, int rootEntryIdx, Shape3D* compoundShape) {
      Assert.Check(compoundShape->_type == Shape3DType.Compound);
      Assert.Check(compoundShape->Compound._count > 0);

      var context = frame.Context;
      var allocator = context.Allocator;

      // GetShapes cannot return false, any shape data that requires external memory referencing,
      // such as HeightField or TriangleMesh, will return a default/empty asset
      compoundShape->Compound.GetShapes((FrameBase)frame, out var shapes, out var shapeCount);

      // Parts are appended in order, so a compound's parts follow its root unless something else
      // appends in between.
      for (int i = 0; i < shapeCount; ++i) {
        var f2 = shapes + i;
        if (f2->_type == Shape3DType.Compound) {
          if (f2->Compound._count > 0) {
            CreateCompoundEntries(frame, scene, rootEntryIdx, f2);
          }
        } else {
          Entry3D* compoundEntry, rootEntry;
          int indexEntry;
          // The root pointer is fetched again after each append because GetNextEntry may move the
          // array.
          compoundEntry = scene->GetNextEntry(allocator, out indexEntry);
          rootEntry = scene->GetEntry(rootEntryIdx); // Array reallocs

          compoundEntry->Ref = rootEntry->Ref;
          compoundEntry->Transform3D = rootEntry->Transform3D;
          compoundEntry->Collider3D = rootEntry->Collider3D;
          // -1 marks the part as not being a static collider.
          compoundEntry->StaticColliderIndex = -1;
          compoundEntry->Material = rootEntry->Material;
          compoundEntry->Body3D = rootEntry->Body3D;
          compoundEntry->HasDynamicBody = rootEntry->HasDynamicBody;
          compoundEntry->Callbacks = rootEntry->Callbacks;
          compoundEntry->HasDynamicTriggerCallbacks = rootEntry->HasDynamicTriggerCallbacks;
          compoundEntry->HasStaticTriggerCallbacks = rootEntry->HasStaticTriggerCallbacks;

          compoundEntry->Shape = f2;
          // The back-link lets compound lookups check that an offset entry belongs to its root.
          compoundEntry->CompoundRootIndex = rootEntryIdx;
        }
      }
    }

    /// <summary>
    /// Pushes a new query item onto the front of a bucket-local list whose head index lives in
    /// *queryBucketManifold. From head 0, adding item 5 sets its next to 0 and the head to 5;
    /// adding item 9 then links 9 to 5. triIndex stays -1 for non-mesh items.
    /// </summary>
    private static unsafe void AddQueryItem(Allocator allocator, Bucket3D* bucket, int* queryBucketManifold, int entryIndex, int triIndex = -1) {
      // The item comes from the bucket's own buffer, so each bucket's lists only link items of
      // that bucket.
      var next        = bucket->GetNextQueryManifold(allocator, out var idx);
      next->Entry     = entryIndex;
      next->NextInBucket  = *queryBucketManifold;
      next->TriIndex      = triIndex;
      *queryBucketManifold = idx;
    }

    /// <summary>
    /// Pairs one query with the entries active in a bucket. Candidates are filtered by layer mask,
    /// by a bucket-ownership rule, by overlap on the second horizontal axis against the list's
    /// stored range, and by overlap on Y; each survivor becomes a query item.
    /// </summary>
    private unsafe void QueryCheckEntryList(Allocator allocator, ActiveEntryList* list, Bucket3D* buckets, int bucket, int epIdx, int* queryBucketManifold) {
      var query        = _queries + epIdx;
      var queryEntry   = _entries + query->EntryIndex;

      // SAP
      var sortOnX = _mapPhysicsData.SortOnX;
      // With sorting on X the remaining horizontal axis is Z, and the other way round.
      var emin    = sortOnX ? queryEntry->AABB.MinZ : queryEntry->AABB.MinX;
      var emax    = sortOnX ? queryEntry->AABB.MaxZ : queryEntry->AABB.MaxX;

      // Whether the query starts in this bucket decides the ownership test below.
      var isStart   = queryEntry->BucketStart == bucket;

      var activeCount = list->Count;
      var entries     = list->Entries;
      for (var i = 0; i < activeCount; ++i) {
        var e = entries[i];
        var eIdx  = e.Index;

        var entryB = _entries + eIdx;
        // Meshes never appear in these lists; query triangles come from QueryCheckTriangles.
        Assert.Check(entryB->Shape->_type != Shape3DType.Mesh);

        if ((query->LayerMask & (1 << (entryB->Collider3D)->Layer)) == 0) {
          continue;
        }
        // When the query does not start here, an entry is taken only if it starts here (or ends
        // here when the query's bucket increment is not 1), which limits a pair sharing several
        // buckets to a bucket where one of them begins.
        if (!isStart && (queryEntry->BucketIncrement == 1 ? entryB->BucketStart != bucket : entryB->BucketEnd != bucket)) {
          continue;
        }
        // e.Min and e.Max hold the entry's range on the second horizontal axis.
        if (emin > e.Max || emax < e.Min) continue;

        if (queryEntry->AABB.MinY > entryB->AABB.MaxY || entryB->AABB.MinY > queryEntry->AABB.MaxY) {
          continue;
        }

        // The item is pushed onto this query's head for this bucket.
        AddQueryItem(allocator, buckets + bucket, queryBucketManifold, e.Index);
      }
    }

    /// <summary>
    /// Adds scene-mesh triangles as query items, but only in the bucket where the query starts, so
    /// each triangle is added once per query, and never for first-hit queries. The traversal
    /// depends on the query type, and each delegate pushes the mesh entry index with the triangle
    /// index; any other type throws.
    /// </summary>
    private unsafe void QueryCheckTriangles(ref QueryContextInfo3D info) {
      if (info.QueryEntry->BucketStart != info.BroadphaseBucketIndex || info.Query->FirstHitOnly) {
        return;
      }

      switch (info.Query->Type) {
        case QueryType.ShapeOverlap:
          // Static lambdas capture nothing, so all data reaches them through the info struct.
          TraverseSceneMeshShapeOverlap(ref info, static (ref QueryContextInfo3D triInfo) => {
            AddQueryItem(triInfo.Frame.Context.Allocator, triInfo.BroadphaseBucket, triInfo.BroadphaseQueryBucketManifold, triInfo.MeshEntry->Index, triInfo.TriIndex);
          });
          break;
        case QueryType.ShapeCast:
          TraverseSceneMeshShapeCast(ref info, static (ref QueryContextInfo3D triInfo) => {
            AddQueryItem(triInfo.Frame.Context.Allocator, triInfo.BroadphaseBucket, triInfo.BroadphaseQueryBucketManifold, triInfo.MeshEntry->Index, triInfo.TriIndex);
          });
          break;
        case QueryType.Linecast:
          TraverseSceneMeshLinecast(ref info, static (ref QueryContextInfo3D triInfo) => {
            AddQueryItem(triInfo.Frame.Context.Allocator, triInfo.BroadphaseBucket, triInfo.BroadphaseQueryBucketManifold, triInfo.MeshEntry->Index, triInfo.TriIndex);
          });
          break;
        default: throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Mirror of QueryCheckEntryList from the entry's side: pairs one entry with the queries active
    /// in a bucket, using the same layer, ownership, horizontal and Y overlap tests, and pushes the
    /// entry onto each matching query's head.
    /// </summary>
    private unsafe void EntryCheckQueryList(Allocator allocator, ActiveEntryList* list, Bucket3D* buckets, int bucket, int epIdx, 
      int* bucketQueryManifolds) {
      var entryA  = _entries + epIdx;

      var sortOnX = _mapPhysicsData.SortOnX;

      // Range of the entry on the horizontal axis not used for sorting.
      var emin = sortOnX ? entryA->AABB.MinZ : entryA->AABB.MinX;
      var emax = sortOnX ? entryA->AABB.MaxZ : entryA->AABB.MaxX;

      var isStart    = entryA->BucketStart == bucket;
      var activeCount = list->Count;
      var entries     = list->Entries;
      for (var i = 0; i < activeCount; ++i) {
        var e = entries[i];
        var ei  = e.Index;
        var query = _queries + ei;

        var queryEntry = _entries + query->EntryIndex;
        // Here the ownership test looks at the query entry's buckets when the entry does not start
        // in this bucket.
        if ((query->LayerMask & (1 << (entryA->Collider3D)->Layer)) == 0) {
          continue;
        } else if (!isStart && (queryEntry->BucketIncrement == 1 ? queryEntry->BucketStart != bucket : queryEntry->BucketEnd != bucket)) {
          continue;
        }
        if (emin > e.Max || emax < e.Min) continue;

        if (entryA->AABB.MinY > queryEntry->AABB.MaxY || queryEntry->AABB.MinY > entryA->AABB.MaxY) {
          continue;
        }

        // e.Index is the query index, so its own head for this bucket receives the item.
        AddQueryItem(allocator, buckets + bucket, bucketQueryManifolds + e.Index, epIdx);
      }
    }

    /// <summary>
    /// Runs narrowphase checks across all buckets, starting at bucket start and wrapping, so
    /// workers with different starts begin on different buckets: start 2 of 4 visits 2, 3, 0, 1.
    /// Manifolds are claimed one by one through the bucket's getters, so several workers can share
    /// a bucket. Triggers are checked first, then collision manifolds with detailed contacts, then
    /// triangle manifolds.
    /// </summary>
    private static unsafe void Task_NarrowPhase(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var buckets     = scene->_buckets.GetBuffer();
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var mesh = frame.Context.Physics3D._sceneMesh;

      for (var i = 0; i < bucketCount; ++i) {
        var bucketIndex = (start + i) % bucketCount;
        var bucket = buckets + bucketIndex;

        // Trigger and triangle trigger buffers are read once per bucket; their counts bound the
        // claim loop.
        var triggerManifolds      = bucket->TriggerManifoldsBuffer.GetBuffer(out var triggerManifoldsCount);
        var triangleTriggers      = bucket->TriangleTriggerManifoldsBuffer.GetBuffer(out var triTriggerManifoldsCount);

        int index;

        {
          // Meshes - GJK only outputs a boolean, overlap or not.
          // To obtain a valid manifold, we will use that as the final check, and simply
          // output whichever manifold triggered the overlap at first, without computing
          // closest distances or anything of the sort
          for (index = bucket->GetNextTriggerManifoldToProcess(); index < triggerManifoldsCount; index = bucket->GetNextTriggerManifoldToProcess()) {
            // Ignored triggers were already dropped earlier and are not checked again.
            var trigger = triggerManifolds + index;
            if (trigger->Ignore) {
              continue;
            }

            // Triggers that involve a mesh always have the mesh as entry B.
            var entryB = trigger->GetEntryB(scene);
            var shape = entryB->Shape;
            // For meshes, we'll iterate all triangles and run narrow checks on static meshes for any triangles that are not culled out
            if (shape->_type == Shape3DType.Mesh) {
              // Once we know a trigger has meshes, we can start ignoring it.
              // In the worst case scenario, none of the mesh collisions actually trigger,
              // and we are removing the trigger from consideration
              trigger->Ignore = true;

              // Iterate all triangles generated by the broadphase step, run narrow checks with GJK
              var triTrigger = trigger;
              // The chain of candidate triangles ends at index 0; each link is checked until the
              // first overlap.
              while (triTrigger->NextInMesh != default(int)) {
                triTrigger = triangleTriggers + triTrigger->NextInMesh;

                Assert.Check(triTrigger->TriIndex != default(int));
                // Unchecked code, for performance. This method only gets called by a single thread that can only
                // write within its own bucket's manifolds and triTriggers, so no need to worry about thread safeness here
                CollisionManifold3D m;
                // A temporary manifold is filled per triangle; only its time of impact is copied
                // back to the trigger.
                m = default(CollisionManifold3D);
                m.SetEntries(scene, triTrigger->EntryIndexA, triTrigger->EntryIndexB, triTrigger->TriIndex, true);
                var info = new CollisionManifoldInfo3D() {
                  Manifold = &m,
                  EntryA = m.GetEntryA(scene),
                  EntryB = m.GetEntryB(scene),
                  Tri = mesh.GetTriangle(m.TriIndex)
                };

                // false asks for an overlap result only, without contact details.
                var collided = NarrowChecks.Check(frame, scene, &info, false);
                if (collided) {
                  // The first overlapping triangle revives the trigger and ends the search; if
                  // none overlaps, the trigger stays ignored.
                  trigger->TimeOfImpact = m.TimeOfImpact;
                  trigger->Ignore = false;
                  break;
                }
              }
            } else {
              // Non-mesh triggers get one check against the pair directly.
              Assert.Check(shape->_type != Shape3DType.Mesh);
              Assert.Check(trigger->TriIndex == default(int));

              var m = default(CollisionManifold3D);
              m.SetEntries(scene, trigger->EntryIndexA, trigger->EntryIndexB, default(int), true);
              var info = new CollisionManifoldInfo3D() {
                Manifold = &m,
                EntryA = m.GetEntryA(scene),
                EntryB = m.GetEntryB(scene),
                Tri = default
              };
              var collided = NarrowChecks.Check(frame, scene, &info, false);
              if (collided) {
                trigger->TimeOfImpact = m.TimeOfImpact;
              } else {
                // A trigger pair that no longer overlaps is dropped from later stages.
                trigger->Ignore = true;
                continue;
              }
            }
          }
        }

        {
          // Normal dynamic shapes
          for (index = bucket->GetNextCollisionManifoldToProcess(); index < bucket->CollisionManifoldsBuffer.Count; ) {
            // Regular collision manifolds get a detailed check that fills contacts and penetration
            // in place.
            var manifold = bucket->CollisionManifolds + index;
            Assert.Check(manifold->NextInMesh == 0);
            Assert.Check(manifold->TriIndex == 0);
            var info = new CollisionManifoldInfo3D() {
              Manifold = manifold,
              EntryA = manifold->GetEntryA(scene),
              EntryB = manifold->GetEntryB(scene),
              Tri = default
            };
            // true asks for the full contact manifold.
            var collided = NarrowChecks.Check(frame, scene, &info, true);

            if (collided) {
              Assert.Check(manifold->ContactPointsCount > 0);
              Assert.Check(manifold->Penetration.RawValue >= 0);
            } else {
              // Pairs that do not touch are marked ignored instead of removed, keeping buffer
              // indices stable.
              manifold->Ignore = true;
            }

            index = bucket->GetNextCollisionManifoldToProcess();
          }
        }

        {
          // triangles with volumes but not meshes - the back face culled triangles, that's all
          for (index = bucket->GetNextTriangleManifoldToProcess(); index < bucket->TriangleCollisionManifoldsBuffer.Count; ) {
            // Triangle manifolds, as in the block comment, carry a non-zero triangle index.
            var triMan = bucket->TriangleCollisionManifolds + index;
            Assert.Check(triMan->TriIndex != default(int));
            var info = new CollisionManifoldInfo3D() {
              Manifold = triMan,
              EntryA = triMan->GetEntryA(scene),
              EntryB = triMan->GetEntryB(scene),
              Tri = mesh.GetTriangle(triMan->TriIndex)
            };
            var collided = NarrowChecks.Check(frame, scene, &info, true);
            if (collided) {
              Assert.Check(triMan->ContactPointsCount > 0);
              Assert.Check(triMan->Penetration.RawValue >= 0);
            } else {
              triMan->Ignore = true;
            }

            index = bucket->GetNextTriangleManifoldToProcess();
          }
        }
      }
    }

    /// <summary>
    /// Cleans up each bucket's mesh manifolds after narrowphase: relinks each mesh's triangle chain
    /// to skip ignored triangles, keeps the earliest time of impact among the rest, and marks the
    /// mesh manifold ignored when no triangle remains. Starting bucket and wrapping follow
    /// Task_NarrowPhase.
    /// </summary>
    private static unsafe void Task_NarrowPhaseMeshes(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene         = (Scene3D*)arg;
      var buckets     = scene->_buckets.GetBuffer();
      var bucketCount = scene->_mapPhysicsData.BucketCount;

      for (var i = 0; i < bucketCount; ++i) {
        var bucketIndex = (start + i) % bucketCount;
        var bucket = buckets + bucketIndex;

        int index;

        // Link the remaining triangle manifolds of each mesh manifold and keep the earliest time of impact
        for (index = bucket->GetNextMeshManifoldToProcess(); index < bucket->MeshCollisionManifoldsBuffer.Count; index = bucket->GetNextMeshManifoldToProcess()) {
          // Mesh manifolds are claimed one by one, so workers can share a bucket.
          var meshMan = bucket->MeshCollisionManifolds + index;
          if (meshMan->Ignore) {
            continue;
          }

          var prev    = meshMan;
          var next    = meshMan->NextInMesh;
          // The time of impact starts at the largest usable value so any remaining triangle lowers
          // it.
          meshMan->TimeOfImpact = FP.UseableMax;

          // For chain 3, 7, 9 with triangle 7 ignored, the links become mesh to 3 to 9; an ignored
          // last triangle leaves the previous link at 0, ending the chain.
          while (next != 0) {
            var tri = bucket->TriangleCollisionManifolds + next;
            if (tri->Ignore == false) {
              if (tri->TimeOfImpact.RawValue < meshMan->TimeOfImpact.RawValue) {
                meshMan->TimeOfImpact = tri->TimeOfImpact;
              }

              prev->NextInMesh      = next;
              prev                  = tri;
              next                  = tri->NextInMesh;
            } else {
              prev->NextInMesh      = 0;
              next                  = tri->NextInMesh;
            }
          }

          // vacuous case, discard meshMan
          if (meshMan->NextInMesh == 0) {
            // With no triangles left, the mesh manifold has nothing to solve or report.
            meshMan->Ignore = true;
          }
        }
      }
    }

    /// <summary>
    /// Dispatches collision and trigger callbacks on the main thread, bucket by bucket, then
    /// handles exits. Pass one fires enter and stay callbacks for each non-ignored, non-CCD
    /// collision, mesh and trigger manifold, re-validating entities first once any callback has
    /// fired. Pass two walks each dynamic entry's contact list: records touched this step lose
    /// their active mark for the next step, and records not touched fire exit callbacks and are
    /// removed.
    /// </summary>
    private static unsafe void Task_Callbacks(FrameThreadSafe frame, int start, int count, void* arg) {
      // Callbacks run user code that may change the frame, so they run on thread 0 only.
      Assert.Check(frame.Thread == 0);

      var scene           = (Scene3D*)arg;
      var buckets         = scene->_buckets.GetBuffer();
      var callbacks       = frame.Context.Physics3D._callbacks;
      var f               = (FrameBase)frame;
      var callbacksCmpIdx = ComponentTypeId<PhysicsCallbacks3D>.Id;
      var minComponentSet = scene->_minComponentSet;
      var mesh = frame.Context.Physics3D._sceneMesh;

      // The map asset is passed into callback info so static hits can name their collider.
      var map = frame.FindAsset<Map>(scene->CurrentMap.Id);
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      for (var b = 0; b < bucketCount; ++b) {
        var bucket = buckets + b;

        // Dynamic vs Dynamic and Dynamic vs Static collider manifolds
        for (var m = 1; m < bucket->CollisionManifoldsBuffer.Count; ++m) {
          // Slot 0 of each manifold buffer is never processed; loops start at 1.
          var manifold = bucket->CollisionManifolds + m;
          if (manifold->Ignore) {
            continue;
          }
          // CCD manifolds are skipped here; their callbacks run in the separate CCD callbacks
          // task.
          if (manifold->UsesCcd) {
            continue;
          }

          var entryA = manifold->GetEntryA(scene);
          var entryB = manifold->GetEntryB(scene);

          // Before any callback has fired, broadphase data is still current and the re-validation
          // is skipped.
          if (scene->_callbacksWereCalled) {
            if (CheckIgnoreCollisionManifold(frame, f, minComponentSet, callbacksCmpIdx, (ManifoldData3D*)manifold, entryA, entryB)) {
              continue;
            }
          }

          // IsDynamic separates dynamic-dynamic pairs from dynamic-static ones.
          if (manifold->IsDynamic) {
            // Dynamic Collision
            // this will also set the ignore status since it will have to create callback info
            HandleDynamicCollision(f, callbacks, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
          } else {
            // Static Triggers
            HandleStaticCollision(f, callbacks, map, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
          }
        }

        // Dynamic vs Static Mesh collider manifolds
        for (var m = 1; m < bucket->MeshCollisionManifoldsBuffer.Count; ++m) {
          // Mesh manifolds always pair a dynamic entry A with a static mesh entry B, as the
          // asserts check.
          var manifold = bucket->MeshCollisionManifolds + m;

          if (manifold->Ignore) {
            continue;
          }
          if (manifold->UsesCcd) {
            continue;
          }

          var entryA = manifold->GetEntryA(scene);
          var entryB = manifold->GetEntryB(scene);
          // Should be already ignored
          Assert.Check(entryA->IsDynamic);
          Assert.Check(entryB->IsDynamic == false);
          Assert.Check(entryB->Shape->_type == Shape3DType.Mesh);

          if (scene->_callbacksWereCalled) {
            if (CheckIgnoreMeshCollisionManifold(frame, f, minComponentSet, callbacksCmpIdx, (ManifoldData3D*)manifold, entryA)) {
              continue;
            }
          }

          // Triangle manifolds are passed along so the callback can read per-triangle contacts.
          HandleMeshCollision(f, callbacks, map, mesh, manifold, entryA, entryB, bucket->TriangleCollisionManifolds, ref scene->_callbacksWereCalled);
        }

        // Any Trigger (since they are not part of solver manifolds)
        // Dynamic, Static, and dynamic-static Meshes
        {
          // Trigger manifolds are kept apart from solver manifolds, so they get their own pass.
          var triggers = bucket->TriggerManifoldsBuffer.GetBuffer(out var triggersCount);
          for (var t = 1; t < triggersCount; ++t) {
            var manifold = triggers + t;
            if (manifold->Ignore) {
              continue;
            }
            if (manifold->UsesCcd) {
              continue;
            }

            var entryA = manifold->GetEntryA(scene);
            var entryB = manifold->GetEntryB(scene);

            if (scene->_callbacksWereCalled) {
              if (CheckIgnoreTriggerManifold(frame, f, minComponentSet, callbacksCmpIdx, manifold, entryA, entryB)) {
                continue;
              }
            }

            if (manifold->IsDynamic) {
              // Dynamic trigger, this will also set manifold->Ignore = manifold->IgnoreStatus
              HandleDynamicTrigger(f, callbacks, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
            } else {
              // Static Triggers
              HandleStaticTrigger(f, callbacks, map, manifold, entryA, entryB, ref scene->_callbacksWereCalled);
            }
          }
        }
      }

      // Handle Collision/Trigger Exit now
      int dynamicsCount = scene->DynamicEntriesCount;
      // Exit pass: the dynamic entries are a contiguous range, walked by pointer.
      var entries   = scene->DynamicEntries;

      // Entries without callbacks, with empty lists, or that are compound parts are skipped;
      // compound parts share the root's callbacks.
      for (int i = 0; i < dynamicsCount; ++i, ++entries) {
        var cb    = entries->Callbacks;
        var body  = entries->Body3D;

        if (cb == null || cb->ListCount == 0 || entries->HasCompoundRoot) {
          continue;
        }

        // A sleeping body keeps its list unchanged, so its contacts do not exit while it sleeps.
        if (body != null && body->IsSleeping) {
          continue;
        }

        // The contact list lives in frame memory reached through ListBufferPtr.
        var buffer = (CollisionCallbackInfo*)f.Void(cb->ListBufferPtr);
        var bufferIdx = 0;
        // bufferIdx only advances when a record is kept; removal swaps in the tail, which is then
        // checked at the same index.
        while (bufferIdx < cb->ListCount) {
          // If the entity no longer exists, ignore them as well as all future callback triggers and reset the callback list.
          Assert.Check(frame.Exists(entries->Ref));

          // Once callbacks have run, an entity that lost its required components or had its
          // collider disabled drops its whole list and is ignored for the rest of the step, with
          // no exit callbacks.
          if (scene->_callbacksWereCalled && (!f.IsSupersetOf(entries->Ref, scene->_minComponentSet) || entries->Collider3D->Enabled == false)) {
            cb->ListCount = 0;
            entries->Ignore = true;
            break;
          }

          // True when any exit flag is set; without one, inactive records are simply removed.
          var hadExitCallbackWhereEntityExisted = (cb->Flags & (CallbackFlags.OnDynamicCollisionExit | CallbackFlags.OnStaticCollisionExit | CallbackFlags.OnDynamicTriggerExit | CallbackFlags.OnStaticTriggerExit)) != 0;

          var col = buffer + bufferIdx;
          // A record touched this step was marked active; it is cleared for the next step and
          // kept, unless the other body is sleeping, in which case it stays active.
          if (col->IsActive) {
            // mark this entry for next frame evaluation, unless the other body is sleeping
            if (!frame.TryGetPointer(col->Entity, out PhysicsBody3D* entityBody) || !entityBody->IsSleeping) {
              col->IsActive = false;
            }

            ++bufferIdx;
            continue;
          }

          if (hadExitCallbackWhereEntityExisted) {
            // Static records fire only for the current map and not when both sides are triggers.
            if (col->IsStatic) {
              // Nuance case: mesh vs dynamic trigger will set col->StaticTrigger = true;
              // However, by default, meshes will send collision callbacks (not triggers) since all
              // we care for them is colliding with dynamic collider triggers 
              if ((((cb->Flags & (CallbackFlags.OnStaticCollisionExit | CallbackFlags.OnStaticTriggerExit)) != 0 && scene->CurrentMap.Id.Value == col->MapGuid.Value) && (entries->Collider3D->IsTrigger == false || col->IsStaticTrigger == false))) {
                // Exactly one trigger side means a trigger exit; otherwise it is a collision exit,
                // which also needs this entity to be a simulated, non-kinematic body.
                if (entries->Collider3D->IsTrigger ^ col->IsStaticTrigger) {
                  if ((cb->Flags & CallbackFlags.OnStaticTriggerExit) == CallbackFlags.OnStaticTriggerExit) {
                    callbacks.OnTriggerExit3D(f, new ExitInfo3D(map, entries->Ref, col->StaticColliderIndex));
                    scene->_callbacksWereCalled = true;
                  }
                } else if ((cb->Flags & CallbackFlags.OnStaticCollisionExit) == CallbackFlags.OnStaticCollisionExit) {
                  // A - Do not send the exit callback if the callback flags do not contain OnStaticCollisionExit and the context isn't the same as the one in the manifold entry
                  // B - Do not send the exit callback if the dynamic entity is no longer alive, either because it's destroyed or doesn't satisfy the min component set
                  // C - Do not send the callback for static vs dynamic entities if one of them is simulating and the other one is not.
                  if (frame.TryGetPointer(entries->Ref, out body) && body->Status != 0 && (body->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == 0) {
                    // Static exits name the collider by static index.
                    callbacks.OnCollisionExit3D(f, new ExitInfo3D(map, entries->Ref, col->StaticColliderIndex));
                    scene->_callbacksWereCalled = true;
                  }
                }
              }
            } else {
              // A - entities must have had the exit callback flags in the first place to even consider sending the callback info
              // B - there's no point in sending callbacks for entities that have been destroyed since the last tick
              // C - if the dynamic entity exists in the frame, we still need to first check they satisfy the min component set
              if (((cb->Flags & (CallbackFlags.OnDynamicCollisionExit | CallbackFlags.OnDynamicTriggerExit)) != 0 && frame.Exists(col->Entity)) && f.IsSupersetOf(col->Entity, scene->_minComponentSet)) {
                // Dynamic exits need the other entity to still exist and have the required
                // components; its collider must be enabled and not both sides may be triggers.
                var otherEntry = f.GetPointer<PhysicsCollider3D>(col->Entity);

                // Both entries must have colliders for callbacks to be sent, unless we're using triggers,
                // in which case, the collider can be disabled, thrown away, etc

                if (otherEntry->Enabled && !(entries->Collider3D->IsTrigger && otherEntry->IsTrigger)) {
                  // Trigger Nuance - in case of one entry being a trigger and the other not having a callback
                  if (entries->Collider3D->IsTrigger ^ otherEntry->IsTrigger) {
                    // A mixed trigger pair fires a trigger exit when this entry asks for it.
                    if ((cb->Flags & CallbackFlags.OnDynamicTriggerExit) == CallbackFlags.OnDynamicTriggerExit) {
                      callbacks.OnTriggerExit3D(f, new ExitInfo3D(map, entries->Ref, col->Entity));
                      scene->_callbacksWereCalled = true;
                    }
                  } else if ((cb->Flags & CallbackFlags.OnDynamicCollisionExit) == CallbackFlags.OnDynamicCollisionExit) {
                    // Only send the exit callback if at least one of the bodies is simulated and not kinematic
                    if ((frame.TryGetPointer<PhysicsBody3D>(col->Entity, out var otherBody) && otherBody->Status != 0 && (otherBody->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == 0) || (frame.TryGetPointer(entries->Ref, out body) && body->Status != 0 && (body->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == 0)) {
                      // If the other body is sleeping, the record is kept active and the exit is
                      // postponed.
                      if ((otherBody != null && otherBody->IsSleeping) == true) {
                        col->IsActive = true;
                        ++bufferIdx;
                        continue;
                      }

                      // Fire exit callback now
                      callbacks.OnCollisionExit3D(f, new ExitInfo3D(map, entries->Ref, col->Entity));
                      scene->_callbacksWereCalled = true;
                    }
                  }
                }
              }
            }
          }

          // Erase and swap the processed entry, the swapped one is checked at the same index
          if (cb->ListCount > 0) {
            // Swap-remove: for list [a, b, c] with index 0 removed, the count becomes 2 and c
            // moves to slot 0; removing the last record only decrements the count.
            var tail = --cb->ListCount;
            if (bufferIdx < cb->ListCount) {
              buffer[bufferIdx] = buffer[tail];
            }
          }
        }
      }
    }

    /// <summary>
    /// Decides whether a trigger manifold still counts after callbacks have run. An entry with a
    /// non-zero entity reference is marked ignored when the entity is gone, lacks the required
    /// components or has a disabled collider. The manifold is ignored when either side is ignored
    /// or when both colliders have the same trigger state; otherwise each side's cached callbacks
    /// pointer is refreshed. Returns true when the manifold is ignored.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool CheckIgnoreTriggerManifold(FrameThreadSafe frame, FrameBase frameUnsafe, ComponentSet64 minComponentSet, int callbacksComponentIdx, ManifoldData3D* m, Entry3D* entryA, Entry3D* entryB) {
      // A zero raw reference marks a static entry, which skips the entity checks.
      var refA = entryA->Ref;
      var refB = entryB->Ref;
      var collA = entryA->Collider3D;
      var collB = entryB->Collider3D;

      // Ignore stale dynamic entries if they no longer exist
      entryA->Ignore  = entryA->Ignore || (refA.Raw != default(ulong) && ((frame.Exists(refA) && frameUnsafe.IsSupersetOf(refA, minComponentSet)) == false || collA->Enabled == false));
      // Ignore flags are only ever set here, never cleared, so one failing manifold ignores the
      // entry for every later manifold in the step.
      entryB->Ignore  = entryB->Ignore || (refB.Raw != default(ulong) && ((frame.Exists(refB) && frameUnsafe.IsSupersetOf(refB, minComponentSet)) == false || collB->Enabled == false));

      // Both entries must have colliders for callbacks to be sent, unless we're using triggers,
      // in which case, the collider can be disabled, thrown away, etc

      if ((entryA->Ignore || entryB->Ignore) || collA->IsTrigger == collB->IsTrigger) {
        // Two triggers, or two non-triggers, do not form a trigger pair.
        m->Ignore = true;
        return true;
      } else {
        // A cached pointer that disagrees with the entity's current component set is fetched
        // again, covering callbacks that added or removed the component.
        var callbackA = entryA->Callbacks;
        var callbackB = entryB->Callbacks;

        // The Entry3D Callback reference is refreshed during broadphase checks only
        // Any callbacks generated afterwards (i.e. stale CCD checks) should refresh this pointer
        if ((callbackA != default) ^ (frameUnsafe.IsBuiltInComponentSet(refA, callbacksComponentIdx))) {
          // A stale cache could point at a removed component, or miss a newly added one.
          frame.TryGetPointer<PhysicsCallbacks3D>(refA, out callbackA);
          entryA->Callbacks = callbackA;
        }
        if ((callbackB != default) ^ (frameUnsafe.IsBuiltInComponentSet(refB, callbacksComponentIdx))) {
          frame.TryGetPointer<PhysicsCallbacks3D>(refB, out callbackB);
          entryB->Callbacks = callbackB;
        }

        return false;
      }
    }

    /// <summary>
    /// Collision version of the check: triggers also count as ignored, and the manifold is dropped
    /// when neither side is a simulated, non-kinematic body (Status non-zero and no IsKinematic
    /// flag). Callbacks pointers are refreshed the same way.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool CheckIgnoreCollisionManifold(FrameThreadSafe frame, FrameBase frameUnsafe, ComponentSet64 minComponentSet, int callbacksComponentIdx, ManifoldData3D* m, Entry3D* entryA, Entry3D* entryB) {
      // Static entries have a zero reference and skip the existence checks.
      var refA = entryA->Ref;
      var refB = entryB->Ref;
      var collA = entryA->Collider3D;
      var collB = entryB->Collider3D;

      // Ignore stale dynamic entries if they no longer exist
      entryA->Ignore = entryA->Ignore || (refA.Raw != default(ulong) && ((frame.Exists(refA) && frameUnsafe.IsSupersetOf(refA, minComponentSet) && collA->Enabled) == false || collA->IsTrigger));
      // A trigger entry never takes part in a collision pair here.
      entryB->Ignore = entryB->Ignore || (refB.Raw != default(ulong) && ((frame.Exists(refB) && frameUnsafe.IsSupersetOf(refB, minComponentSet) && collB->Enabled) == false || collB->IsTrigger));

      // Both entries must have colliders for callbacks to be sent, unless we're using triggers,
      // in which case, the collider can be disabled, thrown away, etc
      if ((entryA->Ignore || entryB->Ignore) || (
        // Ignore if neither entry is a simulated, non-kinematic body
        (refA.Raw == default(ulong) || !(frame.TryGetPointer(refA, out PhysicsBody3D* bodyA) && bodyA->Status != 0) || (bodyA->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == PhysicsBody3D.ConfigFlags.IsKinematic)
        && (!(refB.Raw != default(ulong) && frame.TryGetPointer(refB, out PhysicsBody3D* bodyB) && bodyB->Status != 0) || (bodyB->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == PhysicsBody3D.ConfigFlags.IsKinematic))
      ) {
        // Returning true also marks the manifold ignored, so the solver skips it.
        m->Ignore = true;
        return true;
      } else {
        // Survivors get fresh callbacks pointers, as in the trigger check.
        var callbackA = entryA->Callbacks;
        var callbackB = entryB->Callbacks;

        // The Entry3D Callback reference is refreshed during broadphase checks only
        // Any callbacks generated afterwards (i.e. stale CCD checks) should refresh this pointer
        if ((callbackA != default) ^ (frameUnsafe.IsBuiltInComponentSet(refA, callbacksComponentIdx))) {
          frame.TryGetPointer<PhysicsCallbacks3D>(refA, out callbackA);
          entryA->Callbacks = callbackA;
        }
        if ((callbackB != default) ^ (frameUnsafe.IsBuiltInComponentSet(refB, callbacksComponentIdx))) {
          frame.TryGetPointer<PhysicsCallbacks3D>(refB, out callbackB);
          entryB->Callbacks = callbackB;
        }

        return false;
      }
    }

    /// <summary>
    /// Mesh version: only the dynamic entry A is checked, since B is the static mesh. The manifold
    /// is dropped when A is ignored, has no simulated body, or is kinematic.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool CheckIgnoreMeshCollisionManifold(FrameThreadSafe frame, FrameBase frameUnsafe, ComponentSet64 minComponentSet, int callbacksComponentIdx, ManifoldData3D* m, Entry3D* entryA) {
      // MeshEntry Dynamic (entryA) won't belong to the scene - we need an entity
      var refA = entryA->Ref;
      // Mesh manifolds always have a dynamic entity as entry A.
      Assert.Check(refA.Raw != default(ulong));

      // Collider and cached callbacks are read before the checks; the callbacks pointer is
      // refreshed only when the manifold survives.
      var collA = entryA->Collider3D;
      var callbackA = entryA->Callbacks;

      // Ignore stale dynamic entries if they no longer exist
      entryA->Ignore = entryA->Ignore || ((frame.Exists(refA) && frameUnsafe.IsSupersetOf(refA, minComponentSet) && collA->Enabled) == false || collA->IsTrigger);


      // Both entries must have colliders for callbacks to be sent, unless we're using triggers,
      // in which case, the collider can be disabled, thrown away, etc
      if ((entryA->Ignore || !frame.TryGetPointer(refA, out PhysicsBody3D* bodyA) || bodyA->Status == 0) || ((bodyA->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == PhysicsBody3D.ConfigFlags.IsKinematic)) {
        // A kinematic or unsimulated body gets no mesh collision callbacks.
        m->Ignore = true;
        return true;
      } else {
        // The Entry3D Callback reference is refreshed during broadphase checks only
        // Any callbacks generated afterwards (i.e. stale CCD checks) should refresh this pointer
        if ((callbackA != default) ^ (frameUnsafe.IsBuiltInComponentSet(refA, callbacksComponentIdx))) {
          frame.TryGetPointer<PhysicsCallbacks3D>(refA, out callbackA);
          entryA->Callbacks = callbackA;
        }

        return false;
      }
    }

    /// <summary>
    /// Fires trigger callbacks for a pair of dynamic entries, each side by its own flags. Enter
    /// fires when the other entity is not yet in that side's contact list; the stay callback fires
    /// every step it is enabled. Unless the manifold is ignored, each side then marks the existing
    /// record active or adds a new one, so the exit pass can find it.
    /// </summary>
    private static unsafe void HandleDynamicTrigger(FrameBase f, ICollisionCallbacks3D callbacks, ManifoldData3D* manifold, Entry3D* entryA, Entry3D* entryB, ref bool callbacksCalled) {
      Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
      Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
      Assert.Check(manifold->IsDynamic);
      Assert.Check(manifold->IsTrigger);

      // Record keeping is only needed when a side has an enter or exit flag.
      var hadEnterA = false;
      var hadEnterB = false;

      bool isActiveA = false;
      bool isActiveB = false;
      int entryInList1 = default;
      int entryInList2 = default;

      // Entry A's callbacks receive the info with entries in natural order; B's get it inverted.
      var cb1 = entryA->Callbacks;
      var anyCb1 = (cb1 != null && cb1->Flags != CallbackFlags.None);
      if (anyCb1) {
        var t = new TriggerInfo3D(manifold, entryA, entryB, null, false, false);

        hadEnterA = (cb1->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0;
        if (hadEnterA) {
          // The lookup also returns the record's slot so it can be marked active below.
          isActiveA = cb1->IsCollidingWith(f, entryB->Ref, out entryInList1);
          if (!isActiveA && (cb1->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter) {
            callbacks.OnTriggerEnter3D(f, t);
            callbacksCalled = true;
          }
        }

        // The stay callback does not depend on the enter or exit flags.
        if ((cb1->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger) {
          callbacks.OnTrigger3D(f, t);
          callbacksCalled = true;
        }
      }

      var cb2 = entryB->Callbacks;
      var anyCb2 = (cb2 != null && cb2->Flags != CallbackFlags.None);
      if (anyCb2) {
        // The last argument inverts entries so B sees itself as the first entry.
        var t = new TriggerInfo3D(manifold, entryA, entryB, null, false, true);
        hadEnterB = (cb2->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0;
        if (hadEnterB) {
          isActiveB = cb2->IsCollidingWith(f, entryA->Ref, out entryInList2);
          if (!isActiveB && (cb2->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter) {
            callbacks.OnTriggerEnter3D(f, t);
            callbacksCalled = true;
          }
        }

        if ((cb2->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger) {
          callbacks.OnTrigger3D(f, t);
          callbacksCalled = true;
        }
      }

      // An ignored manifold skips record keeping, so the pair is treated as not touching by the
      // exit pass.
      if (manifold->Ignore) {
        // Manifolds here were moved to the trigger manifold buffer, so no need to clear them
      } else {
        if (hadEnterA && (cb1->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0) {
          if (isActiveA) {
            cb1->SetEntryIsActive(f, entryInList1, true);
          } else {
            cb1->AddCollision(f, entryB->Ref);
          }
        }

        if (hadEnterB && (cb2->Flags & (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0) {
          if (isActiveB) {
            cb2->SetEntryIsActive(f, entryInList2, true);
          } else {
            cb2->AddCollision(f, entryA->Ref);
          }
        }
      }
    }

    /// <summary>
    /// Fires trigger callbacks between a dynamic entry and a static collider, using the dynamic
    /// side's callbacks. The static side is identified by map guid and static collider index.
    /// Enter, stay and record keeping follow the same rules as HandleDynamicTrigger.
    /// </summary>
    private static unsafe void HandleStaticTrigger(FrameBase f, ICollisionCallbacks3D callbacks, Map map, ManifoldData3D* manifold, Entry3D* entryA, Entry3D* entryB, ref bool callbacksCalled) {
      Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
      Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
      Assert.Check(!manifold->IsDynamic);
      Assert.Check(manifold->IsTrigger);

      // NB - this will also check if either of the entries is not dynamic -> so not tested for in broadphase
      PhysicsCallbacks3D* cb;
      // dynamicEntry receives whichever entry is not dynamic; the assert below checks it has no
      // entity and a valid static index.
      Entry3D*            dynamicEntry;
      bool                invert;

      // invert is true when the static collider is entry A, so the callback info swaps the
      // entries.
      if (entryA->IsDynamic) {
        cb = entryA->Callbacks;
        dynamicEntry = entryB;
        invert       = false;
      } else {
        cb = entryB->Callbacks;
        dynamicEntry = entryA;
        invert       = true;
      }

      Assert.Check(!dynamicEntry->Ref.IsValid && dynamicEntry->StaticColliderIndex >=0, dynamicEntry->Ref, dynamicEntry->StaticColliderIndex);

      // Early out if the callbacks don't exist or if they do but no flags are set
      if (cb == null || cb->Flags == CallbackFlags.None) {
        // No callbacks or no flags means nothing to fire or record.
        return;
      }

      var trigger = new TriggerInfo3D(manifold, entryA, entryB, map, isStatic: true, invertedEntries: invert);

      // Record keeping only applies when an enter or exit flag is set.
      var hadEnter  = (cb->Flags & (CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) != 0;
      var isActive  = false;
      var index   = 0;
      if (hadEnter) {
        isActive = cb->IsCollidingWith(f, map.Guid, dynamicEntry->StaticColliderIndex, out index);
        if (!isActive && (cb->Flags & CallbackFlags.OnStaticTriggerEnter) == CallbackFlags.OnStaticTriggerEnter) {
          callbacks.OnTriggerEnter3D(f, trigger);
          callbacksCalled = true;
        }
      }

      if ((cb->Flags & CallbackFlags.OnStaticTrigger) == CallbackFlags.OnStaticTrigger) {
        callbacks.OnTrigger3D(f, trigger);
        callbacksCalled = true;
      }

      // Records store the collider's trigger state so the exit pass can pick trigger or collision
      // exit.
      if (manifold->Ignore == false && hadEnter && (cb->Flags & (CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) != 0) {
        if (isActive) {
          cb->SetEntryIsActive(f, index, true);
        } else {
          cb->AddCollision(f, map.Guid, dynamicEntry->StaticColliderIndex, dynamicEntry->Collider3D->IsTrigger);
        }
      }
    }

    /// <summary>
    /// Fires collision callbacks for a pair of dynamic entries, with the same enter, stay and
    /// record rules as HandleDynamicTrigger but using collision flags and collision info.
    /// </summary>
    private static unsafe void HandleDynamicCollision(FrameBase f, ICollisionCallbacks3D callbacks, CollisionManifold3D* manifold, Entry3D* entryA, Entry3D* entryB, ref bool callbacksCalled) {
      Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
      Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
      Assert.Check(manifold->IsDynamic);

      bool hadEnterA = false;
      bool hadEnterB = false;

      bool isActiveA = false;
      bool isActiveB = false;
      int entryInList1 = default;
      int entryInList2 = default;

      // Entry A gets the info in natural order; entry B gets it with entries inverted.
      var cb1 = entryA->Callbacks;
      var anyCb1 = (cb1 != null && cb1->Flags != CallbackFlags.None);
      if (anyCb1) {
        var t = new CollisionInfo3D(manifold, entryA, entryB);

        hadEnterA = (cb1->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0;
        if (hadEnterA) {
          isActiveA = cb1->IsCollidingWith(f, entryB->Ref, out entryInList1);
          if (!isActiveA && (cb1->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter) {
            callbacks.OnCollisionEnter3D(f, t);
            callbacksCalled = true;
          }
        }

        if ((cb1->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision) {
          callbacks.OnCollision3D(f, t);
          callbacksCalled = true;
        }
      }

      var cb2 = entryB->Callbacks;
      var anyCb2 = (cb2 != null && cb2->Flags != CallbackFlags.None);
      if (anyCb2) {
        // invertedEntries makes B the first entry in its own callback.
        var t = new CollisionInfo3D(manifold, entryA, entryB, invertedEntries: true);
        hadEnterB = (cb2->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0;
        if (hadEnterB) {
          isActiveB = cb2->IsCollidingWith(f, entryA->Ref, out entryInList2);
          if (!isActiveB && (cb2->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter) {
            callbacks.OnCollisionEnter3D(f, t);
            callbacksCalled = true;
          }
        }

        if ((cb2->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision) {
          callbacks.OnCollision3D(f, t);
          callbacksCalled = true;
        }
      }

      // An ignored manifold records nothing, so a collision disabled by a callback will not be
      // found in the contact list.
      if (manifold->Ignore) {
        // Manifolds here were moved to the trigger manifold buffer, so no need to clear them
      } else {
        if (hadEnterA && (cb1->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0) {
          if (isActiveA) {
            cb1->SetEntryIsActive(f, entryInList1, true);
          } else {
            cb1->AddCollision(f, entryB->Ref);
          }
        }

        if (hadEnterB && (cb2->Flags & (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0) {
          if (isActiveB) {
            cb2->SetEntryIsActive(f, entryInList2, true);
          } else {
            cb2->AddCollision(f, entryA->Ref);
          }
        }

      }
    }

    /// <summary>
    /// Fires collision callbacks between a dynamic entry and a static collider through the dynamic
    /// side's callbacks, identifying the static side by map guid and static index.
    /// </summary>
    private static unsafe void HandleStaticCollision(FrameBase f, ICollisionCallbacks3D callbacks, Map map, CollisionManifold3D* manifold, Entry3D* entryA, Entry3D* entryB, ref bool callbacksCalled) {
      Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
      Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
      Assert.Check(!manifold->IsDynamic);

    // NB - this will also check if either of the entries is not dynamic -> so not tested for in broadphase
      PhysicsCallbacks3D* cb;
      // As in the trigger version, dynamicEntry receives the non-dynamic entry.
      Entry3D*            dynamicEntry;
      bool                invert;

      // invert records which side is static so the info can order the entries.
      if (entryA->IsDynamic) {
        cb = entryA->Callbacks;
        dynamicEntry = entryB;
        invert       = false;
      } else {
        cb = entryB->Callbacks;
        dynamicEntry = entryA;
        invert       = true;
      }

      // Only test for static colliders now
      Assert.Check(!dynamicEntry->Ref.IsValid && dynamicEntry->StaticColliderIndex >=0, dynamicEntry->Ref, dynamicEntry->StaticColliderIndex);

      // Early out if the callbacks don't exist or if they do but no flags are set
      if (cb == null || cb->Flags == CallbackFlags.None) {
        // Without callbacks or flags there is nothing to do.
        return;
      }

      // Collision info for statics carries the map and the inversion flag.
      var collision = new CollisionInfo3D(manifold, entryA, entryB, null, map, isStatic: true, invertedEntries: invert);

      // Enter and exit both need the record kept below.
      var hadEnter  = (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0;
      var isActive  = false;
      var index   = 0;
      if (hadEnter) {
        isActive = cb->IsCollidingWith(f, map.Guid, dynamicEntry->StaticColliderIndex, out index);
        if (!isActive && (cb->Flags & CallbackFlags.OnStaticCollisionEnter) == CallbackFlags.OnStaticCollisionEnter) {
          callbacks.OnCollisionEnter3D(f, collision);
          callbacksCalled = true;
        }
      }

      if ((cb->Flags & CallbackFlags.OnStaticCollision) == CallbackFlags.OnStaticCollision) {
        callbacks.OnCollision3D(f, collision);
        callbacksCalled = true;
      }

      // New records are added as non-trigger, which the assert checks, so the exit pass fires a
      // collision exit for them.
      if (manifold->Ignore == false && hadEnter && (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0) {
        if (isActive) {
          cb->SetEntryIsActive(f, index, true);
        } else {
          Assert.Check(dynamicEntry->Collider3D->IsTrigger == false);
          cb->AddCollision(f, map.Guid, dynamicEntry->StaticColliderIndex, false);
        }
      }
    }

    /// <summary>
    /// Fires collision callbacks between a dynamic entry and a static mesh, always with entry A
    /// dynamic and entry B the mesh. The callback info carries the scene mesh and the triangle
    /// manifolds so user code can read per-triangle contacts. Enter, stay and record rules match
    /// HandleStaticCollision.
    /// </summary>
    private static unsafe void HandleMeshCollision(FrameBase f, ICollisionCallbacks3D callbacks, Map map, TriangleMesh sceneMesh, CollisionManifold3D* manifold, Entry3D* entryA, Entry3D* entryB, CollisionManifold3D* triManifolds, ref bool callbacksCalled) {
      Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
      Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);

      Assert.Check(!manifold->IsDynamic);
      Assert.Check(entryA->IsDynamic);
      Assert.Check(entryB->IsDynamic == false);

      Assert.Check(entryB->Shape->Type == Shape3DType.Mesh);

      // Only the dynamic side's callbacks are used.
      var cb = entryA->Callbacks;

      // Technically, there should be a static-check here, but since meshes are only checking against dynamics, we can speed up execution a bit
      Assert.Check(!entryB->Ref.IsValid && entryB->StaticColliderIndex >= 0, entryB->Ref, entryB->StaticColliderIndex);

      // Early out if the callbacks don't exist or if they do but no flags are set
      if (cb == null || cb->Flags == CallbackFlags.None) {
        // No callbacks or no flags means nothing to fire or record.
        return;
      }

      // The entries are never inverted, since the mesh is always entry B.
      var collision = new CollisionInfo3D(manifold, entryA, entryB, sceneMesh, map, isStatic: true, invertedEntries: false, isMesh: true, triManifolds: triManifolds);

      // The mesh is identified by its static collider index for enter and exit tracking.
      var hadEnter  = (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0;
      var isActive  = false;
      var index   = 0;
      if (hadEnter) {
        isActive = cb->IsCollidingWith(f, map.Guid, entryB->StaticColliderIndex, out index);
        if (!isActive && (cb->Flags & CallbackFlags.OnStaticCollisionEnter) == CallbackFlags.OnStaticCollisionEnter) {
          callbacks.OnCollisionEnter3D(f, collision);
          callbacksCalled = true;
        }
      }

      if ((cb->Flags & CallbackFlags.OnStaticCollision) == CallbackFlags.OnStaticCollision) {
        callbacks.OnCollision3D(f, collision);
        callbacksCalled = true;
      }

      if (manifold->Ignore == false && hadEnter && (cb->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0) {
        if (isActive) {
          cb->SetEntryIsActive(f, index, true);
        } else {
          cb->AddCollision(f, map.Guid, entryB->StaticColliderIndex, entryB->Collider3D->IsTrigger);
        }
      }
    }

    /// <summary>
    /// Rebuilds each bucket's solver manifold list after callbacks. Workers claim buckets through
    /// the shared counter; collision manifolds are added unless ignored or, once callbacks have
    /// fired, unless an entry was ignored or neither side has a dynamic body. For each mesh
    /// manifold, surviving triangle manifolds are added, the chain is relinked past ignored
    /// triangles, the earliest time of impact is kept, and meshes with no triangles left are
    /// ignored.
    /// </summary>
    private static unsafe void Task_PostCallbacksUpdateManifolds(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var buckets     = scene->_buckets.GetBuffer();
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var taskData = TaskDataPostCallbacksUpdateManifolds.Create(
        scene->_callbacksWereCalled,
        scene->_entries,
        buckets
      );

      while (true) {
        // Each index is handed to one worker; indices past the bucket count end the loop.
        var bucketIndex = scene->_taskData.IndexerPostCallbacksUpdateManifolds.IncrementPost();
        if (bucketIndex >= bucketCount) {
          break;
        }

        var bucket = buckets + bucketIndex;
        // Slot 0 is reserved, so a count of 5 holds four real manifolds in slots 1 to 4.
        var m      = bucket->CollisionManifoldsBuffer.Count - 1;
        var t      = bucket->TriangleCollisionManifoldsBuffer.Count - 1;

        bucket->SolverManifoldsBuffer.Reset();
        // Room for every collision and triangle manifold, so the unchecked adds below cannot
        // overflow.
        bucket->SolverManifoldsBuffer.EnsureCapacity(frame.Context.Allocator, m+t);
        var it = bucket->CollisionManifolds + 1;
        for (var i = 0; i < m; ++i, ++it) {
          // Entries may have been ignored because of callbacks calling disable collision during broadphase checks
          if (it->Ignore) {
            // Manifolds ignored earlier, for example by callbacks, never reach the solver.
            continue;
          }

          // Without callbacks, entry state is unchanged since broadphase and needs no recheck.
          if (scene->_callbacksWereCalled) {
            var entryA = it->GetEntryA(scene);
            var entryB = it->GetEntryB(scene);

            // Entries may have ignorable callbacks
            // Ignore a dynamic vs dynamic collision if there's no callbacks at all
            // Ignore a static vs dynamic collision if any of the entries has explicitly ignored the pair during callback generation
            if ((entryA->Ignore || entryB->Ignore) || (entryA->HasDynamicBody == false && entryB->HasDynamicBody == false)) {
              // A pair where neither side has a dynamic body has nothing for the solver to move.
              it->Ignore = true;
              continue;
            }
          }

          // The list holds pointers into the bucket's own buffers.
          bucket->SolverManifoldsBuffer.AddUnchecked(it);
        }

        // Second pass over the mesh manifolds, again skipping slot 0.
        it = bucket->MeshCollisionManifolds + 1;
        m  = bucket->MeshCollisionManifoldsBuffer.Count - 1;
        for (var i = 0; i < m; ++i, ++it) {
          if (it->Ignore) {
            continue;
          }

          // Meshes always have proper callback info during broadphase, so even if no callbacks are set (skipping this step)
          // it shouldn't be an issue
          if (scene->_callbacksWereCalled) {
            // The mesh side is never ignored and has no dynamic body, as asserted; only entry A is
            // checked.
            var entryA = it->GetEntryA(scene);
            var entryB = it->GetEntryB(scene);

            Assert.Check(entryB->Ignore == false);
            Assert.Check(entryB->HasDynamicBody == false);

            if (entryA->Ignore || entryA->HasDynamicBody == false) {
              it->Ignore = true;
              continue;
            }
          }

          // Time of impact restarts at the largest usable value so the surviving triangles set it.
          it->TimeOfImpact = FP.UseableMax;
          var prev = it;
          var next = it->NextInMesh;

          // Same chain cleanup as Task_NarrowPhaseMeshes, but each surviving triangle manifold is
          // also added to the solver list.
          while (next != 0) {
            var triManifold = bucket->TriangleCollisionManifolds + next;
            if (triManifold->Ignore == false) {
              bucket->SolverManifoldsBuffer.AddUnchecked(triManifold);

              if (triManifold->TimeOfImpact.RawValue < it->TimeOfImpact.RawValue) {
                it->TimeOfImpact = triManifold->TimeOfImpact;
              }

              prev->NextInMesh  = next;
              prev              = triManifold;
              next              = triManifold->NextInMesh;
            } else {
              prev->NextInMesh  = 0;
              next              = triManifold->NextInMesh;
            }
          }

          // vacuous case, discard meshMan
          if (it->NextInMesh == 0) {
            // A mesh with no triangles left is ignored.
            it->Ignore = true;
          }
        }
      }
    }

    /// <summary>
    /// Merges the per-contact impulses of each multi-contact solver manifold into its first
    /// constraint record. Manifolds are split into slices claimed through the counter passed as the
    /// argument. Linear impulse on B is averaged over the contacts whose constraint was not solved,
    /// and A gets its negative; angular parts are averaged only with angular velocity on and for
    /// sides with a dynamic body. Manifolds already solved, with one contact, or whose contacts all
    /// solved are left as they are.
    /// </summary>
    private static unsafe void Task_CollisionSolverAggregateContacts(FrameThreadSafe frame, int start, int count, void* slicesIndexer) {
      var scene = frame.Context.Physics3D._scene3D;
      // With no solver manifolds there is nothing to merge.
      if (scene->_collisionSolverManifolds.Count == 0) {
        return;
      }

      // Slice storage lives on the stack, sized by the per-thread slice limit.
      TaskSlice* slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)slicesIndexer, scene->_collisionSolverManifolds.Count, slices);

      // Without angular velocity, angular impulses are neither summed nor written.
      var useAngularVelocity = (scene->CachedSettings._flags & PhysicsSceneSettingsFlags.UseAngularVelocity) == PhysicsSceneSettingsFlags.UseAngularVelocity;
      var constraintsBuffer  = scene->_collisionSolverData.GetBuffer();

      var collisionSolverMans = scene->_collisionSolverManifolds.GetBuffer();
      while (slicer.Next(out var slice)) {
        for (int i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var m = collisionSolverMans[i];
          Assert.Check(m->ContactPointsCount > 0);
          // Skip if already solved or if not contacts are present.
          // when mesh contacts are solved, they need to hold the information
          // in their first constraint. We can't aggregate that information with
          // the average normal constraint that manifolds have
          if (m->Solved || m->ContactPointsCount == 1) {
            // A single-contact manifold already has its data in one constraint, and mesh contacts
            // need theirs kept in their first constraint, as the block comment explains.
            continue;
          }

          // Per-contact constraints are stored one after another, starting at ConstraintDataIndex.
          var cst = constraintsBuffer + m->ConstraintDataIndex;

          var avgImpulseLinB = default(FPVector3);

          var avgImpulseAngA = default(FPVector3);
          var avgImpulseAngB = default(FPVector3);

          bool allSolved = true;

          bool hasDynA = useAngularVelocity && cst->HasDynamicBodyA;
          bool hasDynB = useAngularVelocity && cst->HasDynamicBodyB;

          // Only unsolved constraints add to the sums.
          for (var j = 0; j < m->ContactPointsCount; ++j, ++cst) {
            if (cst->WasSolved == false) {
              allSolved = false;
              avgImpulseLinB.X.RawValue += cst->ImpulsesB.Linear.X.RawValue;
              avgImpulseLinB.Y.RawValue += cst->ImpulsesB.Linear.Y.RawValue;
              avgImpulseLinB.Z.RawValue += cst->ImpulsesB.Linear.Z.RawValue;
              if (hasDynA) {
                avgImpulseAngA.X.RawValue += cst->ImpulsesA.Angular.X.RawValue;
                avgImpulseAngA.Y.RawValue += cst->ImpulsesA.Angular.Y.RawValue;
                avgImpulseAngA.Z.RawValue += cst->ImpulsesA.Angular.Z.RawValue;
              }
              if (hasDynB) {
                avgImpulseAngB.X.RawValue += cst->ImpulsesB.Angular.X.RawValue;
                avgImpulseAngB.Y.RawValue += cst->ImpulsesB.Angular.Y.RawValue;
                avgImpulseAngB.Z.RawValue += cst->ImpulsesB.Angular.Z.RawValue;
              }
            }
          }

          // If every contact was solved, the constraints stay unchanged.
          if (allSolved) {
            continue;
          }

          cst = (constraintsBuffer + m->ConstraintDataIndex);
          // The first constraint now carries the merged impulse and is marked unsolved so it is
          // processed again.
          cst->WasSolved = false;

          // m2 is 1 / contact count in 16.16: three contacts give 21845, and a sum of 3.0 (raw
          // 196608) becomes (196608 * 21845 + 32768) >> 16 = 65535, just under 1.0. The divisor
          // counts every contact, solved or not.
          var m2 = 65536 / m->ContactPointsCount;
          avgImpulseLinB.X.RawValue = avgImpulseLinB.X.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
          avgImpulseLinB.Y.RawValue = avgImpulseLinB.Y.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
          avgImpulseLinB.Z.RawValue = avgImpulseLinB.Z.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
          // B gets the averaged linear impulse and A its exact negative.
          cst->ImpulsesB.Linear = avgImpulseLinB;
          cst->ImpulsesA.Linear.X.RawValue = -avgImpulseLinB.X.RawValue;
          cst->ImpulsesA.Linear.Y.RawValue = -avgImpulseLinB.Y.RawValue;
          cst->ImpulsesA.Linear.Z.RawValue = -avgImpulseLinB.Z.RawValue;

          // Angular averages are written only for dynamic sides when angular velocity is on.
          if (hasDynA) {
            cst->ImpulsesA.Angular.X.RawValue = avgImpulseAngA.X.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
            cst->ImpulsesA.Angular.Y.RawValue = avgImpulseAngA.Y.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
            cst->ImpulsesA.Angular.Z.RawValue = avgImpulseAngA.Z.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
          }
          if (hasDynB) {
            cst->ImpulsesB.Angular.X.RawValue = avgImpulseAngB.X.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
            cst->ImpulsesB.Angular.Y.RawValue = avgImpulseAngB.Y.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
            cst->ImpulsesB.Angular.Z.RawValue = avgImpulseAngB.Z.RawValue * m2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
          }
        }
      }
    }

    /// <summary>
    /// Merges the impulses of each mesh manifold's triangle manifolds. Workers claim buckets
    /// through the counter passed as the argument. Starting from the first triangle's constraint,
    /// each later unsolved triangle's linear B and angular A impulses are folded in with the
    /// projection rule used by AccumulatedImpulse.Accumulate; the result is written to the last
    /// triangle's constraint, which the mesh manifold then points to.
    /// </summary>
    private static unsafe void Task_CollisionSolverAggregateMesh(FrameThreadSafe frame, int start, int count, void* slicesIndexer) {
      var scene = frame.Context.Physics3D._scene3D;
      if (scene->_collisionSolverManifolds.Count == 0) {
        return;
      }

      // The argument is the shared bucket counter for this task.
      var indexerCollisionMeshes = (AtomicInt*)slicesIndexer;

      var useAngularVelocity = (scene->CachedSettings._flags & PhysicsSceneSettingsFlags.UseAngularVelocity) == PhysicsSceneSettingsFlags.UseAngularVelocity;
      var constraintsBuffer  = scene->_collisionSolverData.GetBuffer();

      var collisionSolverMans = scene->_collisionSolverManifolds.GetBuffer();
      var bucketCount = scene->_mapPhysicsData.BucketCount;
      var buckets = scene->_buckets.GetBuffer();
      while (true) {
        var bucketIndex = indexerCollisionMeshes->IncrementPost();
        if (bucketIndex >= bucketCount) {
          break;
        }

        var bucket = buckets + bucketIndex;
        // Slot 0 is reserved, so there are Count - 1 mesh manifolds starting at slot 1.
        var count1 = bucket->MeshCollisionManifoldsBuffer.Count - 1;
        var it = bucket->MeshCollisionManifolds + 1;
        for (var i = 0; i < count1; ++i, ++it) {
          // Manifolds already solved by other means
          if(it->Ignore || it->Solved) {
            // Mesh manifolds ignored or already solved are left alone.
            continue;
          }

          // The first triangle seeds the running impulses.
          var tri = bucket->TriangleCollisionManifolds + it->NextInMesh;
          var cst = constraintsBuffer + tri->ConstraintDataIndex;

          // preSolved stays true only if the first triangle and every later one were solved.
          var preSolved = cst->WasSolved;

          var avgImpulseLinB = cst->ImpulsesB.Linear;
          var avgImpulseAngA = cst->ImpulsesA.Angular;

          // The walk follows NextInMesh until 0, so tri ends as the last triangle in the chain.
          for (var next = tri->NextInMesh; next != default(int); next = tri->NextInMesh) {

            tri = bucket->TriangleCollisionManifolds + next;
            cst = constraintsBuffer + tri->ConstraintDataIndex;
            if (cst->WasSolved == false) {
              preSolved = false;
              var imp = cst->ImpulsesB.Linear;
              // As in Accumulate: an opposing impulse is added whole; otherwise only the part not
              // already covered along its direction is added, using the factor (|imp|^2 - dot) /
              // |imp|^2.
              var dot = (imp.X.RawValue * avgImpulseLinB.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
                        (imp.Y.RawValue * avgImpulseLinB.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
                        (imp.Z.RawValue * avgImpulseLinB.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
              if (dot <= 0) {
                avgImpulseLinB.X.RawValue += imp.X.RawValue;
                avgImpulseLinB.Y.RawValue += imp.Y.RawValue;
                avgImpulseLinB.Z.RawValue += imp.Z.RawValue;
              } else {
                var magB = (imp.X.RawValue * imp.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + 
                  (imp.Y.RawValue * imp.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + 
                  (imp.Z.RawValue * imp.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
                if (dot < magB) {
                  // With running (1,0,0) and imp (2,0,0): dot 2, squared length 4, factor 0.5,
                  // adding (1,0,0) for a running total of (2,0,0).
                  dot = (magB - dot << 16) / magB;
                  avgImpulseLinB.X.RawValue += imp.X.RawValue * dot + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
                  avgImpulseLinB.Y.RawValue += imp.Y.RawValue * dot + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
                  avgImpulseLinB.Z.RawValue += imp.Z.RawValue * dot + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
                }
              }

              // Angular merging uses A only, since the mesh side B is static.
              if (useAngularVelocity) {
                var imp2 = cst->ImpulsesA.Angular;
                var dot2 = (avgImpulseAngA.X.RawValue * imp2.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
                (avgImpulseAngA.Y.RawValue * imp2.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
                (avgImpulseAngA.Z.RawValue * imp2.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
                if (dot2 <= 0) {
                  avgImpulseAngA.X.RawValue += imp2.X.RawValue;
                  avgImpulseAngA.Y.RawValue += imp2.Y.RawValue;
                  avgImpulseAngA.Z.RawValue += imp2.Z.RawValue;
                } else {
                  var magA = (imp2.X.RawValue * imp2.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
              (imp2.Y.RawValue * imp2.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
              (imp2.Z.RawValue * imp2.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
                  if (dot2 < magA) {
                    dot2 = (magA - dot2 << 16) / magA;
                    avgImpulseAngA.X.RawValue += imp2.X.RawValue * dot2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
                    avgImpulseAngA.Y.RawValue += imp2.Y.RawValue * dot2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
                    avgImpulseAngA.Z.RawValue += imp2.Z.RawValue * dot2 + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
                  }
                }
              }
            }
          }

          // The mesh manifold now uses the last triangle's constraint, which holds the merged
          // result.
          it->ConstraintDataIndex = tri->ConstraintDataIndex;

          cst = constraintsBuffer + it->ConstraintDataIndex;
          Assert.Check(cst->HasDynamicBodyB == false);
          // The merged constraint is solved only if every triangle was.
          cst->WasSolved = preSolved;

          // A gets the negated linear total, B the total itself, and A the merged angular impulse.
          cst->ImpulsesA.Linear.X.RawValue = -avgImpulseLinB.X.RawValue;
          cst->ImpulsesA.Linear.Y.RawValue = -avgImpulseLinB.Y.RawValue;
          cst->ImpulsesA.Linear.Z.RawValue = -avgImpulseLinB.Z.RawValue;

          cst->ImpulsesB.Linear = avgImpulseLinB;

          cst->ImpulsesA.Angular.X.RawValue = avgImpulseAngA.X.RawValue;
          cst->ImpulsesA.Angular.Y.RawValue = avgImpulseAngA.Y.RawValue;
          cst->ImpulsesA.Angular.Z.RawValue = avgImpulseAngA.Z.RawValue;
        }
      }
    }

    /// <summary>
    /// Returns dir · ((I⁻¹ (r × dir)) × r) in raw 16.16, the rotational part of the inverse mass
    /// felt along dir at offset r, rounding every product. With an identity inverse inertia, r =
    /// (1,0,0) and dir = (0,1,0): r × dir = (0,0,1), times I⁻¹ gives the same, crossed with r gives
    /// (0,1,0), and the dot with dir is 1.0 (raw 65536).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe long ComputePerceivedMassRaw(Entry3D* entry, ref FPVector3 r, ref FPVector3 dir) {
      // This is of utmost importance, or exact calls to Gauss Seidel depend on the runtime-generated floating point code for x87/VEX/EVEX
      var raxis = default(FPVector3);
      // r × dir, each product rounded by adding half a raw unit before the shift.
      raxis.X.RawValue = (r.Y.RawValue * dir.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (r.Z.RawValue * dir.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      raxis.Y.RawValue = (r.Z.RawValue * dir.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (r.X.RawValue * dir.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      raxis.Z.RawValue = (r.X.RawValue * dir.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (r.Y.RawValue * dir.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);

      // Multiply r by inertia tensor inverse (from PhysicsBody3D.WorldInertiaTensorInverse)
      var itInv = entry->WorldInertiaTensorInverse;

      // The world-space inverse inertia tensor applied to that axis.
      var wc = default(FPVector3);
      wc.X.RawValue = (itInv.M00.RawValue * raxis.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M01.RawValue * raxis.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M02.RawValue * raxis.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      wc.Y.RawValue = (itInv.M10.RawValue * raxis.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M11.RawValue * raxis.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M12.RawValue * raxis.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      wc.Z.RawValue = (itInv.M20.RawValue * raxis.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M21.RawValue * raxis.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M22.RawValue * raxis.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);

      // The rotated axis crossed with r, then projected on dir below.
      raxis.X.RawValue = (wc.Y.RawValue * r.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (wc.Z.RawValue * r.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      raxis.Y.RawValue = (wc.Z.RawValue * r.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (wc.X.RawValue * r.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      raxis.Z.RawValue = (wc.X.RawValue * r.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) - (wc.Y.RawValue * r.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);

      return (raxis.X.RawValue * dir.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
             (raxis.Y.RawValue * dir.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) +
             (raxis.Z.RawValue * dir.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
    }

    /// <summary>
    /// Wakes the body, flags its entry for velocity integration, and adds the linear impulse times
    /// inverse mass to Velocity. When an angular impulse is given, the world inverse inertia tensor
    /// times it is added to AngularVelocity, skipping each frozen axis. The entry must have a body.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe void ApplyImpulse(Entry3D* entry, FPVector3 linImpulse, FPVector3? angImpulse) {
      PhysicsBody3D* body = entry->Body3D;
      // Wakes the body before changing it, so sleeping bodies react to the impulse.
      body->WakeUpInternal();
      entry->ShouldIntegrateVelocity = true;

      var m = body->_massInverseRawInt;
      body->Velocity.X.RawValue += linImpulse.X.RawValue * m + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      body->Velocity.Y.RawValue += linImpulse.Y.RawValue * m + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      body->Velocity.Z.RawValue += linImpulse.Z.RawValue * m + FP._0_50.RawValue >> FP.FRACTIONAL_BITS;
      // A null angular impulse applies only the linear part.
      if (angImpulse == null) {
        return;
      }
      var aI = angImpulse.Value;
      // Multiply r by inertia tensor inverse (from PhysicsBody3D.WorldInertiaTensorInverse)
      var itInv = entry->WorldInertiaTensorInverse;
      var itIv = default(FPVector3);

      itIv.X.RawValue = (itInv.M00.RawValue * aI.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M01.RawValue * aI.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M02.RawValue * aI.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      itIv.Y.RawValue = (itInv.M10.RawValue * aI.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M11.RawValue * aI.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M12.RawValue * aI.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      itIv.Z.RawValue = (itInv.M20.RawValue * aI.X.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M21.RawValue * aI.Y.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS) + (itInv.M22.RawValue * aI.Z.RawValue + FP._0_50.RawValue >> FP.FRACTIONAL_BITS);
      // With no freeze flags all three axes change; otherwise each frozen axis keeps its angular
      // velocity.
      if ((body->RotationFreeze & RotationFreezeFlags.FreezeAll) == 0) {
        body->AngularVelocity.X.RawValue += itIv.X.RawValue;
        body->AngularVelocity.Y.RawValue += itIv.Y.RawValue;
        body->AngularVelocity.Z.RawValue += itIv.Z.RawValue;
      } else {
        if ((body->RotationFreeze & RotationFreezeFlags.FreezeX) == 0) body->AngularVelocity.X.RawValue += itIv.X.RawValue;
        if ((body->RotationFreeze & RotationFreezeFlags.FreezeY) == 0) body->AngularVelocity.Y.RawValue += itIv.Y.RawValue;
        if ((body->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0) body->AngularVelocity.Z.RawValue += itIv.Z.RawValue;
      }
    }

    /// <summary>
    /// Clamps an inverse perceived mass to at least the scene's MinContactInverseMass and at most
    /// int.MaxValue raw, about 32768 in 16.16.
    /// </summary>
    private static unsafe void EnsurePerceivedMassInverseRawIsWithinRange(PhysicsSceneSettings* settings, Entry3D* entryA, Entry3D* entryB, ref long perceivedMassInverseRaw, bool isNormalMass) {
      var min = settings->MinContactInverseMass.RawValue;
      perceivedMassInverseRaw = Math.Clamp(perceivedMassInverseRaw, min, int.MaxValue);
    }

    /// <summary>
    /// Adds the impulses of one contact manifold to a pair's running totals. One contact: its
    /// constraint's impulse is added with both parts in the caller's mode. Several contacts and
    /// rotation on: each contact's angular impulse is summed, divided by the contact count for each
    /// dynamic side and added in the caller's mode. The linear part then comes from the average
    /// constraint stored after the per-contact ones, at the manifold's average contact point.
    /// </summary>
    private static unsafe void AccumulateImpulses(Scene3D* scene, ConstraintData* cst, CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB, bool useRotation, ref AccumulatedImpulseCollection accumulatedImpulses, ref QBoolean solved, AccumulatedImpulseFlags flags) {
      Assert.Check(entryA->Index == m->EntryIndexA);
      Assert.Check(entryB->Index == m->EntryIndexB);
      Assert.Check(m->ContactPointsCount > 0);
      Assert.Check(entryA->HasDynamicBody || entryB->HasDynamicBody);

      // One contact uses cst directly for both linear and angular parts.
      if (m->ContactPointsCount == 1) {
        var c = cst;
        var contactPoint = CollisionManifold3D.GetContactPoint(m, 0);
        accumulatedImpulses.Accumulate(ComputeImpulse(scene, c, m, entryA, entryB, ref contactPoint, useRotation, ref solved), flags | AccumulatedImpulseFlags.All);
      } else {
        if (useRotation) {
          var angularImpulses = default(AccumulatedImpulseCollection);

          // Angular impulses of each contact are summed in Add mode before being averaged.
          for (var i = 0; i < m->ContactPointsCount; ++i) {
            var c = cst + i;
            var contactPoint = CollisionManifold3D.GetContactPoint(m, i);
            angularImpulses.Accumulate(ComputeImpulse(scene, c, m, entryA, entryB, ref contactPoint, useRotation, ref solved), AccumulatedImpulseFlags.Angular | AccumulatedImpulseFlags.Add);
          }

          // Integer division averages the sum over every contact: 3 contacts and a raw sum of 300
          // give 100.
          if (entryA->HasDynamicBody) {
            angularImpulses.A.AngularVelocity.X.RawValue /= m->ContactPointsCount;
            angularImpulses.A.AngularVelocity.Y.RawValue /= m->ContactPointsCount;
            angularImpulses.A.AngularVelocity.Z.RawValue /= m->ContactPointsCount;
          }
          if (entryB->HasDynamicBody) {
            angularImpulses.B.AngularVelocity.X.RawValue /= m->ContactPointsCount;
            angularImpulses.B.AngularVelocity.Y.RawValue /= m->ContactPointsCount;
            angularImpulses.B.AngularVelocity.Z.RawValue /= m->ContactPointsCount;
          }

          // The averaged angular part is combined in the caller's chosen mode.
          accumulatedImpulses.Accumulate(angularImpulses, flags | AccumulatedImpulseFlags.Angular);
        }

        // With n contacts, constraints 0 to n-1 belong to the contacts and constraint n holds the
        // average, so 4 contacts use slots 0 to 3 and the average in slot 4.
        var average = cst + m->ContactPointsCount;
        var averageContactPoint = CollisionManifold3D.GetAverageContactPoint(m);
        accumulatedImpulses.Accumulate(ComputeImpulse(scene, average, m, entryA, entryB, ref averageContactPoint, useRotation, ref solved), flags | AccumulatedImpulseFlags.Linear);
      }
    }

    /// <summary>
    /// Clamps each raw component of a position into int range and returns true if any component
    /// changed; a raw value of 3 billion becomes int.MaxValue, about 32768 units in 16.16.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe bool ClampPositionUsableSpace(FPVector3* pos) {
      var r = false;
      if (pos->X.RawValue < int.MinValue) {
        pos->X.RawValue = int.MinValue;
        r = true;
      }

      if (pos->X.RawValue > int.MaxValue) {
        pos->X.RawValue = int.MaxValue;
        r = true;
      }

      if (pos->Y.RawValue < int.MinValue) {
        pos->Y.RawValue = int.MinValue;
        r = true;
      }

      if (pos->Y.RawValue > int.MaxValue) {
        pos->Y.RawValue = int.MaxValue;
        r = true;
      }

      if (pos->Z.RawValue < int.MinValue) {
        pos->Z.RawValue = int.MinValue;
        r = true;
      }

      if (pos->Z.RawValue > int.MaxValue) {
        pos->Z.RawValue = int.MaxValue;
        r = true;
      }

      return r;
    }

    /// <summary>
    /// Puts quiet islands to sleep. Workers claim islands with Interlocked on the shared cursor and
    /// skip ignored ones. An island qualifies when the smallest sleep timer among its entries has
    /// reached the configured sleep time; then each body allowed to sleep is set asleep with its
    /// timer and velocities zeroed, while bodies without that flag stay awake.
    /// </summary>
    private static unsafe void Task_SleepDetectionIslands(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene  = (Scene3D*)arg;
      // The raw value of the sleep time is compared directly with the bodies' raw timers, so both
      // use the same fixed-point units.
      var sleepTime = (int)scene->CachedSettings.SleepTimeSec.RawValue;

      var islands = scene->_islands.GetBuffer();
      Assert.Check(scene->CachedSettings.AllowSleeping);
      Assert.Check(scene->CachedSettings.SleepTimeSec.RawValue > 0);

      while (true) {
        // Increment returns the new value, so subtracting 1 gives indices 0, 1, 2 while the cursor
        // starts at 0 after ResetScene.
        var newIsland = Interlocked.Increment(ref scene->_islandsProcessedSleepDetection) - 1;
        if (newIsland >= scene->_islands.Count) {
          break;
        }

        var island = islands + newIsland;
        // Ignored islands are skipped.
        if (island->Ignore) {
          continue;
        }

        // Essentially, only put an island to sleep if all contained dynamic rigidbodies are available
        // for sleep (i.e. they don't have restricting configs like IsAllowedToSleep and ForceSolve)
        // and the velocities lower through time under the desired threshold
        // Unavailable is just in case we wan't to convert static to dynamic bodies on the fly.

        // First, determine smallest values of exponential smoothing for a given entry
        // Only sleep the island if all entries can be put to sleep.
        var minSleepTime = int.MaxValue;
        // The smallest timer decides, so one recently moving body keeps its whole island awake.
        var itt = island->Entries.GetIterator(false);
        while (itt.MoveNext()) {
          var entry = (Entry3D*)(*(IntPtr*)itt.CurrentUnsafe);
          var bd    = entry->Body3D;

          if (bd->_sleepTimeRawInt < minSleepTime) {
            minSleepTime = bd->_sleepTimeRawInt;
          }
        }

        // The threshold is reached once the smallest timer is at or above the sleep time.
        if (minSleepTime >= sleepTime) {
          itt.Reset();
          while (itt.MoveNext()) {
            var entry = (Entry3D*)itt.Current;
            var bd    = entry->Body3D;
            // Only bodies with IsAllowedToSleep are put to sleep; their timer and both velocities
            // are reset so they wake from rest.
            if ((bd->Config & PhysicsBody3D.ConfigFlags.IsAllowedToSleep) == PhysicsBody3D.ConfigFlags.IsAllowedToSleep) {
              bd->Status = PhysicsBodyStatus.Asleep;
              bd->_sleepTimeRawInt = default;
              bd->Velocity = default;
              bd->AngularVelocity = default;
            }
          }
        }
      }
    }

    /// <summary>
    /// Adapter with a void* argument that casts it to the scene and forwards to the native check
    /// with the scene's entry array.
    /// </summary>
    public static unsafe bool NativeNarrowCheck3D(Tls* tls, CollisionManifoldInfo3D* mInfo, bool detailedManifold, void* arg) {
      var scene = (Scene3D*)arg;
      return NativeNarrowCheck3D(tls, scene->_entries, mInfo, detailedManifold);
    }
  }
}
