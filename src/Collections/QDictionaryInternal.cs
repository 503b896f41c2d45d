namespace Quantum.Collections {
  using System;
  using Quantum.Allocator;

  unsafe partial struct QDictionaryInternal {

    /// <summary>
    /// Allocates the 36-byte header in frame memory and sets up an empty table for the given key
    /// and value sizes.
    /// </summary>
    public static QDictionaryInternal* Allocate<THeap>(THeap heap, int capacity, int keySize, int valSize) where THeap : IFrameHeap {
      var map = (QDictionaryInternal*)heap.AllocateAndClear(SIZE);
      Assert.Check(map != null, "Failed to allocate memory.");
      Init(heap, map, capacity, keySize, valSize);
      return map;
    }

    /// <summary>
    /// Slot layout: entry header, key, value, each at the stride CalculateStrides gives, so the
    /// value sits at _valueOffset from the start of the slot.
    /// </summary>
    static void Init<THeap>(THeap heap, QDictionaryInternal* map, int capacity, int keySize, int valSize) where THeap : IFrameHeap {
      var keyStride = keySize;
      var valStride = valSize;
      CalculateStrides(out var entryStride, ref keyStride, ref valStride);

      map->_valueOffset = entryStride + keyStride;
      QHashCollection.Init(heap, &map->_collection, capacity, entryStride, entryStride + keyStride + valStride);
    }

    /// <summary>
    /// Releases the table buffers and the header.
    /// </summary>
    public static void Free<THeap>(THeap heap, QDictionaryInternal* map) where THeap : IFrameHeap {
      Assert.Check(map != null);
      QHashCollection.Free(heap, &map->_collection);
      heap.Free(map);
    }

    /// <summary>
    /// The dictionary is written once per serializer, however many Ptrs refer to it. Reading
    /// allocates the header through PointerResolve, rebuilds the table at the written capacity and
    /// reads the slots back in place.
    /// </summary>
    public static void Serialize(Ptr* ptr, FrameSerializer serializer, int keySize, int valSize, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer) {
      if (serializer.PointerSerialize(ptr, out var key) == false) {
        return;
      }

      var map      = (QDictionaryInternal*)serializer.PointerResolve(key, SIZE);
      var capacity = map->_collection.Entries.Length;
      serializer.Stream.Serialize(ref capacity);

      if (serializer.Reading) {
        Init(serializer.Frame.Heap, map, capacity, keySize, valSize);
        Assert.Check(map->_collection.Entries.Length == capacity);
      }

      QHashCollection.Serialize(&map->_collection, serializer, keySerializer, map->_valueOffset, valSerializer);
    }

    /// <summary>
    /// Prints each key and value pair, in slot order.
    /// </summary>
    public static void Print(Ptr ptr, FramePrinter printer, Type keyType, Type valueType) {
      var heap       = printer.Frame.Heap;
      var map        = (QDictionaryInternal*)heap.Void(ptr);
      var collection = &map->_collection;

      printer.ScopeBegin();
      var printed = 0;
      for (var i = 0; i < collection->UsedCount; ++i) {
        var entry = QHashCollection.GetEntry(heap, collection, i);
        if (entry->State == QHashCollection.EntryState.Used) {
          printer.AddLine(String.Format("[{0}]:", printed++));
          printer.ScopeBegin();
          printer.AddPointer("Key", QHashCollection.GetKeyPointer(collection, entry), keyType);
          printer.AddPointer("Value", ((byte*)entry) + map->_valueOffset, valueType);
          printer.ScopeEnd();
        }
      }
      printer.ScopeEnd();
    }
  }

  unsafe public partial struct QDictionary<K, V> {

    /// <summary>
    /// Returns false, and leaves the stored value alone, when the key is already present.
    /// </summary>
    public bool TryAdd(K key, V value) {
      var entry = QHashCollection.TryAddEntry(_heap, &_map->_collection, key, (UInt32)key.GetHashCode());
      if (entry == null) {
        return false;
      }

      *(V*)GetValue(entry) = value;
      return true;
    }

    /// <summary>
    /// Returns false, with value left at its default, when the key is not present.
    /// </summary>
    public bool TryGetValue(K key, out V value) {
      var entry = QHashCollection.Find(_heap, &_map->_collection, key, (UInt32)key.GetHashCode());
      if (entry == null) {
        value = default;
        return false;
      }

      value = *(V*)GetValue(entry);
      return true;
    }

    public bool ContainsKey(K key) {
      return QHashCollection.Find(_heap, &_map->_collection, key, (UInt32)key.GetHashCode()) != null;
    }

    /// <summary>
    /// Returns false when the key is not present.
    /// </summary>
    public bool Remove(K key) {
      return QHashCollection.Remove(_heap, &_map->_collection, key, (UInt32)key.GetHashCode());
    }
  }

  unsafe public partial struct QEnumDictionary<K, V> {

    /// <summary>
    /// Same as QDictionary.TryAdd, hashing the enum by its raw value.
    /// </summary>
    public bool TryAdd(K key, V value) {
      var entry = QHashCollection.TryAddEntry(_heap, &_map->_collection, key, (UInt32)EnumEqualityComparer.GetHashCode(key));
      if (entry == null) {
        return false;
      }

      *(V*)GetValue(entry) = value;
      return true;
    }

    public bool TryGetValue(K key, out V value) {
      var entry = QHashCollection.Find(_heap, &_map->_collection, key, (UInt32)EnumEqualityComparer.GetHashCode(key));
      if (entry == null) {
        value = default;
        return false;
      }

      value = *(V*)GetValue(entry);
      return true;
    }

    public bool ContainsKey(K key) {
      return QHashCollection.Find(_heap, &_map->_collection, key, (UInt32)EnumEqualityComparer.GetHashCode(key)) != null;
    }

    public bool Remove(K key) {
      return QHashCollection.Remove(_heap, &_map->_collection, key, (UInt32)EnumEqualityComparer.GetHashCode(key));
    }
  }
}
