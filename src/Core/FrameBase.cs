/*
 * Holds the entity-component store of one simulation frame, along with the frame's access to
 * assets and heap collections. Entities live in parallel per-index arrays: an info record with a
 * versioned reference, a bit mask of owned components, and a culled bit. Each component type owns
 * a data buffer whose sparse slice maps an entity index to a slot. Initialize sizes all of these
 * and ChangeCapacity resizes them together. Remove and Destroy only flag work and queue it in the
 * frame metadata lists; CommitAllCommands later frees slots and recycles indices through a free
 * list threaded through the info array.
 */
namespace Quantum.Core
{
  using System;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;
  using Quantum.Allocator;
  using Quantum.Collections;
  using Quantum.Task;
  using Math = System.Math;
  using Quantum;
  using Utils = Quantum.Utils;
  using System.Collections.Generic;
  using System.Diagnostics;
  using Quantum.Inspector;
  using Quantum.Profiling;
  using Byte = System.Byte;
  using UInt64 = System.UInt64;

  public abstract unsafe partial class FrameBase : DeterministicFrame {

    /// <summary>
    /// Shared context that supplies the allocator, heap reservation, task context, navigation,
    /// layers and asset caches. It is set once in the constructor, which asserts it is non-null.
    /// </summary>
    private FrameContext _context;

    /// <summary>
    /// Internal callbacks invoked when a complete component is added to an entity.
    /// </summary>
    protected internal ComponentReactiveCallbackInvoker[] _ComponentSignalsOnAdded;
    /// <summary>
    /// Internal callbacks invoked when a complete component is removed from an entity.
    /// </summary>
    protected internal ComponentReactiveCallbackInvoker[] _ComponentSignalsOnRemoved;
    /// <summary>
    /// Internal callbacks invoked when a prototype is materialized.
    /// </summary>
    protected internal EntityPrototypeMaterializedCallbackInvoker _SignalOnEntityPrototypeMaterialized;

    /// <summary>
    /// Heap reserved from the context for this frame. Every QList, QHashSet and QDictionary
    /// allocated below lives here, and Free hands it back to the context and nulls the field.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    protected FrameHeap _frameHeap;
    /// <summary>
    /// Per-frame database for dynamic assets. GUIDs flagged dynamic are looked up here instead of
    /// in the shared cache, and Copy overwrites it from the source frame.
    /// </summary>
    private readonly DynamicAssetDB _dynamicAssetDB;

    /// <summary>
    /// Struct facade for pointer-level access. Its reader-writer lock is released by Free through
    /// Dispose.
    /// </summary>
    public FrameBaseUnsafe Unsafe;
    public Physics2D.PhysicsEngine2D.Api Physics2D;
    public Physics3D.PhysicsEngine3D.Api Physics3D;

    public DynamicAssetDB DynamicAssetDB => _dynamicAssetDB;

    /// <summary>
    /// Index 0 is reserved for both entities and components. Entity creation starts at 1, the loops
    /// over component buffers start at 1, and a free-list head of 0 means the list is empty.
    /// </summary>
    internal const int COMPONENT_START_INDEX = 1;

    /// <summary>
    /// Culled flags are packed one bit per entity into 64-bit words, so word Index / 64 and bit
    /// Index % 64 locate an entity.
    /// </summary>
    internal const int   CULLED_WORD_BYTE_SIZE = sizeof(long);
    internal const int   CULLED_WORD_BIT_SIZE  = CULLED_WORD_BYTE_SIZE * 8;

    /// <summary>
    /// Used only to set the minimum entity capacity, so Initialize never allocates fewer than 32
    /// entity slots.
    /// </summary>
    internal const int   COMPONENT_MASK_WORD_BYTESIZE = sizeof(int);
    internal const int   COMPONENT_MASK_WORD_BITSIZE  = COMPONENT_MASK_WORD_BYTESIZE * 8;

    /// <summary>
    /// Capacity used by the collection allocation methods when the caller gives none.
    /// </summary>
    public const int DefaultInitialCollectionCapacity = 8;

    /// <summary>
    /// Bump index for never-used entity slots. It starts at 1 and only grows, so every index below
    /// it has been handed out at least once.
    /// </summary>
    private int _usedCount;
    /// <summary>
    /// Number of destroyed slots currently waiting on the free list.
    /// </summary>
    private int _freeCount;
    /// <summary>
    /// Index of the most recently freed entity slot. Each freed slot's Ref.Index stores the next
    /// link, and 0 marks the end of the list.
    /// </summary>
    private int _freeHead;

    // _capacity tracks the user-defined value.
    internal int _capacity;

    // _capacityActual is used when expanding / reducing. 
    private int _capacityActual;

    /// <summary>
    /// One EntityInfo per entity slot. It holds the current reference (index plus version, with the
    /// top version bit set while alive) and flags such as DestroyPending and NotCullable.
    /// </summary>
    internal EntityInfo* _info;
    /// <summary>
    /// Culled bitset, rounded up to whole 64-bit words.
    /// </summary>
    internal long*       _culled;
    /// <summary>
    /// Single allocation holding every component buffer's sparse slice. Buffer i owns the
    /// capacity-long run starting at i * _capacity, so the array holds capacity times buffer-count
    /// entries.
    /// </summary>
    private  ushort*     _sparse;

    // This is used often enough to be worth denormalizing to avoid aliasing during indirection.
    internal ulong* _componentMasks;
    /// <summary>
    /// Bytes of mask per entity: 32 for four 64-bit blocks, 64 for eight.
    /// </summary>
    internal int    _componentMaskSize;
    /// <summary>
    /// Log2 of mask words per entity, so an entity's mask starts at word Index &lt;&lt; shift. With
    /// 4 blocks, entity 5 begins at word 20.
    /// </summary>
    internal int    _componentMaskIndexShift;
    /// <summary>
    /// Either 4 or 8, chosen in Initialize from maxComponents.
    /// </summary>
    internal int    _componentMaskBlockCount;

    /// <summary>
    /// Bits per mask word. Component id c sits in word c &gt;&gt; 6. C# keeps only the low six bits
    /// of a ulong shift count, so 1uL &lt;&lt; c addresses bit c &amp; 63 of that word.
    /// </summary>
    internal const int ComponentMaskBitsPerBlock = sizeof(UInt64) * 8;
    internal const int ComponentMaskMaxBlockCount = 8; // 512 components

    /// <summary>
    /// Array indexed by component type id. Buffers 1 to length - 1 are created in Initialize and
    /// freed in Free; slot 0 is left cleared.
    /// </summary>
    private ComponentDataBuffer* _componentBuffers;
    /// <summary>
    /// Equals ComponentTypeId.Type.Length, so valid component indices run from 1 to length - 1.
    /// </summary>
    private int _componentBuffersLength;

    /// <summary>
    /// Lazily created closure returning this frame. It is cached so the debugger proxy receives the
    /// same delegate every step without a new allocation.
    /// </summary>
    private Func<FrameBase> _thisFrameGetter;

    public abstract PhysicsSceneSettings* PhysicsSceneSettings { get; }

    public abstract Map Map { get; set; }

    public abstract NavMeshRegionMask* NavMeshRegionMask { get; }

    public abstract FrameMetaData* FrameMetaData { get; }

    protected abstract PhysicsEngineState* _physicsState2D { get; }

    protected abstract PhysicsEngineState* _physicsState3D { get; }

    public abstract int UpdateRate { get; }

    public abstract FP DeltaTime { get; set; }

    /// <summary>
    /// Decides whether CommitAllCommands runs in OnFrameSimulateBegin or in OnFrameSimulateEnd.
    /// </summary>
    public abstract CommitCommandsModes CommitCommandsMode { get; }

    /// <summary>
    /// Internal aliases over the protected abstract physics states, so code in this assembly
    /// outside derived classes can reach them.
    /// </summary>
    internal PhysicsEngineState* _physicsStateInternal2D => _physicsState2D;

    internal PhysicsEngineState* _physicsStateInternal3D => _physicsState3D;

    public Navigation Navigation {
      get {
        return _context.Navigation;
      }
    }

    public LayerInfo Layers {
      get {
        return _context.Layers;
      }
    }

    public FrameContext Context {
      get {
        return _context;
      }
    }

    public FrameHeap Heap {
      get {
        return _frameHeap;
      }
    }

    /// <summary>
    /// Verified frames accept every player. Predicted frames accept only players the context
    /// reports as local.
    /// </summary>
    public bool IsPlayerVerifiedOrLocal(PlayerRef player) => IsVerified || _context.IsLocalPlayer(player);

    /// <summary>
    /// Sets up the entity store and must run before any entity or component call, since every array
    /// and buffer is allocated here. With DefaultEntityCapacity 1024 and maxComponents 256, each
    /// entity gets 4 mask words (32 bytes). The mask array is then 32 KB, the culled array 16
    /// words, and the sparse array holds 1024 ushorts per component buffer.
    /// </summary>
    protected static void Initialize(FrameBase f, EntitiesConfig config, int maxComponents = 256) {
      // The bump index starts past reserved slot 0, and the free list starts empty with head 0.
      f._usedCount     = COMPONENT_START_INDEX;
      f._freeCount     = 0;
      f._freeHead      = COMPONENT_START_INDEX - 1;

      // Capacity never drops below 32: a configured 10 becomes 32, while 1024 stays 1024.
      f._capacity       = Math.Max(COMPONENT_MASK_WORD_BITSIZE, config.DefaultEntityCapacity);
      f._capacityActual = f._capacity;

      Assert.Check(COMPONENT_START_INDEX < COMPONENT_MASK_WORD_BITSIZE);

      // Mask width is fixed here. Up to 256 components use 4 words per entity, up to 512 use 8,
      // and anything more throws before any memory is allocated.
      if (maxComponents <= 256) {
        f._componentMaskBlockCount = 4;
        f._componentMaskIndexShift = 2;
      } else if (maxComponents <= 512) {
        f._componentMaskBlockCount = 8;
        f._componentMaskIndexShift = 3;
      } else {
        throw new NotImplementedException("Component count too high");
      }

      f._componentMaskSize = f._componentMaskBlockCount * 8;
      // Allocated cleared, so every entity slot starts with no components.
      f._componentMasks = (ulong*)f.Context.Allocator.AllocAndClear(f._componentMaskSize * f._capacity);

      // The destroy and removal queues live in frame metadata on the frame heap, sized at a
      // quarter of the entity capacity (256 for 1024).
      f.FrameMetaData->_entityDestroyList.Allocate<EntityRef, FrameHeap>(f._frameHeap, f._capacity >> 2, 4);
      f.FrameMetaData->_componentRemovalList.Allocate<ComponentReference, FrameHeap>(f._frameHeap, f._capacity >> 2, 4);

      // _culled size must be the roundup of capacity to keep alignment
      f._culled    = (long*)f.Context.Allocator.AllocAndClear(RoundToCulledByteSize(f._capacity));
      f._info      = (EntityInfo*)f.Context.Allocator.AllocAndClear(sizeof(EntityInfo) * f._capacity);
      // Slot 0 is never handed out. Giving it version Int32.MaxValue makes a default EntityRef
      // (index 0, version 0) fail Exists, and its clear top bit marks it as not alive.
      f._info[0].Ref.Version = Int32.MaxValue;

      // One buffer per registered component type, built from that type's size and flags and from
      // the block settings in config.
      f._componentBuffersLength = ComponentTypeId.Type.Length;
      f._componentBuffers       = (ComponentDataBuffer*)f.Context.Allocator.AllocAndClear(sizeof(ComponentDataBuffer) * f._componentBuffersLength);
      for (Int32 i = 1; i < f._componentBuffersLength; ++i) {
        f._componentBuffers[i] = ComponentDataBuffer.Create(f.Context.Allocator, config, ComponentTypeId.Type[i], ComponentTypeId.Size[i], ComponentTypeId.Flags[i]);
      }

      // All sparse slices come from one cleared allocation, and each buffer is pointed at its own
      // run. ChangeCapacity and Copy rely on this layout when they move or copy the whole array at
      // once.
      f._sparse = (ushort*)f.Context.Allocator.AllocAndClear(sizeof(ushort) * f._capacity * f._componentBuffersLength);
      for (Int32 i = 1; i < f._componentBuffersLength; ++i) {
        var offset = i * f._capacity;
        f._componentBuffers[i]._sparse         = f._sparse + offset;
        f._componentBuffers[i]._sparseCapacity = f._capacity;
      }
    }

    /// <summary>
    /// Releases everything the constructor and Initialize acquired. The frame is unusable
    /// afterwards, because the heap field is nulled and the arrays are freed.
    /// </summary>
    public override void Free() {
      Context.ReleaseHeap(_frameHeap.HeapUnsafe);
      _frameHeap = null;

      Context.Allocator.Free(_info);
      Context.Allocator.Free(_culled);
      Context.Allocator.Free(_sparse);
      Context.Allocator.Free(_componentMasks);

      // Component buffer 0 was never created, so freeing starts at 1.
      for (var i = 1; i < _componentBuffersLength; ++i) {
        ComponentDataBuffer.Free(Context.Allocator, _componentBuffers + i);
      }

      Context.Allocator.Free(_componentBuffers);

      Unsafe.Dispose();
      _dynamicAssetDB.Dispose();
    }

    /// <summary>
    /// Reserves a heap from the context and builds the dynamic asset database. The entity arrays
    /// are not allocated until Initialize runs.
    /// </summary>
    protected FrameBase(FrameContext context) {
      Assert.Check(context != null);
      _context = context;

      // -----------------
      // Frame Heap
      _frameHeap = new FrameHeap(context.ReserveHeap(), new DisabledHeapAllocTracker());

      // -----------------
      // Create DB
      bool isLegacyModeEnabled = context._initialDynamicDB?.IsLegacyModeEnabled ?? false;
      // Legacy mode follows the context's initial database, or false when there is none. When an
      // initial database exists, its contents are copied in so the frame starts from those dynamic
      // assets.
      _dynamicAssetDB = new DynamicAssetDB(context.Allocator, isLegacyModeEnabled);
      if (context._initialDynamicDB != null) {
        _dynamicAssetDB.CopyFrom(context._initialDynamicDB);
      }

      // Links the dynamic database to the shared static resource manager from the context.
      _dynamicAssetDB.StaticResourceManager = Context._resourceManager;
    }

    // -----------------
    // Stats

    public struct Stats {
      public Quantum.Allocator.Heap.Stats HeapStats;

      public int EntityCount;
      /// <summary>
      /// Byte estimate from GetMemoryStats, covering component blocks plus the per-entity arrays.
      /// </summary>
      public int EntityTotalMemory;
    }

    /// <summary>
    /// Sums each component buffer's allocated blocks (block count × entries per block × stride). It
    /// then adds per-entity info, one capacity run of sparse ushorts, and the rounded culled array.
    /// EntityCount is the bump index minus the free-list length, so entities flagged by Destroy but
    /// not yet committed are still counted.
    /// </summary>
    public Stats GetMemoryStats() {
      var totalEntityMemory = 0;

      for (var i = 1; i < _componentBuffersLength; ++i) {
        var componentBuffer = _componentBuffers + i;
        totalEntityMemory += componentBuffer->_blocksListCount * componentBuffer->_blockCapacity * componentBuffer->_stride;
      }

      totalEntityMemory += _capacity * sizeof(EntityInfo);
      totalEntityMemory += _capacity * sizeof(ushort);
      totalEntityMemory += RoundToCulledByteSize(_capacity);

      return new Stats {
        HeapStats         = Quantum.Allocator.Heap.GetStats(_frameHeap.HeapUnsafe),
        EntityCount       = _usedCount - _freeCount,
        EntityTotalMemory = totalEntityMemory,
      };
    }

    /// <summary>
    /// Creates the closure on first access and reuses it on every later call.
    /// </summary>
    private Func<FrameBase> ThisFrameGetter {
      get {
        if (_thisFrameGetter == null) {
          _thisFrameGetter = () => this;
        }

        return _thisFrameGetter;
      }
    }

    /// <summary>
    /// Starts a simulation step. It points the debugger proxy at this frame, runs the metadata's
    /// tracked free, and commits queued removals and destructions when the mode asks for it at the
    /// start. Finally it clears culling, so this step's culling starts from nothing.
    /// </summary>
    public void OnFrameSimulateBegin() {
      EntityRef.DebuggerProxy.CurrentFrameGetter = ThisFrameGetter;
      FrameMetaData->FreeAllTrackedInternal(this);
      if (CommitCommandsMode == CommitCommandsModes.OnFrameSimulationBegin) {
        CommitAllCommands();
      }
      // If culled state is kept after the entity is marked for removal, a Cull(entity) call between CommitAllCommands and ClearCulledState will result in undesired behaviour.
      ClearCulledState();
    }

    /// <summary>
    /// Ends a step: commits queued commands when configured to do so at the end, then detaches the
    /// debugger proxy.
    /// </summary>
    public void OnFrameSimulateEnd() {
      if (CommitCommandsMode == CommitCommandsModes.OnFrameSimulationEnd) {
        CommitAllCommands();
      }

      EntityRef.DebuggerProxy.CurrentFrameGetter = null;
    }

    /// <summary>
    /// Culling applies only to predicted frames. On a verified frame this returns false even when
    /// the entity's bit is set.
    /// </summary>
    public bool Culled(EntityRef entityRef) {
      return IsPredicted && IsCulled(entityRef);
    }

    // -----------------
    public int ComponentCount<T>(Boolean includePendingRemoval = false) where T : unmanaged, IComponent {
      // With includePendingRemoval, components flagged by Remove or Destroy but not yet committed
      // are counted too.
      var collection = GetDataBuffer<T>();
      return includePendingRemoval ? collection->Count : collection->UsedCount;
    }
    public int ComponentCount(int componentIndex, Boolean includePendingRemoval = false) {
      ComponentDataBuffer* array = _componentBuffers + componentIndex;
      return includePendingRemoval ? array->Count : array->UsedCount;
    }

    /// <summary>
    /// Adds a component and assigns the default value to it.
    /// </summary>
    public AddResult Add<T>(EntityRef entity) where T : unmanaged, IComponent {
      // Delegates with default(T). Because Add never overwrites, an existing component keeps its
      // value.
      return Add(entity, default(T));
    }

    /// <summary>
    /// Returns true if the entity has all components of <paramref name="set"/>.
    /// </summary>
    public bool Has(EntityRef entityRef, ComponentSet set) {
      // Goes through GetComponentSet, which throws for an entity that does not exist. This
      // overload therefore throws in the case where Has(entity, index) would return false.
      return GetComponentSet(entityRef).IsSupersetOf(in set);
    }

    /// <summary>
    /// Assigns value to a component. If an entity does not have a component, it is added.
    /// </summary>
    /// <returns><see cref="AddResult.ComponentAdded"/> when the entity did not have the component and it was added;<br/>
    /// <see cref="AddResult.ComponentAlreadyExists"/> when the entity already had the component and the component was not modified;<br/>
    /// <see cref="AddResult.EntityDoesNotExist"/> when the entity did not exist.</returns>
    public AddResult Add<T>(EntityRef entity, T value) where T : unmanaged, IComponent {
      // Only a missing component is written; an existing one is left untouched. That is how Add
      // differs from Set.
      if (Exists(entity)) {
        if (Has(entity, ComponentTypeId<T>.Id)) {
          return AddResult.ComponentAlreadyExists;
        } else {
          Set(entity, value);
          return AddResult.ComponentAdded;
        }
      } else {
        return AddResult.EntityDoesNotExist;
      }
    }

    /// <summary>
    /// Adds a component and assigns the default value to it.
    /// </summary>
    public AddResult Add<T>(EntityRef entity, out T* result) where T : unmanaged, IComponent {
      return Add(entity, default(T), out result);
    }

    /// <summary>
    /// Assigns value to a component. If an entity does not have a component, it is added.
    /// </summary>
    public AddResult Add<T>(EntityRef entity, T value, out T* result) where T : unmanaged, IComponent {
      if (Exists(entity)) {
        if (Has(entity, ComponentTypeId<T>.Id)) {
          // On ComponentAlreadyExists the out pointer is null, unlike AddOrGet, which returns the
          // existing data.
          result = null;
          return AddResult.ComponentAlreadyExists;
        } else {
          Set(entity, value);
          // The pointer is read after Set, so it addresses the slot just filled.
          result = (T*)(_componentBuffers[ComponentTypeId<T>.Id].GetDataPointer(entity));
          return AddResult.ComponentAdded;
        }
      } else {
        result = null;
        return AddResult.EntityDoesNotExist;
      }
    }

    /// <summary>
    /// Value-only form; the resulting data pointer is discarded.
    /// </summary>
    public AddResult Add(EntityRef entity, Int32 componentIndex, void* value) {
      void* dummy;
      return Add(entity, componentIndex, value, out dummy);
    }

    public AddResult Add(EntityRef entity, Int32 componentIndex, out void* result) {
      // Passes a null value pointer through to Set.
      return Add(entity, componentIndex, null, out result);
    }

    public AddResult Add(EntityRef entity, Int32 componentIndex, void* value, out void* result) {
      // Index 0 and indices at or beyond the buffer count are rejected before the entity is
      // examined.
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }
      if (Exists(entity)) {
        if (Has(entity, componentIndex)) {
          result = null;
          return AddResult.ComponentAlreadyExists;
        } else {
          Set(entity, componentIndex, value);
          result = _componentBuffers[componentIndex].GetDataPointer(entity);
          return AddResult.ComponentAdded;
        }
      } else {
        result = null;
        return AddResult.EntityDoesNotExist;
      }
    }

    /// <summary>
    /// Will add the component if the entity does not have it.
    /// Will not replace the value of the component if the entity already had it.
    /// </summary>
    /// <returns>True if the entity exists.</returns>
    public bool AddOrGet<T>(EntityRef entity, out T* result) where T : unmanaged, IComponent {
      // Returns the data pointer whether the component was just added with default(T) or was
      // already present, so an existing entity always yields writable storage.
      if (Exists(entity)) {
        if (!Has(entity, ComponentTypeId<T>.Id)) {
          Set(entity, default(T));
        }

        result = (T*)(_componentBuffers[ComponentTypeId<T>.Id].GetDataPointer(entity));
        return true;
      } else {
        result = null;
        return false;
      }
    }

    /// <summary>
    /// Will add the component if the entity does not have it.
    /// Will not replace the value of the component if the entity already had it.
    /// </summary>
    /// <returns>True if the entity exists.</returns>
    public bool AddOrGet(EntityRef entity, Int32 componentIndex, out void* result) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }

      if (Exists(entity)) {
        if (!Has(entity, componentIndex)) {
          // Adds with a null value pointer; what the new slot holds is decided by the buffer's
          // Set.
          Set(entity, componentIndex, null);
        }

        result = _componentBuffers[componentIndex].GetDataPointer(entity);
        return true;
      } else {
        result = null;
        return false;
      }
    }

    /// <summary>
    /// Assigns value to a component.
    /// </summary>
    /// <returns><see cref="AddResult.ComponentAdded"/> when the entity did not have the component and it was added;<br/>
    /// <see cref="SetResult.ComponentUpdated"/> when the entity already had the component and the component was updated;<br/>
    /// <see cref="SetResult.EntityDoesNotExist"/> when the entity does not exist.</returns>
    public SetResult Set<T>(EntityRef entity, T value) where T : unmanaged, IComponent {
      // Writes the value, then sets the mask bit and raises added callbacks only if the bit was
      // clear. Example: the first Set of component id 70 on entity 5 (4-word masks) reads word 20
      // + 1 = 21, finds bit 6 clear, writes the data, sets the bit, and calls the type's OnAdded
      // and then the frame signal. A second Set finds the bit set and returns ComponentUpdated
      // without callbacks.
      if (!Exists(entity)) {
        return SetResult.EntityDoesNotExist;
      }

      Int32   typeId        = ComponentTypeId<T>.Id;
      // Start of this entity's mask words.
      ulong*  componentMask = _componentMasks + (entity.Index << _componentMaskIndexShift);
      var     added         = false;

      // A component removed earlier this frame still has its slot; setting it again cancels the
      // pending removal, which the commit then skips.
      if ((*(componentMask + (typeId >> 6)) & (1uL << typeId)) == 0 && _componentBuffers[typeId]._sparse[entity.Index] != 0) {
        _componentBuffers[typeId]._pendingRemoval--;
      }

      // Data is written before the mask bit is set, so the callbacks below read the new value
      // through GetDataPointer.
      _componentBuffers[typeId].Set(Context.Allocator, entity, value);

      // The bit is clear both on a first add and when re-adding after a Remove this frame. Both
      // cases count as added and raise callbacks.
      if ((*(componentMask + (typeId >> 6)) & (1uL << typeId)) == 0) {
        added = true;
        *(componentMask + (typeId >> 6)) |= (1uL << typeId);

        // The type-level callback runs before the frame's signal.
        if (ComponentTypeId.Callbacks[typeId].OnAdded != null) {
          ComponentTypeId.Callbacks[typeId].OnAdded(this, entity, _componentBuffers[typeId].GetDataPointer(entity));
        }

        if (_ComponentSignalsOnAdded[typeId] != null) {
          _ComponentSignalsOnAdded[typeId](entity, _componentBuffers[typeId].GetDataPointer(entity));
        }
      }

      return added ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    /// <summary>
    /// Assigns value to a component.
    /// </summary>
    public SetResult Set(EntityRef entity, Int32 componentIndex, void* value) {
      // Runtime-index form of Set<T>, in the same order: cancel a pending removal, write the data,
      // then set the bit and raise callbacks on a new add.
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }
      if (!Exists(entity)) {
        return SetResult.EntityDoesNotExist;
      }
      ulong*  componentMask = _componentMasks + (entity.Index << _componentMaskIndexShift);
      var     added         = false;

      if ((*(componentMask + (componentIndex >> 6)) & (1uL << componentIndex)) == 0 && _componentBuffers[componentIndex]._sparse[entity.Index] != 0) {
        _componentBuffers[componentIndex]._pendingRemoval--;
      }

      _componentBuffers[componentIndex].Set(Context.Allocator, entity, value);

      if ((*(componentMask + (componentIndex >> 6)) & (1uL << componentIndex)) == 0) {
        added = true;
        *(componentMask + (componentIndex >> 6)) |= (1uL << componentIndex);

        if (ComponentTypeId.Callbacks[componentIndex].OnAdded != null) {
          ComponentTypeId.Callbacks[componentIndex].OnAdded(this, entity, _componentBuffers[componentIndex].GetDataPointer(entity));
        }

        if (_ComponentSignalsOnAdded[componentIndex] != null) {
          _ComponentSignalsOnAdded[componentIndex](entity, _componentBuffers[componentIndex].GetDataPointer(entity));
        }
      }

      return added ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    /// <summary>
    /// Returns a pointer to a component data array.
    /// </summary>
    internal ComponentDataBuffer* GetComponentDataBuffer<T>() where T : unmanaged, IComponent {
      // Unlike GetDataBuffer<T>, this performs no stride assertion.
      return _componentBuffers + ComponentTypeId<T>.Id;
    }

    /// <summary>
    /// Checks that the entity exists, but not that it holds T; the pointer comes from the buffer's
    /// own lookup.
    /// </summary>
    internal T* GetPointer<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      CheckExistsAndThrowIfNot(entityRef);
      return (T*)_componentBuffers[ComponentTypeId<T>.Id].GetDataPointer(entityRef);
    }

    internal void* GetPointer(EntityRef entityRef, Int32 componentIndex) {
      CheckExistsAndThrowIfNot(entityRef);
      CheckComponentExistsAndThrowIfNot(componentIndex);
      return _componentBuffers[componentIndex].GetDataPointer(entityRef);
    }

    /// <summary>
    /// Inlines the existence and mask tests so it can use the buffer's fast lookup. That lookup is
    /// reached only after the version matches and the mask bit is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetPointer<T>(EntityRef entityRef, out T* value) where T : unmanaged, IComponent {
      Int32   typeId        = ComponentTypeId<T>.Id;
      // Casting to uint makes a negative index wrap to a huge value, so one comparison rejects
      // both negative and too-large indices; for example, -1 becomes 4294967295.
      var     indexValid    = (uint)entityRef.Index < (uint)_capacity && _info[entityRef.Index].Ref.Version == entityRef.Version;
      // The mask pointer may be computed for an out-of-range index. It is dereferenced only when
      // indexValid is true, because && short-circuits.
      ulong*  componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
      if (indexValid && (*(componentMask + (typeId >> 6)) & (1uL << typeId)) != 0) {
        value = (T*)(_componentBuffers[typeId].GetDataPointerFastUnsafe(entityRef));
        return true;
      }
      value = null;
      return false;
    }

    /// <summary>
    /// Runtime-index form. An invalid component index throws instead of returning false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetPointer(EntityRef entityRef, Int32 componentIndex, out void* value) {
      CheckComponentExistsAndThrowIfNot(componentIndex);
      var     indexValid    = (uint)entityRef.Index < (uint)_capacity && _info[entityRef.Index].Ref.Version == entityRef.Version;
      ulong*  componentMask = _componentMasks       + (entityRef.Index << _componentMaskIndexShift);
      if (indexValid && (*(componentMask + (componentIndex >> 6)) & (1uL << componentIndex)) != 0) {
        value = _componentBuffers[componentIndex].GetDataPointerFastUnsafe(entityRef);
        return true;
      }
      value = null;
      return false;
    }

    /// <summary>
    /// Throws if the entity does not exist; otherwise returns the component by value.
    /// </summary>
    public T Get<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      CheckExistsAndThrowIfNot(entityRef);
      return _componentBuffers[ComponentTypeId<T>.Id].GetData<T>(entityRef);
    }

    /// <summary>
    /// Returns true if the entity has this component with index value. False if otherwise.
    /// </summary>
    public bool Has(EntityRef entityRef, Int32 componentIndex) {
      Assert.Check(componentIndex > 0 && componentIndex < ComponentTypeId.Type.Length);
      // Existence and mask test in one step: a stale or out-of-range reference yields false
      // instead of throwing.
      if ((uint)entityRef.Index < (uint)_capacity && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        return (*(componentMask + (componentIndex >> 6)) & (1uL << componentIndex)) != 0;
      } else return false;
    }

    /// <summary>
    /// Returns true if the entity has this component. False if otherwise.
    /// </summary>
    public bool Has<T>(EntityRef entityRef) where T: unmanaged, IComponent {
      return Has(entityRef, ComponentTypeId<T>.Id);
    }

    /// <summary>
    /// Passes back the component's value if the entity has this component. Otherwise, <paramref name="value"/> is default and the return value is false.
    /// </summary>
    public bool TryGet<T>(EntityRef entityRef, out T value) where T : unmanaged, IComponent {
      // Copies the component out through the fast lookup. value is default when the entity is
      // missing, stale, or lacks T.
      Int32 typeId = ComponentTypeId<T>.Id;
      if ((uint)entityRef.Index < (uint)_capacity && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        ulong*    componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        if ((*(componentMask + (typeId >> 6)) & (1uL << typeId)) != 0) {
          value = *((T*)(_componentBuffers[typeId].GetDataPointerFastUnsafe(entityRef)));
          return true;
        }
      }
      value = default;
      return false;
    }

    /// <summary>
    /// Flags one component for removal. The buffer marks it pending, and removal callbacks run
    /// while the data is still reachable. Then the mask bit is cleared and a ComponentReference is
    /// queued for CommitRemoves. Returns false with no side effects when the reference is stale or
    /// lacks the component.
    /// </summary>
    internal bool RemoveComponentIndexUnchecked(EntityRef entityRef, Int32 componentIndex) {
      Assert.Check(componentIndex > 0 && componentIndex < ComponentTypeId.Type.Length);
      if (Has(entityRef, componentIndex)) {
        _componentBuffers[componentIndex].RemovalPending(entityRef);
        // Signals fire before the bit is cleared, so inside OnRemoved handlers Has and the data
        // pointer still report the component.
        ComponentRemoveSignals(entityRef, componentIndex);

        ulong*    componentMask     = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        *(componentMask + (componentIndex >> 6)) &= ~(1uL << componentIndex);

        var cref = new ComponentReference(entityRef, componentIndex);
        // Queued by entity and component. The slot is freed only at commit, and a Set before then
        // cancels the removal.
        QHashCollection.Add(_frameHeap, FrameMetaData->_componentRemovalList.GetCurrentQHashCollection<ComponentReference, FrameHeap>(_frameHeap), cref, (UInt32)cref.GetHashCode());
        return true;
      } else return false;
    }

    /// <summary>
    /// Flags a component for future removal. The removal can be committed immediately.
    /// </summary>
    /// <remarks>
    /// The removed component is still accessible between the time it is flagged for removal and the time it is committed.
    /// When a component is removed while the <see cref="Handlers.IOnRemoved"/> interface, that entity
    /// is in a volative state and further adding and removing of components may lead to unusual behavior.
    /// </remarks>
    /// <returns>Returns true if the component existed</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Remove<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return RemoveComponentIndexUnchecked(entityRef, ComponentTypeId<T>.Id);
    }

    /// <summary>
    /// Flags a component for future removal. The removal can be committed immediately.
    /// </summary>
    /// <remarks>
    /// The removed component is still accessible between the time it is flagged for removal and the time it is committed.
    /// When a component is removed while the <see cref="Handlers.IOnRemoved"/> interface, that entity
    /// is in a volative state and further adding and removing of components may lead to unusual behavior.
    /// </remarks>
    /// <returns>Returns true if the component existed</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Remove(EntityRef entityRef, Type componentType) {
      // Resolves the type to its component index before flagging.
      return RemoveComponentIndexUnchecked(entityRef, ComponentTypeId.GetComponentIndex(componentType));
    }

    /// <summary>
    /// Flags a component for future removal. The removal can be committed immediately.
    /// </summary>
    /// <remarks>
    /// The removed component is still accessible between the time it is flagged for removal and the time it is committed.
    /// When a component is removed while the <see cref="Handlers.IOnRemoved"/> interface, that entity
    /// is in a volative state and further adding and removing of components may lead to unusual behavior.
    /// </remarks>
    /// <returns>Returns true if the component existed</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Remove(EntityRef entityRef, Int32 componentIndex) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }
      return RemoveComponentIndexUnchecked(entityRef, componentIndex);
    }

    /// <summary>
    /// Removals are committed before destructions, because CommitRemoves asserts against the
    /// destroy list. CommitDestroys then resets that list and zeroes the masks CommitRemoves reads.
    /// </summary>
    internal void CommitAllCommands() {
      CommitRemoves();
      CommitDestroys();
    }

    /// <summary>
    /// Throws for a missing entity. Otherwise it reinterprets the entity's mask words as a
    /// component set, directly for 8 words or through the 256-bit set for 4 words, so the result
    /// type is the same either way.
    /// </summary>
    public ComponentSet GetComponentSet(EntityRef entityRef) {
      CheckExistsAndThrowIfNot(entityRef);

      var componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
      if (_componentMaskBlockCount == ComponentMaskMaxBlockCount) {
        return *(ComponentSet*)componentMask;
      } else {
        Assert.Check(_componentMaskBlockCount == 4);
        return (ComponentSet)(*(ComponentSet256*)componentMask);
      }
    }

    /// <summary>
    /// Non-throwing form; set is default when the reference is stale or out of range.
    /// </summary>
    public bool TryGetComponentSet(EntityRef entityRef, out ComponentSet set) {
      if ((uint)entityRef.Index < (uint)_capacity && _info[entityRef.Index].Ref.Version == entityRef.Version) {
        var componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
        if (_componentMaskBlockCount == ComponentMaskMaxBlockCount) {
          set = *(ComponentSet*)componentMask;
        } else {
          Assert.Check(_componentMaskBlockCount == 4);
          set = (ComponentSet)(*(ComponentSet256*)componentMask);
        }

        return true;
      } else {
        set = default;
        return false;
      }
    }

    /// <summary>
    /// Destroy sets the flag before raising removal signals and bumps the version after them. So
    /// this returns true for the original reference only while those signals run. Afterwards the
    /// reference no longer exists and this returns false.
    /// </summary>
    public bool DestroyPending(EntityRef entityRef) {
      if (Exists(entityRef)) {
        var entityInfo = _info + entityRef.Index;
        return ((entityInfo)->Flags & EntityFlags.DestroyPending) != 0;
      } else return false;
    }

    /// <summary>
    /// Flags an entity for future destruction.
    /// </summary>
    /// <returns>Returns true if the entity existed</returns>
    public bool Destroy(EntityRef entityRef) {
      if (!Exists(entityRef)) {
        return false;
      }

      EntityInfo* entityInfo = _info + entityRef.Index;
      // The flag is set first, so handlers invoked below can detect the teardown through
      // DestroyPending.
      entityInfo->Flags      |= EntityFlags.DestroyPending;

      int blockCount                   = _componentMaskBlockCount;
      int componentIndex               = 0;
      ulong* componentMask             = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
      // Snapshot of the mask, taken before any signal runs. Iteration walks this copy, so
      // components that handlers add or remove do not change which ones get removal signals. Only
      // the first blockCount words are filled.
      ulong* originalComponents        = stackalloc ulong[ComponentMaskMaxBlockCount];
      *originalComponents              = *componentMask;
      *(originalComponents + 1)        = *(componentMask  + 1);
      *(originalComponents + 2)        = *(componentMask  + 2);
      *(originalComponents + 3)        = *(componentMask  + 3);

      if (blockCount == ComponentMaskMaxBlockCount) {
        *(originalComponents + 4)        = *(componentMask  + 4);
        *(originalComponents + 5)        = *(componentMask  + 5);
        *(originalComponents + 6)        = *(componentMask  + 6);
        *(originalComponents + 7)        = *(componentMask  + 7);
      } else {
        Assert.Check(blockCount == 4);
      }

      // Walks the snapshot in halving steps, skipping empty 64-, 32- and 16-bit parts and adding
      // their width to componentIndex. Each byte tests its own bits and then always advances by 8.
      // Example: word 0 equal to 0x104 yields component 2 (byte 0, bit 2) and component 8 (byte 1,
      // bit 0), then skips 16 and 32 to reach 64. The casts read low halves first, matching bit
      // numbering on little-endian hosts.
      for (var blockArrayIndex = 0; blockArrayIndex < blockCount; ++blockArrayIndex) {
        var block = *(originalComponents + blockArrayIndex);

        if (block == 0) {
          componentIndex += 1 << 6;
          continue;
        }

        for (var blockUintIndex = 0; blockUintIndex < 2; ++blockUintIndex) {
          var uintBlock = ((uint*)&block)[blockUintIndex];
          if (uintBlock != 0) {
            for (var blockUShortIndex = 0; blockUShortIndex < 2; ++blockUShortIndex) {
              var ushortBlock = ((ushort*)&uintBlock)[blockUShortIndex];
              if (ushortBlock != 0) {
                for (var byteIndex = 0; byteIndex < 2; ++byteIndex) {
                  var b = ((byte*)&ushortBlock)[byteIndex];
                  for (var bitIndex = 0; b != 0; b >>= 1, ++bitIndex) {
                    if ((b & 1) == 1) {
                      // Marks the slot pending and raises removal callbacks. Unlike Remove, the
                      // mask bits stay set until CommitDestroys.
                      _componentBuffers[componentIndex + bitIndex].RemovalPending(entityRef);
                      ComponentRemoveSignals(entityRef, componentIndex + bitIndex);
                    }
                  }

                  componentIndex += 1 << 3;
                }
              } else {
                componentIndex += 1 << 4;
              }
            }
          } else {
            componentIndex += 1 << 5;
          }
        }
      }

      // Any difference between the snapshot and the live mask means a handler changed the entity's
      // components mid-destroy. This is only logged, not undone.
      if ((*originalComponents        != *componentMask    ||
           *(originalComponents + 1)  != *(componentMask   + 1) ||
           *(originalComponents + 2)  != *(componentMask   + 2) ||
           *(originalComponents + 3)  != *(componentMask   + 3) ||
          (blockCount == ComponentMaskMaxBlockCount &&
           (*(originalComponents + 4) != *(componentMask  + 4) ||
            *(originalComponents + 5) != *(componentMask  + 5) ||
            *(originalComponents + 6) != *(componentMask  + 6) ||
            *(originalComponents + 7) != *(componentMask  + 7))))) {
        Log.Error($"At least one component was added or removed to {entityRef} during an OnRemoved signal that was called as the entity was being destroyed." +
                  $" Query FrameBase.DestroyPending(EntityRef entityRef) to see if an entity is being destroyed.");
      }

      // The reference is queued before its version changes, so the queued key carries the version
      // the caller used.
      QHashCollection.Add(_frameHeap, FrameMetaData->_entityDestroyList.GetCurrentQHashCollection<EntityRef, FrameHeap>(_frameHeap), entityInfo->Ref, (UInt32) entityInfo->Ref.GetHashCode());

      // Strips the alive bit, then increments: version 0x80000001 becomes 1, then 2. Every
      // existing reference to the entity stops passing Exists at once, and Create later finds the
      // non-negative version its assertion expects.
      entityInfo->Ref.Version &= Int32.MaxValue;
      entityInfo->Ref.Version = (entityInfo->Ref.Version + 1) & Int32.MaxValue;

      return true;
    }

    // Allocate more memory to hold additional entities. Avoid creating it if you know the capacity.
    private void ChangeCapacity(Int32 newCapacity) {
      // When growing, if the arrays were left larger than the logical capacity by an earlier
      // shrink, only the sparse slices are respaced. Otherwise every per-entity array gets new
      // storage.
      if (_capacity < newCapacity) {
        if (_capacityActual >= newCapacity) {
          // Case when new entity capacity can be handled with existing _capacityActual.
          // Just expand the _componentBuffers. 
          Assert.Check(_capacityActual > 0);
          Assert.Check(_capacity != _capacityActual);
          Int32 oldCapacity = _capacity;
          {
            // The sparse array is respaced in place, so the old layout is first copied to
            // temporary storage and each buffer reads from there. Example: after a shrink from
            // 2048 to 1024, growing back to 2048 moves buffer i's slice from offset i*1024 to
            // i*2048.
            ushort* oldSparse = (ushort*)Context.TempAllocate(sizeof(ushort) * oldCapacity * _componentBuffersLength, 8);
            Utils.Copy(oldSparse, _sparse, sizeof(ushort) * oldCapacity * _componentBuffersLength);

            _capacity = newCapacity;
            for (Int32 i = 1; i < _componentBuffersLength; ++i) {
              _componentBuffers[i].ChangeEntityCapacity(oldSparse + (i * oldCapacity), oldCapacity,
                                                        _sparse  + (i * newCapacity), newCapacity);
            }
          }
        } else {
          // Here the logical and allocated capacities match, so culled, info, masks and sparse all
          // receive storage sized for newCapacity.
          Assert.Check(_capacity == _capacityActual);
          Int32  oldCapacity    = _capacity;
          Int32  cullSizeInByte = RoundToCulledByteSize(newCapacity);
          // Culled bits move into a fresh cleared block; the tail beyond the old words stays zero.
          long*  newCulled      = (long*)Context.Allocator.AllocAndClear(cullSizeInByte);
          {
            Utils.Copy(newCulled, _culled, RoundToCulledByteSize(_capacity));
          }
          {
            // Info and masks are expanded from their old byte sizes to the new ones. Both capacity
            // fields are updated here, and the sparse move below uses the saved oldCapacity for
            // its source layout.
            _info             = (EntityInfo*)Context.Allocator.Expand(_info,             sizeof(EntityInfo)  * _capacity, sizeof(EntityInfo)  * newCapacity);
            _componentMasks   = (ulong*)     Context.Allocator.Expand(_componentMasks,    _componentMaskSize * _capacity,  _componentMaskSize * newCapacity);
            
            
            _capacity       = newCapacity;
            _capacityActual = newCapacity;
          }
          {
            // Each buffer copies its slice from the old stride into the new array at the new
            // stride; the old culled and sparse blocks are freed afterwards.
            ushort* newSparse   = (ushort*)   Context.Allocator.AllocAndClear(      sizeof(ushort)      * _capacity * _componentBuffersLength);
            
            for (Int32 i = 1; i < _componentBuffersLength; ++i) {
              _componentBuffers[i].ChangeEntityCapacity(_sparse  + (i * oldCapacity),  oldCapacity,
                                                        newSparse + (i * _capacity),  _capacity);
            }

            Context.Allocator.Free(_culled);
            _culled = newCulled;
            Context.Allocator.Free(_sparse);
            _sparse = newSparse;
          }
        }
      } else if(_capacity > newCapacity) {
        // Shrinking keeps the allocation, leaving _capacityActual untouched, and clears everything
        // past the new capacity. Example: going from 2048 to 1024 clears 1024 info entries, culled
        // bytes 128 to 255, and the mask words from index 1024 << shift onward.
        var oldCap = _capacity;
        var capDiff = oldCap - newCapacity;
        _capacity = newCapacity;
        // Slices are respaced in place from the old stride to the new one.
        for(Int32 i = 1; i < _componentBuffersLength; ++i) {
          _componentBuffers[i].ChangeEntityCapacity(_sparse + (i * oldCap), oldCap,
                                                    _sparse + (i * newCapacity), newCapacity);
        }

        Utils.Clear(_info + _capacity, sizeof(EntityInfo) * capDiff);
        {
          int oldCulledSize = RoundToCulledByteSize(oldCap);
          int newCulledSize = RoundToCulledByteSize(newCapacity);

          Utils.Clear(((byte*)_culled) + newCulledSize, oldCulledSize - newCulledSize);
        }
        {
          Utils.Clear(_sparse + (_capacity * _componentBuffersLength), sizeof(ushort) * capDiff * _componentBuffersLength);
        }
        {
          Utils.Clear(_componentMasks + (_capacity << _componentMaskIndexShift), sizeof(ulong) * (capDiff << _componentMaskIndexShift));
        }
      }
    }


    // ----------------------------------------------------------------------------------------------
    // Prototypes

    /// <summary>
    /// Create a new entity and materialize a prototype using the specified asset.
    /// The asset must be resolvable.
    /// </summary>
    /// <returns>Reference to the new entity.</returns>
    public EntityRef Create(AssetRef<EntityPrototype> prototype) {
      // Resolves the asset first and throws if it is missing, so a bad reference creates no
      // entity.
      var asset = FindAsset<EntityPrototype>(prototype);
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentOutOfRangeException(nameof(prototype), $"Could not find prototype asset '{prototype.Id}'");
      }

      return Create(asset);
    }

    /// <summary>
    /// Create a new entity and materialize a prototype.
    /// </summary>
    /// <param name="prototype">The asset of the prototype to be materialized.</param>
    /// <returns>Reference to the new entity.</returns>
    public EntityRef Create(EntityPrototype prototype) {
      // The entity is created before materialization. Listeners on the prototype's components run
      // next, and the frame-wide signal runs last.
      var entity = Create();
      var prototypeRef = EntityPrototypeRef.FromPrototypeAsset(prototype);
      MaterializePrototypeInternal(entity, prototype.Container, prototypeRef);

      if (prototype.Container.HasAnyListeners) {
        InvokeEntityPrototypeMaterializedListeners(entity, prototype.Container, prototypeRef);
      }

      _SignalOnEntityPrototypeMaterialized?.Invoke(entity, prototypeRef);

      return entity;
    }

    /// <summary>
    /// Materialize all Entity Prototypes found in Map Data.
    /// </summary>
    public void Create(ComponentPrototypeSet[] prototypes, Map parentAsset) {
      // All entities are created before any is materialized, and the whole array is passed in, so
      // a prototype can refer to other entities from the same map.
      var entities = new EntityRef[prototypes.Length];

      for (var i = 0; i < prototypes.Length; ++i) {
        entities[i] = Create();
      }

      var hasAnyListeners = false;
      for (var i = 0; i < prototypes.Length; ++i) {
        MaterializePrototypeInternal(entities[i], prototypes[i], EntityPrototypeRef.FromMasterAsset(parentAsset, i), entities, null);
        // Each map entity records its position in the prototype array, or -1 when the parent is a
        // DynamicMap.
        Add(entities[i], new MapEntityLink {Index = parentAsset is DynamicMap ? -1 : i});
        // Listener presence is gathered so the whole listener pass can be skipped when no
        // prototype has listeners.
        hasAnyListeners |= prototypes[i].HasAnyListeners;
      }

      // Listeners run only after every entity is materialized, so each one sees all the other map
      // entities fully built.
      if (hasAnyListeners) {
        for (var i = 0; i < prototypes.Length; ++i) {
          if (prototypes[i].HasAnyListeners) {
            InvokeEntityPrototypeMaterializedListeners(entities[i], prototypes[i], EntityPrototypeRef.FromMasterAsset(parentAsset, i));
          }
        }
      }

      // The frame signal fires last, once per entity, in array order.
      if (_SignalOnEntityPrototypeMaterialized != null) {
        for (var i = 0; i < prototypes.Length; ++i) {
          _SignalOnEntityPrototypeMaterialized(entities[i], EntityPrototypeRef.FromMasterAsset(parentAsset, i));
        }
      }
    }

    public SetResult Set(EntityRef entity, AssetRef<EntityPrototype> prototype) {
      return Set(entity, FindAsset(prototype));
    }

    /// <summary>
    /// Materializes onto an existing entity. Returns ComponentAdded when
    /// MaterializePrototypeInternal returns true, and ComponentUpdated otherwise.
    /// </summary>
    public SetResult Set(EntityRef entity, EntityPrototype prototype) {
      if (!Exists(entity)) {
        return SetResult.EntityDoesNotExist;
      }

      var prototypeRef = EntityPrototypeRef.FromPrototypeAsset(prototype);
      var componentAdded = MaterializePrototypeInternal(entity, prototype.Container, prototypeRef);

      if (prototype.Container.HasAnyListeners) {
        InvokeEntityPrototypeMaterializedListeners(entity, prototype.Container, prototypeRef);
      }

      _SignalOnEntityPrototypeMaterialized?.Invoke(entity, prototypeRef);

      return componentAdded ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    public SetResult Set(EntityRef entity, AssetRef<EntityPrototype> prototype, out ComponentSet overwrittenComponents) {
      return Set(entity, FindAsset(prototype), out overwrittenComponents);
    }

    public SetResult Set(EntityRef entity, EntityPrototype prototype, out ComponentSet overwrittenComponents) {
      if (!Exists(entity)) {
        overwrittenComponents = default;
        return SetResult.EntityDoesNotExist;
      }

      var prototypeRef = EntityPrototypeRef.FromPrototypeAsset(prototype);
      ComponentSet set = default;
      // Passing a pointer to the local set lets materialization record the components it
      // overwrote; the set is copied to the out parameter afterwards.
      var componentAdded = MaterializePrototypeInternal(entity, prototype.Container, prototypeRef, null, &set);
      overwrittenComponents = set;

      if (prototype.Container.HasAnyListeners) {
        InvokeEntityPrototypeMaterializedListeners(entity, prototype.Container, prototypeRef);
      }

      _SignalOnEntityPrototypeMaterialized?.Invoke(entity, prototypeRef);

      return componentAdded ? SetResult.ComponentAdded : SetResult.ComponentUpdated;
    }

    /// <summary>
    /// Calls each component prototype in the set that implements the listener interface, in
    /// container order.
    /// </summary>
    private void InvokeEntityPrototypeMaterializedListeners(EntityRef entity, ComponentPrototypeSet container, EntityPrototypeRef prototypeRef) {
      Assert.Check(container.HasAnyListeners);
      Assert.Check(container.IsValid);

      foreach (var component in container.Components) {
        if (component is IEntityPrototypeMaterializedListener listener) {
          listener.OnEntityPrototypeMaterialized(this, entity, prototypeRef);
        }
      }
    }

    /// <summary>
    /// Returns a reference to a new entity. Entities are pointers to memory and
    /// will exist until destroyed.
    /// </summary>
    /// <returns>A reference to the entity</returns>
    public EntityRef Create() {
      Int32       index;
      EntityInfo* info;

      // Reuses the most recently freed slot when the free list is non-empty. That slot's Ref.Index
      // holds the next link, which becomes the new head.
      if (_freeHead != 0) {
        index = _freeHead;
        info  = _info + index;
        _freeHead = info->Ref.Index;
        _freeCount--;
      } else {

        // Bump allocation doubles capacity when full. With capacity 1024 and _usedCount 1024, the
        // arrays grow to 2048 and index 1024 is handed out.
        if (_usedCount == _capacity) {
          ChangeCapacity(_capacity * 2);
        }

        Assert.Check(_usedCount < _capacity);

        index = _usedCount++;
        info  = _info + index;

        Assert.Check(index < _capacity);
      }

      // Ref.Index is restored, because slots on the free list reused it as the next link.
      info->Ref.Index = index;
      // The version moves up by one and gains the alive bit. A reused slot at version 2 becomes 3
      // | Int32.MinValue, and a cleared slot at 0 becomes 1 | Int32.MinValue, so references to the
      // slot's previous occupant never match.
      Assert.Check((info->Ref.Version >= 0));
      info->Ref.Version = (info->Ref.Version + 1) & Int32.MaxValue;
      info->Ref.Version = info->Ref.Version | Int32.MinValue;
      return info->Ref;
    }

    /// <summary>
    /// Frame signal first, then the type callback, which is the reverse of the order used when a
    /// component is added. Both receive the data pointer, which is still valid.
    /// </summary>
    private void ComponentRemoveSignals(EntityRef entity, Int32 componentIndex) {
      if (_ComponentSignalsOnRemoved[componentIndex] != null) {
        _ComponentSignalsOnRemoved[componentIndex](entity, _componentBuffers[componentIndex].GetDataPointer(entity));
      }
      if (ComponentTypeId.Callbacks[componentIndex].OnRemoved != null) {
        ComponentTypeId.Callbacks[componentIndex].OnRemoved(this, entity, _componentBuffers[componentIndex].GetDataPointer(entity));
      }
    }

    /// <summary>
    /// Frees every entity queued by Destroy. Each component still set in the mask is removed from
    /// its buffer, the mask is zeroed, flags are cleared, and the slot is pushed onto the free
    /// list. The version keeps the value Destroy gave it, with the alive bit clear.
    /// </summary>
    private void CommitDestroys() {
      FrameMetaData->_entityDestroyList.GetQHashCollections(_frameHeap, out var hashCollections, out var length);

      for (var i = 0; i < length; ++i) {
        var hashCollection = hashCollections + i;
        // An empty collection ends the scan; later collections are not visited.
        if (hashCollection->UsedCount == 0) {
          break;
        }

        // The finally clears each collection even if a buffer removal throws, so its entries are
        // not processed again.
        try {
          for (var j = 0; j < hashCollection->UsedCount; ++j) {
            var entry = QHashCollection.GetEntry(_frameHeap, hashCollection, j);
            Assert.Check(entry->State == QHashCollection.EntryState.Used);

            // Keys carry the version captured before Destroy bumped it, and the slot's
            // DestroyPending flag must still be set.
            var entityRef = QHashCollection.GetKey<EntityRef>(hashCollection, entry);
            var entityInfo = _info + entityRef.Index;
            Assert.Check((entityInfo->Flags & EntityFlags.DestroyPending) == EntityFlags.DestroyPending);

            // Same halving walk as in Destroy, but over the live mask. Components whose bit an
            // earlier Remove cleared were already freed by CommitRemoves, which ran first.
            var componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
            var componentIndex = 0;
            for (var blockIndex = 0; blockIndex < _componentMaskBlockCount; ++blockIndex) {
              var block = *(componentMask + blockIndex);
              if (block == 0) {
                componentIndex += 1 << 6;
                continue;
              }

              for (var blockUintIndex = 0; blockUintIndex < 2; ++blockUintIndex) {
                var uintBlock = ((uint*)&block)[blockUintIndex];
                if (uintBlock != 0) {
                  for (var blockUShortIndex = 0; blockUShortIndex < 2; ++blockUShortIndex) {
                    var ushortBlock = ((ushort*)&uintBlock)[blockUShortIndex];
                    if (ushortBlock != 0) {
                      for (var byteIndex = 0; byteIndex < 2; ++byteIndex) {
                        var b = ((byte*)&ushortBlock)[byteIndex];
                        for (var bitIndex = 0; b != 0; b >>= 1, ++bitIndex) {
                          if ((b & 1) == 1) {
                            _componentBuffers[componentIndex + bitIndex].Remove(entityRef);
                          }
                        }

                        componentIndex += 1 << 3;
                      }
                    } else {
                      componentIndex += 1 << 4;
                    }
                  }
                } else {
                  componentIndex += 1 << 5;
                }
              }

              *(componentMask + blockIndex) = 0;
            }

            // Pushes the slot onto the free list by storing the old head in Ref.Index.
            entityInfo->Ref.Index = _freeHead;
            entityInfo->Flags     = EntityFlags.None;

            _freeHead  = entityRef.Index;
            _freeCount += 1;
          }
        }
        finally {
          QHashCollection.Clear(_frameHeap, hashCollection);
        }
      }

      FrameMetaData->_entityDestroyList.Reset(_frameHeap);
    }

    /// <summary>
    /// Frees the slot of every component queued by Remove. The exception is a component that Set
    /// put back this frame: its pending removal was already cancelled, so its data stays.
    /// </summary>
    private void CommitRemoves() {
      FrameMetaData->_componentRemovalList.GetQHashCollections(_frameHeap, out var hashCollections, out var length);
      for (var i = 0; i < length; ++i) {
        var hashCollection = hashCollections + i;
        if (hashCollection->UsedCount == 0) {
          break;
        }

        try {
          for (var j = 0; j < hashCollection->UsedCount; ++j) {
            var entry = QHashCollection.GetEntry(_frameHeap, hashCollection, j);
            Assert.Check(entry->State == QHashCollection.EntryState.Used);

            var componentReference = QHashCollection.GetKey<ComponentReference>(hashCollection, entry);
            var entityRef          = componentReference.Entity;
            var componentIndex     = componentReference.Component;

            // A clear alive bit means the entity was also destroyed this frame and must appear in
            // the destroy list.
            if ((_info[entityRef.Index].Ref.Version & int.MinValue) == 0) {
              Assert.Check(FrameMetaData->_entityDestroyList.Find(_frameHeap, entityRef, (UInt32)entityRef.GetHashCode()) != null);

              // Increase version so the ComponentReference is no longer valid
              entityRef.Version  &= Int32.MaxValue;
              entityRef.Version  = (entityRef.Version + 1) & Int32.MaxValue;
            }

            // After the same strip-and-increment that Destroy applied, a queued reference to a
            // destroyed entity matches the stored version again. For example, queued 0x80000001
            // against stored 2 gives a local copy of 1, then 2. The mask test then decides, and
            // because Remove cleared this bit, the slot is freed here rather than in
            // CommitDestroys.
            if ((uint)entityRef.Index < (uint)_capacity && _info[entityRef.Index].Ref.Version == entityRef.Version) {
              ulong* componentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);
              // A clear bit means the removal still stands; a set bit means Set re-added the
              // component and cancelled it.
              if ((*(componentMask + (componentIndex >> 6)) & (1uL << componentIndex)) == 0) {
                // The buffer receives the original queued reference, not the adjusted copy.
                _componentBuffers[componentReference.Component].Remove(componentReference.Entity);
              }
            }
          }
        }
        finally {
          QHashCollection.Clear(_frameHeap, hashCollection);
        }
      }

      FrameMetaData->_componentRemovalList.Reset(_frameHeap);
    }

    /// <summary>
    /// Throws InvalidOperationException for a stale or out-of-range reference. Get, GetPointer and
    /// GetComponentSet use it before touching data.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckExistsAndThrowIfNot(EntityRef entityRef) {
      if (Exists(entityRef)) {
      } else throw new InvalidOperationException($"{entityRef} does not exist");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckComponentExistsAndThrowIfNot(Int32 componentIndex) {
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }
    }

    /// <summary>
    /// Compiled out unless DEBUG is defined, so calls to it cost nothing in other builds.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void AssertEntityComponentSetHasComponent(EntityRef entity, Int32 index) {
      // There's no point in checking entity for validity here, since this is just asserting that it does have
      // the component at the specified index.

      var componentMask = _componentMasks + (entity.Index << _componentMaskIndexShift);
      Assert.Check((*(componentMask + (index >> 6)) & (1uL << index)) != 0);
    }

    /// <summary>
    /// Returns a pointer to the data array used for components of type T.
    /// </summary>
    internal ComponentDataBuffer* GetDataBuffer<T>() where T : unmanaged, IComponent {
      var componentDataBufferPtr = _componentBuffers + ComponentTypeId<T>.Id;
      // The stride check catches a component type whose id maps to a buffer of a different element
      // size.
      Assert.Check(componentDataBufferPtr->Stride == sizeof(T));
      return componentDataBufferPtr;
    }

    internal ComponentDataBuffer* GetDataBuffer(Int32 index) {
      // The uint cast lets one assertion reject negative indices as well.
      Assert.Check((uint)index < _componentBuffersLength);
      return _componentBuffers + index;
    }

    /// <summary>
    /// Bytes for the culled bitset: capacity 100 needs 2 words (16 bytes), and 1024 needs 16 words
    /// (128 bytes).
    /// </summary>
    private static Int32 RoundToCulledByteSize(Int32 size) => RoundToCulledWordCount(size) * CULLED_WORD_BYTE_SIZE; 

    private static Int32 RoundToCulledWordCount(Int32 size) {
      var word = CULLED_WORD_BIT_SIZE;
      // Ceiling division by 64.
      return (size + word - 1) / word;
    }

    /// <returns>Returns true if the entity has all components indicated by <paramref name="componentMask"/> (if the entity's own set of components is a superset of the mask)</returns>
    internal bool IsSupersetOf(EntityRef entityRef, ComponentSet64 componentMask) {
      // Only the first mask word is compared, so the answer covers only components with index
      // below 64.
      var entityComponentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);

      // Component mask check is superset of component bits
      return ((*entityComponentMask & componentMask.Set[0]) == componentMask.Set[0]);
    }

    /// <summary> Indexes for the first 64 components are preserved for built-in ECS components. These quickly check for their existence. </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsBuiltInComponentSet(EntityRef entityRef, int componentIndex) {
      var entityComponentMask = _componentMasks + (entityRef.Index << _componentMaskIndexShift);

      // Tests the first mask word only. Because C# reduces the shift count modulo 64, an index of
      // 64 or more would test a bit in this same word.
      return (*entityComponentMask & (1uL << componentIndex)) != 0;
    }

    /// <returns>Returns the one instance of component <typeparamref name="T"/></returns>
    /// <exception cref="InvalidOperationException">Throws InvalidOperation if the Singleton instance is not present</exception>
    public T GetSingleton<T>() where T : unmanaged, IComponentSingleton {
      // A singleton's holder is tracked on its buffer as SingletonRef. An invalid ref means no
      // instance exists, which throws here.
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef       = componentBuffer->SingletonRef;
      if (!entityRef.IsValid) {
        throw new InvalidOperationException(typeof(T).Name + " Singleton Not Found");
      }
      return Get<T>(entityRef);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef<T>() where T : unmanaged, IComponentSingleton {
      return GetSingletonEntityRefIndexUnchecked(ComponentTypeId<T>.Id);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef(Int32 componentIndex) {
      CheckSingletonAndThrowIfNot(componentIndex);

      return GetSingletonEntityRefIndexUnchecked(componentIndex);
    }

    /// <summary>
    /// Shared by both GetSingletonEntityRef forms. The generic form skips the singleton-flag check,
    /// because its constraint already requires IComponentSingleton.
    /// </summary>
    internal EntityRef GetSingletonEntityRefIndexUnchecked(int componentIndex) {
      var componentBuffer = _componentBuffers + componentIndex;
      var entityRef       = componentBuffer->SingletonRef;
      if (!entityRef.IsValid) {
        throw new InvalidOperationException(ComponentTypeId.Type[componentIndex].Name + " Singleton Not Found");
      }
      return entityRef;
    }

    /// <summary>
    /// If the singleton instance does not exist, create it, either as a new entity or as an appended component to the given entity in <paramref name="optionalAddTarget"/>.
    /// The optional component will then be copied into the singleton instance </summary>
    public void SetSingleton<T>(T component, EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton {
      // With no instance, the component is added to optionalAddTarget, or to a new entity when
      // that is default. An existing instance is overwritten in place through Set.
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef       = componentBuffer->SingletonRef;

      if (!entityRef.IsValid) {
        if (optionalAddTarget == default) {
          entityRef = Create();
        } else {
          entityRef = optionalAddTarget;
        }
        Add<T>(entityRef, component);
      } else {
        Set<T>(entityRef, component);
      }
    }

    /// <summary>
    /// If the singleton instance does not exist, create it, either as a new entity or as an appended component to the given entity in <paramref name="optionalAddTarget"/>.
    /// The optional component will then be copied into the singleton instance </summary>
    public void SetSingleton(Int32 componentIndex, void* value, EntityRef optionalAddTarget = default) {
      CheckSingletonAndThrowIfNot(componentIndex);

      var componentBuffer = _componentBuffers + componentIndex;
      var entityRef = componentBuffer->SingletonRef;

      if (!entityRef.IsValid) {
        entityRef = optionalAddTarget.Raw == 0uL ? Create() : optionalAddTarget;
        Add(entityRef, componentIndex, value);
      } else {
        Set(entityRef, componentIndex, value);
      }
    }

    /// <returns>True if the entity has been flagged for removal as a result of this operation.</returns>
    public bool RemoveSingleton<T>() where T : unmanaged, IComponentSingleton {
      // Only the singleton component is flagged for removal; the entity holding it remains.
      // Returns false when no instance exists.
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef       = componentBuffer->SingletonRef;
      if (entityRef.IsValid) {
        return Remove<T>(entityRef);
      }
      return false;
    }

    /// <returns>True if the entity has been flagged for removal as a result of this operation.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool RemoveSingleton(Type componentType) {
      // Resolves the type, then the index overload validates it as a singleton.
      return RemoveSingleton(ComponentTypeId.GetComponentIndex(componentType));
    }

    /// <returns>True if the entity has been flagged for removal as a result of this operation.</returns>
    public bool RemoveSingleton(int componentIndex) {
      CheckSingletonAndThrowIfNot(componentIndex);
      var componentBuffer = _componentBuffers + componentIndex;
      var entityRef       = componentBuffer->SingletonRef;

      return entityRef.IsValid && RemoveComponentIndexUnchecked(entityRef, componentIndex);
    }

    /// <returns>True if the instance exists</returns>
    public bool TryGetSingletonEntityRef<T>(out EntityRef entityRef) where T : unmanaged, IComponentSingleton {
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      entityRef           = componentBuffer->SingletonRef;
      return entityRef.IsValid;
    }

    /// <returns>True if the instance exists</returns>
    public bool TryGetSingletonEntityRef(int componentIndex, out EntityRef entityRef) {
      CheckSingletonAndThrowIfNot(componentIndex);

      var componentBuffer = _componentBuffers + componentIndex;
      entityRef           = componentBuffer->SingletonRef;
      return entityRef.IsValid;
    }

    public bool TryGetSingleton<T>(out T component) where T : unmanaged, IComponentSingleton {
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef = componentBuffer->SingletonRef;
      if (!entityRef.IsValid) {
        component = default;
        return false;
      } else {
        component = Get<T>(entityRef);
        return true;
      }
    }

    /// <summary>
    /// If the singleton instance does not exist, create it, either as a new entity or as an appended component to the given entity in <paramref name="optionalAddTarget"/>.
    /// </summary>
    public T GetOrAddSingleton<T>(EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton {
      // Returns a copy; changing the stored component requires GetOrAddSingletonPointer.
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef       = componentBuffer->SingletonRef;
      
      if (!entityRef.IsValid) {
        if (optionalAddTarget == default) {
          entityRef = Create();
        } else {
          entityRef = optionalAddTarget;
        }
        Add<T>(entityRef);
      }
      return Get<T>(entityRef);
    }

    /// <returns>Returns a pointer to the one instance of component <typeparamref name="T"/></returns>
    /// <exception cref="InvalidOperationException">Throws InvalidOperation if the Singleton instance is not present</exception>
    internal T* GetPointerSingleton<T>() where T : unmanaged, IComponentSingleton {
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef       = componentBuffer->SingletonRef;
      if (!entityRef.IsValid) {
        throw new InvalidOperationException(typeof(T).Name + " Singleton Not Found");
      }
      return GetPointer<T>(entityRef);
    }

    internal void* GetPointerSingleton(int componentIndex) {
      CheckSingletonAndThrowIfNot(componentIndex);

      var entityRef = _componentBuffers[componentIndex].SingletonRef;
      if (!entityRef.IsValid) {
        throw new InvalidOperationException(ComponentTypeId.Type[componentIndex].Name + " Singleton Not Found");
      }
      return GetPointer(entityRef, componentIndex);
    }


    internal bool TryGetPointerSingleton<T>(out T* component) where T : unmanaged, IComponentSingleton {
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef = componentBuffer->SingletonRef;
      if (!entityRef.IsValid) {
        component = default;
        return false;
      } else {
        component = GetPointer<T>(entityRef);
        return true;
      }
    }

    internal bool TryGetPointerSingleton(int componentIndex, out void* component) {
      CheckSingletonAndThrowIfNot(componentIndex);

      var componentBuffer = _componentBuffers + componentIndex;
      var entityRef = componentBuffer->SingletonRef;
      if (!entityRef.IsValid) {
        component = default;
        return false;
      } else {
        component = GetPointer(entityRef, componentIndex);
        return true;
      }
    }

    /// <summary>
    /// If the singleton instance does not exist, create it, either as a new entity or as an appended component to the given entity in <paramref name="optionalAddTarget"/>.
    /// </summary>
    internal T* GetOrAddSingletonPointer<T>(EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton {
      var componentBuffer = _componentBuffers + ComponentTypeId<T>.Id;
      var entityRef       = componentBuffer->SingletonRef;
      
      if (!entityRef.IsValid) {
        if (optionalAddTarget == default) {
          entityRef = Create();
        } else {
          entityRef = optionalAddTarget;
        }
        Add<T>(entityRef);
      }
      return GetPointer<T>(entityRef);
    }

    internal void* GetOrAddSingletonPointer(Int32 componentIndex, EntityRef optionalAddTarget = default) { 
      CheckSingletonAndThrowIfNot(componentIndex);
      var componentBuffer = _componentBuffers + componentIndex;
      var entityRef       = componentBuffer->SingletonRef;
      
      if (!entityRef.IsValid) {
        // Here any invalid target, not only a default one, falls back to a new entity.
        entityRef = optionalAddTarget.IsValid ? optionalAddTarget : Create();
        // Adds without a value. The out pointer is discarded because GetPointer below reads it
        // again with existence checks.
        Add(entityRef, componentIndex, out var _);
      }
      return GetPointer(entityRef, componentIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckSingletonAndThrowIfNot(int componentIndex) {
      // Checks the range first, then the Singleton flag from ComponentTypeId; each check throws a
      // different exception type.
      if (componentIndex <= 0 || componentIndex >= _componentBuffersLength) {
        throw new IndexOutOfRangeException($"Component index '{componentIndex}' does not identify a valid component.");
      }
      if ((ComponentTypeId.Flags[componentIndex] & ComponentFlags.Singleton) == 0) {
        throw new InvalidOperationException($"Component of index '{componentIndex}' is not a singleton.");
      }
    }

    /// <summary>
    /// Turns a heap Ptr into the address of the list header through this frame's heap.
    /// </summary>
    internal QListInternal* ResolveList(Ptr ptr) {
      return (QListInternal*)_frameHeap.Void(ptr);
    }

    public void FreeList<T>(QListPtr<T> ptr) where T : unmanaged {
      ResolveList(ptr).Free();
    }

    /// <summary>
    /// The ref form resets the caller's handle to default after freeing, so the Try forms later
    /// treat it as empty.
    /// </summary>
    public void FreeList<T>(ref QListPtr<T> ptr) where T : unmanaged {
      ResolveList(ptr).Free();
      ptr = default;
    }

    /// <summary>
    /// A default handle means nothing was allocated, so this returns false without touching the
    /// heap.
    /// </summary>
    public bool TryFreeList<T>(QListPtr<T> ptr) where T : unmanaged {
      if (ptr.Ptr == default) {
        return false;
      } else {
        FreeList(ptr);
        return true;
      }
    }

    public bool TryFreeList<T>(ref QListPtr<T> ptr) where T : unmanaged {
      if (ptr == default) {
        return false;
      } else {
        FreeList(ptr);
        ptr = default;
        return true;
      }
    }

    public QList<T> ResolveList<T>(QListPtr<T> ptr) where T : unmanaged {
      return new QList<T>(_frameHeap, (QListInternal*)_frameHeap.Void(ptr.Ptr));
    }

    public bool TryResolveList<T>(QListPtr<T> ptr, out QList<T> list) where T : unmanaged {
      if (ptr.Ptr == default) {
        list = default;
        return false;
      } else {
        list = ResolveList(ptr);
        return true;
      }
    }

    /// <summary>
    /// The list's storage lives on this frame's heap until one of the FreeList forms releases it.
    /// </summary>
    public QList<T> AllocateList<T>(Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged {
      return QList<T>.Allocate(_frameHeap, capacity);
    }

    [Obsolete("Use either the overload that does not receive a QListPtr<T> or does so with an 'out' parameter.")]
    public QList<T> AllocateList<T>(QListPtr<T> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged {
      return QList<T>.Allocate(_frameHeap, capacity);
    }

    /// <summary>
    /// Stores the new list into ptr through its conversion to QListPtr&lt;T&gt;.
    /// </summary>
    public QList<T> AllocateList<T>(out QListPtr<T> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged {
      var list = QList<T>.Allocate(_frameHeap, capacity);
      ptr = list;
      return list;
    }

    /// <summary>
    /// Allocates only when ptr is still default. Otherwise it returns a default list and leaves ptr
    /// unchanged, so an existing handle is never overwritten.
    /// </summary>
    public QList<T> TryAllocateList<T>(ref QListPtr<T> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged {
      if (ptr != default) {
        return default;
      } else {
        var list = QList<T>.Allocate(_frameHeap, capacity);
        ptr = list;
        return list;
      }
    }

    internal QHashCollection* ResolveHashSet(Ptr ptr) {
      return (QHashCollection*)_frameHeap.Void(ptr);
    }

    /// <summary>
    /// The hash set helpers mirror the list helpers one for one, with keys constrained to
    /// IEquatable.
    /// </summary>
    public void FreeHashSet<T>(QHashSetPtr<T> ptr) where T : unmanaged, IEquatable<T> {
      ResolveHashSet(ptr).Free();
    }

    public void FreeHashSet<T>(ref QHashSetPtr<T> ptr) where T : unmanaged, IEquatable<T> {
      ResolveHashSet(ptr).Free();
      ptr = default;
    }

    public bool TryFreeHashSet<T>(QHashSetPtr<T> ptr) where T : unmanaged, IEquatable<T> {
      if (ptr.Ptr == default) {
        return false;
      } else {
        FreeHashSet(ptr);
        return true;
      }
    }

    public bool TryFreeHashSet<T>(ref QHashSetPtr<T> ptr) where T : unmanaged, IEquatable<T> {
      if (ptr == default) {
        return false;
      } else {
        FreeHashSet(ptr);
        ptr = default;
        return true;
      }
    }

    public QHashSet<T> ResolveHashSet<T>(QHashSetPtr<T> ptr) where T : unmanaged, IEquatable<T> {
      return new QHashSet<T>(_frameHeap, (QHashCollection*)_frameHeap.Void(ptr.Ptr));
    }

    public bool TryResolveHashSet<T>(QHashSetPtr<T> ptr, out QHashSet<T> hashset) where T : unmanaged, IEquatable<T> {
      if (ptr.Ptr == default) {
        hashset = default;
        return false;
      } else {
        hashset = ResolveHashSet(ptr);
        return true;
      }
    }

    public QHashSet<T> AllocateHashSet<T>(Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged, IEquatable<T> {
      return QHashSet<T>.Allocate(_frameHeap, capacity);
    }

    [Obsolete("Use either the overload that does not receive a QHashSetPtr<T> or does so with an 'out' parameter.")]
    public QHashSet<T> AllocateHashSet<T>(QHashSetPtr<T> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged, IEquatable<T> {
      return QHashSet<T>.Allocate(_frameHeap, capacity);
    }

    public QHashSet<T> AllocateHashSet<T>(out QHashSetPtr<T> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged, IEquatable<T> {
      var hashset = QHashSet<T>.Allocate(_frameHeap, capacity);
      ptr = hashset;
      return hashset;
    }

    public QHashSet<T> TryAllocateHashSet<T>(ref QHashSetPtr<T> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where T : unmanaged, IEquatable<T> {
      if (ptr != default) {
        return default;
      } else {
        var hashset = QHashSet<T>.Allocate(_frameHeap, capacity);
        ptr = hashset;
        return hashset;
      }
    }

    internal QDictionaryInternal* ResolveDictionary(Ptr ptr) {
      return (QDictionaryInternal*)_frameHeap.Void(ptr);
    }

    public void FreeDictionary<K, V>(QDictionaryPtr<K, V> ptr) where K : unmanaged where V : unmanaged {
      // Dictionaries are freed through QDictionaryInternal with the frame heap, rather than
      // through a method on the resolved pointer.
      QDictionaryInternal.Free(_frameHeap, ResolveDictionary(ptr.Ptr));
    }

    public void FreeDictionary<K, V>(ref QDictionaryPtr<K, V> ptr) where K : unmanaged where V : unmanaged {
      QDictionaryInternal.Free(_frameHeap, ResolveDictionary(ptr.Ptr));
      ptr = default;
    }

    public bool TryFreeDictionary<K, V>(QDictionaryPtr<K, V> ptr) where K : unmanaged where V : unmanaged {
      if (ptr.Ptr == default) {
        return false;
      } else {
        FreeDictionary(ptr);
        return true;
      }
    }

    public bool TryFreeDictionary<K, V>(ref QDictionaryPtr<K, V> ptr) where K : unmanaged where V : unmanaged {
      if (ptr == default) {
        return false;
      } else {
        FreeDictionary(ptr);
        ptr = default;
        return true;
      }
    }

    public QDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr) where K : unmanaged, IEquatable<K> where V : unmanaged {
      return new QDictionary<K, V>(_frameHeap, (QDictionaryInternal*)_frameHeap.Void(ptr.Ptr));
    }

    public bool TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QDictionary<K, V> dictionary) where K : unmanaged, IEquatable<K> where V : unmanaged {
      if (ptr.Ptr == default) {
        dictionary = default;
        return false;
      } else {
        dictionary = ResolveDictionary(ptr);
        return true;
      }
    }

    public QDictionary<K, V> AllocateDictionary<K, V>(Int32 capacity = DefaultInitialCollectionCapacity) where K : unmanaged, IEquatable<K> where V : unmanaged {
      return QDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    [Obsolete("Use either the overload that does not receive a QDictionaryPtr<K, V> or does so with an 'out' parameter.")]
    public QDictionary<K, V> AllocateDictionary<K, V>(QDictionaryPtr<K, V> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where K : unmanaged, IEquatable<K> where V : unmanaged {
      return QDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    public QDictionary<K, V> AllocateDictionary<K, V>(out QDictionaryPtr<K, V> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where K : unmanaged, IEquatable<K> where V : unmanaged {
      var dictionary = QDictionary<K, V>.Allocate(_frameHeap, capacity);
      ptr = dictionary;
      return dictionary;
    }

    public QDictionary<K, V> TryAllocateDictionary<K, V>(ref QDictionaryPtr<K, V> ptr, Int32 capacity = DefaultInitialCollectionCapacity) where K : unmanaged, IEquatable<K> where V : unmanaged {
      if (ptr != default) {
        return default;
      } else {
        var dictionary = QDictionary<K, V>.Allocate(_frameHeap, capacity);
        ptr = dictionary;
        return dictionary;
      }
    }

    /// <summary>
    /// The unused Tag parameter gives the enum-keyed overloads a distinct signature, since generic
    /// constraints alone cannot separate overloads. Passing default selects this form.
    /// </summary>
    public QEnumDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, EnumEqualityComparer.Tag _ = default) where K : unmanaged, Enum where V : unmanaged {
      return new QEnumDictionary<K, V>(_frameHeap, (QDictionaryInternal*)_frameHeap.Void(ptr.Ptr));
    }

    public bool TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QEnumDictionary<K, V> dictionary, EnumEqualityComparer.Tag _ = default) where K : unmanaged, Enum where V : unmanaged {
      if (ptr.Ptr == default) {
        dictionary = default;
        return false;
      } else {
        // Passing default for the tag keeps the call on the enum overload.
        dictionary = ResolveDictionary(ptr, default);
        return true;
      }
    }

    public QEnumDictionary<K, V> AllocateDictionary<K, V>(Int32 capacity = DefaultInitialCollectionCapacity, EnumEqualityComparer.Tag _ = default) where K : unmanaged, Enum where V : unmanaged {
      return QEnumDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    [Obsolete("Use either the overload that does not receive a QDictionaryPtr<K, V> or does so with an 'out' parameter.")]
    public QEnumDictionary<K, V> AllocateDictionary<K, V>(QDictionaryPtr<K, V> ptr, Int32 capacity = DefaultInitialCollectionCapacity, EnumEqualityComparer.Tag _ = default) where K : unmanaged, Enum where V : unmanaged {
      return QEnumDictionary<K, V>.Allocate(_frameHeap, capacity);
    }

    public QEnumDictionary<K, V> AllocateDictionary<K, V>(out QDictionaryPtr<K, V> ptr, Int32 capacity = DefaultInitialCollectionCapacity, EnumEqualityComparer.Tag _ = default) where K : unmanaged, Enum where V : unmanaged {
      var dictionary = QEnumDictionary<K, V>.Allocate(_frameHeap, capacity);
      ptr = dictionary;
      return dictionary;
    }

    public QEnumDictionary<K, V> TryAllocateDictionary<K, V>(ref QDictionaryPtr<K, V> ptr, Int32 capacity = DefaultInitialCollectionCapacity, EnumEqualityComparer.Tag _ = default) where K : unmanaged, Enum where V : unmanaged {
      if (ptr != default) {
        return default;
      } else {
        var dictionary = QEnumDictionary<K, V>.Allocate(_frameHeap, capacity);
        ptr = dictionary;
        return dictionary;
      }
    }

    /// <summary>
    /// Writes every slot from 0 up to the bump index and marks those without the alive bit as
    /// inactive, slot 0 included. For each live entity it lists the components in index order.
    /// </summary>
    public static void Print(FrameBase r, FramePrinter printer, bool printComponentsChecksum = false) {
      printer.ScopeBegin();
      FrameChecksumerBitStream checksumStream = null;
      FrameSerializer          serializer     = null;

      if (printComponentsChecksum) {
        checksumStream = new FrameChecksumerBitStream();
        // Serializing a component through this serializer feeds the checksum stream, which yields
        // a per-component checksum.
        serializer     = new FrameSerializer(DeterministicFrameSerializeMode.Serialize, r, checksumStream) { Writing = true };
      }

      for (var entityIndex = 0; entityIndex < r._usedCount; ++entityIndex) {
        EntityInfo* ptr   = r._info + entityIndex;
        var         alive = (ptr->Ref.Version & Int32.MinValue) == Int32.MinValue;
        printer.LineBegin($"Entity #{entityIndex}");
        if (alive) {
          printer.LineEnd();
        } else {
          printer.LineEnd(" <INACTIVE>");
        }
        printer.ScopeBegin();
        printer.AddPointer("Info", r._info + entityIndex);
        if (alive) {
          printer.AddLine("Components: ");
          printer.ScopeBegin();
          for (var componentIndex = COMPONENT_START_INDEX; componentIndex < r._componentBuffersLength; ++componentIndex) {
            if (r.Has(ptr->Ref, componentIndex)) {
              void* componentPtr = r._componentBuffers[componentIndex].GetDataPointer(ptr->Ref);
              printer.AddPointer(ComponentTypeId.Type[componentIndex].Name, componentPtr, ComponentTypeId.Type[componentIndex]);
              if (printComponentsChecksum) {
                // Checksum and serializer are reset for each component, so every printed checksum
                // covers that component alone.
                checksumStream.Checksum = 0;
                serializer.Reset();
                ComponentTypeId.Callbacks[componentIndex].Serialize(componentPtr, serializer);
                printer.ScopeBegin();
                printer.AddLine($"<Checksum>: {checksumStream.Checksum}");
                printer.ScopeEnd();
              }
            }
          }
          printer.ScopeEnd();
        }

        printer.ScopeEnd();
      }
      printer.ScopeEnd();
    }

    /// <summary>
    /// Makes to an exact image of from. Capacities are matched first; then info, masks and the
    /// whole sparse array are copied in bulk, each component buffer is copied, and finally the
    /// entity counters and dynamic assets. Both frames must have the same number of component
    /// buffers.
    /// </summary>
    public static void Copy(FrameBase to, FrameBase from) {
      Assert.Check(from._componentBuffersLength == to._componentBuffersLength);
      using (HostProfiler.Markers.CopyEntityInfo.Start()) {
        if (to._capacity != from._capacity) {
          // Resizing through ChangeCapacity gives the sparse array the same slice stride as the
          // source before the bulk copy overwrites it.
          to.ChangeCapacity(from._capacity);
        }

        Assert.Check(to._capacity == from._capacity);
        Utils.Copy(to._info, from._info, sizeof(EntityInfo) * from._capacity);
        Utils.Copy(to._componentMasks, from._componentMasks, from._componentMaskSize * from._capacity);
        Utils.Copy(to._sparse, from._sparse, sizeof(ushort) * from._capacity * from._componentBuffersLength);
      }

      using (HostProfiler.Markers.CopyComponentData.Start()) {
        for (var i = 1; i < to._componentBuffersLength; ++i) {
          ComponentDataBuffer.Copy(to.Context.Allocator, to._componentBuffers + i, from._componentBuffers + i);
        }
      }

      // The free list is threaded through the info array just copied, so the head and counts must
      // come from the same source.
      to._usedCount = from._usedCount;
      to._freeCount = from._freeCount;
      to._freeHead  = from._freeHead;

      // The dynamic assets travel with the frame: the copy shares the source's database state
      // (reference counted, so each frame disposes its assets on its own).
      to._dynamicAssetDB.CopyFrom(from._dynamicAssetDB);
    }

    /// <summary>
    /// Signature for per-component add and remove signals; the second argument is the component's
    /// data pointer.
    /// </summary>
    public unsafe delegate void ComponentReactiveCallbackInvoker(EntityRef entity, void* componentData);

    public delegate void EntityPrototypeMaterializedCallbackInvoker(EntityRef entity, EntityPrototypeRef entityPrototype);

    [Serializable]
    public class EntitiesConfig {
      [InlineHelp]
      public ComponentBufferConfig[] ComponentTypeConfiguration;
      [InlineHelp]
      public CommitCommandsModes CommitCommandsMode = CommitCommandsModes.OnFrameSimulationBegin;
      /// <summary>
      /// Initialize raises any value below 32 to 32.
      /// </summary>
      [InlineHelp]
      public int DefaultEntityCapacity = 1024;

      [InlineHelp]
      public int DefaultComponentBlockCapacity = 128;

      /// <summary>
      /// Looks up a per-type block capacity by the type's short name, with the first match winning.
      /// With no list, or no match, the default is used. Results are at least 1, so a configured 0
      /// gives 1.
      /// </summary>
      public int GetComponentBlockCapacity(Type type) {
        if (ComponentTypeConfiguration == null)
          return Math.Max(1, DefaultComponentBlockCapacity);
        var customConfig = ComponentTypeConfiguration.FirstOrDefault(x => x.Name == type.Name);
        // FirstOrDefault over a struct array yields a zeroed config whose Name is null, and that
        // null is how a miss is detected.
        return customConfig.Name == null ? Math.Max(1, DefaultComponentBlockCapacity) : Math.Max(1, customConfig.ComponentBlockCapacity);
      }

      [Serializable]
      public struct ComponentBufferConfig {
        public string Name;
        public int    ComponentBlockCapacity;
      }
    }

    // ----------------------------------------------------------------------------------------------
    // Culling

    public partial class Culling {
      /// <summary>
      /// Two atomic counters, one per transform kind, allocated in native memory by the Culling
      /// constructor.
      /// </summary>
      private struct CullingData {
        public AtomicInt Transform2DSliceIndexer;
        public AtomicInt Transform3DSliceIndexer;
      }

      /// <summary>
      /// Handles filled in by RegisterDelegate for the 2D and 3D transform culling tasks.
      /// </summary>
      private TaskDelegateHandle  _cull2DTask;
      private TaskDelegateHandle  _cull3DTask;
      private CullingData*        _data;

      /// <summary>
      /// Allocates the shared counters and registers both culling tasks with the context's task
      /// system.
      /// </summary>
      internal Culling(FrameContext context) {
        _data = context.Allocator.AllocAndClear<CullingData>();
        context.TaskContext.RegisterDelegate(Task_CullTransform2D, "PredictionCulling.2D", ref _cull2DTask);
        context.TaskContext.RegisterDelegate(Task_CullTransform3D, "PredictionCulling.3D", ref _cull3DTask);
      }

      /// <summary>
      /// Frees the native counters and nulls the pointer.
      /// </summary>
      internal void Dispose(FrameContext context) {
        context.Allocator.Free(_data);
        _data = null;
      }
    }

    /// <summary>
    /// Pointer-level facade over the owning frame, plus a per-type cache of filter metadata.
    /// Because it is a struct with reference fields, copies share the same lock and dictionary.
    /// </summary>
    public struct FrameBaseUnsafe : IDisposable {
      private FrameBase                                      _f;
      private System.Threading.ReaderWriterLockSlim          _rwLock;
      private Dictionary<Type, ComponentFilterStructMeta>    _filterStructMetaLookup;
      public FrameBaseUnsafe(FrameBase frame) {
        _f                      = frame;
        _rwLock                 = new System.Threading.ReaderWriterLockSlim();
        _filterStructMetaLookup = new Dictionary<Type, ComponentFilterStructMeta>();
      }

      public ComponentBlockIterator<T> GetComponentBlockIterator<T>() where T : unmanaged, IComponent {
        return _f.GetComponentBlockIterator<T>();
      }

      public ComponentBlockIterator<T> GetComponentBlockIterator<T>(int offset, int count) where T : unmanaged, IComponent {
        return _f.GetComponentBlockIterator<T>(offset, count);
      }

      public ComponentFilterStruct<T> FilterStruct<T>(ComponentSet without = default, ComponentSet any = default, int? offset = default, int? count = default) where T : unmanaged {
        // Get from lookup
        _rwLock.EnterReadLock();
        ComponentFilterStructMeta meta;
        bool metaFound;
        try {
          metaFound = _filterStructMetaLookup.TryGetValue(typeof(T), out meta);
        } finally {
          _rwLock.ExitReadLock();
        }
        
        // If new, cache meta to lookup
        if (!metaFound) {
          // Double-checked insert. Another thread may add the entry between releasing the read
          // lock and taking the write lock, so the lookup repeats before Add, which would throw on
          // a duplicate key.
          _rwLock.EnterWriteLock();
          try {
            if (!_filterStructMetaLookup.TryGetValue(typeof(T), out meta)) {
              _filterStructMetaLookup.Add(typeof(T), meta = ComponentFilterStructMeta.Create<T>());
            }
          } finally {
            _rwLock.ExitWriteLock();
          }
        }
        
        // The cached meta is shared across calls; without, any, offset and count apply to this
        // call only.
        return new ComponentFilterStruct<T>(_f, meta, without, any, offset, count);
      }

      /// <summary>
      /// Uses the same cache and locking as FilterStruct, so a type used by both is described only
      /// once.
      /// </summary>
      public ComponentGetter<T> ComponentGetter<T>() where T : unmanaged {
        // Get from lookup
        _rwLock.EnterReadLock();
        ComponentFilterStructMeta meta;
        bool metaFound;
        try {
          metaFound = _filterStructMetaLookup.TryGetValue(typeof(T), out meta);
        } finally {
          _rwLock.ExitReadLock();
        }
        
        // If new, cache meta to lookup
        if (!metaFound) {
          _rwLock.EnterWriteLock();
          try {
            if (!_filterStructMetaLookup.TryGetValue(typeof(T), out meta)) {
              _filterStructMetaLookup.Add(typeof(T), meta = ComponentFilterStructMeta.Create<T>());
            }
          } finally {
            _rwLock.ExitWriteLock();
          }
        }
        
        return new ComponentGetter<T>(meta);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetPointer<T>(EntityRef entityRef) where T : unmanaged, IComponent => _f.GetPointer<T>(entityRef);
    
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetPointer(EntityRef entityRef, Int32 componentIndex) => _f.GetPointer(entityRef, componentIndex);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointer<T>(EntityRef entityRef, out T* value) where T : unmanaged, IComponent {
        return _f.TryGetPointer(entityRef, out value);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointer(EntityRef entityRef, Int32 componentIndex, out void* value) {
        return _f.TryGetPointer(entityRef, componentIndex, out value);
      }

      public void CommitAllCommands() {
        _f.CommitAllCommands();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetPointerSingleton<T>() where T : unmanaged, IComponentSingleton => _f.GetPointerSingleton<T>();

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetPointerSingleton(Type componentType) => _f.GetPointerSingleton(ComponentTypeId.GetComponentIndex(componentType));

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetPointerSingleton(Int32 componentIndex) => _f.GetPointerSingleton(componentIndex);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointerSingleton<T>(out T* component) where T : unmanaged, IComponentSingleton {
        return _f.TryGetPointerSingleton(out component);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointerSingleton<T>(Type componentType, out void* component) {
        return _f.TryGetPointerSingleton(ComponentTypeId.GetComponentIndex(componentType), out component);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetPointerSingleton(Int32 componentIndex, out void* component) {
        return _f.TryGetPointerSingleton(componentIndex, out component);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetOrAddSingletonPointer<T>(EntityRef optionalAddTarget = default) where T : unmanaged, IComponentSingleton {
        return _f.GetOrAddSingletonPointer<T>(optionalAddTarget);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetOrAddSingletonPointer(Int32 componentIndex, EntityRef optionalAddTarget = default) {
        return _f.GetOrAddSingletonPointer(componentIndex, optionalAddTarget);
      }

      /// <summary>
      /// The null-conditional makes a second Dispose, or Dispose on a default struct, do nothing.
      /// </summary>
      public void Dispose() {
        _rwLock?.Dispose();
        _rwLock = null;
      }
    }


    /// <summary>
    /// Required components come from the type arguments. The constructor takes any before without,
    /// the reverse of this method's parameter order.
    /// </summary>
    public ComponentFilter<T0> Filter<T0>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent {
      return new ComponentFilter<T0>(this, ComponentSet.Create<T0>(), any, without);
    }

    public ComponentFilter<T0, T1> Filter<T0, T1>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent {
      return new ComponentFilter<T0, T1>(this, ComponentSet.Create<T0, T1>(), any, without);
    }

    public ComponentFilter<T0, T1, T2> Filter<T0, T1, T2>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent {
      return new ComponentFilter<T0, T1, T2>(this, ComponentSet.Create<T0, T1, T2>(), any, without);
    }

    public ComponentFilter<T0, T1, T2, T3> Filter<T0, T1, T2, T3>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent {
      return new ComponentFilter<T0, T1, T2, T3>(this, ComponentSet.Create<T0, T1, T2, T3>(), any, without);
    }

    public ComponentFilter<T0, T1, T2, T3, T4> Filter<T0, T1, T2, T3, T4>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent {
      return new ComponentFilter<T0, T1, T2, T3, T4>(this, ComponentSet.Create<T0, T1, T2, T3, T4>(), any, without);
    }

    public ComponentFilter<T0, T1, T2, T3, T4, T5> Filter<T0, T1, T2, T3, T4, T5>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent {
      return new ComponentFilter<T0, T1, T2, T3, T4, T5>(this, ComponentSet.Create<T0, T1, T2, T3, T4, T5>(), any, without);
    }

    public ComponentFilter<T0, T1, T2, T3, T4, T5, T6> Filter<T0, T1, T2, T3, T4, T5, T6>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent {
      return new ComponentFilter<T0, T1, T2, T3, T4, T5, T6>(this, ComponentSet.Create<T0, T1, T2, T3, T4, T5, T6>(), any, without);
    }

    public ComponentFilter<T0, T1, T2, T3, T4, T5, T6, T7> Filter<T0, T1, T2, T3, T4, T5, T6, T7>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent where T7 : unmanaged, IComponent {
      return new ComponentFilter<T0, T1, T2, T3, T4, T5, T6, T7>(this, ComponentSet.Create<T0, T1, T2, T3, T4, T5, T6, T7>(), any, without);
    }

    // Dynamic Asset DB
    public AssetGuid AddAsset(AssetObject asset) {
      // In legacy mode an asset is loaded as soon as it is added or replaced.
      AssetGuid guid = _dynamicAssetDB.AddAsset(asset);
      if (_dynamicAssetDB.IsLegacyModeEnabled) {
        asset.Loaded(_dynamicAssetDB, Context.Allocator);
      }
      
      return guid;
    }

    public void ReplaceAsset(AssetGuid guid, AssetObject asset) {
      // A null asset is rejected before the database is touched.
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      _dynamicAssetDB.ReplaceAsset(guid, asset);
      if (_dynamicAssetDB.IsLegacyModeEnabled) {
        asset.Loaded(_dynamicAssetDB, Context.Allocator);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool LoadAsset(AssetGuid guid) {
      return LoadAssetInternal(guid);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool DisposeAsset(AssetGuid guid) {
      return DisposeAssetInternal(guid);
    }

    /// <summary>
    /// dbType is a flag set. With both flags, the path is disposed both in the shared resource
    /// manager and in the dynamic database.
    /// </summary>
    public void DisposeAsset(string path, DatabaseType dbType = DatabaseType.AssetDB) {
      if ((dbType & DatabaseType.AssetDB) == DatabaseType.AssetDB) {
        Context._resourceManager.DisposeAsset(path);
      }

      if ((dbType & DatabaseType.DynamicDB) == DatabaseType.DynamicDB) {
        _dynamicAssetDB.DisposeAsset(path);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetGuid guid) where T : AssetObject {
      return FindAssetInternal<T>(guid);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef assetRef) where T : AssetObject {
      return FindAssetInternal<T>(assetRef.Id);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Use TryFindAsset<T>(AssetRef, out T) instead")]
    public bool FindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject {
      asset = FindAssetInternal<T>(assetRef.Id);
      return AssetObjectUtils.IsNotNull(asset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef<T> assetRef) where T : AssetObject {
      return FindAssetInternal<T>(assetRef.Id);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetGuid guid, out T asset) where T : AssetObject {
      return TryFindAssetInternal(guid, out asset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject {
      return TryFindAssetInternal(assetRef.Id, out asset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(AssetRef<T> assetRef, out T asset) where T : AssetObject {
      return TryFindAssetInternal(assetRef.Id, out asset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(string path, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject {
      return FindAssetInternal<T>(path, dbType);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryFindAsset<T>(string path, out T asset, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject {
      return TryFindAssetInternal(path, dbType, out asset);
    }

    // Asset methods
    public ComponentPrototypeSet FindPrototype(EntityPrototypeRef prototypeRef) {
      // A negative InnerAssetId means the reference points at a standalone EntityPrototype;
      // otherwise it indexes a Map's entities. A missing asset gives a default set, while a wrong
      // asset type or index throws.
      var assetObject = FindAsset<AssetObject>(prototypeRef.Asset.Id);
      if (AssetObjectUtils.IsNull(assetObject)) {
        return default;
      }

      if (prototypeRef.InnerAssetId < 0) {
        if (assetObject is EntityPrototype entityPrototype) {
          return entityPrototype.Container;
        }

        throw new InvalidOperationException($"Expected prototype master asset (id: {prototypeRef.Asset}) type: {typeof(EntityPrototype)}, but was {assetObject.GetType()}");
      }

      if (assetObject is Map map) {
        // If MapEntities is null, the lifted comparison is false, so a map without entities falls
        // through to the exception.
        if (prototypeRef.InnerAssetId < map.MapEntities?.Length) {
          return map.MapEntities[prototypeRef.InnerAssetId];
        }

        throw new InvalidOperationException($"Prototype index out of bounds in map {prototypeRef.Asset}: {prototypeRef.InnerAssetId} (max: {map.MapEntities?.Length})");
      }

      throw new InvalidOperationException($"Expected prototype master asset (id: {prototypeRef.Asset}) type: {typeof(Map)}, but was: {assetObject.GetType()}");
    }

    public ComponentPrototype FindPrototype(ComponentPrototypeRef prototypeRef) {
      // Returns null when the owning prototype set cannot be resolved.
      var prototypeSet = FindPrototype(prototypeRef.EntityPrototypeRef);
      if (prototypeSet.IsValid) {
        return prototypeSet.GetComponentPrototype(prototypeRef.ComponentTypeIndex);
      }

      return null;
    }

    public T FindPrototype<T>(ComponentPrototypeRef prototypeRef) where T : ComponentPrototype {
      var componentPrototype = FindPrototype(prototypeRef);
      if (componentPrototype is T typedPrototype) {
        return typedPrototype;
      }

      // A prototype of another type throws; a missing one returns null.
      if (componentPrototype != null) {
        throw new InvalidOperationException($"Component type mismatch: expected {typeof(T)}, got {componentPrototype.GetType()})");
      }

      return null;
    }

    public TPrototype FindPrototype<TPrototypeRef, TPrototype>(TPrototypeRef prototypeRef) where TPrototypeRef : unmanaged, IComponentPrototypeRef<TPrototype> where TPrototype : ComponentPrototype {
      // Reinterprets the typed reference's bytes as a ComponentPrototypeRef, so TPrototypeRef must
      // share its layout.
      var protoRef = (ComponentPrototypeRef*)&prototypeRef;
      return FindPrototype<TPrototype>(*protoRef);
    }

    public bool FindPrototype<TPrototypeRef, TPrototype>(TPrototypeRef prototypeRef, out TPrototype prototype) where TPrototypeRef : unmanaged, IComponentPrototypeRef<TPrototype> where TPrototype : ComponentPrototype {
      prototype = FindPrototype<TPrototypeRef, TPrototype>(prototypeRef);
      // The object cast makes this a plain reference null check, bypassing any equality operator
      // TPrototype defines.
      return (object) prototype != null;
    }

    /// <summary>
    /// Dynamic GUIDs are served only by the frame's database. Other GUIDs check the shared cache,
    /// then fall back to the resource manager and cache any hit. Unlike FindAssetInternal, misses
    /// and type mismatches are not logged.
    /// </summary>
    internal bool TryFindAssetInternal<T>(AssetGuid guid, out T asset) where T : AssetObject {
      if (!guid.IsValid) {
        asset = null;
        return false;
      }

      AssetObject assetObj;
      if (guid.IsDynamic) {
        assetObj = _dynamicAssetDB.FindAsset(guid);
      } else if (_context._assetObjectCache.TryGet(guid, out assetObj)) {
        Assert.Check(AssetObjectUtils.IsNotNull(assetObj));
      } else {
        assetObj = Context._resourceManager.GetAsset(guid);
        if (AssetObjectUtils.IsNotNull(assetObj)) {
          _context._assetObjectCache.AddToCache(assetObj);
        }
      }
      
      // Asserts that whichever source answered returned the asset registered under this GUID.
      Assert.Check(AssetObjectUtils.IsNull(assetObj) || assetObj.Guid == guid, "AssetGuid mismatch: {0} vs {1}", assetObj?.Guid, guid);

      asset = assetObj as T;
      return AssetObjectUtils.IsNotNull(asset);
    }
    

    /// <summary>
    /// Same lookup as the Try form, but it warns on a miss or a type mismatch before returning
    /// null.
    /// </summary>
    internal T FindAssetInternal<T>(AssetGuid guid) where T : AssetObject {
      if (!guid.IsValid) {
        return null;
      }

      AssetObject assetObj;
      if (guid.IsDynamic) {
        assetObj = _dynamicAssetDB.FindAsset(guid);
      } else if (_context._assetObjectCache.TryGet(guid, out assetObj)) {
        Assert.Check(AssetObjectUtils.IsNotNull(assetObj));
      } else {
        assetObj = Context._resourceManager.GetAsset(guid);
        if (AssetObjectUtils.IsNotNull(assetObj)) {
          _context._assetObjectCache.AddToCache(assetObj);  
        }
      }

      Assert.Check(AssetObjectUtils.IsNull(assetObj) || assetObj.Guid == guid, "AssetGuid mismatch: {0} vs {1}", assetObj?.Guid, guid);

      if (AssetObjectUtils.IsNull(assetObj)) {
        LogAssetNotFound(guid, typeof(T));
        return null;
      }

      if (assetObj is T typed) {
        return typed;
      }

      LogAssetTypeMismatch(guid, typeof(T), assetObj.GetType());
      return null;
    }

    
    /// <summary>
    /// With both flags set, the shared database is searched first and the dynamic one second; the
    /// first asset of type T wins. Path assertions ignore case.
    /// </summary>
    internal bool TryFindAssetInternal<T>(string path, DatabaseType dbType, out T asset) where T : AssetObject {
      if ((dbType & DatabaseType.AssetDB) == DatabaseType.AssetDB) {
        AssetObject assetObj;
        if (!Context._assetObjectCache.TryGet(path, out assetObj)) {
          assetObj = Context._resourceManager.GetAsset(path);
          if (AssetObjectUtils.IsNotNull(assetObj)) {
            Context._assetObjectCache.AddToCache(assetObj);
          }
        }

        Assert.Check(AssetObjectUtils.IsNull(assetObj) || string.Equals(assetObj.Path, path, StringComparison.OrdinalIgnoreCase),
          "AssetObject path mismatch: '{0}' vs '{1}'", assetObj?.Path, path);

        if (assetObj is T typed) {
          asset = typed;
          return true;
        }
      }

      if ((dbType & DatabaseType.DynamicDB) == DatabaseType.DynamicDB) {
        AssetObject assetObj = _dynamicAssetDB.FindAsset(path);

        Assert.Check(AssetObjectUtils.IsNull(assetObj) || string.Equals(assetObj.Path, path, StringComparison.OrdinalIgnoreCase),
          "AssetObject path mismatch: '{0}' vs '{1}'", assetObj?.Path, path);

        if (assetObj is T typed) {
          asset = typed;
          return true;
        }
      }

      asset = null;
      return false;
    }

    /// <summary>
    /// If neither database yields a T, a miss in both logs once. An asset of the wrong type logs a
    /// mismatch for each database that returned one.
    /// </summary>
    internal T FindAssetInternal<T>(string path, DatabaseType dbType) where T : AssetObject {
      AssetObject assetDbObject = null;
      AssetObject dynamicDbObject = null;
      if ((dbType & DatabaseType.AssetDB) == DatabaseType.AssetDB) {
        if (!Context._assetObjectCache.TryGet(path, out assetDbObject)) {
          assetDbObject = Context._resourceManager.GetAsset(path);
          if (AssetObjectUtils.IsNotNull(assetDbObject)) {
            Context._assetObjectCache.AddToCache(assetDbObject);
          }
        }

        Assert.Check(AssetObjectUtils.IsNull(assetDbObject) || string.Equals(assetDbObject.Path, path, StringComparison.OrdinalIgnoreCase),
          "AssetObject path mismatch: '{0}' vs '{1}'", assetDbObject?.Path, path);

        if (assetDbObject is T typed) {
          return typed;
        }
      }

      if ((dbType & DatabaseType.DynamicDB) == DatabaseType.DynamicDB) {
        dynamicDbObject = _dynamicAssetDB.FindAsset(path);

        Assert.Check(AssetObjectUtils.IsNull(dynamicDbObject) || string.Equals(dynamicDbObject.Path, path, StringComparison.OrdinalIgnoreCase),
          "AssetObject path mismatch: '{0}' vs '{1}'", dynamicDbObject?.Path, path);

        if (dynamicDbObject is T typed) {
          return typed;
        }
      }

      bool AssetDbIsNull = AssetObjectUtils.IsNull(assetDbObject);
      bool DynamicIsNull = AssetObjectUtils.IsNull(dynamicDbObject);

      if (AssetDbIsNull && DynamicIsNull) {
        LogAssetNotFound(path, dbType, typeof(T));
      } else {
        if (!AssetDbIsNull) {
          LogAssetTypeMismatch(path, DatabaseType.AssetDB, typeof(T), assetDbObject.GetType());
        }

        if (!DynamicIsNull) {
          LogAssetTypeMismatch(path, DatabaseType.DynamicDB, typeof(T), dynamicDbObject.GetType());
        }
      }
      return null;
    }

    private static void LogAssetNotFound(AssetGuid guid, Type assetType) {
      Log.Warn($"Unable to find asset {guid} ({assetType.FullName})");
    }

    private static void LogAssetNotFound(string path, DatabaseType databaseType, Type assetType) {
      Log.Warn($"Unable to find asset by path \"{path}\" ({databaseType}) ({assetType.FullName})");
    }

    private static void LogAssetTypeMismatch(AssetGuid guid, Type expectedType, Type assetType) {
      Log.Warn($"Asset {guid} type mismatch: expected {expectedType.FullName}, got {assetType.FullName}");
    }

    private static void LogAssetTypeMismatch(string path, DatabaseType databaseType, Type expectedType, Type assetType) {
      Log.Warn($"Asset \"{path}\" ({databaseType}) type mismatch: expected {expectedType.FullName}, got {assetType.FullName}");
    }

    /// <summary>
    /// Dynamic and invalid GUIDs cannot be loaded this way. A cached asset counts as loaded;
    /// otherwise the result reports whether the resource manager accepted an asynchronous load.
    /// </summary>
    internal bool LoadAssetInternal(AssetGuid guid) {
      if (!guid.IsValid || guid.IsDynamic) {
        return false;
      }

      if (Context._assetObjectCache.TryGet(guid, out var assetObj)) {
        return true;
      }

      if (Context._resourceManager.LoadAssetAsync(guid)) {
        return true;
      }

      Log.Warn($"Unable to load asset {guid}");
      return false;
    }

    /// <summary>
    /// Routes by GUID kind to the dynamic database or the resource manager, and warns when the
    /// chosen one does not dispose it.
    /// </summary>
    private bool DisposeAssetInternal(AssetGuid guid) {
      if (!guid.IsValid) {
        return false;
      }

      if (guid.IsDynamic) {
        if (_dynamicAssetDB.DisposeAsset(guid)) {
          return true;
        }
      } else {
        if (Context._resourceManager.DisposeAsset(guid)) {
          return true;
        }
      }

      Log.Warn($"Unable to dispose asset {guid}");
      return false;

    }

    // Util
    public void GetAllEntityRefs(List<EntityRef> result) {
      // The list is cleared first, so it holds only this call's results: live entities from index
      // 1 up to the bump index, in index order. Entities flagged by Destroy are left out, because
      // Destroy already cleared their alive bit.
      result.Clear();

      for (var entityArrayIndex = COMPONENT_START_INDEX; entityArrayIndex < _usedCount; ++entityArrayIndex) {
        EntityInfo* info = _info + entityArrayIndex;
     
        if ((info->Ref.Version & Int32.MinValue) == Int32.MinValue) {
          result.Add(info->Ref);
          continue;
        }
      }
    }

    public void ClearCulledState() {
      // Zeroes every culled word; OnFrameSimulateBegin calls this after any commit.
      Utils.Clear(_culled, RoundToCulledByteSize(_capacity));
    }

    public void Cull(EntityRef entityRef) {
      // Missing entities are ignored. Example: index 130 sets bit 2 of word 2.
      if (Exists(entityRef)) {
        var info = _info + entityRef.Index;
        if ((info->Flags & EntityFlags.NotCullable) == 0) {
          // Entities flagged NotCullable are never marked. The culling tasks call this from several
          // threads, so the word is updated atomically.
          System.Threading.Interlocked.Or(ref _culled[entityRef.Index / CULLED_WORD_BIT_SIZE], (1L << (entityRef.Index % CULLED_WORD_BIT_SIZE)));
        }
      }
    }

    public bool IsCulled(EntityRef entityRef)
    {
      // A reference that does not exist reports true.
      if (Exists(entityRef)) {
        return (_culled[entityRef.Index / CULLED_WORD_BIT_SIZE] & (1L << (entityRef.Index % CULLED_WORD_BIT_SIZE))) != 0;
      } else return true;
    }

    public void SetCullable(EntityRef entityRef, Boolean cullable) {
      if (!Exists(entityRef)) {
        return;
      }

      var info = _info + entityRef.Index;
      if (cullable) {
        info->Flags &= ~EntityFlags.NotCullable;
      } else {
        info->Flags |= EntityFlags.NotCullable;
        // Marking an entity not cullable also clears any bit already set for it, so it stops
        // reading as culled immediately.
        _culled[entityRef.Index / CULLED_WORD_BIT_SIZE] &= ~(1L << (entityRef.Index % CULLED_WORD_BIT_SIZE));
      }
    }

    public bool IsCullable(EntityRef entity) {
      // Nonexistent entities report false.
      if (!Exists(entity)) {
        return false;
      }
      return (_info[entity.Index].Flags & EntityFlags.NotCullable) == 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Exists(EntityRef entityRef)
    {
      // Compares the full version, alive bit included, so both a destroyed entity and a recycled
      // slot fail. A reference with version 0x80000001 stops matching once Destroy stores 2.
      return (uint)entityRef.Index < (uint)_capacity &&
             (entityRef.Version == _info[entityRef.Index].Ref.Version);
    }
    
    public ComponentIterator<T> GetComponentIterator<T>() where T : unmanaged, IComponent {
      var buffer = _componentBuffers + ComponentTypeId<T>.Id;
      // Stride is checked as in GetDataBuffer<T> before the buffer is handed to the iterator.
      Assert.Check(buffer->Stride == sizeof(T));

      return new ComponentIterator<T>(this, buffer);
    }

    internal ComponentBlockIterator<T> GetComponentBlockIterator<T>() where T : unmanaged, IComponent {
      var buffer = _componentBuffers + ComponentTypeId<T>.Id;
      Assert.Check(buffer->Stride == sizeof(T));

      return new ComponentBlockIterator<T>(this, buffer);
    }

    internal ComponentBlockIterator<T> GetComponentBlockIterator<T>(int offset, int count) where T : unmanaged, IComponent {
      var buffer = _componentBuffers + ComponentTypeId<T>.Id;
      Assert.Check(buffer->Stride == sizeof(T));

      // Offset and count restrict the iterator to part of the buffer's entries.
      return new ComponentBlockIterator<T>(this, buffer, offset, count);
    }
  }
}
