/*
 * Stores every instance of one component type in fixed-size blocks. Each block holds an array of
 * owning EntityRefs followed, at an 8-byte aligned offset, by the packed component data. A sparse
 * table indexed by EntityRef.Index maps each entity to a dense index, with 0 meaning absent.
 * GetBufferEntry appends new entries at _count, and every lookup splits a dense index into a block
 * and a slot. Singleton types also track their one dense index in _singletonSparse.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using static Photon.Deterministic.Native;
using Quantum.Core;

namespace Quantum {
  
  internal unsafe partial struct ComponentDataBuffer {
    /// <summary>
    /// Initial number of Block slots in the block list, not the number of entities per block.
    /// </summary>
    private const int DEFAULT_BLOCK_CAPACITY = 4;
    
    // Misc flags that don't need to be stored in a byte each 
    internal ushort _flags;

    /// <summary>
    /// Dense index of the singleton's instance, 0 when no instance is held or one is pending
    /// removal.
    /// </summary>
    internal ushort _singletonSparse;
    internal int _count; // 1 based, since 0 means not owned by entity.
    /// <summary>
    /// Incremented by RemovalPending and subtracted in UsedCount, so Count still includes entries
    /// awaiting removal.
    /// </summary>
    internal int _pendingRemoval;
    internal int _stride;

    internal int _version;
    internal int _componentTypeID;

    internal Block* _blocksList;
    internal int    _blocksListCapacity;
    internal int    _blocksListCount;
    /// <summary>
    /// Entities per block; a dense index n lives in block n / _blockCapacity at slot n %
    /// _blockCapacity.
    /// </summary>
    internal int    _blockCapacity;
    internal int    _blockByteSize;
    /// <summary>
    /// Byte offset from a block's start to its component data, after the EntityRef array.
    /// </summary>
    internal int    _blockDataOffset;
    
    /// <summary>
    /// Indexed by EntityRef.Index and holding ushort dense indices, so no dense index can exceed
    /// the ushort range.
    /// </summary>
    internal ushort* _sparse;
    internal int     _sparseCapacity;

    /// <summary>
    /// Subtracts the reserved index 0, so a buffer with _count 1 reports 0 components.
    /// </summary>
    public int Count { get { return _count - 1; } }
    public int UsedCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Count - _pendingRemoval; }
    public int Version { get { return _version; } }
    public int Stride { get { return _stride; } }
    public int BlockListCount { get { return _blocksListCount; } }
    public int BlockCapacity { get { return _blockCapacity; } }
    
    /// <summary>
    /// Throws for non-singleton types and returns EntityRef.None when the singleton has no current
    /// instance.
    /// </summary>
    internal EntityRef SingletonRef {
      get {
        if (!IsSingleton) {
          throw new InvalidOperationException($"Not a singleton : {ComponentTypeId.GetComponentType(_componentTypeID)}");
        }
        if (_singletonSparse == 0) {
          return EntityRef.None;
        }

        return GetEntityRefByIndex(_singletonSparse);
      }
    }

    /// <summary>
    /// Bit 0 of the stored ComponentFlags marks a singleton type.
    /// </summary>
    internal bool IsSingleton { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & 1) == 1; }
    
    /// <summary>
    /// Creates an empty buffer for the given component type, with an initial block list allocated from <paramref name="allocator"/>.
    /// </summary>
    /// <param name="allocator">Used to allocate the block list.</param>
    /// <param name="config">Provides the block capacity of the component type.</param>
    internal static ComponentDataBuffer Create(Native.Allocator allocator, Core.FrameBase.EntitiesConfig config, Type type, int dataStride, ComponentFlags flags) {
      // Starts with _count 1 so that index 0 stays unused as the "absent" marker.
      var self = new ComponentDataBuffer();
      self._count = 1;
      self._pendingRemoval = 0;
      self._stride = dataStride;
      self._flags = (ushort)flags;
      self._singletonSparse = 0;
      
      self._sparseCapacity = 0;
      self._sparse = null;
      
      self._componentTypeID = ComponentTypeId.GetComponentIndex(type);
      self._blockCapacity = config.GetComponentBlockCapacity(type);
      // The data region is rounded up to 8 bytes, so a 20-byte handle array would put the data at
      // offset 24.
      self._blockDataOffset = Native.RoundUpToAlignment(sizeof(EntityRef) * self._blockCapacity, 8);
      self._blockByteSize = self._blockDataOffset + self._stride * self._blockCapacity;

      self._blocksListCount = 0;
      self._blocksListCapacity = DEFAULT_BLOCK_CAPACITY; 
      // No blocks exist yet (_blocksListCount is 0), so the first GetBufferEntry sees _count 1 >=
      // 0 and creates block 0.
      self._blocksList = (Block*)allocator.AllocAndClear(sizeof(Block) * self._blocksListCapacity);
      return self;
    }

    /// <summary>
    /// Requires a sparse table to be set already, with _sparseCapacity equal to oldCapacity. Only
    /// the sparse table is replaced; blocks and dense indices are untouched.
    /// </summary>
    internal void ChangeEntityCapacity(ushort* oldBuffer, int oldCapacity, ushort* newBuffer, int newCapacity) {
      Assert.Check(_sparse != null);
      Assert.Check(_sparseCapacity == oldCapacity);

      // Copies only the old entries, and the caller keeps ownership of oldBuffer. A grown tail is
      // cleared: when the table grows back inside its old allocation it still holds the sparse
      // entries of another component type.
      Utils.Copy(newBuffer, oldBuffer, sizeof(ushort) * oldCapacity);
      if (newCapacity > oldCapacity) {
        Utils.Clear(newBuffer + oldCapacity, sizeof(ushort) * (newCapacity - oldCapacity));
      }
      _sparse = newBuffer;
      _sparseCapacity = newCapacity;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte* GetBlockData(int block) {
      // Block b holds dense indices b*_blockCapacity to (b+1)*_blockCapacity-1; slot 0 of block 0
      // is the reserved index and never holds a component.
      Assert.Check(block >= 0 && block < _blocksListCount);
      return _blocksList[block].PackedData;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef* GetBlockEntityRefs(int block) {
      Assert.Check(block >= 0 && block < _blocksListCount);
      return _blocksList[block].PackedHandles;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetEntityRefByIndex(int index) {
      Assert.Check(index > 0 && index < _count); // Intentional exception, because 0 is reserved for NULL

      // With _blockCapacity 4, index 6 gives block 1, slot 2.
      var block = index / _blockCapacity;
      var i = index % _blockCapacity;
      return _blocksList[block].PackedHandles[i];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* GetDataPointerByIndex(int index) {
      // Same block and slot split as GetEntityRefByIndex, offset into the data region by _stride
      // per slot.
      Assert.Check(index > 0 && index < _count);

      var block = index / _blockCapacity;
      var i = index % _blockCapacity;
      return _blocksList[block].PackedData + _stride * i;
    }

    /// <summary>
    /// Returns a pointer to the data stored in the data buffer for a given <see cref="EntityRef"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if entityRef doesn't have this component at all.</exception>
    /// <param name="entityRef">An <see cref="EntityRef"/>.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* GetDataPointer(EntityRef entityRef) {
      // Looks up the dense index, throws when it is 0, and in DEBUG builds checks that the stored
      // handle equals entityRef.Raw, so a stale handle that shares an Index is caught there.
      Assert.Check(entityRef.Index < _sparseCapacity);
      var index = _sparse[entityRef.Index];
      if (index == 0) {
        throw new InvalidOperationException($"{entityRef} does not have this component type : {ComponentTypeId.GetComponentType(_componentTypeID)}");
      }
      AssertHandleVersion(entityRef);
      return GetDataPointerByIndex(index);
    }

    /// <summary>
    /// Returns a pointer to the data stored in the data buffer for a given <see cref="EntityRef"/>.
    /// This version skips the component presence check and only asserts.
    /// </summary>
    /// <param name="entityRef">An <see cref="EntityRef"/>.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* GetDataPointerFastUnsafe(EntityRef entityRef) {
      // Does no zero check outside asserts; a dense index of 0 would resolve to reserved slot 0 of
      // block 0.
      AssertHandleVersion(entityRef);
      var index = _sparse[entityRef.Index];
      Assert.Check(index > 0 && index < _count);

      var block = index / _blockCapacity;
      var i = index % _blockCapacity;
      return _blocksList[block].PackedData + _stride * i;
    }

    /// <summary>
    /// Returns a copy of the component; T must match the stride this buffer was created with.
    /// </summary>
    internal T GetData<T>(EntityRef entityRef) 
      where T : unmanaged, IComponent {
      Assert.Check(sizeof(T) == _stride);
      return *(T*)GetDataPointer(entityRef);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal T* Set<T>(Native.Allocator allocator, EntityRef entityRef, T value) 
      where T : unmanaged, IComponent {

      // Creates the entry if the entity has none, then overwrites it with value.
      var ptr = (T*)GetBufferEntry(allocator, entityRef);
      *ptr = value;

      return ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void* Set(Native.Allocator allocator, EntityRef entityRef, void* value) {
      var ptr = GetBufferEntry(allocator, entityRef);
      // A null value zero-fills the entry instead of copying.
      if (value == null) {
        Utils.Clear(ptr, _stride);
      } else {
        Utils.Copy(ptr, value, _stride);
      }
      return ptr;
    }
    
    /// <summary>
    /// Returns the data slot for entityRef. An absent entity gets the next dense index at _count,
    /// its handle recorded in the block and its sparse entry set; an existing entity reuses its
    /// slot.
    /// </summary>
    private void* GetBufferEntry(Native.Allocator allocator, EntityRef entityRef) {
      Assert.Check(entityRef.Index < _sparseCapacity);
      int block;
      int i;
      
      var index = _sparse[entityRef.Index];
      if (index == 0) {
        // Every slot is taken when _count reaches capacity × block count: with capacity 4 and one
        // block, _count 4 means index 4 needs block 1.
        if (_count >= _blockCapacity * _blocksListCount) {
          UseNextBlock(allocator);
        }
        
        // A second instance of a singleton throws; _singletonSparse is taken from _count before
        // the increment, so it equals the new index.
        if (IsSingleton) {
          if (_singletonSparse != 0) {
            throw new InvalidOperationException($"Attempted to create more than one instance of a singleton component : {ComponentTypeId.GetComponentType(_componentTypeID)}");
          }
          _singletonSparse = (ushort)_count;
        }
        
        index = (ushort)_count++;

        block = index / _blockCapacity;
        i = index % _blockCapacity;

        _blocksList[block].PackedHandles[i] = entityRef;

        _sparse[entityRef.Index] = index;
      } else {
        // Setting an existing singleton entry again restores the mark that RemovalPending cleared,
        // unless another instance holds it, which throws.
        if (IsSingleton && _singletonSparse != index) {
          if (_singletonSparse != 0) {
            throw new InvalidOperationException($"Attempted to create more than one instance of a singleton component : {ComponentTypeId.GetComponentType(_componentTypeID)}");
          }
          _singletonSparse = index;
        }

        AssertHandleVersion(entityRef);

        block = index / _blockCapacity;
        i = index % _blockCapacity;
      }

      return _blocksList[block].PackedData + _stride * i;
    }

    /// <summary>
    /// Does nothing unless newCapacity is larger; allocator.Expand receives both the old and new
    /// byte sizes of the list.
    /// </summary>
    private void ExpandBlockListCapacity(Native.Allocator allocator, int newCapacity) {
      if (newCapacity <= _blocksListCapacity) {
        return;
      }
      _blocksList = (Block*)allocator.Expand(_blocksList, sizeof(Block) * _blocksListCapacity, sizeof(Block) * newCapacity);
      _blocksListCapacity = newCapacity;
    }

    /// <summary>
    /// One cleared, 8-byte aligned allocation per block: handles at its start, data at
    /// _blockDataOffset.
    /// </summary>
    internal Block AllocateBlock(Native.Allocator allocator ) {
      var block = (byte*) allocator.AllocAndClear(_blockByteSize, 8);
      return new Block {
        PackedHandles = (EntityRef*)block,
        PackedData = block + _blockDataOffset
      };
    }

    /// <summary>
    /// Calls are removed outside DEBUG builds, so this check costs nothing in release.
    /// </summary>
    [Conditional("DEBUG")]
    internal void AssertHandleVersion(EntityRef entityRef) {
      var index = ((ushort*)_sparse)[entityRef.Index];

      var block = index / _blockCapacity;
      var i = index % _blockCapacity;
      Assert.Check(_blocksList[block].PackedHandles[i].Raw == entityRef.Raw);
    }

    /// <summary>
    /// Same handle comparison as AssertHandleVersion, but returns the result in every build instead
    /// of asserting.
    /// </summary>
    internal bool HandleVersionMatches(EntityRef entityRef) {
      var index = _sparse[entityRef.Index];
      var block = index / _blockCapacity;
      var i = index % _blockCapacity;
      return _blocksList[block].PackedHandles[i].Raw == entityRef.Raw;
    }

    /// <summary>
    /// Only counts the removal and releases the singleton mark; the entry keeps its slot and sparse
    /// index here.
    /// </summary>
    internal void RemovalPending(EntityRef entityRef) {
      _pendingRemoval++;
      if (IsSingleton) {
        Assert.Check(_singletonSparse > 0);
        Assert.Check(_sparse[entityRef.Index] == _singletonSparse);
        _singletonSparse = 0;
      }
    }

    /// <summary>
    /// PackedHandles and PackedData both point into the single allocation made by AllocateBlock.
    /// </summary>
    internal struct Block {
      public EntityRef* PackedHandles;
      public byte* PackedData;
    }
  }
}
