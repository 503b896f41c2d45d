namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Task;
  using static PhysicsCommon;

  // Declarations of the 3D physics step and query pipelines (broad phase, narrow phase, solvers,
  // integration, sleep detection, queries and map loading). Their bodies are written with issue 7;
  // the signatures are the ones their callers in Scene3D and PhysicsEngine3D use.
  internal partial struct Scene3D {

    private unsafe partial struct TaskManagementData {
      /// <summary>
      /// Schedules the tasks of one physics step after <paramref name="taskHandle"/> and returns the
      /// handle of the last one.
      /// </summary>
      internal TaskHandle ScheduleTasks(FrameContext context, TaskHandle taskHandle) {
        throw new NotImplementedException("issue 7");
      }
    }

    /// <summary>
    /// Frees everything <see cref="Allocate"/> allocated for the scene, and the scene itself.
    /// </summary>
    public static unsafe void Free(Scene3D* scene, Photon.Deterministic.Native.Allocator allocator) {
      throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Makes <paramref name="map"/> the scene's current map, rebuilding the static entries when it
    /// changed.
    /// </summary>
    internal unsafe void UpdateMap(FrameBase frame, AssetRef<Map> map) {
      throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Creates the dynamic entries (and the query entries) of the step.
    /// </summary>
    private static unsafe void CreateEntries(FrameThreadSafe frame, Scene3D* scene) {
      throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Impulse of one contact constraint of a manifold at <paramref name="contactPoint"/>.
    /// </summary>
    private static unsafe AccumulatedImpulseCollection ComputeImpulse(Scene3D* scene, ConstraintData* cst, CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB, ref FPVector3 contactPoint, bool useRotation, ref QBoolean solved) {
      throw new NotImplementedException("issue 7");
    }

    // -- Immediate queries --

    internal static unsafe void Linecast(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      throw new NotImplementedException("issue 7");
    }

    internal static unsafe void ShapeCast(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      throw new NotImplementedException("issue 7");
    }

    internal static unsafe void OverlapShape(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, FPVector3* position, FPQuaternion* rotation, Shape3D* shape, int layerMask, QueryOptions options) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void InitShapeCastEntry(Scene3D* scene, Query3D* query, Shape3D* shape, Entry3D* queryEntry) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void InitShapeOverlapEntry(Scene3D* scene, Query3D* query, Shape3D* shape, Entry3D* queryEntry) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void ResolveQuery(FrameThreadSafe frame, Scene3D* scene, HitCollection3D* hits, Query3D* query, Entry3D* queryEntry) {
      throw new NotImplementedException("issue 7");
    }

    // -- Broad-phase queries (resolved during the step) --

    internal unsafe PhysicsQueryRef AddBroadphaseLinecast(FrameBase frame, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      throw new NotImplementedException("issue 7");
    }

    internal unsafe PhysicsQueryRef AddBroadphaseShapeCast(FrameBase frame, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      throw new NotImplementedException("issue 7");
    }

    internal unsafe PhysicsQueryRef AddBroadphaseShapeOverlap(FrameBase frame, FPVector3* position, FPQuaternion* rotation, Shape3D* shape, int layerMask, QueryOptions options) {
      throw new NotImplementedException("issue 7");
    }

    // -- Step tasks (TaskDelegate) --

    private static unsafe void Task_BroadPhase(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_BroadPhaseEntryPreStep(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_BroadPhaseEntryPreStepNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_BroadPhaseNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_BroadPhaseQueryPreStep(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_BuildIslands(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_BuildIslandsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_BuildJointIslands(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CcdCallbacks(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverAggregateContactsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverAggregateMeshNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverCacheManifolds(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverCacheManifoldsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverComputeNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverInit(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverInitLegacyGS(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverInitLegacyGSNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CollisionSolverInitNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_CreateEntriesMapping(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_IntegrateFirstTOI(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_IntegrateForcesFirstHalf(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_IntegrateForcesFirstHalfNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_IntegrateVelocity(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_IntegrateVelocityNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_JointVelocitySolverCompute(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_JointVelocitySolverInit(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_JointsCacheEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_NarrowPhaseMeshesNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_NarrowPhaseNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_PenetrationCorrection(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_PositionSolverAggregate(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_PositionSolverApply(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_PositionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_PostCallbacksUpdateEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_QueryResolve(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_SleepDetectionEntries(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_SleepDetectionEntriesNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_SleepDetectionIslandsNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_SortCcdManifolds(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_VelocitySolverAggregate(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_VelocitySolverAggregateNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_VelocitySolverApply(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_VelocitySolverApplyNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_VelocitySolverLegacyGS(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }

    private static unsafe void Task_VelocitySolverLegacyGSNative(FrameThreadSafe frame, int start, int count, void* arg) {
      throw new NotImplementedException("issue 7");
    }
  }

  public unsafe partial class PhysicsEngine3D {
    /// <summary>
    /// Frees a collection allocated with AllocatePersistentHitCollection3D.
    /// </summary>
    void FreePersistentHitCollection3D(HitCollection3D* collection) {
      throw new NotImplementedException("issue 7");
    }
  }

  internal partial class NarrowChecks {
    /// <summary>
    /// Narrow check of the pair (or shape and triangle) of a manifold; fills the manifold when
    /// <paramref name="detailed"/> is set.
    /// </summary>
    public static unsafe Boolean Check(FrameThreadSafe frame, Scene3D* scene, CollisionManifoldInfo3D* info, Boolean detailed) {
      throw new NotImplementedException("issue 7");
    }

    public static class CapsuleBox {
      public static unsafe Boolean Check(FP capsuleExtent, FP capsuleRadius, FPVector3 boxExtents, NarrowData3D* capsuleNarrow, NarrowData3D* boxNarrow, Boolean detailed, CollisionResultInfo3D* result) {
        throw new NotImplementedException("issue 7");
      }
    }
  }
}
