namespace Quantum.Collections {
  using System;
  using System.Runtime.CompilerServices;
  using Quantum.Allocator;

  /// <summary>
  /// Handle to a hash set in frame memory that stays valid across frames. Equality and hashing
  /// depend only on Ptr.
  /// </summary>
  public readonly struct QHashSetPtr<T> : IEquatable<QHashSetPtr<T>> where T : unmanaged {
    public readonly Ptr Ptr;

    public QHashSetPtr(Ptr ptr) {
      Ptr = ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override int GetHashCode() {
      return Ptr.GetHashCode();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool Equals(object obj) {
      return obj is QHashSetPtr<T> && Equals((QHashSetPtr<T>)obj);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(QHashSetPtr<T> other) {
      return Ptr == other.Ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(QHashSetPtr<T> a, QHashSetPtr<T> b) {
      return a.Ptr == b.Ptr;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(QHashSetPtr<T> a, QHashSetPtr<T> b) {
      return a.Ptr != b.Ptr;
    }
  }

  /// <summary>
  /// View of a hash set in frame memory, backed by a QHashCollection whose slots hold only the
  /// key. Items hash through T.GetHashCode and compare through T.Equals.
  /// </summary>
  unsafe public struct QHashSet<T> where T : unmanaged, IEquatable<T> {
    FrameHeap        _heap;
    QHashCollection* _set;

    internal QHashSet(FrameHeap heap, QHashCollection* set) {
      _heap = heap;
      _set  = set;
    }

    public Int32 Count {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _set->UsedCount - _set->FreeCount; }
    }

    /// <summary>
    /// Returns false when the item is already in the set.
    /// </summary>
    public bool Add(T item) {
      return QHashCollection.Add(_heap, _set, item, (UInt32)item.GetHashCode());
    }

    public bool Remove(T item) {
      return QHashCollection.Remove(_heap, _set, item, (UInt32)item.GetHashCode());
    }

    public bool Contains(T item) {
      return QHashCollection.Find(_heap, _set, item, (UInt32)item.GetHashCode()) != null;
    }

    /// <summary>
    /// After this, every member that reads the set dereferences null.
    /// </summary>
    internal void Free() {
      QHashCollection.Free(_heap, _set);
      _heap.Free(_set);
      _heap = null;
      _set  = null;
    }

    public static QHashSet<T> Allocate(FrameHeap heap, Int32 capacity) {
      return new QHashSet<T>(heap, QHashCollection.Allocate<T, FrameHeap>(heap, capacity));
    }

    public static implicit operator QHashSetPtr<T>(QHashSet<T> set) {
      // A set that was never allocated, or has been freed, converts to a null handle.
      if (set._heap == null || set._set == null) {
        return default;
      }

      return new QHashSetPtr<T>(set._heap.Void(set._set));
    }
  }
}
