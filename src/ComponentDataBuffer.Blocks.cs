using System;
using Photon.Deterministic;
using static Photon.Deterministic.Native;

namespace Quantum {

  internal unsafe partial struct ComponentDataBuffer {

    /// <summary>
    /// Appends one more block, doubling the block header list first when it is full.
    /// </summary>
    internal void UseNextBlock(Native.Allocator allocator) {
      if (_blocksListCount == _blocksListCapacity) {
        ExpandBlockListCapacity(allocator, Math.Max(DEFAULT_BLOCK_CAPACITY, _blocksListCapacity * 2));
      }
      _blocksList[_blocksListCount] = AllocateBlock(allocator);
      _blocksListCount += 1;
    }

    /// <summary>
    /// Removes the component of <paramref name="entityRef"/> for good (the commit of a removal
    /// that RemovalPending announced). The last entry is moved into the freed slot, so the entries
    /// stay dense; the sparse entry of the moved entity is pointed at its new slot.
    /// </summary>
    internal void Remove(EntityRef entityRef) {
      // Throws when the entity does not have the component.
      var data  = GetDataPointer(entityRef);
      var index = (int)_sparse[entityRef.Index];

      var last       = _count - 1;
      var lastData   = GetDataPointerByIndex(last);
      var lastHandle = _blocksList[last / _blockCapacity].PackedHandles + last % _blockCapacity;

      if (index != last) {
        var movedRef = *lastHandle;
        _blocksList[index / _blockCapacity].PackedHandles[index % _blockCapacity] = movedRef;
        Utils.Copy(data, lastData, _stride);
        _sparse[movedRef.Index] = (ushort)index;

        // A singleton can have a second slot while its old instance awaits removal.
        if (IsSingleton && _singletonSparse == last) {
          _singletonSparse = (ushort)index;
        }
      } else if (IsSingleton && _singletonSparse == index) {
        _singletonSparse = 0;
      }

      // The vacated last slot is cleared, so it holds no stale handle or data.
      *lastHandle = default;
      Utils.Clear(lastData, _stride);

      _sparse[entityRef.Index] = 0;
      _count -= 1;
      // Every committed removal was announced by RemovalPending (a component set again before
      // the commit had its announcement taken back and is not removed).
      Assert.Check(_pendingRemoval > 0);
      _pendingRemoval -= 1;
      // Entries have moved: iterators over this buffer are now invalid.
      _version += 1;
    }

    /// <summary>
    /// Makes <paramref name="to"/> an exact copy of the entries of <paramref name="from"/> (frame
    /// copy for prediction and rollback). Both must belong to the same component type and entity
    /// config. The sparse arrays are not touched: they belong to the frame, which copies them as
    /// a whole.
    /// </summary>
    internal static void Copy(Native.Allocator allocator, ComponentDataBuffer* to, ComponentDataBuffer* from) {
      Assert.Check(to->_componentTypeID == from->_componentTypeID);
      Assert.Check(to->_stride == from->_stride);
      Assert.Check(to->_blockCapacity == from->_blockCapacity);
      Assert.Check(to->_blockByteSize == from->_blockByteSize);

      // Same block count on both sides: add the missing blocks or free the surplus ones.
      while (to->_blocksListCount < from->_blocksListCount) {
        to->UseNextBlock(allocator);
      }
      while (to->_blocksListCount > from->_blocksListCount) {
        to->_blocksListCount -= 1;
        allocator.Free(to->_blocksList[to->_blocksListCount].PackedHandles);
        to->_blocksList[to->_blocksListCount] = default;
      }

      // Only the used slots are copied (slot 0 of block 0 included, it is the reserved null
      // entry). Slots at and after _count are never read before they are written again.
      var remaining = from->_count;
      for (var b = 0; b < from->_blocksListCount && remaining > 0; ++b) {
        var used = Math.Min(remaining, from->_blockCapacity);
        Utils.Copy(to->_blocksList[b].PackedHandles, from->_blocksList[b].PackedHandles, sizeof(EntityRef) * used);
        Utils.Copy(to->_blocksList[b].PackedData, from->_blocksList[b].PackedData, from->_stride * used);
        remaining -= used;
      }

      to->_flags           = from->_flags;
      to->_singletonSparse = from->_singletonSparse;
      to->_count           = from->_count;
      to->_pendingRemoval  = from->_pendingRemoval;
      to->_version         = from->_version;
    }

    /// <summary>
    /// Frees every block and the block header list. The sparse array belongs to the frame and is
    /// freed there.
    /// </summary>
    internal static void Free(Native.Allocator allocator, ComponentDataBuffer* buffer) {
      if (buffer->_blocksList != null) {
        for (var b = 0; b < buffer->_blocksListCount; ++b) {
          allocator.Free(buffer->_blocksList[b].PackedHandles);
        }
        allocator.Free(buffer->_blocksList);
      }
    }
  }
}
