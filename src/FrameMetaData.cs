namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Allocator;
  using Quantum.Collections;
  using Quantum.Core;

  /// <summary>
  /// Per-frame bookkeeping kept inside the frame globals (so it lives in frame memory and is
  /// copied with the frame): the pending entity destroys and component removals that
  /// CommitAllCommands processes, and the heap blocks whose free is deferred to the start of the
  /// next simulated frame.
  /// </summary>
  /// <remarks>
  /// 40 bytes: two 16-byte <see cref="QHashCollectionList"/>s, then the Ptr and the count of the
  /// deferred-free list. Everything is referenced by <see cref="Ptr"/>, so a copied frame heap
  /// stays consistent.
  /// </remarks>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct FrameMetaData {
    /// <summary>
    /// Smallest capacity of the deferred-free list once it is allocated.
    /// </summary>
    private const Int32 TRACKED_MIN_CAPACITY = 8;

    [FieldOffset(0)]
    internal QHashCollectionList _entityDestroyList;

    [FieldOffset(16)]
    internal QHashCollectionList _componentRemovalList;

    /// <summary>
    /// Array of Ptr in frame memory, null while nothing is tracked. Its capacity is not stored:
    /// it is the smallest power of two that is at least TRACKED_MIN_CAPACITY and the count.
    /// </summary>
    [FieldOffset(32)]
    private Ptr _trackedAllocations;

    [FieldOffset(36)]
    private Int32 _trackedAllocationsCount;

    /// <summary>
    /// Defers freeing a frame heap block until the next <see cref="FreeAllTrackedInternal"/>
    /// (called when the next frame simulation begins). Used when a buffer is replaced by a bigger
    /// one while pointers into the old one may still be read during this frame.
    /// </summary>
    internal void TrackAllocationInternal(FrameBase f, Ptr ptr) {
      if (ptr == Ptr.Null) {
        return;
      }

      var heap     = f.Heap;
      var count    = _trackedAllocationsCount;
      var capacity = TrackedCapacity(count);
      if (count == capacity) {
        var newCapacity = Math.Max(TRACKED_MIN_CAPACITY, capacity * 2);
        var newArray    = heap.AllocateAndClearPtr(sizeof(Ptr) * newCapacity);
        if (_trackedAllocations != Ptr.Null) {
          Native.Utils.Copy(heap.Void(newArray), heap.Void(_trackedAllocations), sizeof(Ptr) * count);
          heap.Free(_trackedAllocations);
        }
        _trackedAllocations = newArray;
      }

      heap.Void<Ptr>(_trackedAllocations)[count] = ptr;
      _trackedAllocationsCount = count + 1;
    }

    /// <summary>
    /// Frees every block passed to <see cref="TrackAllocationInternal"/>, in the order they were
    /// tracked, and the list itself.
    /// </summary>
    internal void FreeAllTrackedInternal(FrameBase f) {
      if (_trackedAllocations == Ptr.Null) {
        Assert.Check(_trackedAllocationsCount == 0);
        return;
      }

      var heap    = f.Heap;
      var tracked = heap.Void<Ptr>(_trackedAllocations);
      for (var i = 0; i < _trackedAllocationsCount; ++i) {
        heap.Free(tracked[i]);
      }

      heap.Free(_trackedAllocations);
      _trackedAllocations      = Ptr.Null;
      _trackedAllocationsCount = 0;
    }

    private static Int32 TrackedCapacity(Int32 count) {
      return count == 0 ? 0 : Math.Max(TRACKED_MIN_CAPACITY, Utils.GetNextPowerOfTwo(count));
    }

    public override Int32 GetHashCode() {
      unchecked {
        var hash = 163;
        hash = hash * 31 + _entityDestroyList.GetHashCode();
        hash = hash * 31 + _componentRemovalList.GetHashCode();
        hash = hash * 31 + _trackedAllocations.GetHashCode();
        hash = hash * 31 + _trackedAllocationsCount;
        return hash;
      }
    }

    /// <summary>
    /// A queue of unique keys made of hash collections that fill one after the other. When the
    /// current collection is full the next one is used (and set up with twice the capacity the
    /// first time, at most <see cref="MAX_COLLECTION_CAPACITY"/>), so queued keys are never
    /// rehashed; when every collection is in use the header array doubles. Consumers walk
    /// <see cref="GetQHashCollections"/> in order, clear each collection and then call
    /// <see cref="Reset"/>.
    /// </summary>
    /// <remarks>
    /// 16 bytes: the Ptr to the array of collection headers, the number of those set up, the
    /// index of the current one and the array length.
    /// </remarks>
    [StructLayout(LayoutKind.Explicit)]
    public struct QHashCollectionList {
      /// <summary>
      /// The slots of a collection are one heap block, which must fit a heap page: 256 slots of
      /// the 32-byte ComponentReference layout fill a default 8 KB page.
      /// </summary>
      internal const Int32 MAX_COLLECTION_CAPACITY = 256;

      [FieldOffset(0)]
      private Ptr _collections;

      [FieldOffset(4)]
      private Int32 _initializedCount;

      [FieldOffset(8)]
      private Int32 _current;

      [FieldOffset(12)]
      private Int32 _maxCollections;

      /// <summary>
      /// Sets up the list with one collection of <paramref name="capacity"/> keys of type K (at
      /// most <see cref="MAX_COLLECTION_CAPACITY"/>) and room for <paramref name="maxCollections"/>
      /// collection headers before the header array grows.
      /// </summary>
      public void Allocate<K, THeap>(THeap heap, Int32 capacity, Int32 maxCollections)
        where K : unmanaged
        where THeap : IFrameHeap {
        Assert.Check(maxCollections > 0);
        _collections      = heap.AllocateAndClearPtr(sizeof(QHashCollection) * maxCollections);
        _maxCollections   = maxCollections;
        _current          = 0;
        _initializedCount = 1;
        QHashCollection.Init<K, THeap>(heap, (QHashCollection*)heap.Void(_collections), Math.Max(1, Math.Min(capacity, MAX_COLLECTION_CAPACITY)));
      }

      /// <summary>
      /// The collection new keys go into. Moves on to the next collection when the current one is
      /// full, setting it up on first use and growing the header array when all are in use.
      /// </summary>
      public QHashCollection* GetCurrentQHashCollection<K, THeap>(THeap heap)
        where K : unmanaged
        where THeap : IFrameHeap {
        Assert.Check(_collections != Ptr.Null);
        var collections = (QHashCollection*)heap.Void(_collections);
        var current     = collections + _current;

        if (current->UsedCount >= current->Capacity) {
          if (_current + 1 == _maxCollections) {
            collections     = heap.ExpandArray(collections, _maxCollections, _maxCollections * 2);
            _collections    = heap.Void(collections);
            _maxCollections = _maxCollections * 2;
            current         = collections + _current;
          }
          _current += 1;
          if (_current == _initializedCount) {
            QHashCollection.Init<K, THeap>(heap, collections + _current, Math.Min(current->Capacity * 2, MAX_COLLECTION_CAPACITY));
            _initializedCount += 1;
          }
          current = collections + _current;
        }

        return current;
      }

      /// <summary>
      /// All collections set up so far, in fill order. The filled ones come first; the first empty
      /// one ends the used part.
      /// </summary>
      public void GetQHashCollections<THeap>(THeap heap, out QHashCollection* collections, out Int32 length)
        where THeap : IFrameHeap {
        collections = _collections == Ptr.Null ? null : (QHashCollection*)heap.Void(_collections);
        length      = _initializedCount;
      }

      /// <summary>
      /// Looks the key up in every collection; returns its entry or null.
      /// </summary>
      public QHashCollection.Entry* Find<K, THeap>(THeap heap, K key, UInt32 hash)
        where K : unmanaged
        where THeap : IFrameHeap {
        if (_collections == Ptr.Null) {
          return null;
        }

        var collections = (QHashCollection*)heap.Void(_collections);
        for (var i = 0; i <= _current; ++i) {
          var entry = QHashCollection.Find(heap, collections + i, key, hash);
          if (entry != null) {
            return entry;
          }
        }

        return null;
      }

      /// <summary>
      /// Makes the first collection current again. The caller has already cleared the
      /// collections it consumed, and the ones after them were never filled.
      /// </summary>
      public void Reset<THeap>(THeap heap) where THeap : IFrameHeap {
        _current = 0;
      }

      public override Int32 GetHashCode() {
        unchecked {
          var hash = 17;
          hash = hash * 31 + _collections.GetHashCode();
          hash = hash * 31 + _initializedCount;
          hash = hash * 31 + _current;
          hash = hash * 31 + _maxCollections;
          return hash;
        }
      }
    }
  }
}
