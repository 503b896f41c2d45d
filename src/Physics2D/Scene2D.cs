/*
 * Holds the 2D physics scene as one struct over native memory and runs its per-step pipeline. The
 * state is held in pointer arrays with count and capacity pairs: entries, queries, buckets,
 * islands, manifolds, hit collections and solver buffers. Update stores the step length and
 * refreshes the map, then hands the step to TaskManagementData, which schedules the registered
 * task functions. Those tasks take turns over the shared arrays: entries are created, buckets
 * filter pairs, narrow checks fill manifolds, callbacks run on thread 0, and then manifolds are
 * filtered and packed for the solver. Most buffers grow by doubling, so a pointer taken before a
 * growth call can point to released memory afterwards.
 */
namespace Quantum.Physics2D
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Photon.Deterministic;
	using static PhysicsCommon;
	using Quantum.Core;
	using Quantum.Collections;
	using Quantum.Task;
	
	internal unsafe partial struct Scene2D
	{
		/// <summary>
		/// Starting sizes for the scene's growable buffers. The doubling paths in GetNextEntry,
		/// GetNextQuery and GetNextHitCollection assert that the current capacity is above zero,
		/// because doubling zero would never grow.
		/// </summary>
		private const int MIN_STATIC_CAPACITY = 64;
		private const int MIN_ENTRY_CAPACITY = 32;
		private const int MIN_QUERY_CAPACITY = 32;
		private const int MIN_QUERY_ITEM_CAPACITY = 128;
		private const int MIN_ISLAND_CAPACITY = 16;
		private const int MIN_MANIFOLD_CAPACITY = 32;
		private const int MIN_BUCKETS_CAPACITY = 4;
		private const int MIN_JOINTS_CAPACITY = 0;
		
		/// <summary>
		/// Layout of the current map's buckets: bucket count, world offset, bucket size, and the
		/// axes used for sorting and for bucketing. InsertEndPoints and every per-bucket loop read
		/// their sizes from here.
		/// </summary>
		private PhysicsCommon.MapPhysicsData _mapPhysicsData;
		
		/// <summary>
		/// One Bucket per map bucket, BucketCount long. Each bucket owns its endpoint data,
		/// stabbing lists and its own collision, trigger, solver and query manifold buffers.
		/// </summary>
		private PhysicsCommon.UnsafeBuffer<Bucket> _buckets;
		
		/// <summary>
		/// Progress counter for broad-phase buckets. ResetScene sets it back to zero so each step
		/// starts again from the first bucket.
		/// </summary>
		private int _bucketsProcessedBroadPhase;
		/// <summary>
		/// Set to true once any user callback has been dispatched. Only after that do later checks
		/// look again at entity existence, required components and the Enabled flag, because
		/// callback code can change those mid-step.
		/// </summary>
		private bool _callbacksWereCalled;

		/// <summary>
		/// Per-thread scratch sets, _tlsCount long and indexed by thread number in GetTLS.
		/// ResetBucketsAndTls resizes every one of them to the entry and query counts of the
		/// current step.
		/// </summary>
		private Tls* _tls;
		private int _tlsCount;

		/// <summary>
		/// Islands built for the current step. Slots are initialised once when the buffer grows
		/// (see GetNextIsland), then cleared and reused on each step.
		/// </summary>
		private PhysicsCommon.UnsafeBuffer<Island2D> _islands;
		
		/// <summary>
		/// Per-step progress counters for penetration correction and sleep detection. ResetScene
		/// sets both to zero.
		/// </summary>
		private int _islandsProcessedCorrection;
		private int _islandsProcessedSleepDetection;
		
		/// <summary>
		/// Static entries sit at the front in [0, _staticComponentsCount) and survive ResetScene.
		/// Query and dynamic entries follow them and are cleared on every reset; DynamicEntries
		/// gives the offset where dynamic entries begin.
		/// </summary>
		private Entry2D* _entries;
		private int _entriesCount;
		private int _entriesCapacity;

		/// <summary>
		/// Query slots. Counting restarts at 1 after ResetScene rather than 0, and the -1 in
		/// DynamicEntries matches that start.
		/// </summary>
		private Query2D* _queries;
		private int _queriesCount;
		private int _queriesCapacity;
		private int _queriesProcessed;
		
		/// <summary>
		/// Flat array of _queriesCount * BucketCount ints. Each int is the head index of one
		/// query's QueryManifold list inside one bucket, and AddQueryItem pushes new items onto
		/// that head.
		/// </summary>
		private int* _queriesPerBucketManifolds;
		private int _queriesPerBucketManifoldsCapacity;
		
		/// <summary>
		/// Pool of persistent hit collections. HitCollectionsCount goes back to zero on reset while
		/// the collections themselves are kept and reset again when they are handed out.
		/// </summary>
		internal HitCollection* HitCollections;
		internal int HitCollectionsCount;
		private int _hitCollectionsCapacity;
		
		/// <summary>
		/// Static collider component data for the current map.
		/// ResetAndEnsureStaticComponentsCapacity resizes it without keeping old contents.
		/// </summary>
		private StaticComponents* _staticComponents;
		private int _staticComponentsCount;
		private int _staticComponentsCapacity;
		
		/// <summary>
		/// Pointers to every manifold the solver will process, plus the constraint slots for them.
		/// Task_CollisionSolverCacheManifolds fills both and expects them empty on entry.
		/// </summary>
		private PhysicsCommon.UnsafePointerBuffer<CollisionManifold2D> _collisionSolverManifolds;
		private PhysicsCommon.UnsafeBuffer<ConstraintData> _collisionSolverData;
		
		/// <summary>
		/// Entries and constraint data for joints. ResetScene clears and resets them together with
		/// the collision solver buffers.
		/// </summary>
		private PhysicsCommon.UnsafePointerBuffer<Entry2D> _jointEntries;
		private PhysicsCommon.UnsafeBuffer<ConstraintData> _jointConstraintData;
		/// <summary>
		/// Step length stored by Update before any task is scheduled, so every task of the step
		/// reads the same value through DeltaTime.
		/// </summary>
		private FP _deltaTime;
		/// <summary>
		/// Set of Transform2D and PhysicsCollider2D, filled lazily on the first Task_CreateEntries.
		/// An entity without both is treated as invalid when callbacks are checked.
		/// </summary>
		private ComponentSet64 _minComponentSet;
		/// <summary>
		/// Copy of the frame's physics settings taken by value in ResetScene. Changes to the frame
		/// settings after that are not seen until the next reset.
		/// </summary>
		internal PhysicsSceneSettings CachedSettings;
		private TaskManagementData _taskData;
		/// <summary>
		/// Dynamic entries handed to the solver. Task_CreateEntries resets this list and sizes it
		/// to DynamicEntriesCount.
		/// </summary>
		private PhysicsCommon.UnsafePointerBuffer<Entry2D> _solverEntries;
		private PhysicsCommon.UnsafePointerBuffer<ManifoldData2D> _ccdManifolds;
		/// <summary>
		/// Maps an EntityRef to its entry index. For compound shapes the index points at the root
		/// entry, and children are reached by adding an offset.
		/// </summary>
		private UnsafeHashMap* _dynamicEntityRefToEntryIndex;
		/// <summary>
		/// Material data returned by GetDefaultPhysicsMaterialData. InitScene sets it up before the
		/// first reset.
		/// </summary>
		private PhysicsMaterialData _fallbackMaterialData;
		
		/// <summary>
		/// Flag groups for static and dynamic trigger callbacks. Each group combines the
		/// every-step, enter and exit flags.
		/// </summary>
		private const CallbackFlags StaticTriggerCallbacks = 
			CallbackFlags.OnStaticTrigger | 
			CallbackFlags.OnStaticTriggerEnter | 
			CallbackFlags.OnStaticTriggerExit;
		private const CallbackFlags DynamicTriggerCallbacks = 
			CallbackFlags.OnDynamicTrigger | 
			CallbackFlags.OnDynamicTriggerEnter | 
			CallbackFlags.OnDynamicTriggerExit;
		
		/// <summary>
		/// Native counterparts of the managed pipeline tasks, called with the cdecl convention.
		/// Each takes a pointer to a task-data struct built on the managed stack, as
		/// Task_PostCallbacksUpdateManifoldsNative does with &amp;d.
		/// </summary>
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_integrateForcesFirstHalf2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_integrateForcesFirstHalf2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_BroadPhaseEntryPreStep2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_BroadPhaseEntryPreStep2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_broadPhase2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_broadPhase2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_narrowPhase2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_narrowPhase2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_postCallbacksUpdateManifolds2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_postCallbacksUpdateManifolds2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_BuildIslands2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_BuildIslands2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_collisionSolverInit2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_collisionSolverInit2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_collisionSolverCacheManifolds2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_collisionSolverCacheManifolds2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_collisionSolverCompute2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_collisionSolverCompute2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_velocitySolverAggregate2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_velocitySolverAggregate2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_velocitySolverApply2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_velocitySolverApply2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_VelocitySolverLegacyGS2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_VelocitySolverLegacyGS2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_PenetrationCorrection2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_PenetrationCorrection2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_IntegrateVelocity2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_IntegrateVelocity2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_SleepDetection2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_SleepDetection2D(IntPtr taskData);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(task_SleepDetectionIslands2D), 
			CallingConvention = CallingConvention.Cdecl)]
		private static extern void task_SleepDetectionIslands2D(IntPtr taskData);
		
		/// <summary>
		/// Native pairwise shape tests, one for each pair of shape types. Each takes the shapes'
		/// extents or radii along with NarrowData2D pointers or positions, a detailed flag, and a
		/// CollisionResultInfo2D pointer to write into.
		/// </summary>
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DBoxBox), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DBoxBox(
			FPVector2 aExtents, 
			NarrowData2D* aNarrow,
			FPVector2 bExtents,
			NarrowData2D* bNarrow,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DBoxCircle), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DBoxCircle(
			FPVector2 boxExtents,
			NarrowData2D* boxNarrow,
			FP sphereRadius, 
			FPVector2 circlePosition,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DBoxEdge), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DBoxEdge(
			FPVector2 boxExtents,
			NarrowData2D* boxNarrow,
			FP edgeExtent,
			NarrowData2D* edgeNarrow,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DCapsuleBox), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCapsuleBox(
			FP capsuleExtent,
			FP capsuleRadius,
			NarrowData2D* capsuleNarrow,
			FPVector2 boxExtents, 
			NarrowData2D* boxNarrow,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug",
			EntryPoint = nameof(NativeCollision2DCapsuleCapsule), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCapsuleCapsule(
			FP capsuleRadiusA, 
			FP capsuleExtentA,
			NarrowData2D* aNarrow, 
			FP capsuleRadiusB, 
			FP capsuleExtentB,
			NarrowData2D* bNarrow,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DCapsuleCircle), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCapsuleCircle(	
			FP capsuleRadius, 
			FP capsuleExtent, 
			NarrowData2D* capsuleNarrow,
			FP circleRadius,
			FPVector2 circlePosition, 
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DCapsuleEdge), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCapsuleEdge(
			FP capsuleRadius,
			FP capsuleExtent, 
			NarrowData2D* capsuleNarrow,
			FP edgeExtent, 
			NarrowData2D* edgeNarrow,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DCircleCircle), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCircleCircle(
			FP radiusA,
			FPVector2 aPos, 
			FP radiusB,
			FPVector2 bPos,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DCircleEdge), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCircleEdge(
			FP circleRadius,
			FPVector2 circlePosition, 
			FP edgeExtent,
			NarrowData2D* edgeNarrow, 
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DEdgeEdge), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DEdgeEdge(
			FP refEdgeExtent,
			NarrowData2D* referenceEdge,
			FP incEdgeExtent,
			NarrowData2D* incidentEdge, 
			bool detailed, 
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug",
			EntryPoint = nameof(NativeCollision2DCapsulePolygon),
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCapsulePolygon(
			FP capsuleRadius, 
			FP capsuleExtent, 
			NarrowData2D* capsuleNarrow,
			NarrowChecks.PolygonPolygon.Polygon* polygon,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DCirclePolygon),
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DCirclePolygon(
			FP circleRadius, 
			FPVector2 circlePosition,
			NarrowChecks.PolygonPolygon.Polygon* polygon,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DPolygonEdge),
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DPolygonEdge(
			FP edgeExtent, 
			NarrowData2D* edgeNarrow,
			NarrowChecks.PolygonPolygon.Polygon* polygon,
			bool detailed,
			CollisionResultInfo2D* result
		);
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeCollision2DPolygonPolygon),
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeCollision2DPolygonPolygon(
			NarrowChecks.PolygonPolygon.Polygon* a,
			NarrowChecks.PolygonPolygon.Polygon* b,
			bool detailed,
			CollisionResultInfo2D* result
		);
		
		/// <summary>
		/// Native narrow check for one manifold. It takes the calling thread's Tls, the base of the
		/// entry array and the manifold info, so entry indices in the manifold are resolved against
		/// that base.
		/// </summary>
		[DllImport("Quantum.Corium.Windows.x64.Debug", 
			EntryPoint = nameof(NativeNarrowCheck2D), 
			CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool NativeNarrowCheck2D(
			Tls* tls, 
			Entry2D* entries, 
			CollisionManifoldInfo2D* mInfo,
			bool detailedManifold
		);
		
		/// <summary>
		/// Grows the per-bucket query list heads so that every pair of query and bucket has one
		/// int. For example, capacity 64 with 5 queries and 20 buckets needs 100, and doubling to
		/// 128 is enough. If 300 were needed, doubling to 128 falls short, so the next power of
		/// two, 512, is used. Task_CreateEntries calls this last, once the query count for the step
		/// is known.
		/// </summary>
		private static void EnsurePerBucketBuffersCapacity(Photon.Deterministic.Native.Allocator allocator, Scene2D* scene)
		{
			// The array must already exist, because growing goes through ExpandArray on the old
			// pointer.
			Assert.Check(scene->_queriesPerBucketManifolds != null);
			int bucketCount = scene->_mapPhysicsData.BucketCount;
			int querySetsCount = scene->_queriesCount;
			
			int requiredCapacity = querySetsCount * bucketCount;
			if (requiredCapacity > scene->_queriesPerBucketManifoldsCapacity)
			{
				Assert.Check(scene->_queriesPerBucketManifoldsCapacity > 0);
				
				// try a simple doubling of the capacity
				int newCapacity = scene->_queriesPerBucketManifoldsCapacity * 2;
				
				// if it's not enough, round up to the next power of 2
				if (newCapacity < requiredCapacity)
				{
					newCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(requiredCapacity);
					Assert.Check(newCapacity >= requiredCapacity);
				}
				
				scene->_queriesPerBucketManifolds = allocator.ExpandArray(
					scene->_queriesPerBucketManifolds,
					scene->_queriesPerBucketManifoldsCapacity,
					newCapacity);
				scene->_queriesPerBucketManifoldsCapacity = newCapacity;
			}
		}
		
		/// <summary>
		/// Sets up a fresh bucket. It reserves two endpoints per entry and two per query; for
		/// example 32 entries and 32 queries give 128. The manifold buffers all share one capacity.
		/// </summary>
		private static void AllocateBroadphaseBucket(
			Bucket* b,
			Photon.Deterministic.Native.Allocator allocator,
			int index, 
			int entryCapacity, 
			int queryCapacity, 
			int queryItemCapacity,
			int manifoldCapacity)
		{
			b->Index = index;
			int bucketEndPointCapacity = (entryCapacity * 2) + (queryCapacity * 2);
			b->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, bucketEndPointCapacity);
			b->QueryManifoldsBuffer = new PhysicsCommon.UnsafeBuffer<QueryManifold>(allocator, queryItemCapacity);
			b->CollisionManifoldsBuffer = new PhysicsCommon.UnsafeBuffer<CollisionManifold2D>(allocator, manifoldCapacity);
			b->TriggerManifoldsBuffer = new PhysicsCommon.UnsafeBuffer<ManifoldData2D>(allocator, manifoldCapacity);
			b->SolverManifoldsBuffer = new PhysicsCommon.UnsafePointerBuffer<CollisionManifold2D>(allocator, manifoldCapacity);
		}
		
		/// <summary>
		/// Releases every buffer a bucket owns: both stabbing lists, the four manifold buffers and
		/// the endpoint data. The Bucket struct itself is not released here.
		/// </summary>
		private static void FreeBucket(Photon.Deterministic.Native.Allocator allocator, Bucket* b)
		{
			Assert.Check(b != null);
			
			b->StaticsStabbingList.Free(allocator);
			b->DynamicsStabbingList.Free(allocator);
			
			b->CollisionManifoldsBuffer.Dispose(allocator);
			b->TriggerManifoldsBuffer.Dispose(allocator);
			b->SolverManifoldsBuffer.Dispose(allocator);
			b->QueryManifoldsBuffer.Dispose(allocator);
			
			b->EndPointData.Free(allocator);
		}
		
		internal AssetRef<Map> CurrentMap { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _mapPhysicsData.CurrentMap; }
		/// <summary>
		/// Dynamic entries begin after the statics and the query entries. For example, with 10
		/// statics and _queriesCount of 3 they start at index 12, and the count below is
		/// _entriesCount minus 12. Right after ResetScene, _queriesCount is 1, so they start
		/// exactly at _staticComponentsCount.
		/// </summary>
		public Entry2D* DynamicEntries { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _entries + (_staticComponentsCount + _queriesCount - 1); }
		public int DynamicEntriesCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _entriesCount - (_staticComponentsCount + _queriesCount - 1); }
		
		/// <summary>
		/// Rebuilds the map layout from the Map asset, or uses an empty default when the id is not
		/// valid. Static collider storage is reallocated on the frame heap only when the tracked
		/// map changes. For the same map the existing capacity must already hold
		/// staticCollidersCount.
		/// </summary>
		internal void ResetCurrentMap(Quantum.Core.FrameBase f, AssetRef<Map> mapId, int staticCollidersCount = 0)
		{
			if (mapId.Id.IsValid)
			{
				_mapPhysicsData = new PhysicsCommon.MapPhysicsData(f.FindAsset<Map>(mapId.Id));
			}
			else
			{
				_mapPhysicsData = new PhysicsCommon.MapPhysicsData();
			}
			
			// reallocate static colliders if needed
			if (f._physicsStateInternal2D->MapStaticCollidersState.TrackedMap == mapId)
			{
				Assert.Check(f._physicsStateInternal2D->MapStaticCollidersState.StaticCollidersCapacity >= staticCollidersCount);
			}
			else
			{
				f._physicsStateInternal2D->MapStaticCollidersState.ResetAndEnsureStaticColliderCapacity(
					f.Heap, 
					mapId, 
					staticCollidersCount);
			}
		}
		
		/// <summary>
		/// Looks up the entity's entry through the hash map and returns null when the entity is
		/// absent. Unlike TryGetDynamicEntry it does not check that the entry's Ref matches, and
		/// only asserts that the index is valid.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetDynamicEntry(EntityRef entity)
		{
			if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out int entryIdx))
			{
				Assert.Check(EntryIndexIsValid(entryIdx));
				return GetEntry(entryIdx);
			}
			return null;
		}
		
		/// <summary>
		/// Returns true only when the index is in range and the entry still belongs to this entity.
		/// When the Ref does not match, entry is still set but false is returned, so callers must
		/// test the result and not the pointer.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetDynamicEntry(EntityRef entity, out Entry2D* entry)
		{
			if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out int entryIdx) && EntryIndexIsValid(entryIdx))
			{
				entry = GetEntry(entryIdx);
				return entry->Ref == entity;
			}
			entry = null;
			return false;
		}
		
		/// <summary>
		/// A compound child lives at root index + offsetInCompound. For example, root 40 with
		/// offset 2 gives entry 42, whose CompoundRootIndex must be 40. A bad offset throws in
		/// GetEntry.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetDynamicCompoundEntry(EntityRef entity, int offsetInCompound)
		{
			if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out int entryIdx))
			{
				int childIdx = entryIdx + offsetInCompound;
				Assert.Check(EntryIndexIsValid(entryIdx));
				Assert.Check(EntryIndexIsValid(childIdx));
				
				Entry2D* entry = GetEntry(childIdx);
				Assert.Check(entry->CompoundRootIndex == entryIdx, entry->CompoundRootIndex, entryIdx);
				
				return entry;
			}
			return null;
		}
		
		/// <summary>
		/// Checked form of the compound lookup. The child index must be in range, and the child
		/// must belong to the entity and point back to the root. The root must also have at least
		/// one entry after it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetDynamicCompoundEntry(EntityRef entity, int offsetInCompound, out Entry2D* entry)
		{
			if (UnsafeHashMap.TryGetValue(_dynamicEntityRefToEntryIndex, entity, out int entryIdx))
			{
				int childIdx = entryIdx + offsetInCompound;
				if (EntryIndexIsValid(childIdx) == false)
				{
					entry = null;
					return false;
				}
				entry = GetEntry(childIdx);
				
				return entry->Ref == entity && entry->CompoundRootIndex == entryIdx && EntryIndexIsValid(entryIdx + 1);
			}
			entry = null;
			return false;
			
		}
		
		/// <summary>
		/// Static entries share their index with the static collider index, so no map is needed. A
		/// null result means the map guid is not the current map.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetStaticEntry(AssetGuid map, int staticColliderIdx)
		{
			if (_mapPhysicsData.CurrentMap.Id == map)
			{
				Assert.Check(staticColliderIdx < _staticComponentsCount, staticColliderIdx, _staticComponentsCount);
				Assert.Check(EntryIndexIsValid(staticColliderIdx));
				Entry2D* entry = GetEntry(staticColliderIdx);
				Assert.Check(entry->StaticColliderIndex == staticColliderIdx);
				return entry;
			}
			return null;
		}
		
		/// <summary>
		/// Returns true only for the current map, an index in range, and an entry whose
		/// StaticColliderIndex matches. The assert additionally requires the index to fall inside
		/// the static region.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetStaticEntry(AssetGuid map, int staticColliderIdx, out Entry2D* entry)
		{
			if (_mapPhysicsData.CurrentMap.Id == map && EntryIndexIsValid(staticColliderIdx))
			{
				Assert.Check(staticColliderIdx < _staticComponentsCount, staticColliderIdx, _staticComponentsCount);
				entry = GetEntry(staticColliderIdx);
				return entry->StaticColliderIndex == staticColliderIdx;
			}
			else
			{
				entry = null;
				return false;
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool EntryIndexIsValid(int entryIdx)
		{
			return entryIdx >= 0 && entryIdx < _entriesCount;
		}
		
		/// <summary>
		/// Casting to uint makes negative indices fail the same test. For example, -1 becomes
		/// 4294967295, which is never below the count, so it throws instead of reading before the
		/// array.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetEntry(int index)
		{
			if ((uint)index >= _entriesCount) throw new IndexOutOfRangeException($"Index: {index}, Range: (0, {_entriesCount}]");
			return _entries + index;
		}
		
		/// <summary>
		/// Checks the bounds only through Assert. Where asserts are compiled out, a bad index reads
		/// outside the array.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetEntryUnchecked(int index)
		{
			Assert.Check((uint)index < _entriesCount, "Entry index out of range: {0}, Range: (0, {1}]", index, _entriesCount);
			
			return _entries + index;
		}
		
		/// <summary>
		/// Plain pointer offset with no bounds check. thread must be below _tlsCount.
		/// </summary>
		public Tls* GetTLS(int thread)
		{
			return _tls + thread;
		}
		
		/// <summary>
		/// Only indices in the static region are accepted, and the uint cast catches negatives as
		/// well. The exception text names the current map.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetStaticColliderEntry(int staticColliderIndex)
		{
			if ((uint)staticColliderIndex >= _staticComponentsCount) 
				throw new ArgumentOutOfRangeException($"Static Collider of index {staticColliderIndex} is not loaded in the current static physics scene. Current Physics Map: {CurrentMap}");
			
			return _entries + staticColliderIndex;
		}
		
		public FP DeltaTime { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _deltaTime; }
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetPointBucket(FPVector2* point)
		{
			return _mapPhysicsData.GetBucketForPoint(point);
		}
		
		/// <summary>
		/// Clamps an AABB on the sort axis and inserts its two endpoints into every bucket it
		/// overlaps. The max value is clamped to [-1073741822, 1073741823]. The min value is forced
		/// below max (a zero-width box at 7 gives min 6), or otherwise clamped at -1073741823. Both
		/// are then shifted by +1073741823 so they land in [0, 2147483646]. For example, MinX -5
		/// and MaxX 10 become 1073741818 and 1073741833.
		/// </summary>
		public static void InsertEndPoints(IntAABB aabb, int index, ref PhysicsCommon.MapPhysicsData mapPhysicsData, Bucket* buckets, 
		                                   out int minBucket, out int maxBucket)
		{
			int bucketCount = mapPhysicsData.BucketCount;
			long worldOffset = mapPhysicsData.WorldOffsetRaw;
			long bucketsSize = mapPhysicsData.BucketsSizeRaw;
			bool sortOnX = mapPhysicsData.SortOnX;
			bool bucketOnX = mapPhysicsData.BucketOnX;
			Radix.EndPoint min = default;
			Radix.EndPoint max = default;
			
			// The min endpoint carries the index with the sign bit set and the max endpoint
			// carries it without, so the two ends of one box can be told apart after sorting.
			min.Index = index | Int32.MinValue;
			max.Index = index;
			if (sortOnX)
			{
				min.Value = aabb.MinX;
				max.Value = aabb.MaxX;
			}
			else
			{
				min.Value = aabb.MinY;
				max.Value = aabb.MaxY;
			}
			
			if (max.Value > 1073741823)
			{
				max.Value = 1073741823;
			}
			else if (max.Value < -1073741822)
			{
				max.Value = -1073741822;
			}
			
			// Forcing min below max keeps every box at least one unit wide on the sort axis, even
			// after max was clamped or when the box has zero width.
			if (min.Value >= max.Value)
			{
				min.Value = max.Value - 1;
			}
			else if (min.Value < -1073741823)
			{
				min.Value = -1073741823;
			}
			
			min.Value += 1073741823;
			max.Value += 1073741823;
			
			Assert.Check(min.Value >= 0, min.Value);
			Assert.Check(min.Value <= 2147483646, min.Value);
			Assert.Check(max.Value > min.Value, max.Value, min.Value);
			Assert.Check(max.Value - min.Value - 1 <= (sortOnX ? (aabb.MaxX - aabb.MinX) : (aabb.MaxY - aabb.MinY)), max.Value, min.Value, aabb);
			
			// Bucket range comes from (worldOffset + coordinate) / bucketsSize on the bucketing
			// axis, which may differ from the sort axis. For example, offset 1000, size 500 and Y
			// from -200 to 700 give 800/500 = 1 and 1700/500 = 3, so buckets 1 to 3.
			if (bucketOnX)
			{
				minBucket = (int)((worldOffset + aabb.MinX) / bucketsSize);
				maxBucket = (int)((worldOffset + aabb.MaxX) / bucketsSize);
			}
			else
			{
				minBucket = (int)((worldOffset + aabb.MinY) / bucketsSize);
				maxBucket = (int)((worldOffset + aabb.MaxY) / bucketsSize);
			}
			
			// Boxes outside the world are clamped into the first or last bucket rather than
			// dropped, so every box lands in at least one bucket.
			if (minBucket < 0)
			{
				minBucket = 0;
			}
			else if (minBucket >= bucketCount)
			{
				minBucket = bucketCount - 1;
			}
			
			if (maxBucket < 0)
			{
				maxBucket = 0;
			}
			else if (maxBucket >= bucketCount)
			{
				maxBucket = bucketCount - 1;
			}
			
			// The 1073741824 bit of index picks the insertion kind. When it is clear the endpoints
			// go in with InsertEndPoints, and when it is set with InsertStaticEndPoints, for each
			// bucket in the range.
			if ((index & 1073741824) == 0)
			{
				for (int bucketIdx = minBucket; bucketIdx <= maxBucket; bucketIdx++)
				{
					buckets[bucketIdx].EndPointData.InsertEndPoints(min, max);
				}
			}
			else
			{
				for (int bucketIdx = minBucket; bucketIdx <= maxBucket; bucketIdx++)
				{
					buckets[bucketIdx].EndPointData.InsertStaticEndPoints(min, max);
				}
			}
		}
		
		/// <summary>
		/// Stores dt, then brings the map up to date with the frame. Without a valid map no tasks
		/// are scheduled and the incoming handle is returned unchanged, so later work chains on it
		/// directly.
		/// </summary>
		public TaskHandle Update(FrameBase frame, FP dt, TaskHandle taskHandle)
		{
			_deltaTime = dt;
			
			UpdateMap(frame, (AssetRef<Map>) frame.Map);
			
			AssetRef<Map> runtimeConfigMap = CurrentMap;
			if (runtimeConfigMap.Id.IsValid == false) return taskHandle;
			
			return _taskData.ScheduleTasks(frame.Context, taskHandle);
		}

		/// <summary>
		/// Sets the fallback material and makes sure map data exists. It resets the scene before
		/// applying the map, so the reset works on the earlier layout and UpdateMap then moves to
		/// mapRef.
		/// </summary>
		internal void InitScene(FrameBase frame, AssetRef<Map> mapRef)
		{
			_fallbackMaterialData = PhysicsMaterialData.GetDefaultPhysicsMaterialData();

			if (!_mapPhysicsData.IsValid)
            {
                _mapPhysicsData = new MapPhysicsData();
            }
			
			ResetScene(frame);

			UpdateMap(frame, mapRef);
		}

		/// <summary>
		/// Prepares the scene for a new step while keeping static entries. Settings are copied,
		/// non-static entries, queries and per-bucket heads are zeroed, the solver and joint
		/// buffers are cleared, and the counters are reset.
		/// </summary>
		internal void ResetScene(FrameBase frame)
		{
			CachedSettings = *frame.PhysicsSceneSettings;
			_callbacksWereCalled          = false;

			// A default layout is put in place when none is valid, because BucketCount below and
			// the later bucket loops depend on it.
			if (!_mapPhysicsData.IsValid)
			{
				_mapPhysicsData = new MapPhysicsData();
			}

			Assert.Check(_mapPhysicsData.IsValid);

			int bucketCount       = _mapPhysicsData.BucketCount;

			// These clears size themselves from the old _entriesCount and _queriesCount. They must
			// run before the counts are reset below, or only part of the old data would be zeroed.
			Photon.Deterministic.Native.Utils.Clear(_entries + _staticComponentsCount, sizeof(Entry2D) * (_entriesCount - _staticComponentsCount));
			Photon.Deterministic.Native.Utils.Clear(_queries, sizeof(Query2D) * _queriesCount);
			Photon.Deterministic.Native.Utils.Clear(_queriesPerBucketManifolds, sizeof(int) * _queriesCount * bucketCount);

			// Each buffer is cleared with the flag set and then reset to empty, so the next step
			// starts from zero count over zeroed storage.
			_collisionSolverManifolds.Clear(true);
			_collisionSolverManifolds.Reset();
			
			_collisionSolverData.Clear(true);
			_collisionSolverData.Reset();
			
			_jointEntries.Clear(true);
			_jointEntries.Reset();
			
			_jointConstraintData.Clear(true);
			_jointConstraintData.Reset();

			// Dropping the count back to the static total discards every query and dynamic entry
			// while statics stay in place.
			_entriesCount               = _staticComponentsCount;

			_islands.Reset();
			
			// Query counting restarts at 1. With no queries, DynamicEntries then begins exactly at
			// the first non-static index.
			_queriesCount             = 1;
			
		// Zeroing the hit collection count hands the pooled collections out again from the first
		// one, without freeing them.
		HitCollectionsCount = 0;
		_bucketsProcessedBroadPhase = 0;
		_islandsProcessedCorrection = 0;
		_islandsProcessedSleepDetection = 0;
		_queriesProcessed        = 1;
		
		// Zeroes all the atomic work counters so the tasks of the next step claim indices from 0
		// again.
		_taskData.Reset();
	}
	
	/// <summary>
	/// Resizes per-thread and per-bucket scratch to the entry and query counts CreateEntries has
	/// just produced, which is why Task_CreateEntries calls it right after CreateEntries. Each
	/// endpoint buffer needs two slots per entry and per query. Static and StaticTrigger lists only
	/// have their counts reset, with no capacity change.
	/// </summary>
	private static void ResetBucketsAndTls(Photon.Deterministic.Native.Allocator allocator, Scene2D* scene)
	{
		int bucketEndPointCapacity = scene->_entriesCount * 2 + scene->_queriesCount * 2;

		for (int tlsIdx = 0; tlsIdx < scene->_tlsCount; ++tlsIdx)
		{
			Tls* tls = scene->_tls + tlsIdx;

			tls->Dynamic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
			tls->Kinematic.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
			tls->KinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_entriesCount);
			tls->Static.ResetCount();
			tls->StaticTrigger.ResetCount();

			tls->QueryAll.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
			tls->QueryDynamic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
			tls->QueryKinematic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
			tls->QueryKinematicTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
			tls->QueryStatic.ResetAndEnsureCapacity(allocator, scene->_queriesCount);
			tls->QueryStaticTrigger.ResetAndEnsureCapacity(allocator, scene->_queriesCount);

			// The temporary sort buffer must hold every endpoint of a bucket at once; the assert
			// right after checks this.
			tls->EnsureTempEndPointsCapacity(allocator, bucketEndPointCapacity);

			Assert.Check(tls->EndPointsSortTempCapacity >= bucketEndPointCapacity);
		}

		int bucketCount = scene->_mapPhysicsData.BucketCount;
		int bucketSubdivisions = scene->_mapPhysicsData.BucketSubdivisions;
		Bucket* buckets = scene->_buckets.GetBuffer();
		// Each bucket's dynamic stabbing list is sized by the map's subdivisions and the entry
		// count. Its endpoint data is reset to the same capacity as the threads' sort buffers, and
		// its manifold buffers are emptied.
		for (int bucketIdx = 0; bucketIdx < bucketCount; ++bucketIdx)
		{
			Bucket* bucket = buckets + bucketIdx;

			bucket->DynamicsStabbingList.ResetAndEnsureCapacity(allocator, bucketSubdivisions, scene->_entriesCount);
			bucket->EndPointData.ResetAndEnsureEndPointsCapacity(allocator, bucketEndPointCapacity);

			bucket->ClearAndResetBuffers();
		}
	}
	
	/// <summary>
	/// Grows to the next power of two at or above capacity by freeing and allocating zeroed memory,
	/// so old static components are lost. The count goes back to zero whether or not a resize
	/// happened.
	/// </summary>
	private void ResetAndEnsureStaticComponentsCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity)
	{
		bool shouldResize = _staticComponentsCapacity < capacity;
		if (shouldResize)
		{
			int newCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(capacity);
			Assert.Check(newCapacity >= capacity);
			
			if (_staticComponents != null)
			{
				allocator.Free(_staticComponents);
			}
			
			_staticComponents = (StaticComponents*) allocator.AllocAndClear(sizeof(StaticComponents) * newCapacity);
			
			_staticComponentsCapacity = newCapacity;
		}
		_staticComponentsCount = 0;
	}
	
	/// <summary>
	/// Hands out the next entry slot and doubles the array when it is full. Because ExpandArray can
	/// move the array, an Entry2D* taken before this call must be fetched again afterwards, as
	/// CreateCompoundEntries does. The slot's Index field is set to its own position.
	/// </summary>
	private Entry2D* GetNextEntry(Photon.Deterministic.Native.Allocator allocator, out int index)
	{
		if (_entriesCount == _entriesCapacity)
		{
			Assert.Check(_entriesCapacity > 0);
			int newCapacity = _entriesCapacity * 2;
			
			_entries = allocator.ExpandArray(_entries, _entriesCapacity, newCapacity);
			
			_entriesCapacity = newCapacity;
		}
		
		index = _entriesCount++;
		var result = _entries + index;
		result->Index = index;
		return result;
	}
	
	/// <summary>
	/// Takes the next island slot. Slots added by a growth are initialised once with Init(1024,
	/// 2048), and every returned island is cleared first, so reused slots carry nothing over from
	/// earlier steps.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Island2D* GetNextIsland(Photon.Deterministic.Native.Allocator allocator, PhysicsCommon.UnsafeBuffer<Island2D>* islandsBuffer)
	{
		int oldCapacity = islandsBuffer->Capacity;
		Island2D*result = islandsBuffer->GetNextEntry(allocator, out var index);
		if (islandsBuffer->Capacity > oldCapacity)
		{
			Island2D* buffer = islandsBuffer->GetBuffer();
			for (int itIdx = oldCapacity; itIdx < islandsBuffer->Capacity; itIdx++)
			{
				buffer[itIdx].Init(allocator, 1024, 2048);
			}
		}
		
		result->ClearAndReset();
		result->AssertInitialized();
		return result;
	}
	
	/// <summary>
	/// Same doubling scheme as GetNextEntry, so Query2D pointers taken earlier may go stale. The
	/// compound helpers fetch rootQuery again after calling this.
	/// </summary>
	private Query2D* GetNextQuery(Photon.Deterministic.Native.Allocator allocator, out int index)
	{
		if (_queriesCount == _queriesCapacity)
		{
			Assert.Check(_queriesCapacity > 0);
			int newCapacity = _queriesCapacity * 2;
			
			_queries = allocator.ExpandArray(_queries, _queriesCapacity, newCapacity);
			
			_queriesCapacity = newCapacity;
		}
		
		index = _queriesCount++;
		return _queries + index;
	}
	
	/// <summary>
	/// Builds a query version from the frame number with a fixed bit ORed in; for example frame 5
	/// gives 536870917. Both overloads compute the same value for their frame type.
	/// </summary>
	internal static int GetPhysicsQueryVersion(FrameThreadSafe frame)
	{
		return frame.Number | 536870912;
	}
	
	internal static int GetPhysicsQueryVersion(Quantum.Core.FrameBase frame)
	{
		return frame.Number | 536870912;
	}
	
	/// <summary>
	/// Hands out a pooled HitCollection together with the PhysicsQueryRef that names it. When the
	/// pool is full it doubles, and each new slot gets a persistent collection sized by
	/// DefaultHitCollectionItemsCapacity. The ref's index is the count before incrementing, and the
	/// collection is reset so reused ones start empty.
	/// </summary>
	private HitCollection* GetNextHitCollection(Core.FrameBase frame, out PhysicsQueryRef queryRef)
	{
		if (HitCollectionsCount == _hitCollectionsCapacity)
		{
			Core.FrameContext ctx = frame.Context;

			Assert.Check(_hitCollectionsCapacity > 0);
			int newCapacity = _hitCollectionsCapacity * 2;
			HitCollections = ctx.Allocator.ExpandArray(HitCollections, _hitCollectionsCapacity, newCapacity);
			int hitCollectionCapacity = ctx._physicsConfig.DefaultHitCollectionItemsCapacity;
			for (int hitCollectionIdx = _hitCollectionsCapacity; hitCollectionIdx < newCapacity; hitCollectionIdx++)
			{
				HitCollection* hc = HitCollections + hitCollectionIdx;
				*hc = new HitCollection(hitCollectionCapacity, HitCollection.Modes.Persistent, ctx);
			}

			_hitCollectionsCapacity = newCapacity;
		}
		
		queryRef = new PhysicsQueryRef(HitCollectionsCount, GetPhysicsQueryVersion(frame));
		HitCollectionsCount++;

		HitCollection* result = HitCollections + queryRef.Index;
		result->Reset();
		
		return result;
	}

	/// <summary>
	/// Debug views that copy the native buffers into managed arrays. Each call allocates a new
	/// copy, and later changes to the scene do not show in it.
	/// </summary>
	public Bucket[] BucketsDebug
	{
		get
		{
			return UnmanagedUtils.ToManagedArray(_buckets.GetBuffer(), _mapPhysicsData.BucketCount);
		}
	}
	
	public Island2D[] IslandsDebug
	{
		get
		{
			return UnmanagedUtils.ToManagedArray(_islands.GetBuffer(), _islands.Count);
		}
	}

	public Entry2D[] EntriesDebug
	{
		get
		{
			return UnmanagedUtils.ToManagedArray(_entries, _entriesCount);
		}
	}

	/// <summary>
	/// Compiled into callers only when DEBUG_PHYSICS is defined. It asserts that no other manifold
	/// in any bucket has the same entry A and entry B. The pair is compared in order, so swapped A
	/// and B do not count as a duplicate.
	/// </summary>
	[System.Diagnostics.Conditional("DEBUG_PHYSICS")]
	private static void CheckDuplicateManifold(CollisionManifold2D* check, Scene2D* scene)
	{
		Bucket* buckets = scene->_buckets.GetBuffer();

		for (int bucketIdx = 0; bucketIdx < scene->_mapPhysicsData.BucketCount; ++bucketIdx)
		{
			Bucket* bucket = buckets + bucketIdx;

			for (int mIdx = 0; mIdx < bucket->CollisionManifoldsBuffer.Count; ++mIdx)
			{
				CollisionManifold2D* m = bucket->CollisionManifolds + mIdx;

				if (m == check) continue;
				
				Assert.Check(m->GetEntryA(scene) != check->GetEntryA(scene) || 
				             m->GetEntryB(scene) != check->GetEntryB(scene));
			}
		}
	}

	/// <summary>
	/// Also limited to DEBUG_PHYSICS builds. It fails on the first manifold in any bucket that is
	/// neither ignored nor solved, naming both entry indices.
	/// </summary>
	[System.Diagnostics.Conditional("DEBUG_PHYSICS")]
	private static void CheckManifoldsAreSolvedOrIgnored(Scene2D* scene)
	{
		Bucket* buckets = scene->_buckets.GetBuffer();

		for (int bucketIdx = 0; bucketIdx < scene->_mapPhysicsData.BucketCount; ++bucketIdx)
		{
			Bucket* bucket = buckets + bucketIdx;

			for (int mIdx = 0; mIdx < bucket->CollisionManifoldsBuffer.Count; ++mIdx)
			{
				CollisionManifold2D* m = bucket->CollisionManifolds + mIdx;
				
				if (m->Ignore == false && m->Solved == false)
				{
					Entry2D* a = m->GetEntryA(scene);
					Entry2D* b = m->GetEntryB(scene);
					
					Assert.Fail($"{a->Index} <> {b->Index} NOT ignored NOT solved.");
				}
			}
		}
	}
	
	/// <summary>
	/// Recomputes the squared length of the line with checked arithmetic only to detect overflow;
	/// the result is thrown away. Each product is a raw fixed-point multiply, rounded by adding
	/// 32768 and shifting right by 16. A delta of about 46341 units on one axis already overflows a
	/// long when squared. The method exists only in DEBUG builds.
	/// </summary>
	[System.Diagnostics.Conditional("DEBUG")]
	private static void AssertLineSquaredMagnitudeInUsableRange(FPVector2 start, FPVector2 end)
	{
		FPVector2 delta = end - start;
		try
		{
			FP magnitudeSqr;
			magnitudeSqr.RawValue = checked(((delta.X.RawValue * delta.X.RawValue + 32768) >> 16) + 
			                                ((delta.Y.RawValue * delta.Y.RawValue + 32768) >> 16));
		}
		catch (OverflowException)
		{
			Assert.Fail($"An FP multiplication overflow occurred while computing the squared magnitude of a linecast query. " +
			            $"Start {start.ToString()}, End {end.ToString()}");
		}
	}

	/// <summary>
	/// Resolves a compound shape cast one leaf at a time, recursing into nested compounds that have
	/// shapes. The same qEntry is reused, its Shape overwritten for each leaf, and each leaf is
	/// resolved into hits before the next one. Nothing happens when GetShapes fails.
	/// </summary>
	private static void CompoundShapeCast(FrameThreadSafe f, Scene2D* scene, Query2D* query, Entry2D* qEntry, 
	                               HitCollection* hits, Shape2D* rootShape)
	{
		Assert.Check(rootShape->_type == Shape2DType.Compound);

		Shape2D* cmpShapes;
		int count;
		if (rootShape->Compound.GetShapes((Core.FrameBase) f, out cmpShapes, out count))
		{
			for (int shapeIdx = 0; shapeIdx < count; shapeIdx++)
			{
				Shape2D* shape = cmpShapes + shapeIdx;

				if(shape->_type == Shape2DType.Compound)
				{
					if (shape->Compound._count > 0)
					{
						CompoundShapeCast(f, scene, query, qEntry, hits, shape);
					}
				}
				else
				{
					qEntry->Shape = shape;
					InitShapeCastEntry(f, scene, query, shape, qEntry);
					ResolveQuery(f, scene, hits, query, qEntry);
				}
			}
		}
	}
	
	/// <summary>
	/// Turns a compound cast query into one query per leaf shape, recursing through nested
	/// compounds. The first leaf reuses the root query when it has no entry yet (EntryIndex -1).
	/// Every later leaf gets a copy of the root, marked as part of a compound. Each leaf then gets
	/// its own fresh entry and its own shape.
	/// </summary>
	private void AddBroadphaseCompoundShapeCast(Core.FrameBase f, int rootQueryIdx, Shape2D* cmpShape)
	{
		Assert.Check(cmpShape->_type == Shape2DType.Compound);
		
		Photon.Deterministic.Native.Allocator allocator = f.Context.Allocator;
		
		Shape2D* shapes;
		int count;
		if (cmpShape->Compound.GetShapes(f, out shapes, out count))
		{
			for (int shapeIdx = 0; shapeIdx < count; shapeIdx++)
			{
				Shape2D* shape = shapes + shapeIdx;

				if (shape->_type == Shape2DType.Compound)
				{
					AddBroadphaseCompoundShapeCast(f, rootQueryIdx, shape);
				}
				else
				{
					Query2D* newQuery;
					int newQueryIdx;
					
					Query2D* rootQuery = _queries + rootQueryIdx;
					if (rootQuery->EntryIndex == -1)
					{
						newQuery = rootQuery;
						newQueryIdx = 0;
					}
					else
					{
						// GetNextQuery may move _queries, so the root pointer is taken again
						// before its data is copied.
						newQuery = GetNextQuery(allocator, out newQueryIdx);
						rootQuery = _queries + rootQueryIdx;
						*newQuery = *rootQuery;
						newQuery->IsPartOfCompound = true;
					}
					
					// The copy above also copied the root's EntryIndex, and this call replaces it
					// with the leaf's own new entry.
					GetNextEntry(allocator, out newQuery->EntryIndex);
					newQuery->Parameters.Shape = *shape;
					
					// link back the compound children
					newQuery->NextInCompound = rootQuery->NextInCompound;
					rootQuery->NextInCompound = newQueryIdx;
				}
			}
		}
	}
	
	/// <summary>
	/// Overlap version of CompoundShapeCast, with one difference: nested compounds are recursed
	/// into without first checking their shape count.
	/// </summary>
	private static void OverlapCompoundShape(FrameThreadSafe f, Scene2D* scene, Query2D* query, Entry2D* qEntry, 
	                                  HitCollection* hits, Shape2D* rootShape)
	{
		Assert.Check(rootShape->_type == Shape2DType.Compound);
		
		Shape2D* cmpShapes;
		int count;
		if (rootShape->Compound.GetShapes((Core.FrameBase) f, out cmpShapes, out count))
		{
			for (int shapeIdx = 0; shapeIdx < count; shapeIdx++)
			{
				Shape2D* shape = cmpShapes + shapeIdx;
				
				if(shape->_type == Shape2DType.Compound)
				{
					OverlapCompoundShape(f, scene, query, qEntry, hits, shape);
				}
				else
				{
					qEntry->Shape = shape;
					InitShapeOverlapEntry(f, scene, query, shape, qEntry);
					ResolveQuery(f, scene, hits, query, qEntry);
				}
			}
		}
	}
	
	/// <summary>
	/// Overlap version of AddBroadphaseCompoundShapeCast. It uses the same root reuse, the same
	/// second fetch of the root after growth, and the same insertion right after the root.
	/// </summary>
	private void AddBroadphaseCompoundShapeOverlap(Quantum.Core.FrameBase f, int rootQueryIdx, Shape2D* cmpShape)
	{
		Assert.Check(cmpShape->_type == Shape2DType.Compound);
		
		Photon.Deterministic.Native.Allocator allocator = f.Context.Allocator;

		Shape2D* shapes;
		int count;
		if (cmpShape->Compound.GetShapes(f, out shapes, out count))
		{
			for (int shapeIdx = 0; shapeIdx < count; shapeIdx++)
			{
				Shape2D* shape = shapes + shapeIdx;

				if (shape->_type == Shape2DType.Compound)
				{
					AddBroadphaseCompoundShapeOverlap(f, rootQueryIdx, shape);
				}
				else
				{
					Query2D* newQuery;
					int newQueryIdx;
					
					Query2D* rootQuery = _queries + rootQueryIdx;
					if (rootQuery->EntryIndex == -1)
					{
						newQuery = rootQuery;
						newQueryIdx = 0;
					}
					else
					{
						newQuery = GetNextQuery(allocator, out newQueryIdx);
						rootQuery = _queries + rootQueryIdx;
						*newQuery = *rootQuery;
						newQuery->IsPartOfCompound = true;
					}
					
					GetNextEntry(allocator, out newQuery->EntryIndex);
					newQuery->Parameters.Shape = *shape;

					// link back the compound children
					newQuery->NextInCompound = rootQuery->NextInCompound;
					rootQuery->NextInCompound = newQueryIdx;
				}
			}
		}
	}
	
	/// <summary>
	/// Each worker claims whole buckets from a shared atomic counter until the counter passes
	/// BucketCount, so start and count are not used. One task-data struct is reused and pointed at
	/// each claimed bucket before the native call.
	/// </summary>
	private static void Task_PostCallbacksUpdateManifoldsNative(FrameThreadSafe frame, int start, int count, void* arg)
	{
		Scene2D* scene = (Scene2D*) arg;
		
		Bucket* buckets = scene->_buckets.GetBuffer();
		int bucketCount = scene->_mapPhysicsData.BucketCount;
		TaskDataPostCallbacksUpdateManifolds d =
			TaskDataPostCallbacksUpdateManifolds.Create(scene->_callbacksWereCalled, scene->_entries, buckets, 0, 0);

		while (true)
		{
			int bucketIdx = scene->_taskData.IndexerPostCallbacksUpdateManifolds.IncrementPost();
			if (bucketIdx >= bucketCount) break;

			d.SetBucket(bucketIdx);

			task_postCallbacksUpdateManifolds2D(new IntPtr(&d));
		}
	}

	/// <summary>
	/// Runs on the main thread and prepares the scene for the rest of the step, in a fixed order.
	/// It builds the required component set once, creates entries, and then resizes buckets and
	/// per-thread scratch to the new counts. After that it sizes the solver entry list to the
	/// dynamic entries and grows the per-bucket query heads.
	/// </summary>
	private static void Task_CreateEntries(FrameThreadSafe frame, int start, int count, void* arg)
	{
		Assert.Check(frame.IsMainThread);
		
		Scene2D*       scene           = (Scene2D*) arg;
		
		Core.FrameContext ctx = frame.Context;
		Photon.Deterministic.Native.Allocator           allocator       = ctx.Allocator;

		if (scene->_minComponentSet.IsEmpty)
		{
			ComponentSet64 minComponentSet = default;
			minComponentSet.Add(ComponentTypeId<Transform2D>.Id);
			minComponentSet.Add(ComponentTypeId<PhysicsCollider2D>.Id);
			scene->_minComponentSet = minComponentSet;
		}

		CreateEntries(frame, scene);
		ResetBucketsAndTls(allocator, scene);
		
		scene->_solverEntries.Reset();
		scene->_solverEntries.EnsureCapacity(allocator, scene->DynamicEntriesCount);

		EnsurePerBucketBuffersCapacity(allocator, scene);
	}
	
	/// <summary>
	/// Adds one entry per leaf shape of a compound, flattening nested compounds that have shapes,
	/// and points every leaf at the same outermost root. Each leaf copies the root's entity,
	/// components, body and callback settings. It is marked as non-static with StaticColliderIndex
	/// -1.
	/// </summary>
	private static void CreateCompoundEntries(FrameThreadSafe frame, Scene2D* scene, int rootEntryIndex, Shape2D* compoundShape)
	{
		Assert.Check(compoundShape->_type == Shape2DType.Compound);
		Assert.Check(compoundShape->Compound._count > 0);
		
		Photon.Deterministic.Native.Allocator allocator = frame.Context.Allocator;

		Shape2D* cmpShapes;
		int cmpShapesCount;
		compoundShape->Compound.GetShapes((Core.FrameBase) frame, out cmpShapes, out cmpShapesCount);

		// create an entry for each of the leaf shapes
		for (int shapeIdx = 0; shapeIdx < cmpShapesCount; shapeIdx++)
		{
			Shape2D* cmpShape = cmpShapes + shapeIdx;

			if (cmpShape->_type == Shape2DType.Compound)
			{
				if (cmpShape->Compound._count > 0)
				{
					CreateCompoundEntries(frame, scene, rootEntryIndex, cmpShape);
				}
			}
			else
			{
				int newEntryIdx;
				// The root entry is fetched again after GetNextEntry, because growing the array
				// can move it.
				Entry2D* newEntry = scene->GetNextEntry(allocator, out newEntryIdx);

				Entry2D* entry = scene->GetEntry(rootEntryIndex);

				newEntry->Ref = entry->Ref;
				newEntry->Transform2D = entry->Transform2D;
				newEntry->Transform2DVertical = entry->Transform2DVertical;
				newEntry->Collider = entry->Collider;
				newEntry->StaticColliderIndex = -1;
				newEntry->Material = entry->Material;
				newEntry->Body = entry->Body;
				newEntry->HasDynamicBody = entry->HasDynamicBody;
				newEntry->Callbacks = entry->Callbacks;
				newEntry->HasDynamicTriggerCallbacks = entry->HasDynamicTriggerCallbacks;
				newEntry->HasStaticTriggerCallbacks = entry->HasStaticTriggerCallbacks;

				newEntry->Shape = cmpShape;
				newEntry->CompoundRootIndex = rootEntryIndex;
			}
		}
	}
	
	/// <summary>
	/// Pushes a new QueryManifold for entryIndex onto the front of the list whose head is
	/// *queryBucketManifold. For example, with head 7 and a new manifold at 12, the new item's
	/// NextInBucket becomes 7 and the head becomes 12.
	/// </summary>
	private void AddQueryItem(Photon.Deterministic.Native.Allocator allocator, Bucket* bucket, 
									int* queryBucketManifold,
									int entryIndex)
	{
		int queryManifoldIndex;
		QueryManifold* newManifold = bucket->GetNextQueryManifold(allocator, out queryManifoldIndex);
		
		newManifold->Entry = entryIndex;

		newManifold->NextInBucket = *queryBucketManifold;
		*queryBucketManifold = queryManifoldIndex;
	}

	/// <summary>
	/// Each worker visits every bucket, starting from start and wrapping around; with 4 buckets and
	/// start 2 the order is 2, 3, 0, 1. Manifolds inside a bucket are claimed one by one through
	/// the bucket's getters, so workers can share a single bucket. Collision manifolds get a
	/// detailed check and trigger manifolds a plain one.
	/// </summary>
	private static void Task_NarrowPhase(FrameThreadSafe frame, int start, int count, void* arg)
	{
		Scene2D* scene = (Scene2D*) arg;

		Bucket* buckets        = scene->_buckets.GetBuffer();
		int     bucketCount    = scene->_mapPhysicsData.BucketCount;
		int     startingBucket = start;

		for (int i = 0; i < bucketCount; ++i)
		{
			int idx = (startingBucket + i) % bucketCount;

			Bucket* bucket = buckets + idx;

			int manifoldIdx = bucket->GetNextCollisionManifoldToProcess();
			while (manifoldIdx < bucket->CollisionManifoldsBuffer.Count)
			{
				// narrow check
				CollisionManifold2D* manifold = bucket->CollisionManifolds + manifoldIdx;

				CollisionManifoldInfo2D manifoldInfo =
					new CollisionManifoldInfo2D(manifold, 
						manifold->GetEntryA(scene), manifold->GetEntryB(scene));

				// A collision that passes must have at least one contact and a non-negative
				// penetration. One that fails is marked Ignore, so callbacks and the solver skip
				// it.
				if (NarrowChecks.Check(frame, scene, &manifoldInfo, true))
				{
					Assert.Check(manifold->ContactPointsCount > 0);
					Assert.Check(manifold->Penetration.RawValue >= 0);
				}
				else
				{
					manifold->Ignore = true;
				}

				manifoldIdx = bucket->GetNextCollisionManifoldToProcess();
			}

			ManifoldData2D* tlManifolds = bucket->TriggerManifoldsBuffer.GetBuffer(out var tlManifoldsCount);
			manifoldIdx = bucket->GetNextTriggerManifoldToProcess();
			while (manifoldIdx < tlManifoldsCount)
			{
				ManifoldData2D* tlManifold = tlManifolds + manifoldIdx;

				// Trigger manifolds lack the fields the check writes, so a temporary collision
				// manifold is checked instead and only its time of impact is copied back.
				CollisionManifold2D tmpManifold = new CollisionManifold2D();
				tmpManifold.SetEntries(scene, tlManifold->EntryIndexA, tlManifold->EntryIndexB, true);

				CollisionManifoldInfo2D mInfo = new CollisionManifoldInfo2D(&tmpManifold, tlManifold->GetEntryA(scene), tlManifold->GetEntryB(scene));
				if (NarrowChecks.Check(frame, scene, &mInfo, false))
				{
					tlManifold->TimeOfImpact = tmpManifold.TimeOfImpact;
				}
				else
				{
					tlManifold->Ignore = true;
				}

				manifoldIdx = bucket->GetNextTriggerManifoldToProcess();
			}
		}
	}

	/// <summary>
	/// Dispatches user callbacks on thread 0, in three passes. It walks each bucket's collision
	/// manifolds, then its trigger manifolds, and finally every dynamic entry's callback list to
	/// expire ended contacts and raise exits. Manifolds marked Ignore or handled through CCD are
	/// skipped.
	/// </summary>
	private static void Task_Callbacks(FrameThreadSafe frame, int start, int count, void* arg)
	{
		Assert.Check(frame.Thread == 0);

		Scene2D* scene = (Scene2D*) arg;
		Bucket* buckets = scene->_buckets.GetBuffer();
		Quantum.Core.ICollisionCallbacks2D dispatcher = frame.Context.Physics2D._callbacks;
		Quantum.Core.FrameBase frameUnsafe = (Quantum.Core.FrameBase) frame;
		
		int callbacksComponentIdx = ComponentTypeId<PhysicsCallbacks2D>.Id;
		ComponentSet64 minComponentSet = scene->_minComponentSet;
		
		Map map = frame.FindAsset<Map>(scene->CurrentMap.Id);


		int bucketCount = scene->_mapPhysicsData.BucketCount;
		for (int bucketIdx = 0; bucketIdx < bucketCount; ++bucketIdx)
		{
			Bucket* bucket = buckets + bucketIdx;

			for (int i = 0; i < bucket->CollisionManifoldsBuffer.Count; ++i)
			{
				CollisionManifold2D* m = bucket->CollisionManifolds + i;

				if (m->Ignore == true || m->UsesCcd == true) continue;
				
				Entry2D* entryA = m->GetEntryA(scene);
				Entry2D* entryB = m->GetEntryB(scene);
				
				// Before any callback has run, the entries are still as CreateEntries saw them.
				// Once one has run, each manifold is checked again because user code may have
				// removed entities or components.
				if (scene->_callbacksWereCalled &&
				    CheckIgnoreCollisionManifold(frame, frameUnsafe, minComponentSet, callbacksComponentIdx, (ManifoldData2D*) m, entryA, entryB))
				{
					continue;
				}

				if (m->IsDynamic)
				{
					HandleDynamicCollision(frameUnsafe, dispatcher, m, entryA, entryB, ref scene->_callbacksWereCalled);
				}
				else
				{
					HandleStaticCollision(frameUnsafe, dispatcher, map, m, entryA, entryB, ref scene->_callbacksWereCalled);
				}
			}

			ManifoldData2D* tlManifolds = bucket->TriggerManifoldsBuffer.GetBuffer(out var tlManifoldsCount);
			for (int i = 0; i < tlManifoldsCount; ++i)
			{
				ManifoldData2D* tlManifold = tlManifolds + i;
				if (tlManifold->Ignore == true || tlManifold->UsesCcd == true) continue;
				
				Entry2D* entryA = tlManifold->GetEntryA(scene);
				Entry2D* entryB = tlManifold->GetEntryB(scene);
				
				if (scene->_callbacksWereCalled == true &&
				    CheckIgnoreTriggerManifold(frame, frameUnsafe, minComponentSet, callbacksComponentIdx, tlManifold, entryA, entryB))
				{
					continue;
				}

				if (tlManifold->IsDynamic)
				{
					HandleDynamicTrigger(frameUnsafe, dispatcher, tlManifold, entryA, entryB, ref scene->_callbacksWereCalled);
				}
				else
				{
					HandleStaticTrigger(frameUnsafe, dispatcher, map, tlManifold, entryA, entryB, ref scene->_callbacksWereCalled);
				}
			}
		}

		int callbacksEntriesCount = scene->DynamicEntriesCount;
		Entry2D* callbacksEntries = scene->DynamicEntries;

		// Compound children share their root's callbacks, so they are skipped and each list is
		// visited once. Sleeping bodies keep their lists unchanged, so contacts are not expired
		// while asleep.
		for (int entryIdx = 0; entryIdx < callbacksEntriesCount; ++entryIdx, callbacksEntries++)
		{
			if (callbacksEntries->Callbacks == null || callbacksEntries->Callbacks->ListCount == 0 || callbacksEntries->HasCompoundRoot)
				continue; // no need to check

			if (callbacksEntries->Body != null && callbacksEntries->Body->IsSleeping) continue;

			PhysicsCallbacks2D* cb = callbacksEntries->Callbacks;
			var list = (PhysicsCommon.CollisionCallbackInfo*) frame.Void(cb->ListBufferPtr);
			
			int collIdx = 0;
			while (collIdx < cb->ListCount)
			{
				Assert.Check(frame.Exists(callbacksEntries->Ref));

				// If callbacks have run and this entity has since lost a required component or
				// been disabled, its whole list is dropped and the entry is marked Ignore.
				if (scene->_callbacksWereCalled && (frameUnsafe.IsSupersetOf(callbacksEntries->Ref, minComponentSet) == false || 
				                                    callbacksEntries->Collider->Enabled == false))
				{
					callbacksEntries->Callbacks->ListCount = 0;
					callbacksEntries->Ignore = true;
					break;
				}
				
				bool hasExits = (cb->Flags & 
				                 (CallbackFlags.OnDynamicCollisionExit 
				                  | CallbackFlags.OnStaticCollisionExit
				                  | CallbackFlags.OnDynamicTriggerExit
				                  | CallbackFlags.OnStaticTriggerExit)) != 0;
				
				CollisionCallbackInfo* info = list + collIdx;

				// A contact reported during this step is still active. Clearing the flag here
				// means that if no manifold sets it again next step, the next sweep treats it as
				// ended.
				if (info->IsActive) // existing collisions
				{
					// if the body the current entry is colliding with is sleeping, the callbackInfo
					// keeps its active flag, to avoid executing a CollisionExit call.
					// Otherwise the flag is cleared here, because we already have to
					// visit all current collision info items, thus, it is more performant to deactivate
					// it here than to traverse the list again after the end of scene2D (to check for inactive callbacks).
					if (frame.TryGetPointer(info->Entity, out PhysicsBody2D* body) == false || body->IsSleeping == false)
					{
						info->IsActive = false;
					}
					
					collIdx++;
					continue;
				}
				
				// exits
				if (hasExits)
				{
					// A static exit is raised only for the current map. A trigger-against-trigger
					// pair raises nothing. Otherwise exactly one of the two being a trigger means
					// a trigger exit, and neither being a trigger means a collision exit.
					if (info->IsStatic)
					{
						CallbackFlags expectedCbFlags = CallbackFlags.OnStaticCollisionExit | 
						                                CallbackFlags.OnStaticTriggerExit;
						if ((cb->Flags & expectedCbFlags) != 0 && scene->CurrentMap.Id.Value == info->MapGuid.Value &&
						    (callbacksEntries->Collider->IsTrigger && info->IsStaticTrigger) == false)
						{
							// map trigger
							if (callbacksEntries->Collider->IsTrigger ^ info->IsStaticTrigger)
							{
								if ((cb->Flags & CallbackFlags.OnStaticTriggerExit) == CallbackFlags.OnStaticTriggerExit)
								{
									dispatcher.OnTriggerExit2D(frameUnsafe, new ExitInfo2D(map, callbacksEntries->Ref,
										(info->StaticColliderIndex)));
									scene->_callbacksWereCalled = true;
								}
							}
							// map collider
							else if ((cb->Flags & CallbackFlags.OnStaticCollisionExit) == CallbackFlags.OnStaticCollisionExit && 
							         frame.TryGetPointer(callbacksEntries->Ref, out PhysicsBody2D* bodyA) &&
							         bodyA->Status != PhysicsCommon.PhysicsBodyStatus.None && 
							         (bodyA->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == 0)
							{
								dispatcher.OnCollisionExit2D(frameUnsafe, new ExitInfo2D(map, callbacksEntries->Ref,
									(info->StaticColliderIndex)));
								scene->_callbacksWereCalled = true;
							}
						}
					}
					else
					{
						CallbackFlags expectedCbFlags2 = CallbackFlags.OnDynamicCollisionExit | 
						                                 CallbackFlags.OnDynamicTriggerExit;
						// Dynamic exits need the other entity to still exist and have both
						// required components, with an enabled collider. Trigger against trigger
						// is skipped, and the XOR of the two trigger flags picks a trigger exit or
						// a collision exit.
						if ((cb->Flags & expectedCbFlags2) != 0 && frame.Exists(info->Entity) && 
						    frameUnsafe.IsSupersetOf(info->Entity, minComponentSet))
						{
							PhysicsCollider2D* collider = frameUnsafe.GetPointer<PhysicsCollider2D>(info->Entity);
							
							if (collider->Enabled && (callbacksEntries->Collider->IsTrigger && collider->IsTrigger) == false)
							{
								// dynamic trigger
								if (callbacksEntries->Collider->IsTrigger ^ collider->IsTrigger)
								{
									if ((cb->Flags & CallbackFlags.OnDynamicTriggerExit) == CallbackFlags.OnDynamicTriggerExit)
									{
										dispatcher.OnTriggerExit2D(frameUnsafe, new ExitInfo2D(map, callbacksEntries->Ref, info->Entity));
										scene->_callbacksWereCalled = true;
									}
								}
								// dynamic collider
								else if ((cb->Flags & CallbackFlags.OnDynamicCollisionExit) == CallbackFlags.OnDynamicCollisionExit)
								{
									// A collision exit needs at least one side to have a body
									// whose status is not None and which is not kinematic.
									if ((frame.TryGetPointer(info->Entity, out PhysicsBody2D* bodyB) && bodyB->Status != PhysicsCommon.PhysicsBodyStatus.None && 
									     (bodyB->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == 0) || 
										(frame.TryGetPointer(callbacksEntries->Ref, out PhysicsBody2D* bodyA) && bodyA->Status != PhysicsCommon.PhysicsBodyStatus.None && 
										 (bodyA->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == 0))
									{
										if (bodyB != null && bodyB->IsSleeping)
										{
											// if the other entity is sleeping, the callback should not be called
											// so we set it back to active so it isn't called again until the next exit collision
											info->IsActive = true;
											collIdx++;
											continue;
										}
										
										dispatcher.OnCollisionExit2D(frameUnsafe, new ExitInfo2D(map, callbacksEntries->Ref, info->Entity));
										scene->_callbacksWereCalled = true;
									}
								}
							}
						}
					}
				}
				
				// the collision has ended: remove its info by moving the last one into its slot
				if (cb->ListCount > 0)
				{
					cb->ListCount--;
					if (collIdx < cb->ListCount)
					{
						list[collIdx] = list[cb->ListCount];
					}
				}
			}
		}
	}
	
	/// <summary>
	/// A side with a non-zero Ref is invalid if its entity is gone, lacks a required component, or
	/// has a disabled collider. Static sides, with Ref 0, never fail here. The manifold is ignored
	/// when either side is ignored, and also when both or neither are triggers, since a trigger
	/// manifold needs exactly one trigger.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool CheckIgnoreTriggerManifold(
		FrameThreadSafe frame, 
		Core.FrameBase frameUnsafe, 
		ComponentSet64 minComponentSet, 
		int callbacksComponentIdx, 
		ManifoldData2D* m, 
		Entry2D* entryA, 
		Entry2D* entryB)
	{
		EntityRef refA = entryA->Ref;
		EntityRef refB = entryB->Ref;
		
		bool invalidA = entryA->Ref.Raw != 0 && 
		                (frame.Exists(refA) == false || frameUnsafe.IsSupersetOf(refA, minComponentSet) == false || entryA->Collider->Enabled == false);
		bool invalidB = entryB->Ref.Raw != 0 &&
		                (frame.Exists(refB) == false || frameUnsafe.IsSupersetOf(refB, minComponentSet) == false || entryB->Collider->Enabled == false);
		
		entryA->Ignore |= invalidA;
		entryB->Ignore |= invalidB;
		
		if ((entryA->Ignore || entryB->Ignore)
		    || entryA->Collider->IsTrigger == entryB->Collider->IsTrigger)
		{
			m->Ignore = true;
			return true;
		}
		
		PhysicsCallbacks2D* callbacksA, callbacksB;
		callbacksA = entryA->Callbacks;
		callbacksB = entryB->Callbacks;
		// entry values are unreliable, so we look for the callbacks directly when they disagree with the components
		if ((entryA->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(refA, callbacksComponentIdx))
		{
			frame.TryGetPointer(refA, out callbacksA);
			entryA->Callbacks = callbacksA;
		}
		
		if ((entryB->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(refB, callbacksComponentIdx))
		{
			frame.TryGetPointer(refB, out callbacksB);
			entryB->Callbacks = callbacksB;
		}

		return false;
	}
	
	/// <summary>
	/// Collision version of the trigger check. A side that has turned into a trigger also counts as
	/// invalid, and the pair is ignored unless at least one side has a body that is neither status
	/// None nor kinematic.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool CheckIgnoreCollisionManifold(
		FrameThreadSafe frame, 
		Core.FrameBase frameUnsafe, 
		ComponentSet64 minComponentSet, 
		int callbacksComponentIdx,
		ManifoldData2D* m, 
		Entry2D* entryA, 
		Entry2D* entryB)
	{
		EntityRef refA = entryA->Ref;
		EntityRef refB = entryB->Ref;
		bool invalidA = entryA->Ref.Raw != 0 &&
		                (frame.Exists(refA) == false || frameUnsafe.IsSupersetOf(refA, minComponentSet) == false ||
		                 entryA->Collider->Enabled == false || entryA->Collider->IsTrigger);
		bool invalidB = entryB->Ref.Raw != 0 &&
		                (frame.Exists(refB) == false || frameUnsafe.IsSupersetOf(refB, minComponentSet) == false ||
		                 entryB->Collider->Enabled == false || entryB->Collider->IsTrigger);
		
		entryA->Ignore |= invalidA;
		entryB->Ignore |= invalidB;
		
		bool entryANotKinematicEmpty = refA.Raw != 0 && frame.TryGetPointer(refA, out PhysicsBody2D* bodyA) && 
		                               bodyA->Status != PhysicsCommon.PhysicsBodyStatus.None && 
		                               (bodyA->Config & PhysicsBody2D.ConfigFlags.IsKinematic) !=
		                               PhysicsBody2D.ConfigFlags.IsKinematic;
		bool entryBNotKinematicEmpty = refB.Raw != 0 && frame.TryGetPointer(refB, out PhysicsBody2D* bodyB) &&
		                               bodyB->Status != PhysicsCommon.PhysicsBodyStatus.None && 
		                               (bodyB->Config & PhysicsBody2D.ConfigFlags.IsKinematic) !=
		                               PhysicsBody2D.ConfigFlags.IsKinematic;
		
		if (
			(entryA->Ignore || entryB->Ignore) || (entryANotKinematicEmpty == false && entryBNotKinematicEmpty == false)
		)
		{
			m->Ignore = true;
			return true;
		}
		
		
		PhysicsCallbacks2D* callbacksA, callbacksB;
		callbacksA = entryA->Callbacks;
		callbacksB = entryB->Callbacks;
		// entry values are unreliable, so we look for the callbacks directly when they disagree with the components
		if ((entryA->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(refA, callbacksComponentIdx))
		{
			frame.TryGetPointer(refA, out callbacksA);
			entryA->Callbacks = callbacksA;
		}
		
		if ((entryB->Callbacks != null) ^ frameUnsafe.IsBuiltInComponentSet(refB, callbacksComponentIdx))
		{
			frame.TryGetPointer(refB, out callbacksB);
			entryB->Callbacks = callbacksB;		
		}
		
		return false;
	}
	
	/// <summary>
	/// For each side with callback flags: an Enter fires when the other entity is not yet in its
	/// list, and the every-step trigger callback fires regardless. Side A gets info with the last
	/// flag false and side B with it true. After dispatch, unless the manifold is now marked
	/// Ignore, an existing record is set active or a new one is added.
	/// </summary>
	private static void HandleDynamicTrigger(Core.FrameBase f, Quantum.Core.ICollisionCallbacks2D callbacks, 
		ManifoldData2D* manifold, Entry2D* entryA, Entry2D* entryB, ref bool callbacksCalled)
	{
		Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
		Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
		Assert.Check(manifold->IsDynamic);
		Assert.Check(manifold->IsTrigger);
		
		bool hasEntryACallback = false;
		bool hasEntryBCallback = false;
		
		bool isCollidingWithEntryA = false;
		bool isCollidingWithEntryB = false;
		int callbackInfoIdxA = 0;
		int callbackInfoIdxB = 0;

		if (entryA->Callbacks != null && entryA->Callbacks->Flags != CallbackFlags.None)
		{
			TriggerInfo2D info = new TriggerInfo2D(manifold, entryA, entryB, null, false, false);
			
			hasEntryACallback = (entryA->Callbacks->Flags & 
				(CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0;

			if (hasEntryACallback)
			{
				isCollidingWithEntryA = entryA->Callbacks->IsCollidingWith(f, entryB->Ref, out callbackInfoIdxA);
				if (isCollidingWithEntryA == false && 
				    ((entryA->Callbacks->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter))
				{
					callbacks.OnTriggerEnter2D(f, info);
					callbacksCalled = true;
				}
			}
			
			if ((entryA->Callbacks->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger)
			{
				callbacks.OnTrigger2D(f, info);
				callbacksCalled = true;
			}
		}

		if (entryB->Callbacks != null && entryB->Callbacks->Flags != CallbackFlags.None)
		{
			TriggerInfo2D info = new TriggerInfo2D(manifold, entryA, entryB, null, false, true);
			
			hasEntryBCallback = (entryB->Callbacks->Flags & 
				(CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0;

			if (hasEntryBCallback)
			{
				isCollidingWithEntryB = entryB->Callbacks->IsCollidingWith(f, entryA->Ref, out callbackInfoIdxB);
				if (isCollidingWithEntryB == false && 
				    ((entryB->Callbacks->Flags & CallbackFlags.OnDynamicTriggerEnter) == CallbackFlags.OnDynamicTriggerEnter))
				{
					callbacks.OnTriggerEnter2D(f, info);
					callbacksCalled = true;
				}
			}
			
			if ((entryB->Callbacks->Flags & CallbackFlags.OnDynamicTrigger) == CallbackFlags.OnDynamicTrigger)
			{
				callbacks.OnTrigger2D(f, info);
				callbacksCalled = true;
			}
		}

		// If the manifold is ignored by this point nothing is recorded. The pair is then not in
		// either list, so a later step will report Enter again.
		if (manifold->Ignore) return;
		
		// update stats
		if (hasEntryACallback && 
		    (entryA->Callbacks->Flags & 
		     (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0)
		{
			if (isCollidingWithEntryA)
			{
				entryA->Callbacks->SetEntryIsActive(f, callbackInfoIdxA, true);
			}
			else
			{
				entryA->Callbacks->AddCollision(f, entryB->Ref);
			}
		}
		
		if (hasEntryBCallback && 
		    (entryB->Callbacks->Flags & 
		     (CallbackFlags.OnDynamicTriggerEnter | CallbackFlags.OnDynamicTriggerExit)) != 0)
		{
			if (isCollidingWithEntryB)
			{
				entryB->Callbacks->SetEntryIsActive(f, callbackInfoIdxB, true);
			}
			else
			{
				entryB->Callbacks->AddCollision(f, entryA->Ref);
			}
		}
	}
	
	/// <summary>
	/// Works out which side is the dynamic entity, whose callbacks are used, and which is the
	/// static map collider, and records which side the map is on. The record is keyed by map guid
	/// plus static collider index. The static collider's trigger flag is stored with the new
	/// record.
	/// </summary>
	private static void HandleStaticTrigger(Core.FrameBase f, Quantum.Core.ICollisionCallbacks2D callbacks, 
		Map map, ManifoldData2D* manifold, Entry2D* entryA, Entry2D* entryB, ref bool callbacksCalled)
	{
		Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
		Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
		Assert.Check(!manifold->IsDynamic);
		Assert.Check(manifold->IsTrigger);
		
		PhysicsCallbacks2D* callbacksPtr;
		Entry2D* staticEntry;
		bool mapIsEntryA;
		if (entryA->IsDynamic)
		{
			callbacksPtr = entryA->Callbacks;
			staticEntry = entryB;
			mapIsEntryA = false;
		}
		else
		{
			callbacksPtr = entryB->Callbacks;
			staticEntry = entryA;
			mapIsEntryA = true;
		}
		Assert.Check(staticEntry->Ref.IsValid == false && staticEntry->StaticColliderIndex >= 0, 
			staticEntry->Ref, staticEntry->StaticColliderIndex);
		// No callbacks component, or no flags set, means nothing is dispatched and nothing is
		// recorded.
		if (callbacksPtr == null || callbacksPtr->Flags == CallbackFlags.None) return;
		
		TriggerInfo2D staticInfo = new TriggerInfo2D(manifold, entryA, entryB, map, true, mapIsEntryA);
		
		bool hasMapCallback = (callbacksPtr->Flags & 
			(CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) != 0;
		int callbackInfoIdx = 0;
		bool isCollidingWithMap = false;

		if (hasMapCallback)
		{
			isCollidingWithMap = callbacksPtr->IsCollidingWith(f, map.Guid, staticEntry->StaticColliderIndex, out callbackInfoIdx);
			if (isCollidingWithMap == false && 
			    ((callbacksPtr->Flags & CallbackFlags.OnStaticTriggerEnter) == CallbackFlags.OnStaticTriggerEnter))
			{
				callbacks.OnTriggerEnter2D(f, staticInfo);
				callbacksCalled = true;
			}
		}
		
		if ((callbacksPtr->Flags & CallbackFlags.OnStaticTrigger) == CallbackFlags.OnStaticTrigger)
		{
			callbacks.OnTrigger2D(f, staticInfo);
			callbacksCalled = true;
		}
		
		if (manifold->Ignore == false && hasMapCallback && 
		    (callbacksPtr->Flags & 
		     (CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit)) != 0)
		{
			if (isCollidingWithMap)
			{
				callbacksPtr->SetEntryIsActive(f, callbackInfoIdx, true);
			}
			else
			{
				callbacksPtr->AddCollision(f, map.Guid, staticEntry->StaticColliderIndex, staticEntry->Collider->IsTrigger);
			}
		}
	}
	
	/// <summary>
	/// Collision version of HandleDynamicTrigger, using the dynamic collision flags and
	/// CollisionInfo2D, with the same order of enter, every-step callback, then the Ignore check
	/// and bookkeeping.
	/// </summary>
	private static void HandleDynamicCollision(Core.FrameBase f, Quantum.Core.ICollisionCallbacks2D callbacks, 
		CollisionManifold2D* manifold, Entry2D* entryA, Entry2D* entryB, ref bool callbacksCalled)
	{
		Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
		Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
		Assert.Check(manifold->IsDynamic);
		
		bool hasEntryACallback = false;
		bool hasEntryBCallback = false;
		
		bool isCollidingWithEntryA = false;
		bool isCollidingWithEntryB = false;
		int callbackInfoIdxA = 0;
		int callbackInfoIdxB = 0;

		if (entryA->Callbacks != null && entryA->Callbacks->Flags != CallbackFlags.None)
		{
			CollisionInfo2D info = new CollisionInfo2D(manifold, entryA, entryB, null, false, false);
			
			hasEntryACallback = (entryA->Callbacks->Flags & (CallbackFlags.OnDynamicCollisionEnter | 
				CallbackFlags.OnDynamicCollisionExit)) != 0;

			if (hasEntryACallback)
			{
				isCollidingWithEntryA = entryA->Callbacks->IsCollidingWith(f, entryB->Ref, out callbackInfoIdxA);
				if (isCollidingWithEntryA == false && 
				    ((entryA->Callbacks->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter))
				{
					callbacks.OnCollisionEnter2D(f, info);
					callbacksCalled = true;
				}
			}
			
			if ((entryA->Callbacks->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision)
			{
				callbacks.OnCollision2D(f, info);
				callbacksCalled = true;
			}
		}
		
		if (entryB->Callbacks != null && entryB->Callbacks->Flags != CallbackFlags.None)
		{
			CollisionInfo2D info = new CollisionInfo2D(manifold, entryA, entryB, null, false, true);
			
			hasEntryBCallback = (entryB->Callbacks->Flags & (CallbackFlags.OnDynamicCollisionEnter | 
				CallbackFlags.OnDynamicCollisionExit)) != 0;

			if (hasEntryBCallback)
			{
				isCollidingWithEntryB = entryB->Callbacks->IsCollidingWith(f, entryA->Ref, out callbackInfoIdxB);
				if (isCollidingWithEntryB == false && 
				    ((entryB->Callbacks->Flags & CallbackFlags.OnDynamicCollisionEnter) == CallbackFlags.OnDynamicCollisionEnter))
				{
					callbacks.OnCollisionEnter2D(f, info);
					callbacksCalled = true;
				}
			}
			
			if ((entryB->Callbacks->Flags & CallbackFlags.OnDynamicCollision) == CallbackFlags.OnDynamicCollision)
			{
				callbacks.OnCollision2D(f, info);
				callbacksCalled = true;
			}
		}

		if (manifold->Ignore) return;
		
		// update stats
		if (hasEntryACallback && 
		    (entryA->Callbacks->Flags & 
		     (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0)
		{
			if (isCollidingWithEntryA)
			{
				entryA->Callbacks->SetEntryIsActive(f, callbackInfoIdxA, true);
			}
			else
			{
				entryA->Callbacks->AddCollision(f, entryB->Ref);
			}
		}
		
		if (hasEntryBCallback && 
		    (entryB->Callbacks->Flags & 
		     (CallbackFlags.OnDynamicCollisionEnter | CallbackFlags.OnDynamicCollisionExit)) != 0)
		{
			if (isCollidingWithEntryB)
			{
				entryB->Callbacks->SetEntryIsActive(f, callbackInfoIdxB, true);
			}
			else
			{
				entryB->Callbacks->AddCollision(f, entryA->Ref);
			}
		}
	}
	
	/// <summary>
	/// Collision version of HandleStaticTrigger. A new record is always stored as non-trigger, and
	/// the assert requires the static collider not to be a trigger.
	/// </summary>
	private static void HandleStaticCollision(Core.FrameBase f, Quantum.Core.ICollisionCallbacks2D callbacks, 
		Map map, CollisionManifold2D* manifold, Entry2D* entryA, Entry2D* entryB, ref bool callbacksCalled)
	{
		Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
		Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);
		Assert.Check(!manifold->IsDynamic);
		
		PhysicsCallbacks2D* callbacksPtr;
		Entry2D* staticEntry;
		bool mapIsEntryA;
		if (entryA->IsDynamic)
		{
			callbacksPtr = entryA->Callbacks;
			staticEntry = entryB;
			mapIsEntryA = false;
		}
		else
		{
			callbacksPtr = entryB->Callbacks;
			staticEntry = entryA;
			mapIsEntryA = true;
		}
		Assert.Check(staticEntry->Ref.IsValid == false && staticEntry->StaticColliderIndex >= 0, 
			staticEntry->Ref, staticEntry->StaticColliderIndex);
		if (callbacksPtr == null || callbacksPtr->Flags == CallbackFlags.None) return;

		CollisionInfo2D staticInfo = new CollisionInfo2D(manifold, entryA, entryB, map, true, mapIsEntryA);
		
		bool hasAMapCallback = (callbacksPtr->Flags & (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0;
		int callbackInfoIdx = 0;
		bool isCollidingWithMap = false;

		if (hasAMapCallback)
		{
			isCollidingWithMap = callbacksPtr->IsCollidingWith(f, map.Guid, staticEntry->StaticColliderIndex, out callbackInfoIdx);
			if (isCollidingWithMap == false && 
			    ((callbacksPtr->Flags & CallbackFlags.OnStaticCollisionEnter) == CallbackFlags.OnStaticCollisionEnter))
			{
				callbacks.OnCollisionEnter2D(f, staticInfo);
				callbacksCalled = true;
			}
		}
		
		if ((callbacksPtr->Flags & CallbackFlags.OnStaticCollision) == CallbackFlags.OnStaticCollision)
		{
			callbacks.OnCollision2D(f, staticInfo);
			callbacksCalled = true;
		}
		
		if (manifold->Ignore == false && hasAMapCallback && 
		    (callbacksPtr->Flags & 
		     (CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit)) != 0)
		{
			if (isCollidingWithMap)
			{
				callbacksPtr->SetEntryIsActive(f, callbackInfoIdx, true);
			}
			else
			{
				Assert.Check(staticEntry->Collider->IsTrigger == false);
				callbacksPtr->AddCollision(f, map.Guid, staticEntry->StaticColliderIndex, false);
			}
		}
	}

	/// <summary>
	/// Rebuilds each bucket's solver list from its collision manifolds, with buckets claimed
	/// through the shared atomic counter. Ignored manifolds are left out. Once callbacks have run,
	/// pairs with an ignored entry, or with no dynamic body on either side, are also marked Ignore
	/// and left out.
	/// </summary>
	private static void Task_PostCallbacksUpdateManifolds(FrameThreadSafe frame, int start, int count, void* arg)
	{
		Scene2D* scene = (Scene2D*) arg;

		Bucket* buckets = scene->_buckets.GetBuffer();
		int     bucketCount   = scene->_mapPhysicsData.BucketCount;
		TaskDataPostCallbacksUpdateManifolds d =
			TaskDataPostCallbacksUpdateManifolds.Create(scene->_callbacksWereCalled, scene->_entries, buckets, 0, 0);

		while (true)
		{
			int bucketIdx = scene->_taskData.IndexerPostCallbacksUpdateManifolds.IncrementPost();
			if (bucketIdx >= bucketCount) break;

			Bucket* bucket = buckets + bucketIdx;
			
			CollisionManifold2D* mBuf = bucket->CollisionManifolds;
			int mBufCount = bucket->CollisionManifoldsBuffer.Count;
			// Capacity is raised to the bucket's full manifold count, which bounds how many adds
			// can happen, so AddUnchecked never runs past the buffer.
			bucket->SolverManifoldsBuffer.Reset();
			bucket->SolverManifoldsBuffer.EnsureCapacity(frame.Context.Allocator, mBufCount);
			
			for (int mIdx = 0; mIdx < mBufCount; mIdx++, mBuf++)
			{
				// Check for ignored manifold
				if (mBuf->Ignore)
				{
					continue;
				}
				
				// Check for ignored entries or collisions without a dynamic body
				if (scene->_callbacksWereCalled)
				{
					Entry2D* entryA = mBuf->GetEntryA(scene);
					Entry2D* entryB = mBuf->GetEntryB(scene);
					if ((entryA->Ignore || entryB->Ignore) ||
					    (entryA->HasDynamicBody == false && entryB->HasDynamicBody == false))
					{
						mBuf->Ignore = true;
						continue;
					}
				}
				
				// Append to solver manifolds buffer
				bucket->SolverManifoldsBuffer.AddUnchecked(mBuf);
			}
		}
	}
	
	/// <summary>
	/// Packs every bucket's solver manifold pointers into one array and gives each manifold a
	/// constraint data index. Both buffers must be empty on entry, which ResetScene ensures. When
	/// there are no manifolds it returns before allocating anything.
	/// </summary>
	private static void Task_CollisionSolverCacheManifolds(FrameThreadSafe frame, int start, int count, void* arg)
	{
		Scene2D* scene                 = (Scene2D*) arg;
		Bucket* buckets               = scene->_buckets.GetBuffer();
		Bucket* bucket                = buckets;
		int     bucketCount           = scene->_mapPhysicsData.BucketCount;
		
		Assert.Check(scene->_collisionSolverManifolds.Count == 0);
		Assert.Check(scene->_collisionSolverData.Count == 0);

		// Determine the total number of manifolds we can fit into the solver
		int totalManifolds = 0;
		for (int i = 0; i < bucketCount; ++i, bucket++)
			totalManifolds += bucket->SolverManifoldsBuffer.Count;

		if (totalManifolds == 0) return;

		scene->_collisionSolverManifolds.Reset();
		scene->_collisionSolverManifolds.EnsureCapacity(frame.Context.Allocator, totalManifolds);

		// Both solvers reserve three slots per manifold, the most a manifold can use below.
		int capacityMultiplier = 3;
		scene->_collisionSolverData.Reset();
		scene->_collisionSolverData.EnsureCapacity(frame.Context.Allocator, totalManifolds * capacityMultiplier);

		CollisionManifold2D** m = scene->_collisionSolverManifolds.GetBuffer();

		// Loop through buckets again, append data to constraints
		bucket = buckets;
		for(int bucketIdx = 0; bucketIdx < bucketCount; ++bucketIdx, bucket++)
		{
			if (bucket->SolverManifoldsBuffer.Count == 0) continue;

			// Append manifold to solver
			Photon.Deterministic.Native.Utils.Copy(m + scene->_collisionSolverManifolds.Count, bucket->SolverManifolds, bucket->SolverManifoldsBuffer.Count * sizeof(void*));
			scene->_collisionSolverManifolds.Count += bucket->SolverManifoldsBuffer.Count;
            
			// Each manifold takes one slot, plus one per contact when it has more than one. For
			// example, manifolds with 1, 2 and 2 contacts get indices 0, 1 and 4, and the count
			// ends at 7, within the 9 reserved.
			for (int manifoldIdx = 0; manifoldIdx < bucket->SolverManifoldsBuffer.Count; manifoldIdx++)
			{
				CollisionManifold2D* manifoldBufferCopy = bucket->SolverManifolds[manifoldIdx];
				Assert.Check(manifoldBufferCopy->Ignore == false);
				manifoldBufferCopy->ConstraintDataIndex = scene->_collisionSolverData.Count++;

				if (manifoldBufferCopy->ContactPointsCount <= 1) continue;

				scene->_collisionSolverData.Count += manifoldBufferCopy->ContactPointsCount;
			}
		}

		// Sanity
		Assert.Check(scene->_collisionSolverManifolds.Count == totalManifolds);
	}
	
	/// <summary>
	/// Clamps a raw inverse mass to [MinContactInverseMass, 2147483647]. A value below the
	/// setting's minimum is raised to it, and one above int.MaxValue is capped.
	/// </summary>
	private static void EnsurePerceivedMassInverseRawIsWithinRange(PhysicsSceneSettings* settings, Entry2D* entryA, Entry2D* entryB, ref long perceivedMassInverseRaw, bool isNormalMass)
	{
		long min = settings->MinContactInverseMass.RawValue;
		perceivedMassInverseRaw = Math.Clamp(perceivedMassInverseRaw, min, 2147483647L);
	}
		
	/// <summary>
	/// Clamps each raw coordinate to the 32-bit range and reports whether any clamping happened.
	/// For example, a raw X of 3000000000 becomes 2147483647 and the result is true.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool ClampPositionUsableSpace(FPVector2* pos)
	{
		bool isTruncated = false;
		if (pos->X.RawValue < -2147483648L)
		{
			pos->X.RawValue = -2147483648L;
			isTruncated     = true;
		}
		if (pos->X.RawValue > 2147483647L)
		{
			pos->X.RawValue = 2147483647L;
			isTruncated     = true;
		}

		if (pos->Y.RawValue < -2147483648L)
		{
			pos->Y.RawValue = -2147483648L;
			isTruncated     = true;
		}
		if (pos->Y.RawValue > 2147483647L)
		{
			pos->Y.RawValue = 2147483647L;
			isTruncated     = true;
		}

		return isTruncated;
        
	}
	
	private partial struct TaskManagementData
	{
		/// <summary>
		/// Tasks per solver iteration: three for the hybrid Jacobi Gauss-Seidel solver, one for
		/// legacy Gauss-Seidel. Allocate multiplies these by the iteration counts to size the
		/// indexer arrays.
		/// </summary>
		private const int CollisionSolverHjgsTasksCount = 3;
		private const int CollisionSolverGsTasksCount = 1;
		private const int JointsVelSolverIterationTasksCount = 1;
		private const int JointPosSolverIterationTasksCount = 3;
		
		
		/// <summary>
		/// Handles filled by RegisterCallbacks, one per managed task function. The handles below
		/// these hold native versions, picked through the getters.
		/// </summary>
		private TaskDelegateHandle _taskCreateEntries;
		private TaskDelegateHandle _taskCreateEntriesMapping;
		private TaskDelegateHandle _taskIntegrateForcesFirstHalf;
		private TaskDelegateHandle _taskBroadPhaseEntryPreStep;
		private TaskDelegateHandle _taskBroadPhaseQueryPreStep;
		private TaskDelegateHandle _taskBroadPhase;
		private TaskDelegateHandle _taskNarrowPhase;
		private TaskDelegateHandle _taskSortCcdManifolds;
		private TaskDelegateHandle _taskCcdCallbacks;
		private TaskDelegateHandle _taskCallbacks;
		private TaskDelegateHandle _taskCallbacksUpdateEntries;
		private TaskDelegateHandle _taskCallbacksUpdateManifolds;
		private TaskDelegateHandle _taskBuildIslands;
		private TaskDelegateHandle _taskBuildJointIslands;
		private TaskDelegateHandle _taskIntegrateFirstToi;
		private TaskDelegateHandle _taskVelocitySolverLegacyGS;
		private TaskDelegateHandle _taskCollisionSolverCacheManifolds;
		private TaskDelegateHandle _taskCollisionSolverInit;
		private TaskDelegateHandle _taskCollisionSolverCompute;
		private TaskDelegateHandle _taskJointsCacheEntries;
		private TaskDelegateHandle _taskJointVelocitySolverInit;
		private TaskDelegateHandle _taskJointVelocitySolverCompute;
		private TaskDelegateHandle _taskVelocitySolverAggregate;
		private TaskDelegateHandle _taskVelocitySolverApply;
		private TaskDelegateHandle _taskIntegrateVelocity;
		private TaskDelegateHandle _taskPenetrationCorrection;
		private TaskDelegateHandle _taskPosSolverCompute;
		private TaskDelegateHandle _taskPosSolverAggregate;
		private TaskDelegateHandle _taskPosSolverApply;
		
		private TaskDelegateHandle _taskSleepDetectionEntries;
		private TaskDelegateHandle _taskSleepDetectionIslands;
		private TaskDelegateHandle _taskQueryResolve;
		private TaskDelegateHandle _taskEmptyBarrier;
		
		private TaskDelegateHandle _taskIntegrateForcesFirstHalfNative;
		private TaskDelegateHandle _taskBroadPhaseEntryPreStepNative;
		private TaskDelegateHandle _taskBroadPhaseNative;
		private TaskDelegateHandle _taskNarrowPhaseNative;
		private TaskDelegateHandle _taskCallbacksUpdateManifoldsNative;
		private TaskDelegateHandle _taskBuildIslandsNative;
		private TaskDelegateHandle _taskVelocitySolverLegacyGSNative;
		private TaskDelegateHandle _taskCollisionSolverCacheManifoldsNative;
		private TaskDelegateHandle _taskCollisionSolverComputeNative;
		private TaskDelegateHandle _taskVelocitySolverAggregateNative;
		private TaskDelegateHandle _taskVelocitySolverApplyNative;
		private TaskDelegateHandle _taskCollisionSolverInitNative;
		private TaskDelegateHandle _taskPenetrationCorrectionNative;
		private TaskDelegateHandle _taskSleepDetectionEntriesNative;
		private TaskDelegateHandle _taskSleepDetectionIslandsNative;
		
		// indexers ------------------------------------------
		internal AtomicInt IndexerForcesFirstHalf;
		/// <summary>
		/// Shared atomic counters from which workers claim their next index, as with IncrementPost
		/// in the manifold update tasks. Reset sets each back to zero before a step.
		/// </summary>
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
		/// One counter per solver task per iteration, Allocate sizing both arrays and Reset zeroing
		/// them.
		/// </summary>
		private AtomicInt* _indexerVelocitySolverTasks;
		private int _indexerVelocitySolverTasksCapacity;
		private AtomicInt* _indexerPositionSolverTasks;
		private int _indexerPositionSolverTasksCapacity;

		/// <summary>
		/// These getters return the managed handle by default, and the native one only when
		/// shouldUseNative is true.
		/// </summary>
		private TaskDelegateHandle GetTaskIntegrateForcesFirstHalf(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskIntegrateForcesFirstHalfNative : _taskIntegrateForcesFirstHalf;
		}
		
		private TaskDelegateHandle GetTaskBroadPhaseEntryPreStep(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskBroadPhaseEntryPreStepNative : _taskBroadPhaseEntryPreStep;
		}
		
		private TaskDelegateHandle GetTaskBroadPhase(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskBroadPhaseNative : _taskBroadPhase;
		}
		
		private TaskDelegateHandle GetTaskNarrowPhase(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskNarrowPhaseNative : _taskNarrowPhase;
		}
		
		private TaskDelegateHandle GetTaskCallbacksUpdateManifolds(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskCallbacksUpdateManifoldsNative : _taskCallbacksUpdateManifolds;
		}
		
		private TaskDelegateHandle GetTaskBuildIslands(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskBuildIslandsNative : _taskBuildIslands;
		}
		
		private TaskDelegateHandle GetTaskVelocitySolverLegacyGS(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskVelocitySolverLegacyGSNative : _taskVelocitySolverLegacyGS;
		}
		
		private TaskDelegateHandle GetTaskCollisionSolverCacheManifolds(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskCollisionSolverCacheManifoldsNative : _taskCollisionSolverCacheManifolds;
		}
		
		private TaskDelegateHandle GetTaskCollisionSolverInit(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskCollisionSolverInitNative : _taskCollisionSolverInit;
		}
		
		private TaskDelegateHandle GetTaskCollisionSolverCompute(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskCollisionSolverComputeNative : _taskCollisionSolverCompute;
		}
		
		private TaskDelegateHandle GetTaskVelocitySolverAggregate(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskVelocitySolverAggregateNative : _taskVelocitySolverAggregate;
		}
		
		private TaskDelegateHandle GetTaskVelocitySolverApply(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskVelocitySolverApplyNative : _taskVelocitySolverApply;
		}
		
		private TaskDelegateHandle GetTaskPenetrationCorrection(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskPenetrationCorrectionNative : _taskPenetrationCorrection;
		}
		
		private TaskDelegateHandle GetTaskSleepDetection(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskSleepDetectionEntriesNative : _taskSleepDetectionEntries;
		}
		
		private TaskDelegateHandle GetTaskSleepDetectionIslands(bool shouldUseNative = false)
		{
			return shouldUseNative ? _taskSleepDetectionIslandsNative : _taskSleepDetectionIslands;
		}
		
		/// <summary>
		/// Disposes first so that allocating again does not keep the old arrays. The velocity
		/// counters number tasks per solver type times SolverIterations; hybrid with 4 iterations
		/// gives 3 * 4 = 12. The position counters use the hybrid count times
		/// PositionSolverIterations.
		/// </summary>
		internal void Allocate(Photon.Deterministic.Native.Allocator allocator, PhysicsCommon.Config config)
		{
			Dispose(allocator);
			
			_indexerVelocitySolverTasksCapacity = GetSolverTypeTaskCount(config.SolverType) * config.SolverIterations;
			_indexerVelocitySolverTasks         = (AtomicInt*) allocator.AllocAndClear(sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);

			_indexerPositionSolverTasksCapacity = CollisionSolverHjgsTasksCount * config.PositionSolverIterations;
			_indexerPositionSolverTasks = (AtomicInt*) allocator.AllocAndClear(sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
		}
		
		/// <summary>
		/// Frees both arrays, nulls them and zeroes their capacities, so calling it again does
		/// nothing.
		/// </summary>
		internal void Dispose(Photon.Deterministic.Native.Allocator allocator)
		{
			if (_indexerVelocitySolverTasks != null)
			{
				allocator.Free(_indexerVelocitySolverTasks);
				_indexerVelocitySolverTasks = null;
			}
			_indexerVelocitySolverTasksCapacity = 0;

			if (_indexerPositionSolverTasks != null)
			{
				allocator.Free(_indexerPositionSolverTasks);
				_indexerPositionSolverTasks = null;
			}
			_indexerPositionSolverTasksCapacity = 0;
		}
		
		/// <summary>
		/// Only the two solver types listed map to a task count; any other value throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private int GetSolverTypeTaskCount(PhysicsCommon.ConstraintsSolverType solverType)
		{
			switch (solverType)
			{
				case PhysicsCommon.ConstraintsSolverType.LegacyGaussSeidel:
					return CollisionSolverGsTasksCount;
				case PhysicsCommon.ConstraintsSolverType.HybridJacobiGaussSeidel:
					return CollisionSolverHjgsTasksCount;
				default:
					throw new ArgumentOutOfRangeException(nameof(solverType), solverType, null);
			}
		}
		
		/// <summary>
		/// Registers every task function under a name with the task context, storing the handle in
		/// the matching field. Both managed and native versions are registered.
		/// </summary>
		internal void RegisterCallbacks(TaskContext context)
		{
			context.RegisterDelegate(Task_CreateEntries, "Physics2D.CreateEntries", ref _taskCreateEntries);
			context.RegisterDelegate(Task_CreateEntriesMapping, "Physics2D.CreateEntriesMapping", ref _taskCreateEntriesMapping);

			context.RegisterDelegate(Task_IntegrateForcesFirstHalf, "Physics2D.IntegrateForces", ref _taskIntegrateForcesFirstHalf);
			context.RegisterDelegate(Task_BroadPhaseEntryPreStep, "Physics2D.EntryPreStep", ref _taskBroadPhaseEntryPreStep);
			context.RegisterDelegate(Task_BroadPhaseQueryPreStep, "Physics2D.QueryPreStep", ref _taskBroadPhaseQueryPreStep);
			context.RegisterDelegate(Task_BroadPhase, "Physics2D.BroadPhase", ref _taskBroadPhase);
			context.RegisterDelegate(Task_NarrowPhase, "Physics2D.NarrowPhase", ref _taskNarrowPhase);
			context.RegisterDelegate(Task_SortCcdManifolds, "Physics2D.SortCcdManifolds", ref _taskSortCcdManifolds);
			context.RegisterDelegate(Task_CcdCallbacks, "Physics2D.Callbacks.CCD", ref _taskCcdCallbacks);
			context.RegisterDelegate(Task_Callbacks, "Physics2D.Callbacks", ref _taskCallbacks);
			context.RegisterDelegate(Task_PostCallbacksUpdateEntries, "Physics2D.Callbacks.UpdateEntries", ref _taskCallbacksUpdateEntries);
			context.RegisterDelegate(Task_PostCallbacksUpdateManifolds, "Physics2D.Callbacks.UpdateManifolds", ref _taskCallbacksUpdateManifolds);
			context.RegisterDelegate(Task_JointsCacheEntries, "Physics2D.Joints.CacheEntries", ref _taskJointsCacheEntries);
			
			context.RegisterDelegate(Task_BuildIslands, "Physics2D.Islands.Manifolds", ref _taskBuildIslands);
			context.RegisterDelegate(Task_BuildJointIslands, "Physics2D.Islands.Joints", ref _taskBuildJointIslands);
			
			context.RegisterDelegate(Task_IntegrateFirstTOI, "Physics2D.CCD.IntegrateFirstTOI", ref _taskIntegrateFirstToi);
			
			context.RegisterDelegate(Task_VelocitySolverLegacyGS, "Physics2D.VelocitySolver.LGS", ref _taskVelocitySolverLegacyGS);
			context.RegisterDelegate(Task_CollisionSolverCacheManifolds, "Physics2D.CollisionSolver.CacheManifolds", ref _taskCollisionSolverCacheManifolds);
			context.RegisterDelegate(Task_CollisionSolverInit, "Physics2D.CollisionSolver.Init", ref _taskCollisionSolverInit);
			context.RegisterDelegate(Task_CollisionSolverCompute, "Physics2D.CollisionSolver.Compute", ref _taskCollisionSolverCompute);
			context.RegisterDelegate(Task_JointVelocitySolverInit, "Physics2D.JointsVelocity.Init", ref _taskJointVelocitySolverInit);
			context.RegisterDelegate(Task_JointVelocitySolverCompute, "Physics2D.JointsVelocity.Compute", ref _taskJointVelocitySolverCompute);
			context.RegisterDelegate(Task_VelocitySolverAggregate, "Physics2D.VelocitySolver.Aggregate", ref _taskVelocitySolverAggregate);
			context.RegisterDelegate(Task_VelocitySolverApply, "Physics2D.VelocitySolver.Apply", ref _taskVelocitySolverApply);
			
			context.RegisterDelegate(Task_PenetrationCorrection, "Physics2D.PenetrationCorrection", ref _taskPenetrationCorrection);
			context.RegisterDelegate(Task_IntegrateVelocity, "Physics2D.VelocityIntegration", ref _taskIntegrateVelocity);
			
			context.RegisterDelegate(Task_PositionSolverCompute, "Physics2D.PositionSolver.Compute", ref _taskPosSolverCompute);
			context.RegisterDelegate(Task_PositionSolverAggregate, "Physics2D.PositionSolver.Aggregate", ref _taskPosSolverAggregate);
			context.RegisterDelegate(Task_PositionSolverApply, "Physics2D.PositionSolver.Apply", ref _taskPosSolverApply);
			
			context.RegisterDelegate(Task_SleepDetectionEntries, "Physics2D.SleepDetection.Entries", ref _taskSleepDetectionEntries);
			context.RegisterDelegate(Task_SleepDetectionIslands, "Physics2D.SleepDetection.Islands", ref _taskSleepDetectionIslands);
			
			context.RegisterDelegate(Task_QueryResolve, "Physics2D.QueryResolve", ref _taskQueryResolve);
			
			context.RegisterDelegate(Task_EmptyBarrier, "Physics2D.Barrier", ref _taskEmptyBarrier);
			
			context.RegisterDelegate(Task_IntegrateForcesFirstHalfNative, "Physics2D.Native.IntegrateForces", ref _taskIntegrateForcesFirstHalfNative);
			context.RegisterDelegate(Task_BroadPhaseEntryPreStepNative, "Physics2D.Native.EntryPreStep", ref _taskBroadPhaseEntryPreStepNative);
			context.RegisterDelegate(Task_BroadPhaseNative, "Physics2D.Native.BroadPhase", ref _taskBroadPhaseNative);
			context.RegisterDelegate(Task_NarrowPhaseNative, "Physics2D.Native.NarrowPhase", ref _taskNarrowPhaseNative);
			context.RegisterDelegate(Scene2D.Task_PostCallbacksUpdateManifoldsNative, "Physics2D.Native.Callbacks.UpdateManifolds", ref _taskCallbacksUpdateManifoldsNative);
			context.RegisterDelegate(Task_BuildIslandsNative, "Physics2D.Native.Islands.Manifolds", ref _taskBuildIslandsNative);
			context.RegisterDelegate(Task_VelociySolverLegacyGSNative, "Physics2D.Native.VelocitySolver.LGS", ref _taskVelocitySolverLegacyGSNative);
			context.RegisterDelegate(Task_CollisionSolverCacheManifoldsNative, "Physics2D.Native.CollisionSolver.CacheManifolds", ref _taskCollisionSolverCacheManifoldsNative);
			context.RegisterDelegate(Task_CollisionSolverComputeNative, "Physics2D.Native.CollisionSolver.Compute", ref _taskCollisionSolverComputeNative);
			context.RegisterDelegate(Task_CollisionSolverInitNative, "Physics2D.Native.CollisionSolver.Init", ref _taskCollisionSolverInitNative);
			context.RegisterDelegate(Task_VelocitySolverAggregateNative, "Physics2D.Native.VelocitySolver.Aggregate", ref _taskVelocitySolverAggregateNative);
			context.RegisterDelegate(Task_VelocitySolverApplyNative, "Physics2D.Native.VelocitySolver.Apply", ref _taskVelocitySolverApplyNative);
			context.RegisterDelegate(Task_PenetrationCorrectionNative, "Physics2D.Native.PenetrationCorrection", ref _taskPenetrationCorrectionNative);
			context.RegisterDelegate(Task_SleepDetectionEntriesNative, "Physics2D.Native.SleepDetectionEntries", ref _taskSleepDetectionEntriesNative);
			context.RegisterDelegate(Task_SleepDetectionIslandsNative, "Physics2D.Native.SleepDetectionIslands", ref _taskSleepDetectionIslandsNative);
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal void Reset()
		{
			// Exchange(0) sets each counter back to zero atomically. The indexer arrays are zeroed
			// in place over their full capacity.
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
			Photon.Deterministic.Native.Utils.Clear(_indexerVelocitySolverTasks, sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
			Photon.Deterministic.Native.Utils.Clear(_indexerPositionSolverTasks, sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
		}
		
		/// <summary>
		/// Grows the velocity solver counters to the next power of two at or above capacity. The
		/// old array is freed and a zeroed one allocated, so current counts are lost.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsureVelocitySolverIndexerCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity)
		{
			bool canFit = _indexerVelocitySolverTasksCapacity >= capacity;
			if (canFit) return;

			if (_indexerVelocitySolverTasks != null)
			{
				allocator.Free(_indexerVelocitySolverTasks);
				_indexerVelocitySolverTasksCapacity = 0;
			}

			_indexerVelocitySolverTasksCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(capacity);
			_indexerVelocitySolverTasks = (AtomicInt*) allocator.AllocAndClear(sizeof(AtomicInt) * _indexerVelocitySolverTasksCapacity);
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsurePositionSolverIndexerCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity)
		{
			bool canFit = _indexerPositionSolverTasksCapacity >= capacity;
			if (canFit) return;

			if (_indexerPositionSolverTasks != null)
			{
				allocator.Free(_indexerPositionSolverTasks);
				_indexerPositionSolverTasksCapacity = 0;
			}

			_indexerPositionSolverTasksCapacity = PhysicsCommon.Utils.GetNextPowerOfTwo(capacity);
			_indexerPositionSolverTasks = (AtomicInt*) allocator.AllocAndClear(
				sizeof(AtomicInt) * _indexerPositionSolverTasksCapacity);
		}
		
		/// <summary>
		/// Has no body, so scheduling it adds a step that does no work.
		/// </summary>
		private static void Task_EmptyBarrier(FrameThreadSafe frame, int start, int count, void* arg)
		{
		}
	}
	
	/// <summary>
	/// Running velocity change for one body, built up through raw fixed-point adds with no overflow
	/// checks.
	/// </summary>
	private struct AccumulatedImpulse
	{
		public FPVector2 Velocity;
		public FP AngularVelocity;
		
		/// <summary>
		/// Linear adds both velocity components and Angular adds only the angular one, while All
		/// adds both.
		/// </summary>
		public void Add(AccumulatedImpulse impulse, AccumulatedImpulseType addImpulseType)
		{
			if (addImpulseType == AccumulatedImpulseType.Linear || addImpulseType == AccumulatedImpulseType.All)
			{
				Velocity.X.RawValue += impulse.Velocity.X.RawValue;
				Velocity.Y.RawValue += impulse.Velocity.Y.RawValue;
			}
			
			if (addImpulseType == AccumulatedImpulseType.Angular || addImpulseType == AccumulatedImpulseType.All)
				AngularVelocity.RawValue += impulse.AngularVelocity.RawValue;
		}
		/// <summary>
		/// Adds im times the inverse mass to the linear velocity, using raw multiplies rounded by
		/// +32768 then &gt;&gt;16. When rotation is used and not frozen, the angular impulse is the
		/// 2D cross product cv.X*im.Y - cv.Y*im.X, scaled by InertiaInverse. For example, cv = (0,
		/// 2) and im = (1, 0) give -2.
		/// </summary>
		public void Integrate(PhysicsBody2D* body, ref FPVector2 im, ref FPVector2 cv, bool useRotation)
		{
			Velocity.X.RawValue += (im.X.RawValue * body->_massInverseRawInt + 32768) >> 16;
			Velocity.Y.RawValue += (im.Y.RawValue * body->_massInverseRawInt + 32768) >> 16;
			if (useRotation && (body->Config & PhysicsBody2D.ConfigFlags.FreezeRotation) == 0)
			{
				FP angularImpulse;
				angularImpulse.RawValue = ((cv.X.RawValue * im.Y.RawValue + 32768) >> 16) - ((cv.Y.RawValue * im.X.RawValue + 32768) >> 16);
				
				AngularVelocity.RawValue += (body->InertiaInverse.RawValue * angularImpulse.RawValue + 32768) >> 16;
			}
		}
	}
	
	/// <summary>
	/// Accumulated impulses for the two bodies of a pair, added side by side with the same type.
	/// </summary>
	private struct AccumulatedImpulseCollection
	{
		public AccumulatedImpulse A;
		public AccumulatedImpulse B;
		
		public void Add(AccumulatedImpulseCollection impulses, AccumulatedImpulseType addImpulseType)
		{
			A.Add(impulses.A, addImpulseType);
			B.Add(impulses.B, addImpulseType);
		}
	}
	
	/// <summary>
	/// Chooses which parts AccumulatedImpulse.Add combines.
	/// </summary>
	private enum AccumulatedImpulseType
	{
		Linear,
		Angular,
		All
	}
}
}
