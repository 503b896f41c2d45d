namespace Quantum.Collections {
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using Native = Photon.Deterministic.Native;

  /// <summary>
  /// Hash map in native memory, for simulation-side lookups that are not part of the frame state
  /// (for example EntityRef to entry index in the physics scenes). The header, bucket array and
  /// slots are allocator blocks; the slot layout matches QHashCollection: the 12-byte entry header,
  /// the key and the value, each rounded to the largest alignment involved. Keys hash through
  /// GetHashCode and compare through Equals. Not thread safe.
  /// </summary>
  public unsafe struct UnsafeHashMap {
    Int32  _capacity;
    Int32  _usedCount;
    Int32  _keyOffset;
    Int32  _valueOffset;
    Int32  _stride;
    Int32  _keySize;
    Int32  _valueSize;
    Int32  _fixedCapacity;
    Int32* _buckets;        // _capacity ints, first slot of each chain plus one
    Byte*  _entries;        // _capacity slots of _stride bytes

    /// <summary>
    /// The capacity is raised to the next table prime. A fixed-capacity map throws when an add
    /// finds every slot in use; otherwise it grows to the next prime.
    /// </summary>
    public static UnsafeHashMap* Allocate<K, V>(Native.Allocator allocator, Int32 capacity, Boolean fixedCapacity)
      where K : unmanaged, IEquatable<K>
      where V : unmanaged {
      var map = (UnsafeHashMap*)allocator.AllocAndClear(sizeof(UnsafeHashMap));

      var keyStride = sizeof(K);
      var valStride = sizeof(V);
      QDictionaryInternal.CalculateStrides(out map->_keyOffset, ref keyStride, ref valStride);
      map->_valueOffset   = map->_keyOffset + keyStride;
      map->_stride        = map->_valueOffset + valStride;
      map->_keySize       = sizeof(K);
      map->_valueSize     = sizeof(V);
      map->_fixedCapacity = fixedCapacity ? 1 : 0;
      map->_capacity      = QCollectionsUtils.GetNextPrimeGreaterThanOrEqual(Math.Max(capacity, 1));
      map->_buckets       = (Int32*)allocator.AllocAndClear(sizeof(Int32) * map->_capacity);
      map->_entries       = (Byte*)allocator.AllocAndClear(map->_stride * map->_capacity);
      return map;
    }

    /// <summary>
    /// Releases every block of the map, the header included. A null map is ignored.
    /// </summary>
    public static void Free(Native.Allocator allocator, UnsafeHashMap* map) {
      if (map == null) {
        return;
      }

      allocator.Free(map->_buckets);
      allocator.Free(map->_entries);
      allocator.Free(map);
    }

    /// <summary>
    /// Removes every pair; the capacity stays.
    /// </summary>
    public static void Clear(UnsafeHashMap* map) {
      Assert.Check(map != null);

      Native.Utils.Clear(map->_buckets, sizeof(Int32) * map->_capacity);
      Native.Utils.Clear(map->_entries, map->_stride * map->_usedCount);
      map->_usedCount = 0;
    }

    /// <summary>
    /// A null map (never allocated) holds nothing.
    /// </summary>
    public static Boolean TryGetValue<K, V>(UnsafeHashMap* map, K key, out V value)
      where K : unmanaged, IEquatable<K>
      where V : unmanaged {
      if (map != null) {
        var entry = FindEntry(map, key, (UInt32)key.GetHashCode());
        if (entry != null) {
          value = *(V*)(((Byte*)entry) + map->_valueOffset);
          return true;
        }
      }

      value = default;
      return false;
    }

    /// <summary>
    /// Returns false, and leaves the stored value alone, when the key is already present.
    /// </summary>
    public static Boolean TryAdd<K, V>(Native.Allocator allocator, UnsafeHashMap* map, K key, V value)
      where K : unmanaged, IEquatable<K>
      where V : unmanaged {
      Assert.Check(map != null);
      Assert.Check(map->_keySize == sizeof(K) && map->_valueSize == sizeof(V));

      var hash = (UInt32)key.GetHashCode();
      if (FindEntry(map, key, hash) != null) {
        return false;
      }

      if (map->_usedCount == map->_capacity) {
        if (map->_fixedCapacity != 0) {
          throw new InvalidOperationException($"UnsafeHashMap is full (capacity {map->_capacity}).");
        }

        Grow(allocator, map);
      }

      var index  = map->_usedCount++;
      var entry  = GetEntry(map, index);
      var bucket = hash % (UInt32)map->_capacity;

      entry->Hash = hash;
      entry->Next = map->_buckets[bucket];
      map->_buckets[bucket] = index + 1;

      *(K*)(((Byte*)entry) + map->_keyOffset)   = key;
      *(V*)(((Byte*)entry) + map->_valueOffset) = value;
      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static QHashCollection.Entry* GetEntry(UnsafeHashMap* map, Int32 index) {
      return (QHashCollection.Entry*)(map->_entries + index * map->_stride);
    }

    static QHashCollection.Entry* FindEntry<K>(UnsafeHashMap* map, K key, UInt32 hash) where K : unmanaged, IEquatable<K> {
      for (var next = map->_buckets[hash % (UInt32)map->_capacity]; next != 0;) {
        var entry = GetEntry(map, next - 1);
        if (entry->Hash == hash && (*(K*)(((Byte*)entry) + map->_keyOffset)).Equals(key)) {
          return entry;
        }

        next = entry->Next;
      }

      return null;
    }

    /// <summary>
    /// Only called when every slot is in use; slots keep their index and the chains are rebuilt.
    /// </summary>
    static void Grow(Native.Allocator allocator, UnsafeHashMap* map) {
      var capacity = QCollectionsUtils.GetNextPrime(map->_capacity);
      map->_entries = (Byte*)allocator.Expand(map->_entries, map->_stride * map->_capacity, map->_stride * capacity);

      allocator.Free(map->_buckets);
      map->_buckets  = (Int32*)allocator.AllocAndClear(sizeof(Int32) * capacity);
      map->_capacity = capacity;

      for (var i = 0; i < map->_usedCount; ++i) {
        var entry  = GetEntry(map, i);
        var bucket = entry->Hash % (UInt32)capacity;
        entry->Next = map->_buckets[bucket];
        map->_buckets[bucket] = i + 1;
      }
    }
  }
}
