namespace Quantum.Collections {
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Quantum.Allocator;
  using Native = Photon.Deterministic.Native;

  /// <summary>
  /// 16-byte list header in frame memory: the element count, the capacity, the element stride and
  /// the Ptr of the element array (Capacity * Stride bytes, unused tail zeroed).
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct QListInternal {
    public const int SIZE = 16;

    [FieldOffset(0)]
    public Int32 Count;

    [FieldOffset(4)]
    public Int32 Capacity;

    [FieldOffset(8)]
    public Int32 Stride;

    [FieldOffset(12)]
    public Ptr Items;

    /// <summary>
    /// Allocates the header and a zeroed element array of at least one element.
    /// </summary>
    public static QListInternal* Allocate<THeap>(THeap heap, Int32 capacity, Int32 stride) where THeap : IFrameHeap {
      Assert.Check(stride > 0);

      var list = (QListInternal*)heap.AllocateAndClear(SIZE);
      Assert.Check(list != null, "Failed to allocate memory.");

      list->Capacity = Math.Max(capacity, 1);
      list->Stride   = stride;
      list->Items    = heap.AllocateAndClearPtr(list->Capacity * stride);
      Assert.Check(list->Items != Ptr.Null, "Failed to allocate memory.");
      return list;
    }

    /// <summary>
    /// Releases the element array and the header.
    /// </summary>
    public static void Free<THeap>(THeap heap, QListInternal* list) where THeap : IFrameHeap {
      Assert.Check(list != null);

      if (list->Items != Ptr.Null) {
        heap.Free(list->Items);
      }

      heap.Free(list);
    }

    /// <summary>
    /// Prints the Count elements of the list at ptr.
    /// </summary>
    public static void Print(Ptr ptr, FramePrinter printer, Type type) {
      var heap  = printer.Frame.Heap;
      var list  = (QListInternal*)heap.Void(ptr);
      var items = list->Count > 0 ? (Byte*)heap.Void(list->Items) : null;

      printer.ScopeBegin();
      for (var i = 0; i < list->Count; ++i) {
        printer.AddPointer(String.Format("[{0}]", i), items + i * list->Stride, type);
      }
      printer.ScopeEnd();
    }
  }

  /// <summary>
  /// Handle to a list in frame memory that stays valid across frames. Equality and hashing depend
  /// only on Ptr.
  /// </summary>
  public readonly struct QListPtr<T> : IEquatable<QListPtr<T>> where T : unmanaged {
    public readonly Ptr Ptr;

    public QListPtr(Ptr ptr) {
      Ptr = ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override int GetHashCode() {
      return Ptr.GetHashCode();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool Equals(object obj) {
      return obj is QListPtr<T> && Equals((QListPtr<T>)obj);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(QListPtr<T> other) {
      return Ptr == other.Ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(QListPtr<T> a, QListPtr<T> b) {
      return a.Ptr == b.Ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(QListPtr<T> a, QListPtr<T> b) {
      return a.Ptr != b.Ptr;
    }
  }

  /// <summary>
  /// View of a list in frame memory. It grows by doubling, and keeps the element order on removal.
  /// Element pointers are only valid until the next Add that grows the list.
  /// </summary>
  unsafe public struct QList<T> where T : unmanaged {
    FrameHeap       _heap;
    QListInternal*  _list;

    internal QList(FrameHeap heap, QListInternal* list) {
      _heap = heap;
      _list = list;
    }

    public Int32 Count {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _list->Count; }
    }

    public T this[Int32 index] {
      get { return *GetPointer(index); }
      set { *GetPointer(index) = value; }
    }

    /// <summary>
    /// Throws for an index outside [0, Count).
    /// </summary>
    public T* GetPointer(Int32 index) {
      if ((UInt32)index >= (UInt32)_list->Count) {
        throw new IndexOutOfRangeException($"Index {index} is outside of the list (count {_list->Count}).");
      }

      return Items + index;
    }

    T* Items {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (T*)_heap.Void(_list->Items); }
    }

    public void Add(T item) {
      if (_list->Count == _list->Capacity) {
        var capacity = _list->Capacity * 2;
        _list->Items    = _heap.Void(_heap.ExpandArray(Items, _list->Count, capacity));
        _list->Capacity = capacity;
      }

      Items[_list->Count++] = item;
    }

    /// <summary>
    /// Removes the first element equal to item. Returns false if there is none.
    /// </summary>
    public bool Remove(T item) {
      var index = IndexOf(item);
      if (index < 0) {
        return false;
      }

      RemoveAt(index);
      return true;
    }

    /// <summary>
    /// Later elements move down by one; the freed last slot is zeroed.
    /// </summary>
    public void RemoveAt(Int32 index) {
      var item = GetPointer(index);
      var tail = _list->Count - index - 1;
      if (tail > 0) {
        Native.Utils.Move(item, item + 1, tail * sizeof(T));
      }

      _list->Count--;
      Items[_list->Count] = default;
    }

    public Int32 IndexOf(T item) {
      var items    = Items;
      var comparer = EqualityComparer<T>.Default;
      for (var i = 0; i < _list->Count; ++i) {
        if (comparer.Equals(items[i], item)) {
          return i;
        }
      }

      return -1;
    }

    /// <summary>
    /// After this, every member that reads the list dereferences null.
    /// </summary>
    internal void Free() {
      QListInternal.Free(_heap, _list);
      _heap = null;
      _list = null;
    }

    public static QList<T> Allocate(FrameHeap heap, Int32 capacity) {
      return new QList<T>(heap, QListInternal.Allocate(heap, capacity, sizeof(T)));
    }

    public static implicit operator QListPtr<T>(QList<T> list) {
      // A list that was never allocated, or has been freed, converts to a null handle.
      if (list._heap == null || list._list == null) {
        return default;
      }

      return new QListPtr<T>(list._heap.Void(list._list));
    }
  }
}
