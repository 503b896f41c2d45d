namespace Quantum {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Core;
  using Physics3D;
  using Quantum;

  /// <summary>
  /// Fixed 16-byte layout of flags, list pointer, count and capacity; SIZE must match the last
  /// field offset plus its width, here 12 + 4.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsCallbacks3D : IComponent {
    public const int SIZE = 16;

    private const int DEFAULT_LIST_CAPACITY = 4;

    // value type fields
    [FieldOffset(0)]
    public CallbackFlags Flags;

    [FieldOffset(4)]
    [FramePrinter.PtrBuffer(typeof(PhysicsCommon.CollisionCallbackInfo), nameof(_listCount))]
    private Ptr _listBufferPtr;

    [FieldOffset(8)]
    private uint _listCount;

    [FieldOffset(12)]
    private uint _listCapacity;

    /// <summary>
    /// Returns the list buffer with room for at least one more entry. Capacity starts at 4 and
    /// doubles when full, so a count of 4 grows to 8 and then to 16. A zero pointer offset means
    /// nothing is allocated yet, so the count and capacity must both be zero then.
    /// </summary>
    private PhysicsCommon.CollisionCallbackInfo* EnsureListCapacity(FrameBase f) {
      if (_listCount == _listCapacity) {
        if (_listBufferPtr.Offset != 0) {
          Assert.Check(_listCount > 0);
          Assert.Check(_listCapacity > 0);
          var ptr = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
          // ExpandArray can move the buffer, so the handle is stored again from the returned
          // pointer instead of keeping the old one.
          ptr = f.Heap.ExpandArray(ptr, (int)_listCapacity, (int)(_listCapacity * 2));
          _listCapacity *= 2;
          _listBufferPtr = f.Heap.Void(ptr);

        } else {
          Assert.Check(_listCount == 0);
          Assert.Check(_listCapacity == 0);
          _listCapacity = DEFAULT_LIST_CAPACITY;
          _listBufferPtr = f.Heap.AllocateAndClearPtr(sizeof(PhysicsCommon.CollisionCallbackInfo) * DEFAULT_LIST_CAPACITY);
        }
      }

      // The pointer is resolved again here so both branches return the current buffer, including a
      // freshly allocated one.
      return (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
    }

    /// <summary>
    /// Detects whether the body with this callback component is colliding with the specified entity.
    /// </summary>
    /// <param name="f">Frame Accessor</param>
    /// <param name="entity">Entity to check</param>
    /// <param name="index">When the method returns, contains the list index of the info for the specified entity, if found; otherwise, -1.</param>
    /// <returns>true if the body with this callback component is colliding with the specified entity; otherwise false</returns>
    public bool IsCollidingWith(FrameBase f, EntityRef entity, out int index) {
      if (_listCount != 0) {
        Assert.Check(_listBufferPtr.Offset != 0);
        var cur = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
        for (int i = 0; i < _listCount; i++, cur++) {
          // Only the raw entity value is compared, and an entity entry is expected never to be
          // marked static.
          if (cur->Entity.Raw == entity.Raw) {
            Assert.Check(!cur->IsStatic);
            index = i;
            return true;
          }
        }
      }

      index = -1;
      return false;
    }

    /// <summary>
    /// Detects whether the body with this callback component is colliding with the specified static collider.
    /// </summary>
    /// <param name="f">Frame Accessor</param>
    /// <param name="mapGuid">Map GUID of the Static Collider to check</param>
    /// <param name="staticColliderId">Static Collider ID to check</param>
    /// <param name="index">When the method returns, contains the list index of the info for the specified static collider, if found; otherwise, -1.</param>
    /// <returns>true if the body with this callback component is colliding with the specified static collider; otherwise false</returns>
    public bool IsCollidingWith(FrameBase f, AssetGuid mapGuid, int staticColliderId, out int index) {
      if (_listCount != 0) {
        Assert.Check(_listBufferPtr.Offset != 0);
        var cur = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
        for (int i = 0; i < _listCount; i++, cur++) {
          // A static collider is identified by both its map GUID and its collider index, since the
          // same index can occur in different maps.
          if (cur->IsStatic && cur->StaticColliderIndex == staticColliderId && cur->MapGuid.Value == mapGuid.Value) {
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
      // The cast to uint turns a negative index into a huge value, so one comparison rejects both
      // negative and too-large indices.
      if ((uint)entryIdx >= _listCount) {
        throw new System.IndexOutOfRangeException($"Index {entryIdx} is out of valid range: [0, {_listCount}).");
      }

      var buff = (PhysicsCommon.CollisionCallbackInfo*)f.Heap.Void(_listBufferPtr);
      buff[entryIdx].IsActive = isActive;
    }

    /// <summary>
    /// Gets the number of entries in the list of the current callbacks.
    /// </summary>
    public int ListCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (int)_listCount;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set {
        // The count may only shrink or move within the allocated capacity; growing beyond it has
        // to go through EnsureListCapacity.
        Assert.Check(value >= 0 && value <= _listCapacity);
        _listCount = (uint)value;
      }
    }

    /// <summary>
    /// The list of the current callbacks.
    /// </summary>
    public Ptr ListBufferPtr {
      get => _listBufferPtr;
    }
  }
}
