namespace Quantum.Core {
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Core;
  using Allocator;
  
  /// <summary>
  /// Per-simulation state shared by all frames: heaps, event pools, temporary allocations, physics,
  /// navigation and the prediction area.
  /// </summary>
  public class FrameContext : IDisposable {

    [StructLayout(LayoutKind.Sequential)]
    struct TempAllocation {
      public unsafe void* Ptr;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CullingArea {
      public long RawRadius;
      public long RawRadiusSqr;
      public long RawCenterX;
      public long RawCenterY;
      public long RawCenterZ;
      public FPVector3 Center;
      public FP Radius;
    }

    public struct Args {
      public Photon.Deterministic.DeterministicPlatformInfo PlatformInfo;
      public Func<PlayerRef, Boolean> IsLocalPlayer;
      public Boolean IsServer;
      public Navigation.Config NavigationConfig;
      public PhysicsCommon.Config PhysicsConfig;
      public DeterministicCommandSerializer CommandSerializer;
      public IAssetSerializer AssetSerializer;
      public IResourceManager ResourceManager;
      public DynamicAssetDB InitialDynamicAssets;
      public Boolean IsTaskProfilerEnabled;
      public Heap.Config HeapConfig;
      public HeapTrackingMode HeapTrackingMode;
      public Boolean UseCullingArea;
      public Boolean UsePhysics2D;
      public Boolean UsePhysics3D;
      public Boolean UseNavigation;
      public Boolean UseSharedChecksumSerialized;
    }


    internal Func<PlayerRef, Boolean> _isLocalPlayer;
    internal DynamicAssetDB           _initialDynamicDB;
    internal AssetObjectCache         _assetObjectCache;
    internal AssetObjectDisposingDelegate _assetObjectDisposing;
    CullingArea                  _cullingArea;
    unsafe Heap.Group*           _heapGroup;

    DeterministicCommandSerializer _commandSerializer;
    
    FrameBase.Culling            _culling;
    internal PhysicsCommon.Config       _physicsConfig;
    LayerInfo                    _layers;
    Quantum.Physics2D.PhysicsEngine2D _physics2D;
    Quantum.Physics3D.PhysicsEngine3D _physics3D;
    Navigation                   _navigation;
    Task.TaskContext             _taskContext;
    Profiling.ProfilerContext    _profilerContext;
    EventBase[]                  _eventPools;
    List<TempAllocation>         _tempAllocations;
    EventList                    _events;

    DeterministicPlatformInfo    _platformInfo;
    Photon.Deterministic.Native.Allocator _allocator;
    IDeterministicPlatformTaskRunner _taskRunner;
    IAssetSerializer             _assetSerializer;
    internal IResourceManager           _resourceManager;
    
    FrameSerializer              _sharedChecksumSerializer;

    private readonly HeapTrackingMode    _heapTrackingMode;
    private readonly IHeapAllocationTracker _heapTracker;

    /// <summary>
    /// Gets the physics 2d.
    /// </summary>
    public Quantum.Physics2D.PhysicsEngine2D Physics2D {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _physics2D; }
    }

    /// <summary>
    /// Gets the physics 3d.
    /// </summary>
    public Quantum.Physics3D.PhysicsEngine3D Physics3D {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _physics3D; }
    }

    /// <summary>
    /// Gets the layers.
    /// </summary>
    internal LayerInfo Layers {
      get { return _layers; }
    }

    /// <summary>
    /// Gets the navigation.
    /// </summary>
    internal Navigation Navigation {
      get { return _navigation; }
    }

    /// <summary>
    /// Gets the deterministic platform memory allocator.
    /// </summary>
    public Photon.Deterministic.Native.Allocator Allocator {
      get { return _allocator; }
    }
    
    /// <summary>
    /// Gets the deterministic platform task runner.
    /// </summary>
    internal IDeterministicPlatformTaskRunner TaskRunner {
      get { return _taskRunner; }
    }

    /// <summary>
    /// Gets the deterministic platform task context.
    /// </summary>
    public Task.TaskContext TaskContext {
      get { return _taskContext; }
    }

    /// <summary>
    /// Gets the profiler context.
    /// </summary>
    public Profiling.ProfilerContext ProfilerContext {
      get { return _profilerContext; }
    }

    /// <summary>
    /// Gets the events list. This list also contains events from previous frames depending on the configured pool length.
    /// </summary>
    public EventList Events {
      get { return _events; }
    }

    /// <summary>
    /// Gets the frame culling.
    /// </summary>
    public FrameBase.Culling Culling  {
      get { return _culling; }
    }

    /// <summary>
    /// Serializer holding all commands.
    /// </summary>
    public DeterministicCommandSerializer CommandSerializer {
      get {
        return _commandSerializer;
      }
    }
    
    /// <summary>
    /// Gets the asset serializer instance.
    /// </summary>
    public IAssetSerializer AssetSerializer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _assetSerializer; }
    }

    /// <summary>
    /// Gets the resource manager instance.
    /// </summary>
    public IResourceManager ResourceManager {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return _resourceManager;
      }
    }

    /// <summary>
    /// Creates an AssetDB wrapper around the asset provider
    /// </summary>

    [Obsolete("Use ResourceManager instead"), LastSupportedVersion("3.0")]
    public AssetDB AssetDB { get {
        return new AssetDB(_resourceManager);
      }
    }


    public Boolean UseSharedChecksumSerializer { get; }

    public FrameSerializer SharedChecksumSerializer {
      get {
        return _sharedChecksumSerializer;
      }
    }

    public HeapTrackingMode HeapTrackingMode => _heapTrackingMode;

    public IHeapAllocationTracker HeapTracker => _heapTracker;

    /// <inheritdoc cref="PhysicsCommon.Config.Physics"/> 
    public PhysicsCommon.Config PhysicsConfig => _physicsConfig;
    
    /// <summary>
    /// Gets the platform info.
    /// </summary>
    internal DeterministicPlatformInfo PlatformInfo => _platformInfo;

    /// <summary>
    /// Initializes a new instance of the <see cref="FrameContext"/> class.
    /// </summary>
    /// <param name="args">The context arguments.</param>
    public unsafe FrameContext(Args args) {
      // Without platform info the allocator and task runner stay null, so heap, task and
      // temp-allocation features cannot work.
      if (args.PlatformInfo != null) {
        _platformInfo = args.PlatformInfo;
        _allocator = args.PlatformInfo.Allocator;
        _taskRunner = args.PlatformInfo.TaskRunner;
      }

      _assetObjectCache     = new AssetObjectCache();
      _assetObjectDisposing = _assetObjectCache.RemoveFromCache;
      _initialDynamicDB     = args.InitialDynamicAssets;
      _assetSerializer      = args.AssetSerializer;
      _resourceManager      = args.ResourceManager;
      _commandSerializer    = args.CommandSerializer;
      _profilerContext      = new Profiling.ProfilerContext(args.IsTaskProfilerEnabled);

      // Subscribed here and removed in Dispose; the cache entry is dropped whenever the resource
      // manager disposes an asset.
      args.ResourceManager.AssetObjectDisposing += _assetObjectDisposing;

      // With a heap count of zero, events, heaps, tasks, physics, culling, navigation and the
      // event pool are never created, so the members that use them must not be called.
      if (args.HeapConfig.HEAP_COUNT > 0) {
        _events        = new EventList();
        _heapGroup     = Heap.Group.Allocate(args.HeapConfig, Allocator);

        _heapTrackingMode = args.HeapTrackingMode;
        _heapTracker = FrameHeap.GetAllocationTrackerForMode(_heapTrackingMode);

        _taskContext   = new Task.TaskContext(Allocator, args.PlatformInfo, _profilerContext, this);
        _physicsConfig = args.PhysicsConfig;
        _layers        = new LayerInfo(_physicsConfig.Layers, _physicsConfig.LayerMatrix);

        if (args.UsePhysics2D) {
          _physics2D = new Quantum.Physics2D.PhysicsEngine2D(this);
        }

        if (args.UsePhysics3D) {
          _physics3D = new Quantum.Physics3D.PhysicsEngine3D(this);
        }

        if (args.UseCullingArea) {
          _culling = new FrameBase.Culling(this);
        }

        if (args.UseNavigation) {
          _navigation = new Navigation(args.NavigationConfig, this);
        }
        
        // Initial pool size, indexed by event id; AcquireEvent and ReleaseEvent grow it on demand.
        _eventPools = new EventBase[1024];
        _tempAllocations = new List<TempAllocation>();
      }

      // Defaults to an area so large that every position counts as inside until a caller narrows
      // it.
      SetPredictionArea(FPVector3.Zero, FP.UseableMax);

      _isLocalPlayer              = args.IsLocalPlayer;
      IsServer                    = args.IsServer;
      UseSharedChecksumSerializer = args.UseSharedChecksumSerialized;
      _sharedChecksumSerializer   = new FrameSerializer(DeterministicFrameSerializeMode.Serialize, null, new FrameChecksumerBitStream());
    }

    /// <summary>
    /// Checks whether the passed client has been set up as the local client.
    /// </summary>
    /// <param name="player"></param>
    /// <returns></returns>
    public bool IsLocalPlayer(PlayerRef player) {
      return _isLocalPlayer.Invoke(player);
    }

    /// <summary>
    /// Gets whether this context was created for the server.
    /// </summary>
    public Boolean IsServer { get; }

    /// <summary>
    /// Called by the deterministic session when a game has been synchronized for this instance.
    /// </summary>
    /// <param name="f">Frame.</param>
    public void OnGameStart(DeterministicFrame f) {
      if (f is FrameBase frame) {
        frame.Heap._tracker = _heapTracker;
      }
    }

    /// <summary>
    /// Called by the deterministic session when a simulation start is fired.
    /// </summary>
    public void OnSimulationBegin() {
      _profilerContext.SimulationBegin();
      _taskContext.SimulationBegin();
    }
    
    /// <summary>
    /// Called by the deterministic session when a simulation end is fired.
    /// </summary>
    public void OnSimulationEnd() {
      _taskContext.SimulationEnd();
    }
    
    /// <summary>
    /// Called by the Quantum game session on an update pump call.
    /// </summary>
    /// <param name="f">Frame.</param>
    public void OnFrameSimulationBegin(FrameBase f) {
      _physics2D?.OnFrameSimulationBegin(f);
      _physics3D?.OnFrameSimulationBegin(f);
    }

    /// <summary>
    /// Called by the Quantum game session on a frame simulation end.
    /// </summary>
    public void OnFrameSimulationEnd() {
      _physics2D?.OnFrameSimulationEnd();
      _physics3D?.OnFrameSimulationEnd();

      FreeTempAllocations();
    }

    /// <summary>
    /// Allocate and track to be freed at frame end.
    /// </summary>
    /// <param name="size"></param>
    /// <param name="alignment"></param>
    /// <returns></returns>
    public unsafe void* TempAllocate(Int32 size, Int32 alignment = 8) {
      // Zero or negative sizes are rejected; each pointer is recorded so FreeTempAllocations can
      // free it at frame end.
      Assert.Check(size > 0);
      var ptr = Allocator.Alloc(size, alignment);
      // Locked because allocations may come from task threads running in parallel.
      lock(_tempAllocations) {
        _tempAllocations.Add(new TempAllocation { Ptr = ptr });
      }
      return ptr;
    }

    /// <summary>
    /// Allocate and clear. Tracked to be freed at frame end.
    /// </summary>
    /// <param name="size"></param>
    /// <param name="alignment"></param>
    /// <returns></returns>
    public unsafe void* TempAllocateAndClear(Int32 size, Int32 alignment = 8) {
      Assert.Check(size > 0);
      var ptr = Allocator.AllocAndClear(size, alignment);
      lock(_tempAllocations) {
        _tempAllocations.Add(new TempAllocation { Ptr = ptr });
      }
      return ptr;
    }

    public virtual unsafe void Dispose() {
      // Temp allocations are freed before the heap group and allocator are torn down, since they
      // come from that allocator.
      FreeTempAllocations();

      _initialDynamicDB?.Dispose();
      _initialDynamicDB = null;

      _culling?.Dispose(this);
      _culling = null;

      _navigation?.Dispose();
      _navigation = null;

      _physics2D?.Dispose();
      _physics2D = null;

      _physics3D?.Dispose();
      _physics3D = null;

      if (_resourceManager != null && _assetObjectDisposing != null) {
        _resourceManager.AssetObjectDisposing -= _assetObjectDisposing;
        _assetObjectDisposing = null;
      }

      _assetObjectCache = null;


      _taskContext?.Dispose();
      _taskContext = null;
      
      // The heap group is freed before the allocator that owns its memory is disposed.
      Heap.Group.Free(_heapGroup, Allocator);
      _heapGroup = null;
      
      Allocator?.Dispose();

      _taskRunner?.Dispose();
    }

    /// <summary>
    /// Return a frame heap to the pool.
    /// </summary>
    /// <param name="heap"></param>
    internal unsafe void ReleaseHeap(Heap* heap) {
      // Releasing a heap that is not reserved is a logic error; after release it must read as
      // free.
      Assert.Check(heap->Reserved);
      _heapGroup->Release(heap);
      Assert.Check(heap->Reserved == false);
    }

    /// <summary>
    /// Reserve a free frame heap from the pool.
    /// </summary>
    /// <returns></returns>
    internal unsafe Heap* ReserveHeap() {
      Assert.Check(_heapGroup != null);
      return _heapGroup->Reserve();
    }

    /// <summary>
    /// Acquire an event from the pool. Only to be used on predicted frames.
    /// </summary>
    /// <param name="id"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T AcquireEvent<T>(int id) where T : EventBase, new() {
      if (id >= _eventPools.Length) {
        // Doubling the id makes room for it, e.g. id 1500 grows the pool to 3000 slots.
        Array.Resize(ref _eventPools, id * 2);
      }

      // Each slot is a singly linked free list of events with the same id, linked through Next.
      if (_eventPools[id] != null) {
        EventBase tmp = _eventPools[id];
        _eventPools[id] = tmp.Next;
        tmp.Next = null;
        Assert.Check(tmp.Prev == null);
        return (T)tmp;
      }

      return new T();
    }

    /// <summary>
    /// Release a event instance back to the pool.
    /// </summary>
    /// <param name="evnt"></param>
    public void ReleaseEvent(EventBase evnt) {
      // The event resets its own state before it is pushed onto the free list and can be handed
      // out again.
      evnt.OnReleased();

      int id = evnt.Id;
      if (id >= _eventPools.Length) {
        Array.Resize(ref _eventPools, id * 2);
      }

      // Each slot holds only one concrete type, because AcquireEvent casts the pooled instance to
      // T.
      Assert.Check(_eventPools[id] == null || _eventPools[id].GetType() == evnt.GetType());

      evnt.Next          = _eventPools[id];
      _eventPools[id]    = evnt;
    }

    /// <summry>
    /// Set an area that should be predicted by the game client.
    /// <see cref="InPredictionArea"/>
    /// </summry>
    /// <param name="center">The prediction area center.</param>
    /// <param name="radius">The prediction area radius in world space.</param>
    public void SetPredictionArea(FPVector3 center, FP radius) {
      _cullingArea.Center     = center;
      _cullingArea.Radius     = radius;
      _cullingArea.RawRadius  = radius.RawValue;
      // Stores the squared radius in raw fixed point so the checks can compare without building FP
      // values.
      _cullingArea.RawRadiusSqr = (radius * radius).RawValue;
      _cullingArea.RawCenterX = center.X.RawValue;
      _cullingArea.RawCenterY = center.Y.RawValue;
      _cullingArea.RawCenterZ = center.Z.RawValue;
    }

    /// <summary>
    /// Gets the prediction area center.
    /// <see cref="InPredictionArea"/>
    /// </summary>
    public FPVector3 PredictionAreaCenter {
      get { return _cullingArea.Center; }
    }

    /// <summary>
    /// Gets the prediction area radius.
    /// <see cref="InPredictionArea"/>
    /// </summary>
    public FP PredictionAreaRadius {
      get { return _cullingArea.Radius; }
    }
    
    ///<summary>
    /// Checks whether the positional data is within 
    /// the set simulation preditiction distance.
    /// 
    /// Simulation prediction distance can be changed using <see cref= "SetPredictionArea"/> call.
    ///</summary>
    ///<param name="frame"> Passed deterministic frame.</param>
    ///<param name="position"> 3D positional data.</param>
    ///<returns>True if within distance</returns>
    public virtual Boolean InPredictionArea(DeterministicFrame frame, FPVector3 position) {
      // Without culling, or on verified frames, every position counts as inside, so verified
      // simulation is never culled.
      if (_culling == null || frame.IsVerified) {
        return true;
      }

      // Raw differences are kept in long; multiplying two raw values doubles the 16 fractional
      // bits, hence the shift below.
      var x = position.X.RawValue - _cullingArea.RawCenterX;
      var y = position.Y.RawValue - _cullingArea.RawCenterY;
      var z = position.Z.RawValue - _cullingArea.RawCenterZ;

      // Make sure we compare apples to apples.
      return _cullingArea.RawRadiusSqr > ((x * x + 32768L) >> 16) + ((y * y + 32768L) >> 16) + ((z * z + 32768L) >> 16);
    }

    ///<summary>
    /// Checks whether the positional data is within 
    /// the set simulation preditiction distance.
    /// 
    /// Simulation prediction distance can be changed using <see cref= "SetPredictionArea"/> call.
    ///</summary>
    ///<param name="frame"> Passed deterministic frame.</param>
    ///<param name="position"> 2D positional data.</param>
    ///<returns>True if within distance</returns>
    public Boolean InPredictionArea(DeterministicFrame frame, FPVector2 position) {
      if (_culling == null || frame.IsVerified) {
        return true;
      }

      var x = position.X.RawValue - _cullingArea.RawCenterX;
      // The 2D check compares Y against the center's Z, so the 3D center's XZ plane maps onto 2D
      // XY.
      var y = position.Y.RawValue - _cullingArea.RawCenterZ;

      // Make sure we compare apples to apples.
      return _cullingArea.RawRadiusSqr > ((x * x + 32768L) >> 16) + ((y * y + 32768L) >> 16);
    }

    /// <summary>
    /// Each free is tried separately so one failure does not leak the rest, and the list is always
    /// cleared afterwards.
    /// </summary>
    private unsafe void FreeTempAllocations() {
      try {
        lock(_tempAllocations) {
          for (int i = 0; i < _tempAllocations.Count; ++i) {
            try {
              Allocator.Free(_tempAllocations[i].Ptr);
            } catch(Exception exn) {
              Log.Error(exn);
            }
          }
        }

      } finally {
        lock(_tempAllocations) {
          _tempAllocations.Clear();
        }
      }
    }
  }
}
