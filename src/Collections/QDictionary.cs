/*
 * Builds typed dictionary views over one untyped heap block. QDictionaryInternal holds the byte
 * offset of the value inside each entry plus the hash collection, and QDictionary and
 * QEnumDictionary pair a frame heap with a pointer to that block. CalculateStrides aligns the
 * entry, key and value sizes to a common alignment, and Allocate, Serialize and Print pass
 * sizeof(K) and sizeof(V) down so the internal code works in bytes. QDictionaryPtr is the storable
 * handle, and QDictionaryIterator walks the entry slots and reads each value at the value offset
 * from its entry.
 */
namespace Quantum.Collections {
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using Quantum.Allocator;

  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
  unsafe partial struct QDictionaryInternal {
    /// <summary>
    /// Covers _valueOffset at offset 0 and the QHashCollection that starts at offset 4.
    /// </summary>
    public const int SIZE = 36;

    [System.Runtime.InteropServices.FieldOffset(0)]
    public int _valueOffset;

    [System.Runtime.InteropServices.FieldOffset(4)]
    public QHashCollection _collection;

    /// <summary>
    /// entryStride is first the Entry size, asserted to be 12, then rounded up to maxAlignment, the
    /// largest of 4 and the array alignments of the key and value. The key and value strides are
    /// rounded to the same alignment, so none of the three is aligned to less than 4 bytes.
    /// </summary>
    public static void CalculateStrides(out int entryStride, ref int keyStride, ref int valStride) {
      entryStride = sizeof(QHashCollection.Entry);
      Assert.Check(entryStride == 12);

      var maxAlignment = Math.Max(sizeof(Int32), Math.Max(Photon.Deterministic.Native.GetAlignmentForArrayElement(keyStride), Photon.Deterministic.Native.GetAlignmentForArrayElement(valStride)));
      keyStride   = Photon.Deterministic.Native.RoundUpToAlignment(keyStride, maxAlignment);
      valStride   = Photon.Deterministic.Native.RoundUpToAlignment(valStride, maxAlignment);
      entryStride = Photon.Deterministic.Native.RoundUpToAlignment(sizeof(QHashCollection.Entry), maxAlignment);
    }
  }

  /// <summary>
  /// Equality and hashing use Ptr alone, and K and V only keep handles to different dictionary
  /// types apart as distinct types.
  /// </summary>
  public readonly struct QDictionaryPtr<K, V> : IEquatable<QDictionaryPtr<K, V>> where K : unmanaged where V : unmanaged {
    public readonly Ptr Ptr;

    public QDictionaryPtr(Ptr ptr) {
      Ptr = ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override int GetHashCode() {
      return Ptr.GetHashCode();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool Equals(object obj) {
      return obj is QDictionaryPtr<K, V> && Equals((QDictionaryPtr<K, V>)obj);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(QDictionaryPtr<K, V> other) {
      return Ptr == other.Ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(QDictionaryPtr<K, V> a, QDictionaryPtr<K, V> b) {
      return a.Ptr == b.Ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(QDictionaryPtr<K, V> a, QDictionaryPtr<K, V> b) {
      return a.Ptr != b.Ptr;
    }
  }

  unsafe public struct QDictionaryIterator<K, V> where K : unmanaged where V : unmanaged {
    int          _index;
    FrameHeap    _heap;
    QDictionaryInternal* _map;
    byte*        _current;

    internal QDictionaryIterator(FrameHeap heap, QDictionaryInternal* map) {
      // Starting at -1 makes the first MoveNext look at slot 0.
      _index   = -1;
      _heap    = heap;
      _map     = map;
      _current = default;
    }

    /// <summary>
    /// The value sits _valueOffset bytes after the start of the current entry, so it is valid only
    /// after MoveNext has returned true.
    /// </summary>
    public V* ValuePtrUnsafe {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (V*)(_current + _map->_valueOffset); }
    }

    /// <summary>
    /// The key and value of the entry at _current.
    /// </summary>
    public KeyValuePair<K, V> Current {
      get { return new KeyValuePair<K, V>(QHashCollection.GetKey<K>(&_map->_collection, (QHashCollection.Entry*)_current), *ValuePtrUnsafe); }
    }

    /// <summary>
    /// Moves to the next used slot, in slot order; free slots are skipped.
    /// </summary>
    public bool MoveNext() {
      var collection = &_map->_collection;
      // Only slots below UsedCount are scanned, and freed slots within that range fail the State
      // check and are skipped.
      while (++_index < collection->UsedCount) {
        var entry = QHashCollection.GetEntry(_heap, collection, _index);
        if (entry->State == QHashCollection.EntryState.Used) {
          _current = (byte*)entry;
          return true;
        }
      }

      // Clearing _current and leaving _index past the end makes every further MoveNext call return
      // false.
      _current = default;
      return false;
    }
  }

  public static class QDictionary {

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void Serialize<K, V>(QDictionaryPtr<K, V>* ptr, FrameSerializer serializer, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer)
      where K : unmanaged
      where V : unmanaged {
      // Ptr is a readonly field, so it is copied to a local whose address can be passed. The
      // result, which can change when reading, is then written back inside a new wrapper.
      var mapPtr = ptr->Ptr;
      QDictionaryInternal.Serialize(&mapPtr, serializer, sizeof(K), sizeof(V), keySerializer, valSerializer);
      *ptr = new QDictionaryPtr<K, V>(mapPtr);
    }
  }

  unsafe public partial struct QDictionary<K, V> where K : unmanaged, IEquatable<K> where V : unmanaged {
    FrameHeap _heap;
    QDictionaryInternal* _map;

    internal QDictionary(FrameHeap heap, QDictionaryInternal* map) {
      _heap = heap;
      _map  = map;
    }

    public Int32 Capacity {
      get { return _map->_collection.Entries.Length; }
    }

    public Int32 Count {
      // Counts used slots minus freed ones; for example, UsedCount 5 with FreeCount 2 gives 3.
      get { return _map->_collection.UsedCount - _map->_collection.FreeCount; }
    }

    /// <summary>
    /// Nulling both fields makes a later conversion to QDictionaryPtr give a default handle instead
    /// of the freed address.
    /// </summary>
    internal void Free() {
      QDictionaryInternal.Free(_heap, _map);
      _heap = null;
      _map  = null;
    }

    public void Add(K key, V value) {
      if (TryAdd(key, value) == false) {
        throw new ArgumentException("Key already added.");
      }
    }

    /// <summary>
    /// Returning a struct with MoveNext and Current lets foreach run over it without boxing.
    /// </summary>
    public QDictionaryIterator<K, V> GetEnumerator() {
      return new QDictionaryIterator<K, V>(_heap, _map);
    }

    public static QDictionary<K, V> Allocate(FrameHeap heap, int capacity) {
      return new QDictionary<K, V>(heap, QDictionaryInternal.Allocate(heap, capacity, sizeof(K), sizeof(V)));
    }

    public static void Print(Ptr ptr, FramePrinter printer) {
      PrintQDictionaryPtr(new QDictionaryPtr<K, V>(ptr), printer);
    }

    public static void PrintQDictionaryPtr(QDictionaryPtr<K, V> ptr, FramePrinter printer) {
      QDictionaryInternal.Print(ptr.Ptr, printer, typeof(K), typeof(V));
    }

    public static void Serialize(Ptr* ptr, FrameSerializer serializer, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer) {
      QDictionaryInternal.Serialize(ptr, serializer, sizeof(K), sizeof(V), keySerializer, valSerializer);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void* GetValue(QHashCollection.Entry* entry) {
      return ((byte*)entry) + _map->_valueOffset;
    }

    public static implicit operator QDictionaryPtr<K, V>(QDictionary<K, V> dict) {
      // A default or freed dictionary converts to a default handle; otherwise the map's address is
      // turned back into a heap Ptr.
      if (dict._heap == null || dict._map == null) {
        return default;
      }

      return new QDictionaryPtr<K, V>(dict._heap.Void(dict._map));
    }
  }


  unsafe public partial struct QEnumDictionary<K, V> where K : unmanaged, System.Enum where V : unmanaged {
    FrameHeap _heap;
    QDictionaryInternal* _map;

    /// <summary>
    /// Shares QDictionaryInternal storage and code with QDictionary, and differs only in
    /// constraining keys to enums instead of IEquatable types.
    /// </summary>
    internal QEnumDictionary(FrameHeap heap, QDictionaryInternal* map) {
      _heap = heap;
      _map  = map;
    }

    public Int32 Capacity {
      get { return _map->_collection.Entries.Length; }
    }

    public Int32 Count {
      get { return _map->_collection.UsedCount - _map->_collection.FreeCount; }
    }

    internal void Free() {
      QDictionaryInternal.Free(_heap, _map);
      _heap = null;
      _map  = null;
    }

    public void Add(K key, V value) {
      if (TryAdd(key, value) == false) {
        throw new ArgumentException("Key already added.");
      }
    }

    public QDictionaryIterator<K, V> GetEnumerator() {
      return new QDictionaryIterator<K, V>(_heap, _map);
    }

    public static QEnumDictionary<K, V> Allocate(FrameHeap heap, int capacity) {
      return new QEnumDictionary<K, V>(heap, QDictionaryInternal.Allocate(heap, capacity, sizeof(K), sizeof(V)));
    }

    public static void Print(Ptr ptr, FramePrinter printer) {
      PrintQDictionaryPtr(new QDictionaryPtr<K, V>(ptr), printer);
    }

    public static void PrintQDictionaryPtr(QDictionaryPtr<K, V> ptr, FramePrinter printer) {
      QDictionaryInternal.Print(ptr.Ptr, printer, typeof(K), typeof(V));
    }

    public static void Serialize(Ptr* ptr, FrameSerializer serializer, FrameSerializer.Delegate keySerializer, FrameSerializer.Delegate valSerializer) {
      QDictionaryInternal.Serialize(ptr, serializer, sizeof(K), sizeof(V), keySerializer, valSerializer);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void* GetValue(QHashCollection.Entry* entry) {
      return ((byte*)entry) + _map->_valueOffset;
    }

    public static implicit operator QDictionaryPtr<K, V>(QEnumDictionary<K, V> dict) {
      if (dict._heap == null || dict._map == null) {
        return default;
      }

      return new QDictionaryPtr<K, V>(dict._heap.Void(dict._map));
    }
  }
}
