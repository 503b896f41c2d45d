using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum;
using Quantum.Core;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// This complex component contains a list of callbacks for the current frame.
  /// These entries are filled when collisions, triggers and colliders come into contact during physics processing; hence this component 
  /// is only valid from OnCollisionXXX() to the end of OnPhysics() calls for the current frame.
  /// </summary>
  /// <remarks>
  /// The list capacity expands as needed during simulation, so it is advised to call Game.UpdateCallbackListCapacity() during loading 
  /// to adjust the initial allocation according to the expected worst-case.
  /// </remarks>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsCallbacks2D : IComponent {
    //-------------------Component-------------------------------------------

    public const int SIZE = 16; 
    /// <summary>
    /// A fresh list starts with room for 4 entries and doubles each time it fills, so 4, 8, 16 and
    /// so on.
    /// </summary>
    private const int DEFAULT_LIST_CAPACITY = 4;

    /// <summary>
    /// The explicit offsets add up to SIZE: four 4-byte fields make 16 bytes. Reordering or
    /// resizing a field means SIZE must change as well.
    /// </summary>
    [FieldOffset(0)]
    public CallbackFlags Flags;
    [FieldOffset(4)]
    [FramePrinter.PtrBufferAttribute(typeof(PhysicsCommon.CollisionCallbackInfo), nameof(_listCount))]
    private Ptr _listBufferPtr;
    [FieldOffset(8)]
    private uint _listCount;
    [FieldOffset(12)]
    private uint _listCapacity;

    /// <summary>
    /// Grows the list only when it is full and returns the buffer to write into. The caller still
    /// has to store the entry and raise ListCount.
    /// </summary>
    private PhysicsCommon.CollisionCallbackInfo* EnsureListCapacity(FrameBase f) {
      if (_listCount == _listCapacity) {
        // A non-null buffer can only exist after the first allocation, so count and capacity are
        // both nonzero here.
        if (_listBufferPtr != default) {
          Assert.Check(_listCount != 0);
          Assert.Check(_listCapacity != 0);
          var data = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
          // ExpandArray can move the data, so the Ptr has to be taken again from the returned
          // pointer.
          data = f.Heap.ExpandArray(data, (int)_listCapacity, (int)(_listCapacity * 2));
          _listCapacity *= 2;
          _listBufferPtr = f.Heap.Void(data);
        } else {
          Assert.Check(_listCount == 0);
          Assert.Check(_listCapacity == 0);
          _listCapacity = DEFAULT_LIST_CAPACITY;
          _listBufferPtr = f.Heap.AllocateAndClearPtr(sizeof(PhysicsCommon.CollisionCallbackInfo) * DEFAULT_LIST_CAPACITY);
        }
      }
      return (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
    }

    /// <summary>
    /// Check if the callback list has an entry for collision or trigger overlap with Entity.
    /// </summary>
    /// <param name="f">Frame</param>
    /// <param name="entity">Entity to check overlap with</param>
    /// <param name="index">If an entry was found, contains its index in the callback list</param>
    public bool IsCollidingWith(FrameBase f, EntityRef entity, out int index) {
      // An empty list may have no buffer at all, so the buffer is only read when count is nonzero.
      if (_listCount != 0) {
        Assert.Check(_listBufferPtr != default);
        var entries = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
        for (int i = 0; i < _listCount; ++i, ++entries) {
          // Entries are compared by raw entity value. An entity entry is never static, so the
          // first match is returned.
          if (entries->Entity.Raw == entity.Raw) {
            Assert.Check(!entries->IsStatic);
            index = i;
            return true;
          }
        }
      }
      index = -1;
      return false;
    }
    /// <summary>
    /// Check if the callback list has an entry for collision or trigger overlap with a Static Collider. 
    /// The entry must match both the MapGuid and the StaticCollider ID.
    /// </summary>
    /// <param name="f">Frame</param>
    /// <param name="mapGuid">Guid of the Map asset containing the Static Collider</param>
    /// <param name="staticColliderId">ID of the Static Collider inside its Map</param>
    /// <param name="index">If an entry was found, contains its index in the callback list</param>
    public bool IsCollidingWith(FrameBase f, AssetGuid mapGuid, int staticColliderId, out int index) {
      if (_listCount != 0) {
        Assert.Check(_listBufferPtr != default);
        var entries = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
        for (int i = 0; i < _listCount; ++i, ++entries) {
          // A static collider ID only means something within its own map, so the map guid has to
          // match too.
          if (entries->IsStatic 
              && entries->StaticColliderIndex == staticColliderId 
              && entries->MapGuid.Value == mapGuid.Value) {
            index = i;
            return true;
          }
        }
      }
      index = -1;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void SetEntryIsActive(FrameBase f, int entryIdx, bool isActive) {
      // Bounds are checked against count, not capacity, so slots past the end cannot be touched.
      if (!(entryIdx >= 0 && entryIdx < _listCount)) {
        throw new System.IndexOutOfRangeException($"Index {entryIdx} is out of valid range: [0, {_listCount}).");
      }
      var entries = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
      entries[entryIdx].IsActive = isActive;
    }

    /// <summary>
    /// Records an ongoing collision or trigger overlap with another entity. The entry starts
    /// active, because the pair was seen in the current frame.
    /// </summary>
    internal void AddCollision(FrameBase f, EntityRef other) {
      var entries = EnsureListCapacity(f);
      var info = default(PhysicsCommon.CollisionCallbackInfo);
      info.IsActive = true;
      info.Entity = other;
      entries[_listCount++] = info;
    }

    /// <summary>
    /// Records an ongoing collision or trigger overlap with the static collider of index
    /// staticColliderIndex in the map mapGuid. The entry starts active.
    /// </summary>
    internal void AddCollision(FrameBase f, AssetGuid mapGuid, int staticColliderIndex, bool isTrigger) {
      var entries = EnsureListCapacity(f);
      var info = default(PhysicsCommon.CollisionCallbackInfo);
      info.IsActive = true;
      info.IsStatic = true;
      if (isTrigger) {
        info.IsStaticTrigger = true;
      }
      info.StaticColliderIndex = staticColliderIndex;
      info.MapGuid = mapGuid;
      entries[_listCount++] = info;
    }

    public int ListCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (int)_listCount;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set {
        // Count can be set only up to the current capacity. Growing past it must go through
        // EnsureListCapacity.
        Assert.Check(value >= 0 && (uint)value <= _listCapacity);
        _listCount = (uint)value;
      }
    }

    public Ptr ListBufferPtr => _listBufferPtr;
  }
}
