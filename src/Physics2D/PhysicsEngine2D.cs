namespace Quantum.Physics2D {
  using Core;
  using Photon.Deterministic;
  using System;
  using System.Runtime.CompilerServices;
  using static Quantum.PhysicsCommon;
  using Task = Quantum.Task;
  /// <summary>
  /// The internal physics module for 2D physics.
  /// </summary>
  public unsafe partial class PhysicsEngine2D {
    internal Scene2D* _scene;
    FrameContext _context;
    internal ICollisionCallbacks2D _callbacks;

    #region Engine Callbacks

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void SetCallbacks(FrameBase frame, EntityRef entity, CallbackFlags flags) {
      // The component is added only when there are flags to store. Setting None on an entity
      // without the component is a no-op and does not create it.
      if (frame.Has<PhysicsCallbacks2D>(entity) == false) {
        if (flags == CallbackFlags.None) {
          return;
        }
        frame.Set(entity, default(PhysicsCallbacks2D));
      }

      // Setting None removes the component entirely, rather than storing zero flags.
      if (flags == CallbackFlags.None) {
        frame.Remove<PhysicsCallbacks2D>(entity);
      } else {
        var callbacks = frame.GetPointer<PhysicsCallbacks2D>(entity);
        // The stored list count is reset only when the flags actually change. Setting the same
        // flags again keeps the existing count.
        if (callbacks->Flags != flags) {
          callbacks->Flags = flags;
          callbacks->ListCount = 0;
        }
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    CallbackFlags GetCallbacks(FrameBase frame, EntityRef entity) {
      // Entities without the component report no flags (0).
      return frame.Unsafe.TryGetPointer<PhysicsCallbacks2D>(entity, out var callbacks) ? callbacks->Flags : 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ResetCallbacks(FrameBase frame, EntityRef entity) {
      // Only the count is cleared, and the flags are kept. Entities without the component are
      // ignored.
      if (frame.Unsafe.TryGetPointer<PhysicsCallbacks2D>(entity, out var callbacks)) {
        callbacks->ListCount = 0;
      }
    }

    #endregion

    #region Engine Internal API

    /// <summary>
    /// Set Quantum 2D physics scene based on given map data reference.
    /// </summary>
    /// <param name="frame">Game state</param>
    /// <param name="mapRef">Map asset reference</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void Init(FrameBase frame, AssetRef<Map> mapRef) {
      _scene->InitScene(frame, mapRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ResetScene(FrameBase frame) {
      _scene->ResetScene(frame);
    }

    /// <summary>
    /// Execute a physics update.
    /// </summary>
    /// <param name="frame">Game state</param>
    /// <param name="callbacks">Callback receiver instance for collision callbacks</param>
    /// <param name="dt">Delta time to simulate</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Task.TaskHandle Update(FrameBase frame, ICollisionCallbacks2D callbacks, FP dt, Task.TaskHandle taskHandle) {
      // The callbacks receiver is stored on the engine before the scene update runs.
      _callbacks = callbacks;
      return _scene->Update(frame, dt, taskHandle);
    }

    /// <summary>
    /// Reloads the physics part of the map asset related with current map asset reference.
    /// </summary>
    /// <param name="f">Game state</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ResetMap(FrameBase f) {
      _scene->ResetCurrentMap(f);
    }

    /// <summary>
    /// Get the current map.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Map Map(FrameThreadSafe frame) {
      return frame.FindAsset<Map>(_scene->CurrentMap.Id);
    }

    /// <summary>
    /// Allocates a persistent collection for collecting hits of multiple queries.
    /// </summary>
    /// <param name="defaultCapacity">Default capacity of the lists.</param>
    /// <returns>Returns pointer to a <c>HitCollection</c>.</returns>
    /// <see cref="FreePersistentHitCollection(HitCollection*)"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection* AllocatePersistentHitCollection(int defaultCapacity = 64) {
      // The collection header is allocated from the context allocator and cleared before being
      // initialised in Persistent mode. The caller owns the returned pointer and releases it with
      // FreePersistentHitCollection.
      var resultsHash = (HitCollection*)_context.Allocator.AllocAndClear(sizeof(HitCollection));
      *resultsHash = new HitCollection(defaultCapacity, HitCollection.Modes.Persistent, _context);
      return resultsHash;
    }

    /// <summary>
    /// Checks if query ref is valid or not, it could be invalid if <see cref="Scene2D.HitCollections"/> is
    /// cleared after (<see cref="Preserve.NativeData"/>).
    /// </summary>
    /// <param name="frame">Game state</param>
    /// <param name="queryRef">Query ref</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    bool IsValidQueryRef(FrameThreadSafe frame, in PhysicsQueryRef queryRef) {
      // A ref is valid only if its index lies in [0, HitCollectionsCount) and its version matches
      // the current query version for the frame. A ref kept from an earlier version fails even
      // when its index is still in range.
      return queryRef.Index >= 0 && queryRef.Index < _scene->HitCollectionsCount && queryRef.Version == Scene2D.GetPhysicsQueryVersion(frame);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection GetQueryHits(FrameThreadSafe frame, in PhysicsQueryRef queryRef) {
      // An invalid ref is reported with both the valid index range and the current version, so a
      // stale version and an out-of-range index can be told apart.
      if (IsValidQueryRef(frame, queryRef) == false) { 
        throw new IndexOutOfRangeException($"{queryRef} is invalid. Valid index range is [0, {_scene->HitCollectionsCount}) and Version is {Scene2D.GetPhysicsQueryVersion(frame)}.");
      }

      return _scene->HitCollections[queryRef.Index];
    }

    /// <summary>
    /// This is the non-throwing form of GetQueryHits. On an invalid ref it returns false and sets
    /// queryHits to default.
    /// </summary>
    bool TryGetQueryHits(FrameThreadSafe frame, in PhysicsQueryRef queryRef, out HitCollection queryHits) {
      if (IsValidQueryRef(frame, queryRef)) {
        queryHits = _scene->HitCollections[queryRef.Index];
        return true;
      } else {
        queryHits = default;
        return false;
      }
    }

    /// <summary>
    /// Tries to retrieve all hit collections and the count. <br />
    /// Returns false if the persistent array has been cleared this frame (<see cref="Preserve.NativeData"/>) or it 
    /// wasn't allocated yet (e.g. no <see cref="QueryParameters2D"/> ran in this frame).
    /// </summary>
    /// <param name="queriesHits">Results.</param>
    /// <param name="queriesCount">Count of <see cref="QueryParameters2D"/> objects accumulated this frame.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    bool GetAllQueriesHits(out HitCollection* queriesHits, out int queriesCount) {
      // A count of zero means no batched queries have been accumulated yet. In that case the
      // pointer is returned as default and must not be read.
      if (_scene->HitCollectionsCount > 0) {
        queriesHits = _scene->HitCollections;
        queriesCount = _scene->HitCollectionsCount;
        return true;
      } else {
        queriesHits = default;
        queriesCount = default;
        return false;
      }
    }

    private bool UseNative(FrameThreadSafe frame) {
      return _scene->CachedSettings.UseNativeTasks(frame.Context.PlatformInfo);
    }

    #endregion

    #region Queries

    #region Linecast

    internal PhysicsEngine2D(FrameContext context) {
      // This asserts that a QueryManifold pointer fits in 8 bytes.
      Assert.Check(sizeof(QueryManifold*) <= 8);

      _context = context;
      // The scene is allocated from the context allocator here and released only in Dispose.
      _scene = Scene2D.Allocate(context);
    }

    internal void Dispose() {
      // Dispose frees the scene once and then clears the pointer, so a second call does nothing.
      if (_scene != default) {
        Scene2D.Free(_scene, _context.Allocator);
        _scene = default;
      }
    }

    internal void OnFrameSimulationBegin(FrameBase f) {
      // The scene is reset at the start of every frame simulation.
      _scene->ResetScene(f);
    }

    internal void OnFrameSimulationEnd() {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    PhysicsQueryRef AddLinecastQuery(FrameBase frame, FPVector2* start, FPVector2* end, bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      return _scene->AddBroadphaseLinecast(frame, start, end, firstHitOnly, layerMask, options, vPos, vHeight);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection Linecast(FrameThreadSafe frame, FPVector2* start, FPVector2* end, bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      // The temporary collection is sized from the physics config default capacity and returned by
      // value to the caller.
      var queryHits = new HitCollection(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Temp, _context);
      Scene2D.Linecast(frame, _scene, &queryHits, start, end, firstHitOnly, layerMask, options, vPos, vHeight);
      return queryHits;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void Linecast(FrameThreadSafe frame, HitCollection* collection, FPVector2* start, FPVector2* end, bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      Scene2D.Linecast(frame, _scene, collection, start, end, firstHitOnly, layerMask, options, vPos, vHeight);
    }
    #endregion

    #region ShapeCast

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    PhysicsQueryRef AddShapeCastQuery(FrameBase frame, FPVector2* start, FP rot, Shape2D* shape, FPVector2* translation, bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      return _scene->AddBroadphaseShapeCast(frame, start, rot, shape, translation, firstHitOnly, layerMask, options, vPos, vHeight);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection ShapeCast(FrameThreadSafe frame, FPVector2* start, FP rotation, Shape2D* shape, FPVector2* translation, bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      // A new Temp collection is created for each call, as with Linecast.
      HitCollection queryHits = new HitCollection(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Temp, _context);
      Scene2D.ShapeCast(frame, _scene, &queryHits, start, rotation, shape, translation, firstHitOnly, layerMask, options, vPos, vHeight);
      return queryHits;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ShapeCast(FrameThreadSafe frame, HitCollection* collection, FPVector2* start, FP rotation, Shape2D* shape, FPVector2* translation, bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      Scene2D.ShapeCast(frame, _scene, collection, start, rotation, shape, translation, firstHitOnly, layerMask, options, vPos, vHeight);
    }
    #endregion

    #region Overlap Shape

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    PhysicsQueryRef AddOverlapShapeQuery(FrameBase frame, FPVector2* pos, FP rot, Shape2D* shape, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      return _scene->AddBroadphaseShapeOverlap(frame, pos, rot, shape, layerMask, options, vPos, vHeight);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    HitCollection OverlapShape(FrameThreadSafe frame, FPVector2* pos, FP rot, Shape2D* shape, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      // A new Temp collection is created for each call, sized from the physics config.
      var queryHits = new HitCollection(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Temp, _context);
      Scene2D.OverlapShape(frame, _scene, &queryHits, pos, rot, shape, layerMask, options, vPos, vHeight);
      return queryHits;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void OverlapShape(FrameThreadSafe frame, HitCollection* collection, FPVector2* pos, FP rot, Shape2D* shape, int layerMask, QueryOptions options, FP vPos, FP vHeight) {
      Scene2D.OverlapShape(frame, _scene, collection, pos, rot, shape, layerMask, options, vPos, vHeight);
    }

    #endregion

    #region Static Colliders

    void SetStaticColliderEnabled(FrameBase frame, int staticColliderIndex, bool enabled) {
      var trackedMap = frame.Map;
      // When the frame's map is not the map whose static collider state is being tracked, the call
      // returns without doing anything.
      if (trackedMap != frame._physicsStateInternal2D->MapStaticCollidersState.TrackedMap) {
        return;
      }

      // Only colliders whose MutableMode is not Immutable can be toggled. The index is used
      // directly to access StaticColliders2D, so it must be in range for the tracked map.
      if (trackedMap.StaticColliders2D[staticColliderIndex].StaticData.MutableMode == PhysicsCommon.StaticColliderMutableMode.Immutable) {
        throw new InvalidOperationException($"Can't enable or disable static collider at index {staticColliderIndex} as it's marked as Immutable.");
      }
      frame._physicsStateInternal2D->MapStaticCollidersState.SetStaticColliderEnabled(frame.Heap, staticColliderIndex, enabled);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    bool IsStaticColliderEnabled(FrameBase frame, int staticColliderIndex) {
      return frame._physicsStateInternal2D->MapStaticCollidersState.IsStaticColliderEnabled(frame.Heap, staticColliderIndex);
    }

    #endregion

    #region Internal Types

    /// <summary>
    /// Each internal physics type is registered with a fixed number, and the flag enums are
    /// asserted to have int as their underlying type.
    /// </summary>
    internal static void RegisterInternalTypes(TypeRegistry typeRegistry) {
      Utils.AssertEnumUnderlyingType(typeof(CollisionManifold2D.Flags), typeof(int));
      Utils.AssertEnumUnderlyingType(typeof(ManifoldData2D.Flags), typeof(int));
      Utils.AssertEnumUnderlyingType(typeof(PhysicsCollider2D.Flags), typeof(int));

      Assert.Always(true, 64);
      Assert.Always(true, 0, 0);

      typeRegistry.Register(typeof(PhysicsJoints2D), 8);
      typeRegistry.Register(typeof(PhysicsCallbacks2D), 16);

      typeRegistry.Register(typeof(FPVector2RawInt), 8);

      typeRegistry.Register(typeof(NarrowData2D), 32);
      typeRegistry.Register(typeof(ManifoldData2D), 24);
      typeRegistry.Register(typeof(CollisionManifold2D), 120);

      typeRegistry.Register(typeof(Gjk2D.SimplexVertex2D), 48);
      typeRegistry.Register(typeof(Gjk2D.SimplexData2D), 168);

      typeRegistry.Register(typeof(Query2D), 168);
      typeRegistry.Register(typeof(QueryParameters2D), 120);
      typeRegistry.Register(typeof(QueryParameters2D.ShapeOverlapParameters2D), 104);
      typeRegistry.Register(typeof(QueryParameters2D.ShapeCastParameters2D), 120);
      typeRegistry.Register(typeof(QueryParameters2D.LinecastParameters2D), 32);
      typeRegistry.Register(typeof(Hit), 72);
      
      typeRegistry.Register(typeof(EntrySolverImpulses), 32);
      typeRegistry.Register(typeof(ConstraintData), 288);
      typeRegistry.Register(typeof(CollisionConstraintData), 56);
      typeRegistry.Register(typeof(JointConstraint), 128);
      typeRegistry.Register(typeof(DistanceJointConstraint), 168);
      typeRegistry.Register(typeof(SpringJointConstraint), 176);
      typeRegistry.Register(typeof(HingeJointConstraint), 208);

      typeRegistry.Register(typeof(Island2D), 72);

      typeRegistry.Register(typeof(Bucket), 208);
      typeRegistry.Register(typeof(IntAABB), 16);
      typeRegistry.Register(typeof(Entry2D.PolygonData), 24);
      typeRegistry.Register(typeof(Entry2D), 240);
      typeRegistry.Register(typeof(Tls), 1096);
      typeRegistry.Register(typeof(Gjk2D.SimplexDataPointers2D), 48);

    }

    #endregion

    #endregion

    ///<summary>
    /// Quantum engine API class <see cref="Quantum.Physics2D.PhysicsEngine2D">PhysicsEngine2D</see> for performing various physics queries.
    /// </summary>
    /// <remarks>
    /// Note that API is frame, simulation and thread dependent object. 
    /// You must never use the same Api object to attempt access other than intended.
    /// Cache and use Api per frame resource.
    /// </remarks>
    public class Api {
      ThreadSafeApi _mainThread;
      internal ThreadSafeApi[] ThreadSafe;

      ///<summary>
      /// Set callback flags for given entity.
      /// If no callback flags set, Physics Engine will not call your callback receiver implementation.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetCallbacks(EntityRef entity, CallbackFlags flags) {
        _mainThread.PhysicsEngine2D.SetCallbacks(_mainThread.Frame, entity, flags);
      }

      ///<summary>
      /// Get callback flags for given entity.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public CallbackFlags GetCallbacks(EntityRef entity) {
        return _mainThread.PhysicsEngine2D.GetCallbacks(_mainThread.Frame, entity);
      }

      ///<summary>
      /// Reset collision callbacks for the specified entity. (highly likely only useful as internal API call)
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetCallbacks(EntityRef entity) {
        _mainThread.PhysicsEngine2D.ResetCallbacks(_mainThread.Frame, entity);
      }

      /// <summary>
      /// One ThreadSafeApi is created for each thread, each with its own FrameThreadSafe index and
      /// all sharing the same engine. threadCount must be at least 1, because entry 0 becomes the
      /// main-thread accessor.
      /// </summary>
      public Api(FrameBase frame, int threadCount) {
        var physicsEngine = frame.Context.Physics2D;
        ThreadSafe = new ThreadSafeApi[threadCount];
        for (int i = 0; i < threadCount; i++) {
          ThreadSafe[i] = new ThreadSafeApi() {
            Frame = new FrameThreadSafe(frame, i),
            PhysicsEngine2D = physicsEngine,
          };
        }
        // Every main-thread Api call goes through ThreadSafe[0].
        _mainThread = ThreadSafe[0];
      }

      /// <summary>
      /// Set Quantum 2D physics scene based on current map.
      /// Quantum automatically sets physics scene based on current map when frame created.
      /// Resets Quantum 2D physics scene every time it's called.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Init() {
        // The null-conditional operator makes Init a no-op when the context has no 2D physics
        // engine.
        _mainThread.PhysicsEngine2D?.Init(_mainThread.Frame, _mainThread.Frame.Map);
      }
      /// <summary>
      /// Set Quantum 2D physics scene based on given map data reference.
      /// </summary>
      /// <param name="mapRef">Reference to a map asset that should be used to setup new physics scene.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Init(AssetRef<Map> mapRef) {
        _mainThread.PhysicsEngine2D?.Init(_mainThread.Frame, mapRef);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetScene() {
        _mainThread.PhysicsEngine2D.ResetScene(_mainThread.Frame);
      }

      /// <summary>
      /// Execute a physics update.
      /// </summary>
      /// <param name="callbacks">Callback receiver instance for collision callbacks.</param>
      /// <param name="dt">Delta time to simulate.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Task.TaskHandle Update(ICollisionCallbacks2D callbacks, FP dt, Task.TaskHandle taskHandle) {
        return _mainThread.PhysicsEngine2D.Update(_mainThread.Frame, callbacks, dt, taskHandle);
      }

      /// <summary>
      /// Reloads the physics part of the map asset related with current map asset reference.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetMap() {
        _mainThread.PhysicsEngine2D.ResetMap(_mainThread.Frame);
      }

      /// <summary>
      /// Get the current map.
      /// </summary>
      public Map Map {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _mainThread.Map;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry2D* GetDynamicEntry(EntityRef entity) {
        return _mainThread.PhysicsEngine2D._scene->GetDynamicEntry(entity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal bool TryGetDynamicEntry(EntityRef entity, out Entry2D* entry) {
        return _mainThread.PhysicsEngine2D._scene->TryGetDynamicEntry(entity, out entry);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry2D* GetDynamicCompoundEntry(EntityRef entity, int offsetInCompound) {
        return _mainThread.PhysicsEngine2D._scene->GetDynamicCompoundEntry(entity, offsetInCompound);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal bool TryGetDynamicCompoundEntry(EntityRef entity, int offsetInCompound, out Entry2D* entry) {
        return _mainThread.PhysicsEngine2D._scene->TryGetDynamicCompoundEntry(entity, offsetInCompound, out entry);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry2D* GetStaticEntry(AssetGuid map, int staticColliderIdx) {
        return _mainThread.PhysicsEngine2D._scene->GetStaticEntry(map, staticColliderIdx);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal bool TryGetStaticEntry(AssetGuid map, int staticColliderIdx, out Entry2D* entry) {
        return _mainThread.PhysicsEngine2D._scene->TryGetStaticEntry(map, staticColliderIdx, out entry);
      }

      #region Queries Collections

      /// <summary>
      /// Allocates a persistent collection for collecting hits of multiple queries.
      /// </summary>
      /// <param name="defaultCapacity">Default capacity of the lists.</param>
      /// <returns>Returns pointer to a <c>HitCollection</c>.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection* AllocatePersistentHitCollection(int defaultCapacity = 64) {
        return _mainThread.AllocatePersistentHitCollection(defaultCapacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void FreePersistentHitCollection(HitCollection* collection) {
        _mainThread.FreePersistentHitCollection(collection);
      }

      /// <summary>
      /// Checks if query ref is valid or not, it could be invalid if <see cref="PhysicsEngine2D.Scene2D.HitCollections"/> is
      /// cleared after (<see cref="Preserve.NativeData"/>).
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool IsValidQueryRef(in PhysicsQueryRef queryRef) {
        return _mainThread.IsValidQueryRef(queryRef);
      }

      /// <summary>
      /// Returns by value the <see cref="HitCollection"/> from the cache (persistents array per frame).
      /// </summary>
      /// <param name="index">Index of the persistent array.</param>
      /// <returns>By value copy of the <see cref="HitCollection"/> struct instance.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [Obsolete("Use 'GetQueryHits(in PhysicsQueryRef)' overload instead.")]
      public HitCollection GetQueryHits(int index) {
        return _mainThread.GetQueryHits(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection GetQueryHits(in PhysicsQueryRef queryRef) {
        return _mainThread.GetQueryHits(queryRef);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [Obsolete("Use 'TryGetQueryHits(in PhysicsQueryRef, out HitCollection)' overload instead.")]
      public bool TryGetQueryHits(int index, out HitCollection queryHits) {
        return _mainThread.TryGetQueryHits(index, out queryHits);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection queryHits) {
        return _mainThread.TryGetQueryHits(queryRef, out queryHits);
      }

      /// <summary>
      /// Tries to retrieve all hit collections and the count. <br />
      /// Returns false if the persistent array has been cleared this frame (<see cref="Preserve.NativeData"/>) or it 
      /// wasn't allocated yet (e.g. no <see cref="PhysicsEngine2D.QueryParameters2D"/> ran in this frame).
      /// </summary>
      /// <param name="queriesHits">Results.</param>
      /// <param name="queriesCount">Count of <see cref="PhysicsEngine2D.QueryParameters2D"/> objects accumulated this frame.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool GetAllQueriesHits(out HitCollection* queriesHits, out int queriesCount) {
        return _mainThread.GetAllQueriesHits(out queriesHits, out queriesCount);
      }

      #endregion

      #region Utilities

      /// <summary>
      /// Calculate detailed overlap information including collision normals and collision points.
      /// </summary>
      /// <returns>True if shapes overlap.</returns>
      public bool CheckOverlap(HitCollection* hits, Shape2D* shape, Transform2D* transform, Hit* hit) {
        return _mainThread.PhysicsEngine2D.CheckOverlap(_mainThread.Frame, hits, shape, transform, hit);
      }

      public HitCollection CheckOverlap(Shape2D* shape, Transform2D* transform, Hit* hit) {
        return _mainThread.CheckOverlap(shape, transform, hit);
      }

      public bool CheckOverlap(Shape2D.BoxShape boxShapeA, Transform2D* transformA, Shape2D.BoxShape boxShapeB, Transform2D* transformB, out CollisionResultInfo2D result) {
        // Whether native tasks are used is decided by the cached scene settings for the current
        // platform, and that choice is passed on to the collision check.
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShapeA, boxShapeB, transformA, transformB, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CircleShape circleShapeA, FPVector2 circlePositionA, Shape2D.CircleShape circleShapeB, FPVector2 circlePositionB, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(circleShapeA, circleShapeB, circlePositionA, circlePositionB, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.BoxShape boxShape, Transform2D* boxTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(circleShape, boxShape, circlePosition, boxTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.BoxShape boxShape, Transform2D* boxTransform, Shape2D.CircleShape circleShape, FPVector2 circlePosition, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShape, circleShape, boxTransform, circlePosition, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.BoxShape boxShape, Transform2D* boxTransform, Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShape, edgeShape, boxTransform, edgeTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.BoxShape boxShape, Transform2D* boxTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(edgeShape, boxShape, edgeTransform, boxTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, Shape2D.BoxShape boxShape, Transform2D* boxTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShape, boxShape, capsuleTransform, boxTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.BoxShape boxShape, Transform2D* boxTransform, Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(boxShape, capsuleShape, boxTransform, capsuleTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CapsuleShape capsuleShapeA, Transform2D* capsuleTransformA, Shape2D.CapsuleShape capsuleShapeB, Transform2D* capsuleTransformB, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShapeA, capsuleShapeB, capsuleTransformA, capsuleTransformB, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, Shape2D.CircleShape circleShape, FPVector2 circlePosition, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShape, circleShape, capsuleTransform, circlePosition, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(circleShape, capsuleShape, circlePosition, capsuleTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(capsuleShape, edgeShape, capsuleTransform, edgeTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(edgeShape, capsuleShape, edgeTransform, capsuleTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(circleShape, edgeShape, circlePosition, edgeTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.CircleShape circleShape, FPVector2 circlePosition, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(edgeShape, circleShape, edgeTransform, circlePosition, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.EdgeShape edgeShapeA, Transform2D* edgeTransformA, Shape2D.EdgeShape edgeShapeB, Transform2D* edgeTransformB, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        return CollisionChecks.Check(edgeShapeA, edgeShapeB, edgeTransformA, edgeTransformB, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        // The polygon asset is looked up by its reference on every call, before the check runs.
        var polygonCollider = _mainThread.Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
        return CollisionChecks.Check(capsuleShape, ref polygonCollider, capsuleTransform, polygonTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        var polygonCollider = _mainThread.Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
        return CollisionChecks.Check(circleShape, ref polygonCollider, circlePosition, polygonTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.BoxShape boxShape, Transform2D* boxTransform, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        var polygonCollider = _mainThread.Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
        return CollisionChecks.Check(_mainThread.Frame, boxShape, ref polygonCollider, boxTransform, polygonTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        var polygonCollider = _mainThread.Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
        return CollisionChecks.Check(edgeShape, ref polygonCollider, edgeTransform, polygonTransform, out result, runNative);
      }

      public bool CheckOverlap(Shape2D.PolygonShape polygonAssetA, Transform2D* transformA, Shape2D.PolygonShape polygonAssetB, Transform2D* transformB, out CollisionResultInfo2D result) {
        var runNative = _mainThread.PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(_mainThread.Frame.Context.PlatformInfo);
        // Both polygon assets are looked up from the frame before they are compared.
        var polygonCollider1 = _mainThread.Frame.FindAsset<PolygonCollider>(polygonAssetA.AssetRef);
        var polygonCollider2 = _mainThread.Frame.FindAsset<PolygonCollider>(polygonAssetB.AssetRef);
        return CollisionChecks.Check(ref polygonCollider1, ref polygonCollider2, transformA, transformB, out result, runNative);
      }

      #endregion

      #region Raycast
      /// <summary>Raycasts against scene and returns if the ray hit anything or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddRaycastQuery(FPVector2 origin, FPVector2 direction, FP distance, bool firstHitOnly = false, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        // The raycast is turned into a linecast by computing the end point in place. The product
        // of two raw fixed-point values carries twice the fraction bits, so adding 32768 (half of
        // 1 << 16) and shifting right by 16 rounds it back to one fixed-point value to the nearest
        // step. For example, a direction X of 1.0 (raw 65536) and a distance of 5.0 (raw 327680)
        // give 21474836480; adding 32768 and shifting gives 327680, so the end X is origin X plus
        // 5.0. The direction parameter is a by-value copy, so overwriting it does not affect the
        // caller.
        direction.X.RawValue = origin.X.RawValue + ((direction.X.RawValue * distance.RawValue + 32768L) >> 16);
        // The Y component uses the same rounding. The multiplication is done in 64-bit, so its
        // result can exceed the int range, but the sum after the shift must fit back into a raw FP
        // value.
        direction.Y.RawValue = origin.Y.RawValue + ((direction.Y.RawValue * distance.RawValue + 32768L) >> 16);
        return _mainThread.PhysicsEngine2D.AddLinecastQuery(_mainThread.Frame, &origin, &direction, firstHitOnly, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Raycasts against scene and returns if the ray hit anything or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddLinecastQuery(FPVector2 start, FPVector2 end, bool firstHitOnly = false, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.PhysicsEngine2D.AddLinecastQuery(_mainThread.Frame, &start, &end, firstHitOnly, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Raycasts against scene and returns closest hit if the ray hit anything or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit? Raycast(FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.Raycast(origin, direction, distance, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Raycasts against scene and returns closest hit if the ray hit anything or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Raycast(HitCollection* collection, FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        _mainThread.Raycast(collection, origin, direction, distance, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Linecasts against scene and returns closest hit if there was a hit or not.</summary>
      /// <param name="start">The start position of the linecast.</param>
      /// <param name="end">The end position of the linecast.</param>
      /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
      /// <returns>Returns closest Hit if hits anything else null.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit? Linecast(FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.Linecast(start, end, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Linecasts against scene and returns closest hit if there was a hit or not.</summary>
      /// <param name="start">The start position of the linecast.</param>
      /// <param name="end">The end position of the linecast.</param>
      /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Linecast(HitCollection* collection, FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        _mainThread.Linecast(collection, start, end, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>RaycastAll casts against scene and returns all hits if the ray hit anything or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection RaycastAll(FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.RaycastAll(origin, direction, distance, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>RaycastAll casts against scene and returns all hits if the ray hit anything or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RaycastAll(HitCollection* collection, FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        _mainThread.RaycastAll(collection, origin, direction, distance, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Linecasts against scene and returns all hits if there was a hits or not.</summary>
      /// <param name="start">The start position of the linecast.</param>
      /// <param name="end">The end position of the linecast.</param>
      /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
      /// <returns>Returns linecast Hits.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection LinecastAll(FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.LinecastAll(start, end, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Linecasts against scene and returns all hits if there was a hits or not.</summary>
      /// <param name="start">The start position of the linecast.</param>
      /// <param name="end">The end position of the linecast.</param>
      /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void LinecastAll(HitCollection* collection, FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        _mainThread.LinecastAll(collection, start, end, layerMask, options, verticalPosition, verticalHeight);
      }

      #endregion

      #region Shapecast
      /// <summary>Overload for casting a shape that is a pointer to Shape2D.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddShapeCastQuery(FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, bool firstHitOnly = false, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.PhysicsEngine2D.AddShapeCastQuery(_mainThread.Frame, &start, rotation, shape, &translation, firstHitOnly, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for casting a shape by value.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddShapeCastQuery(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, bool firstHitOnly = false, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        // The by-value shape parameter is passed by address to the batched query.
        return _mainThread.PhysicsEngine2D.AddShapeCastQuery(_mainThread.Frame, &start, rotation, &shape, &translation, firstHitOnly, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns closest hit if there was a hits or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit? ShapeCast(FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.ShapeCast(start, rotation, shape, translation, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for casting a shape by value. It shapecast against scene and returns closest hit if there was a hits or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit? ShapeCast(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.ShapeCast(start, rotation, shape, translation, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns closest hit if there was a hits or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ShapeCast(HitCollection* collection, FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        _mainThread.ShapeCast(collection, start, rotation, shape, translation, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns all hits if there was a hits or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection ShapeCastAll(FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.ShapeCastAll(start, rotation, shape, translation, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for casting a shape by value. It shapecast against scene and returns all hits if there was a hits or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection ShapeCastAll(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.ShapeCastAll(start, rotation, shape, translation, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns all hits if there was a hits or not.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ShapeCastAll(HitCollection* collection, FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        _mainThread.ShapeCastAll(collection, start, rotation, shape, translation, layerMask, options, verticalPosition, verticalHeight);
      }
      #endregion

      #region OverlapShape

      /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddOverlapShapeQuery(Transform2D transform, Transform2DVertical transformVertical, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        // The Transform2D copy's position is passed by address. The vertical position and height
        // come from transformVertical.
        return _mainThread.PhysicsEngine2D.AddOverlapShapeQuery(_mainThread.Frame, &transform.Position, transform.Rotation, &shape, layerMask, options, transformVertical.Position, transformVertical.Height);
      }

      /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddOverlapShapeQuery(Transform2D transform, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        // Without a vertical transform, zero is passed for both the vertical position and the
        // height.
        return _mainThread.PhysicsEngine2D.AddOverlapShapeQuery(_mainThread.Frame, &transform.Position, transform.Rotation, &shape, layerMask, options, 0, 0);
      }

      /// <summary> Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddOverlapShapeQuery(FPVector2 position, FP rotation, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.PhysicsEngine2D.AddOverlapShapeQuery(_mainThread.Frame, &position, rotation, &shape, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary>Overload for passing pointer of Shape2D. Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void OverlapShape(HitCollection* collection, Transform2D transform, Transform2DVertical transformVertical, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.OverlapShape(collection, transform, transformVertical, shape, layerMask, options);
      }

      /// <summary> Overload for passing value of Shape2D. Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void OverlapShape(HitCollection* collection, Transform2D transform, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        _mainThread.OverlapShape(collection, transform, shape, layerMask, options);
      }

      /// <summary> Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void OverlapShape(HitCollection* collection, FPVector2 position, FP rotation, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        _mainThread.OverlapShape(collection, position, rotation, shape, layerMask, options, verticalPosition, verticalHeight);
      }

      /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection OverlapShape(Transform2D transform, Transform2DVertical transformVertical, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.OverlapShape(transform, transformVertical, shape, layerMask, options);
      }

      /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection OverlapShape(Transform2D transform, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.OverlapShape(transform, shape, layerMask, options);
      }

      /// <summary> Returns true if any collider overlaps the collider with given shape.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection OverlapShape(FPVector2 position, FP rotation, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
        return _mainThread.OverlapShape(position, rotation, shape, layerMask, options, verticalPosition, verticalHeight);
      }

      #endregion

      #region Static Collider

      /// <summary>
      /// Enable or disable a static collider.<br/> Static collider disabled at frame 1 will instantly be marked as disabled and not take into account on any physics queries.
      /// </summary>
      /// <param name="staticColliderIndex">Index of the static collider to update.</param>
      /// <param name="enabled">False to disable the static collider.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetStaticColliderEnabled(int staticColliderIndex, bool enabled) {
        _mainThread.PhysicsEngine2D.SetStaticColliderEnabled(_mainThread.Frame, staticColliderIndex, enabled);
      }

      /// <summary>
      /// Verifies if static collider was marked as disabled or not.
      /// </summary>
      /// <param name="staticColliderIndex">Index of the static collider to check.</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool IsStaticColliderEnabled(int staticColliderIndex) {
        return _mainThread.PhysicsEngine2D.IsStaticColliderEnabled(_mainThread.Frame, staticColliderIndex);
      }
      #endregion

      /// <summary>
      /// This holds the frame and the engine for a single worker thread. Each thread must use its
      /// own instance from Api.ThreadSafe.
      /// </summary>
      public struct ThreadSafeApi {
        internal FrameThreadSafe Frame;
        internal PhysicsEngine2D PhysicsEngine2D;
        ///<summary>
        /// Get callback flags for given entity.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public CallbackFlags GetCallbacks(EntityRef entity) {
          return PhysicsEngine2D.GetCallbacks(Frame, entity);
        }

        /// <summary>
        /// Get the current map.
        /// </summary>
        public Map Map {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => PhysicsEngine2D.Map(Frame);
        }

        #region Queries Collections
        /// <summary>
        /// Allocates a persistent collection for collecting hits of multiple queries.
        /// </summary>
        /// <param name="defaultCapacity">Default capacity of the lists.</param>
        /// <returns>Returns pointer to a <c>HitCollection</c>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection* AllocatePersistentHitCollection(int defaultCapacity = 64) {
          return PhysicsEngine2D.AllocatePersistentHitCollection(defaultCapacity);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void FreePersistentHitCollection(HitCollection* collection) {
          PhysicsEngine2D.FreePersistentHitCollection(collection);
        }

        /// <summary>
        /// Checks if query ref is valid or not, it could be invalid if <see cref="Scene2D.HitCollections"/> is
        /// cleared after (<see cref="Preserve.NativeData"/>).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsValidQueryRef(in PhysicsQueryRef queryRef) {
          return PhysicsEngine2D.IsValidQueryRef(Frame, queryRef);
        }

        /// <summary>
        /// Returns by value the <see cref="HitCollection"/> from the cache (persistents array per frame).
        /// </summary>
        /// <param name="index">Index of the persistent array.</param>
        /// <returns>By value copy of the <see cref="HitCollection"/> struct instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use 'GetQueryHits(in PhysicsQueryRef)' overload instead.")]
        public HitCollection GetQueryHits(int index) {
          // The obsolete index overload builds a ref stamped with the current version. It
          // therefore only checks the index range and cannot detect a stale index from an earlier
          // version.
          return PhysicsEngine2D.GetQueryHits(Frame, new PhysicsQueryRef(index, Scene2D.GetPhysicsQueryVersion(Frame)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection GetQueryHits(in PhysicsQueryRef queryRef) {
          return PhysicsEngine2D.GetQueryHits(Frame, queryRef);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use 'TryGetQueryHits(in PhysicsQueryRef, out HitCollection3D)' overload instead.")]
        public bool TryGetQueryHits(int index, out HitCollection queryHits) {
          // This also pairs the index with the current version, so only the range check applies.
          return PhysicsEngine2D.TryGetQueryHits(Frame, new PhysicsQueryRef(index, Scene2D.GetPhysicsQueryVersion(Frame)), out queryHits);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection queryHits) {
          return PhysicsEngine2D.TryGetQueryHits(Frame, queryRef, out queryHits);
        }

        /// <summary>
        /// Tries to retrieve all hit collections and the count. <br />
        /// Returns false if the persistent array has been cleared this frame (<see cref="Preserve.NativeData"/>) or it 
        /// wasn't allocated yet (e.g. no <see cref="PhysicsEngine2D.QueryParameters2D"/> ran in this frame).
        /// </summary>
        /// <param name="queriesHits">Results.</param>
        /// <param name="queriesCount">Count of <see cref="PhysicsEngine2D.QueryParameters2D"/> objects accumulated this frame.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool GetAllQueriesHits(out HitCollection* queriesHits, out int queriesCount) {
          return PhysicsEngine2D.GetAllQueriesHits(out queriesHits, out queriesCount);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Calculate detailed overlap information including collision normals and collision points.
        /// </summary>
        /// <returns>True if shapes overlap.</returns>
        public bool CheckOverlap(HitCollection* hits, Shape2D* shapeA, Transform2D* transformA, Hit* hit) {
          return PhysicsEngine2D.CheckOverlap(Frame, hits, shapeA, transformA, hit);
        }

        public HitCollection CheckOverlap(Shape2D* shapeA, Transform2D* transformA, Hit* hit) {
          // The hits go into a Temp collection created here, sized from
          // DefaultHitCollectionItemsCapacity, and it is returned by value.
          var queryHits = new HitCollection(Frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Temp, Frame.Context);
          PhysicsEngine2D.CheckOverlap(Frame, &queryHits, shapeA, transformA, hit);
          return queryHits;
        }

        public bool CheckOverlap(Shape2D.BoxShape boxShapeA, Transform2D* transformA, Shape2D.BoxShape boxShapeB, Transform2D* transformB, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShapeA, boxShapeB, transformA, transformB, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CircleShape shapeA, FPVector2 positionA, Shape2D.CircleShape shapeB, FPVector2 positionB, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(shapeA, shapeB, positionA, positionB, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.BoxShape boxShape, Transform2D* boxTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(circleShape, boxShape, circlePosition, boxTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.BoxShape boxShape, Transform2D* boxTransform, Shape2D.CircleShape circleShape, FPVector2 circlePosition, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShape, circleShape, boxTransform, circlePosition, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.BoxShape boxShape, Transform2D* boxTransform, Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShape, edgeShape, boxTransform, edgeTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.BoxShape boxShape, Transform2D* boxTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(edgeShape, boxShape, edgeTransform, boxTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Shape2D.BoxShape boxShape, Transform2D* capsuleTransform, Transform2D* boxTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShape, boxShape, capsuleTransform, boxTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.BoxShape boxShape, Shape2D.CapsuleShape capsuleShape, Transform2D* boxTransform, Transform2D* capsuleTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(boxShape, capsuleShape, boxTransform, capsuleTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CapsuleShape capsuleShapeA, Shape2D.CapsuleShape capsuleShapeB, Transform2D* capsuleTransformA, Transform2D* capsuleTransformB, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShapeA, capsuleShapeB, capsuleTransformA, capsuleTransformB, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Shape2D.CircleShape circleShape, Transform2D* capsuleTransform, FPVector2 circlePosition, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShape, circleShape, capsuleTransform, circlePosition, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(circleShape, capsuleShape, circlePosition, capsuleTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(capsuleShape, edgeShape, capsuleTransform, edgeTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(edgeShape, capsuleShape, edgeTransform, capsuleTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(circleShape, edgeShape, circlePosition, edgeTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.CircleShape circleShape, FPVector2 circlePosition, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(edgeShape, circleShape, edgeTransform, circlePosition, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.EdgeShape edgeShapeA, Transform2D* edgeTransformA, Shape2D.EdgeShape edgeShapeB, Transform2D* edgeTransformB, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          return CollisionChecks.Check(edgeShapeA, edgeShapeB, edgeTransformA, edgeTransformB, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CapsuleShape capsuleShape, Transform2D* capsuleTransform, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          var polygonCollider = Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
          return CollisionChecks.Check(capsuleShape, ref polygonCollider, capsuleTransform, polygonTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.CircleShape circleShape, FPVector2 circlePosition, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          var polygonCollider = Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
          return CollisionChecks.Check(circleShape, ref polygonCollider, circlePosition, polygonTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.BoxShape boxShape, Transform2D* boxTransform, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          var polygonCollider = Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
          return CollisionChecks.Check(Frame, boxShape, ref polygonCollider, boxTransform, polygonTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.EdgeShape edgeShape, Transform2D* edgeTransform, Shape2D.PolygonShape polygonShape, Transform2D* polygonTransform, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          var polygonCollider = Frame.FindAsset<PolygonCollider>(polygonShape.AssetRef);
          return CollisionChecks.Check(edgeShape, ref polygonCollider, edgeTransform, polygonTransform, out result, runNative);
        }

        public bool CheckOverlap(Shape2D.PolygonShape polygonAssetA, Transform2D* transformA, Shape2D.PolygonShape polygonAssetB, Transform2D* transformB, out CollisionResultInfo2D result) {
          var runNative = PhysicsEngine2D._scene->CachedSettings.UseNativeTasks(Frame.Context.PlatformInfo);
          var polygonCollider1 = Frame.FindAsset<PolygonCollider>(polygonAssetA.AssetRef);
          var polygonCollider2 = Frame.FindAsset<PolygonCollider>(polygonAssetB.AssetRef);
          return CollisionChecks.Check(ref polygonCollider1, ref polygonCollider2, transformA, transformB, out result, runNative);
        }

        #endregion

        #region Raycast
        /// <summary>Raycasts against scene and returns closest hit if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit? Raycast(FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          // This is the same in-place conversion from origin, direction and distance to an end
          // point as in Api.AddRaycastQuery, rounded to the nearest fixed-point step. From here
          // on, 'direction' holds the end position.
          direction.X.RawValue = origin.X.RawValue + ((direction.X.RawValue * distance.RawValue + 32768L) >> 16);
          direction.Y.RawValue = origin.Y.RawValue + ((direction.Y.RawValue * distance.RawValue + 32768L) >> 16);

          var collection = PhysicsEngine2D.Linecast(Frame, &origin, &direction, true, layerMask, options, verticalPosition, verticalHeight);
          // Even with firstHitOnly set to true, more than one hit can be returned. The collection
          // is therefore sorted by distance from the origin, and the nearest hit is taken. With no
          // hits the result is null.
          if (collection.Count > 0) {
            collection.Sort(origin);
            return collection[0];
          }
          return null;
        }

        /// <summary>Raycasts against scene and returns closest hit if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Raycast(HitCollection* collection, FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          // 'direction' is reused to hold the end point. Both components use the same fixed-point
          // rounding as the other raycast overloads.
          direction.X.RawValue = origin.X.RawValue + ((direction.X.RawValue * distance.RawValue + 32768L) >> 16);
          direction.Y.RawValue = origin.Y.RawValue + ((direction.Y.RawValue * distance.RawValue + 32768L) >> 16);

          PhysicsEngine2D.Linecast(Frame, collection, &origin, &direction, true, layerMask, options, verticalPosition, verticalHeight);

          // The cast writes into a caller-owned collection that may already hold more hits. When
          // it has more than one, it is sorted by distance from the origin and cut to the closest
          // hit. A count of 0 or 1 is left unchanged.
          if (collection->Count > 1) {
            collection->Sort(origin);
            collection->Count = 1;
          }
        }

        /// <summary>Linecasts against scene and returns closest hit if there was a hits or not.</summary>
        /// <param name="start">The start position of the linecast.</param>
        /// <param name="end">The end position of the linecast.</param>
        /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
        /// <returns>Returns closest Hit if hits anything else null.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit? Linecast(FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          var collection = PhysicsEngine2D.Linecast(Frame, &start, &end, true, layerMask, options, verticalPosition, verticalHeight);
          // The nearest hit to 'start' is returned after sorting. An empty collection returns
          // null.
          if (collection.Count > 0) {
            collection.Sort(start);
            return collection[0];
          }
          return null;
        }

        /// <summary>Linecasts against scene and returns closest hit if there was a hits or not.</summary>
        /// <param name="start">The start position of the linecast.</param>
        /// <param name="end">The end position of the linecast.</param>
        /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Linecast(HitCollection* collection, FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          PhysicsEngine2D.Linecast(Frame, collection, &start, &end, true, layerMask, options, verticalPosition, verticalHeight);
          // The collection is trimmed to the closest hit from 'start' only when it has more than
          // one entry. With 0 or 1 entries it is left as the cast produced it.
          if (collection->Count > 1) {
            collection->Sort(start);
            collection->Count = 1;
          }
        }

        /// <summary>RaycastAll casts against scene and returns all hits if ray hits anything else null.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection RaycastAll(FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          // The ray end point is computed into 'direction' before the cast. The rounding keeps the
          // result consistent with the batched AddRaycastQuery.
          direction.X.RawValue = origin.X.RawValue + ((direction.X.RawValue * distance.RawValue + 32768L) >> 16);
          direction.Y.RawValue = origin.Y.RawValue + ((direction.Y.RawValue * distance.RawValue + 32768L) >> 16);
          // firstHitOnly is false here, so every hit is kept, unsorted.
          return PhysicsEngine2D.Linecast(Frame, &origin, &direction, false, layerMask, options, verticalPosition, verticalHeight);
        }

        /// <summary>RaycastAll casts against scene and returns all hits if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RaycastAll(HitCollection* collection, FPVector2 origin, FPVector2 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          // 'direction' becomes the end point before the cast, using the same conversion and
          // rounding as above.
          direction.X.RawValue = origin.X.RawValue + ((direction.X.RawValue * distance.RawValue + 32768L) >> 16);
          direction.Y.RawValue = origin.Y.RawValue + ((direction.Y.RawValue * distance.RawValue + 32768L) >> 16);
          PhysicsEngine2D.Linecast(Frame, collection, &origin, &direction, false, layerMask, options, verticalPosition, verticalHeight);
        }

        /// <summary>Linecasts against scene and returns all hits if there was a hits or not.</summary>
        /// <param name="start">The start position of the linecast.</param>
        /// <param name="end">The end position of the linecast.</param>
        /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
        /// <returns>Returns linecast Hits.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection LinecastAll(FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          // firstHitOnly is false here, and the hits are returned unsorted.
          return PhysicsEngine2D.Linecast(Frame, &start, &end, false, layerMask, options, verticalPosition, verticalHeight);
        }

        /// <summary>Linecasts against scene and returns all hits if there was a hits or not.</summary>
        /// <param name="start">The start position of the linecast.</param>
        /// <param name="end">The end position of the linecast.</param>
        /// <param name="layerMask">The layer mask that is used to selectively ignore Colliders when casting.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void LinecastAll(HitCollection* collection, FPVector2 start, FPVector2 end, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          PhysicsEngine2D.Linecast(Frame, collection, &start, &end, false, layerMask, options, verticalPosition, verticalHeight);
        }
        #endregion

        #region ShapeCast

        /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns closest hit if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit? ShapeCast(FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          var collection = PhysicsEngine2D.ShapeCast(Frame, &start, rotation, shape, &translation, true, layerMask, options, verticalPosition, verticalHeight);
          // Hits are ordered by cast distance along the translation, and the smallest is returned.
          // With no hits the result is null.
          if (collection.Count > 0) {
            collection.SortCastDistance();
            return collection[0];
          }
          return null;
        }

        /// <summary>Overload for casting a shape by value. It shapecast against scene and returns closest hit if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit? ShapeCast(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          // The by-value shape's address points to this method's copy, and that copy stays alive
          // for the length of the call.
          return ShapeCast(start, rotation, &shape, translation, layerMask, options, verticalPosition, verticalHeight);
        }

        /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns closest hit if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ShapeCast(HitCollection* collection, FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          PhysicsEngine2D.ShapeCast(Frame, collection, &start, rotation, shape, &translation, true, layerMask, options, verticalPosition, verticalHeight);
          // Shape casts sort by cast distance, not by distance from 'start', before keeping only
          // the first hit.
          if (collection->Count > 1) {
            collection->SortCastDistance();
            collection->Count = 1;
          }
        }

        /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns all hits if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection ShapeCastAll(FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          return PhysicsEngine2D.ShapeCast(Frame, &start, rotation, shape, &translation, false, layerMask, options, verticalPosition, verticalHeight);
        }

        /// <summary>Overload for casting a shape by value. It shapecast against scene and returns all hits if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection ShapeCastAll(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          return PhysicsEngine2D.ShapeCast(Frame, &start, rotation, &shape, &translation, false, layerMask, options, verticalPosition, verticalHeight);
        }

        /// <summary>Overload for casting a shape that is a pointer to Shape2D. It shapecast against scene and returns all hits if there was a hits or not.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ShapeCastAll(HitCollection* collection, FPVector2 start, FP rotation, Shape2D* shape, FPVector2 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          PhysicsEngine2D.ShapeCast(Frame, collection, &start, rotation, shape, &translation, false, layerMask, options, verticalPosition, verticalHeight);
        }
        #endregion

        #region OverlapShape

        /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OverlapShape(HitCollection* collection, Transform2D transform, Transform2DVertical transformVertical, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          PhysicsEngine2D.OverlapShape(Frame, collection, &transform.Position, transform.Rotation, &shape, layerMask, options, transformVertical.Position, transformVertical.Height);
        }

        /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OverlapShape(HitCollection* collection, Transform2D transform, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          // Zero is passed for the vertical position and height when no Transform2DVertical is
          // given.
          PhysicsEngine2D.OverlapShape(Frame, collection, &transform.Position, transform.Rotation, &shape, layerMask, options, 0, 0);
        }

        /// <summary> Returns true if any collider overlaps the collider with given shape.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OverlapShape(HitCollection* collection, FPVector2 position, FP rotation, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          PhysicsEngine2D.OverlapShape(Frame, collection, &position, rotation, &shape, layerMask, options, verticalPosition, verticalHeight);
        }

        /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection OverlapShape(Transform2D transform, Transform2DVertical transformVertical, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          return PhysicsEngine2D.OverlapShape(Frame, &transform.Position, transform.Rotation, &shape, layerMask, options, transformVertical.Position, transformVertical.Height);
        }

        /// <summary> Overload for passing "Transform2D" structure. Returns true if any collider overlaps the collider with given shape.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection OverlapShape(Transform2D transform, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll) {
          // Zero is passed for the vertical position and height when no Transform2DVertical is
          // given.
          return PhysicsEngine2D.OverlapShape(Frame, &transform.Position, transform.Rotation, &shape, layerMask, options, 0, 0);
        }

        /// <summary> Returns true if any collider overlaps the collider with given shape.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection OverlapShape(FPVector2 position, FP rotation, Shape2D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll, FP verticalPosition = default, FP verticalHeight = default) {
          return PhysicsEngine2D.OverlapShape(Frame, &position, rotation, &shape, layerMask, options, verticalPosition, verticalHeight);
        }

        #endregion
      }
    }
  }
}
