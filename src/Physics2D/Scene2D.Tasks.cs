namespace Quantum.Physics2D
{
	using System;
	using Photon.Deterministic;
	using Quantum.Core;
	using Quantum.Task;

	/// <summary>
	/// The scene pipeline that Scene2D.cs registers and calls: allocation, map loading, entry
	/// creation, the task bodies, task scheduling and the immediate and broad-phase queries. These
	/// are declared here with the signatures their callers use; the bodies are written in issue 6.
	/// </summary>
	internal unsafe partial struct Scene2D
	{
		// Allocation -------------------------------------------------------------------------------

		internal static Scene2D* Allocate(FrameContext context)
		{
			throw new NotImplementedException("issue 6");
		}

		internal static void Free(Scene2D* scene, Photon.Deterministic.Native.Allocator allocator)
		{
			throw new NotImplementedException("issue 6");
		}

		// Map ----------------------------------------------------------------------------------------

		internal void UpdateMap(FrameBase frame, AssetRef<Map> mapRef)
		{
			throw new NotImplementedException("issue 6");
		}

		/// <summary>
		/// Reloads the static colliders of the current map.
		/// </summary>
		internal void ResetCurrentMap(FrameBase f)
		{
			throw new NotImplementedException("issue 6");
		}

		// Entries ------------------------------------------------------------------------------------

		private static void CreateEntries(FrameThreadSafe frame, Scene2D* scene)
		{
			throw new NotImplementedException("issue 6");
		}

		// Immediate queries --------------------------------------------------------------------------

		internal static void Linecast(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, FPVector2* start, FPVector2* end,
		                              bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			throw new NotImplementedException("issue 6");
		}

		internal static void ShapeCast(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, FPVector2* start, FP rotation,
		                               Shape2D* shape, FPVector2* translation, bool firstHitOnly, int layerMask, QueryOptions options,
		                               FP vPos, FP vHeight)
		{
			throw new NotImplementedException("issue 6");
		}

		internal static void OverlapShape(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, FPVector2* position, FP rotation,
		                                  Shape2D* shape, int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void InitShapeCastEntry(FrameThreadSafe frame, Scene2D* scene, Query2D* query, Shape2D* shape, Entry2D* qEntry)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void InitShapeOverlapEntry(FrameThreadSafe frame, Scene2D* scene, Query2D* query, Shape2D* shape, Entry2D* qEntry)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void ResolveQuery(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, Query2D* query, Entry2D* qEntry)
		{
			throw new NotImplementedException("issue 6");
		}

		// Broad-phase queries (resolved by Task_QueryResolve) ----------------------------------------

		internal PhysicsQueryRef AddBroadphaseLinecast(FrameBase frame, FPVector2* start, FPVector2* end, bool firstHitOnly,
		                                               int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			throw new NotImplementedException("issue 6");
		}

		internal PhysicsQueryRef AddBroadphaseShapeCast(FrameBase frame, FPVector2* start, FP rotation, Shape2D* shape,
		                                                FPVector2* translation, bool firstHitOnly, int layerMask,
		                                                QueryOptions options, FP vPos, FP vHeight)
		{
			throw new NotImplementedException("issue 6");
		}

		internal PhysicsQueryRef AddBroadphaseShapeOverlap(FrameBase frame, FPVector2* position, FP rotation, Shape2D* shape,
		                                                   int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			throw new NotImplementedException("issue 6");
		}

		// Tasks (TaskDelegate signature) ---------------------------------------------------------------

		private static void Task_CreateEntriesMapping(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_IntegrateForcesFirstHalf(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BroadPhaseEntryPreStep(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BroadPhaseQueryPreStep(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BroadPhase(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_SortCcdManifolds(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_CcdCallbacks(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_PostCallbacksUpdateEntries(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_JointsCacheEntries(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BuildIslands(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BuildJointIslands(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_IntegrateFirstTOI(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_VelocitySolverLegacyGS(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_CollisionSolverInit(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_CollisionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_JointVelocitySolverInit(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_JointVelocitySolverCompute(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_VelocitySolverAggregate(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_VelocitySolverApply(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_PenetrationCorrection(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_IntegrateVelocity(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_PositionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_PositionSolverAggregate(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_PositionSolverApply(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_SleepDetectionEntries(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_SleepDetectionIslands(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_QueryResolve(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}
		// Native variants (only scheduled when PhysicsSceneSettings.UseNativeTasks is true) -----------

		private static void Task_IntegrateForcesFirstHalfNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BroadPhaseEntryPreStepNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BroadPhaseNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_NarrowPhaseNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_BuildIslandsNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_VelociySolverLegacyGSNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_CollisionSolverCacheManifoldsNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_CollisionSolverComputeNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_CollisionSolverInitNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_VelocitySolverAggregateNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_VelocitySolverApplyNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_PenetrationCorrectionNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_SleepDetectionEntriesNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private static void Task_SleepDetectionIslandsNative(FrameThreadSafe frame, int start, int count, void* arg)
		{
			throw new NotImplementedException("issue 6");
		}

		private partial struct TaskManagementData
		{
			/// <summary>
			/// Schedules the physics tasks of one update after taskHandle and returns the handle of
			/// the last scheduled task.
			/// </summary>
			internal TaskHandle ScheduleTasks(FrameContext context, TaskHandle taskHandle)
			{
				throw new NotImplementedException("issue 6");
			}
		}
	}
}
