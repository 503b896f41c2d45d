namespace Quantum.Collections {
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Quantum.Allocator;
  using Native = Photon.Deterministic.Native;

  /// <summary>
  /// Open hash table in frame memory, shared by the hash set and the dictionary. 32 bytes: the
  /// entry buffer (12), the bucket array (4), the used, free and free-list counters and the key
  /// offset.
  /// Every entry slot is Entries.Stride bytes: the 12-byte Entry header padded to KeyOffset, then
  /// the key, then (dictionary only) the value. Slots [0, UsedCount) have been handed out; removed
  /// slots are zeroed, marked Free and chained through Entry.Next, and are reused before new slots.
  /// Buckets and Entry.Next store an index plus one, so zeroed memory reads as empty.
  /// Iteration goes by slot index, so the order depends only on the sequence of adds and removes.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct QHashCollection {
    public const int SIZE = 32;

    /// <summary>
    /// Length is the slot count and Stride the slot size.
    /// </summary>
    [FieldOffset(0)]
    internal QBuffer Entries;

    /// <summary>
    /// Entries.Length ints, each the first slot of a bucket chain plus one.
    /// </summary>
    [FieldOffset(12)]
    internal Ptr Buckets;

    [FieldOffset(16)]
    public Int32 UsedCount;

    [FieldOffset(20)]
    public Int32 FreeCount;

    /// <summary>
    /// First free slot plus one, 0 when no removed slot is waiting for reuse.
    /// </summary>
    [FieldOffset(24)]
    internal Int32 FreeList;

    [FieldOffset(28)]
    internal Int32 KeyOffset;

    public Int32 Capacity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Entries.Length; }
    }

    public enum EntryState : Int32 {
      Free = 0,
      Used = 1
    }

    /// <summary>
    /// Header at the start of every slot.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Entry {
      /// <summary>
      /// Next slot plus one: in the bucket chain while Used, in the free list while Free.
      /// </summary>
      [FieldOffset(0)]
      public Int32 Next;

      [FieldOffset(4)]
      public UInt32 Hash;

      [FieldOffset(8)]
      public EntryState State;
    }

    /// <summary>
    /// Sets up an empty collection with an explicit slot layout (the dictionary places its value
    /// after the key). The capacity is used as given (at least 1): the slot buffer is one heap
    /// block, so capacity * stride must fit a heap page (8 KB by default; 256 slots of 32 bytes
    /// fill it exactly). Growing moves to the next table prime.
    /// </summary>
    internal static void Init<THeap>(THeap heap, QHashCollection* collection, Int32 capacity, Int32 keyOffset, Int32 stride)
      where THeap : IFrameHeap {
      Assert.Check(collection != null);
      Assert.Check(keyOffset >= sizeof(Entry));
      Assert.Check(stride > keyOffset);

      capacity = Math.Max(capacity, 1);

      QBuffer.Init(heap, &collection->Entries, capacity, stride);
      collection->Buckets = heap.AllocateAndClearPtr(sizeof(Int32) * capacity);
      Assert.Check(collection->Buckets != Ptr.Null, "Failed to allocate memory.");

      collection->UsedCount = 0;
      collection->FreeCount = 0;
      collection->FreeList  = 0;
      collection->KeyOffset = keyOffset;
    }

    /// <summary>
    /// Sets up an empty collection whose slots hold only a key of type K (hash set layout).
    /// </summary>
    public static void Init<K, THeap>(THeap heap, QHashCollection* collection, Int32 capacity)
      where K : unmanaged
      where THeap : IFrameHeap {
      CalculateKeyLayout(sizeof(K), out var keyOffset, out var stride);
      Init(heap, collection, capacity, keyOffset, stride);
    }

    /// <summary>
    /// Allocates the 32-byte header in frame memory and sets it up for keys of type K.
    /// </summary>
    public static QHashCollection* Allocate<K, THeap>(THeap heap, Int32 capacity)
      where K : unmanaged
      where THeap : IFrameHeap {
      var collection = (QHashCollection*)heap.AllocateAndClear(SIZE);
      Assert.Check(collection != null, "Failed to allocate memory.");
      Init<K, THeap>(heap, collection, capacity);
      return collection;
    }

    /// <summary>
    /// The key starts after the header and both are rounded to the key's alignment, never below 4
    /// bytes: an 8-byte EntityRef gives key offset 16 and stride 24.
    /// </summary>
    static void CalculateKeyLayout(Int32 keySize, out Int32 keyOffset, out Int32 stride) {
      var alignment = Math.Max(sizeof(Int32), Native.GetAlignmentForArrayElement(keySize));
      keyOffset = Native.RoundUpToAlignment(sizeof(Entry), alignment);
      stride    = keyOffset + Native.RoundUpToAlignment(keySize, alignment);
    }

    /// <summary>
    /// Releases the entry and bucket buffers. The header itself is not freed, since it may be part
    /// of a larger struct (QDictionaryInternal); it is left zeroed.
    /// </summary>
    public static void Free<THeap>(THeap heap, QHashCollection* collection) where THeap : IFrameHeap {
      Assert.Check(collection != null);

      if (collection->Entries.Ptr != Ptr.Null) {
        heap.Free(collection->Entries.Ptr);
      }

      if (collection->Buckets != Ptr.Null) {
        heap.Free(collection->Buckets);
      }

      *collection = default;
    }

    /// <summary>
    /// Removes every key and zeroes the slots that were in use; the capacity stays.
    /// </summary>
    public static void Clear<THeap>(THeap heap, QHashCollection* collection) where THeap : IFrameHeap {
      Assert.Check(collection != null);

      if (collection->UsedCount > 0) {
        Native.Utils.Clear(heap.Void(collection->Entries.Ptr), collection->UsedCount * collection->Entries.Stride);
      }

      Native.Utils.Clear(heap.Void(collection->Buckets), sizeof(Int32) * collection->Entries.Length);

      collection->UsedCount = 0;
      collection->FreeCount = 0;
      collection->FreeList  = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Entry* GetEntry<THeap>(THeap heap, QHashCollection* collection, Int32 index) where THeap : IFrameHeap {
      Assert.Check(index >= 0 && index < collection->UsedCount);
      return (Entry*)QBuffer.Element(heap.Void(collection->Entries.Ptr), index, collection->Entries.Stride);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void* GetKeyPointer(QHashCollection* collection, Entry* entry) {
      return ((Byte*)entry) + collection->KeyOffset;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static K GetKey<K>(QHashCollection* collection, Entry* entry) where K : unmanaged {
      return *(K*)GetKeyPointer(collection, entry);
    }

    /// <summary>
    /// Returns the used slot holding key, or null. hash must be the value the key was added with.
    /// </summary>
    public static Entry* Find<K, THeap>(THeap heap, QHashCollection* collection, K key, UInt32 hash)
      where K : unmanaged
      where THeap : IFrameHeap {
      Assert.Check(collection != null);

      var entries = (Byte*)heap.Void(collection->Entries.Ptr);
      var buckets = (Int32*)heap.Void(collection->Buckets);
      var stride  = collection->Entries.Stride;

      for (var next = buckets[hash % (UInt32)collection->Entries.Length]; next != 0;) {
        var entry = (Entry*)(entries + (next - 1) * stride);
        Assert.Check(entry->State == EntryState.Used);

        if (entry->Hash == hash && EqualityComparer<K>.Default.Equals(GetKey<K>(collection, entry), key)) {
          return entry;
        }

        next = entry->Next;
      }

      return null;
    }

    /// <summary>
    /// Adds key and returns its new slot, with the value area (if any) zeroed; returns null when
    /// the key is already present. A removed slot is reused first; when every slot is in use the
    /// table grows to the next prime.
    /// </summary>
    public static Entry* TryAddEntry<K, THeap>(THeap heap, QHashCollection* collection, K key, UInt32 hash)
      where K : unmanaged
      where THeap : IFrameHeap {
      if (Find(heap, collection, key, hash) != null) {
        return null;
      }

      Int32 index;
      Entry* entry;

      if (collection->FreeList != 0) {
        Assert.Check(collection->FreeCount > 0);
        index = collection->FreeList - 1;
        entry = GetEntry(heap, collection, index);
        Assert.Check(entry->State == EntryState.Free);
        collection->FreeList = entry->Next;
        collection->FreeCount--;
      } else {
        if (collection->UsedCount == collection->Entries.Length) {
          Grow(heap, collection);
        }

        index = collection->UsedCount++;
        entry = GetEntry(heap, collection, index);
      }

      var buckets = (Int32*)heap.Void(collection->Buckets);
      var bucket  = hash % (UInt32)collection->Entries.Length;

      entry->Hash     = hash;
      entry->State    = EntryState.Used;
      entry->Next     = buckets[bucket];
      buckets[bucket] = index + 1;

      *(K*)GetKeyPointer(collection, entry) = key;
      return entry;
    }

    /// <summary>
    /// Returns false when the key is already present.
    /// </summary>
    public static Boolean Add<K, THeap>(THeap heap, QHashCollection* collection, K key, UInt32 hash)
      where K : unmanaged
      where THeap : IFrameHeap {
      return TryAddEntry(heap, collection, key, hash) != null;
    }

    /// <summary>
    /// Unlinks the key, zeroes its slot and puts the slot on the free list. Returns false when the
    /// key is not present.
    /// </summary>
    public static Boolean Remove<K, THeap>(THeap heap, QHashCollection* collection, K key, UInt32 hash)
      where K : unmanaged
      where THeap : IFrameHeap {
      Assert.Check(collection != null);

      var entries = (Byte*)heap.Void(collection->Entries.Ptr);
      var buckets = (Int32*)heap.Void(collection->Buckets);
      var stride  = collection->Entries.Stride;

      Int32* link = buckets + (hash % (UInt32)collection->Entries.Length);
      while (*link != 0) {
        var index = *link - 1;
        var entry = (Entry*)(entries + index * stride);

        if (entry->Hash == hash && EqualityComparer<K>.Default.Equals(GetKey<K>(collection, entry), key)) {
          *link = entry->Next;

          Native.Utils.Clear(entry, stride);
          entry->State = EntryState.Free;
          entry->Next  = collection->FreeList;

          collection->FreeList = index + 1;
          collection->FreeCount++;
          return true;
        }

        link = &entry->Next;
      }

      return false;
    }

    /// <summary>
    /// Only called when no slot is free. Slots keep their index, so the iteration order does not
    /// change; the bucket chains are rebuilt for the new size.
    /// </summary>
    static void Grow<THeap>(THeap heap, QHashCollection* collection) where THeap : IFrameHeap {
      Assert.Check(collection->FreeCount == 0);
      Assert.Check(collection->UsedCount == collection->Entries.Length);

      var oldEntries = collection->Entries;
      var capacity   = QCollectionsUtils.GetNextPrime(oldEntries.Length);

      QBuffer newEntries;
      QBuffer.Init(heap, &newEntries, capacity, oldEntries.Stride);
      QBuffer.Copy(heap, oldEntries, 0, newEntries, 0, collection->UsedCount);

      heap.Free(oldEntries.Ptr);
      heap.Free(collection->Buckets);

      collection->Entries = newEntries;
      collection->Buckets = heap.AllocateAndClearPtr(sizeof(Int32) * capacity);
      Assert.Check(collection->Buckets != Ptr.Null, "Failed to allocate memory.");

      var entries = (Byte*)heap.Void(newEntries.Ptr);
      var buckets = (Int32*)heap.Void(collection->Buckets);

      for (var i = 0; i < collection->UsedCount; ++i) {
        var entry = (Entry*)(entries + i * newEntries.Stride);
        Assert.Check(entry->State == EntryState.Used);

        var bucket      = entry->Hash % (UInt32)capacity;
        entry->Next     = buckets[bucket];
        buckets[bucket] = i + 1;
      }
    }

    /// <summary>
    /// Writes or reads the slots of a collection whose header layout (Init) is already in place.
    /// The exact slot layout, free list and bucket chains are kept, so a read collection iterates
    /// and reuses slots like the written one. valueOffset and valueSerializer are only used for
    /// the dictionary; pass 0 and null otherwise.
    /// </summary>
    internal static void Serialize(QHashCollection* collection, FrameSerializer serializer, FrameSerializer.Delegate keySerializer, Int32 valueOffset, FrameSerializer.Delegate valueSerializer) {
      var heap   = serializer.Frame.Heap;
      var stream = serializer.Stream;

      stream.Serialize(ref collection->UsedCount);
      stream.Serialize(ref collection->FreeCount);
      stream.Serialize(ref collection->FreeList);

      Assert.Check(collection->UsedCount >= 0 && collection->UsedCount <= collection->Entries.Length);
      Assert.Check(collection->FreeCount >= 0 && collection->FreeCount <= collection->UsedCount);

      var buckets = (Int32*)heap.Void(collection->Buckets);
      for (var i = 0; i < collection->Entries.Length; ++i) {
        stream.Serialize(ref buckets[i]);
      }

      var entries = (Byte*)heap.Void(collection->Entries.Ptr);
      for (var i = 0; i < collection->UsedCount; ++i) {
        var entry = (Entry*)(entries + i * collection->Entries.Stride);

        var state = (Int32)entry->State;
        var hash  = unchecked((Int32)entry->Hash);
        stream.Serialize(ref entry->Next);
        stream.Serialize(ref hash);
        stream.Serialize(ref state);
        entry->Hash  = unchecked((UInt32)hash);
        entry->State = (EntryState)state;

        if (entry->State == EntryState.Used) {
          keySerializer(((Byte*)entry) + collection->KeyOffset, serializer);
          if (valueSerializer != null) {
            valueSerializer(((Byte*)entry) + valueOffset, serializer);
          }
        }
      }
    }

    /// <summary>
    /// Prints the keys of the hash set at ptr, in slot order.
    /// </summary>
    public static void Print(Ptr ptr, FramePrinter printer, Type type) {
      var heap       = printer.Frame.Heap;
      var collection = (QHashCollection*)heap.Void(ptr);

      printer.ScopeBegin();
      var printed = 0;
      for (var i = 0; i < collection->UsedCount; ++i) {
        var entry = GetEntry(heap, collection, i);
        if (entry->State == EntryState.Used) {
          printer.AddPointer(String.Format("[{0}]", printed++), GetKeyPointer(collection, entry), type);
        }
      }
      printer.ScopeEnd();
    }
  }
}
