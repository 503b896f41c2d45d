/*
 * Keeps a growable native array of Hit values with a count and capacity, allocated either from
 * frame temp memory or from the frame allocator depending on its mode. Add appends and doubles
 * capacity when full, Sort and SortCastDistance reorder the hits in place, and Free returns
 * persistent storage; temp storage is not released here.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using static Photon.Deterministic.Native;

namespace Quantum.Physics2D {
  [StructLayout(LayoutKind.Explicit)]
  public struct HitCollection {
    [FieldOffset(0)] //enum is 4
    Modes _mode;
    [FieldOffset(4)] //int is 4
    Int32 _count;
    [FieldOffset(8)] //int is 4
    Int32 _capacity;
    [FieldOffset(12)] //int is 4
    Int32 _padding;
    [FieldOffset(16)] //unsafe * is 4
    unsafe Hit* _hits;

    public Int32 Count {
      get {
        return _count;
      }
      internal set {
        // Casting to unsigned makes a negative value fail the check, since -1 becomes 4294967295.
        Assert.Check((UInt32)value <= _capacity);
        _count = value;
      }
    }

    public unsafe Hit this[Int32 index] {
      get {
        // The same unsigned cast rejects negative indices with a single comparison.
        if ((UInt32)index >= (UInt32)_count) {
          throw new System.IndexOutOfRangeException();
        }
        return _hits[index];
      }
    }

    public unsafe Hit* HitsBuffer {
      get {
        return _hits;
      }
    }

    internal Modes Mode {
      get {
        return _mode;
      }
    }

    internal unsafe HitCollection(Int32 capacity, Modes mode, Quantum.Core.FrameContext context) {
      _padding = default;
      Assert.Check(capacity > 0);
      _count = 0;
      _mode = mode;
      _capacity = capacity;
      // Temp memory comes from the frame context, 8-byte aligned and zeroed; every other mode,
      // including None, uses the context allocator.
      if (_mode == Modes.Temp) {
        _hits = (Hit*)context.TempAllocateAndClear(_capacity * sizeof(Hit), 8);
        return;
      }
      _hits = (Hit*)context.Allocator.AllocAndClear(_capacity * sizeof(Hit));
    }

    public unsafe Hit[] ToArray() {
      return UnmanagedUtils.ToManagedArray(_hits, _count);
    }

    public unsafe void Sort(FPVector2 point) {
      if (_count > 1) {
        for (var i = 0; i < _count; i++) {
          // Squares raw fixed-point components, adds 32768 and shifts right 16 to round back to
          // raw scale: a raw difference of 131072 squares to 17179869184, which becomes 262144.
          var vector = new FPVector2 {
            X = point.X - _hits[i].Point.X, 
            Y = point.Y - _hits[i].Point.Y
          };
          (*(_hits + i)).sqrDistance = (vector.X.RawValue * vector.X.RawValue + 32768L >> 16) + (vector.Y.RawValue * vector.Y.RawValue + 32768L >> 16);
        }
        QuickSort(_hits, 0, _count - 1);
      }
    }

    public unsafe void SortCastDistance() {
      if (_count > 1) {
        QuickSortCastDistance(_hits, 0, _count - 1);
      }
    }

    /// <summary>
    /// Only Persistent mode frees; for other modes the pointer, count and capacity are left as they
    /// are.
    /// </summary>
    public unsafe void Free(Photon.Deterministic.Native.Allocator allocator) {
      var isPersistent = _mode == Modes.Persistent;
      if (isPersistent) {
        var hitsNotNull = _hits != default;
        if (hitsNotNull) {
          allocator.Free(_hits);
          _hits = default;
        }
        _capacity = 0;
        _count = 0;
      }
    }

    public void Reset() {
      _count = 0;
    }

    public unsafe void Add(Hit hit, Quantum.Core.FrameContext context) {
      // Doubling from the constructor's positive capacity always grows: a collection of capacity 4
      // moves to 8 on its fifth Add.
      if (_count == _capacity) {
        ExpandCapacity(_capacity * 2, context);
      }
      _hits[_count++] = hit;
    }

    unsafe void ExpandCapacity(Int32 newCapacity, Quantum.Core.FrameContext context) {
      Assert.Check(newCapacity > _capacity);
      Hit* ptr;
      if (_mode == Modes.Temp) {
        ptr = (Hit*)context.TempAllocateAndClear(newCapacity * sizeof(Hit), 8);
      } else {
        ptr = (Hit*)context.Allocator.AllocAndClear(newCapacity * sizeof(Hit));
      }
      // Copies the old capacity's worth of hits while the new tail stays zeroed from the cleared
      // allocation; only non-temp buffers are returned to the allocator.
      Photon.Deterministic.Native.Utils.Copy(ptr, _hits, sizeof(Hit) * _capacity);
      if (_mode != Modes.Temp) {
        context.Allocator.Free(_hits);
      }
      _hits = ptr;
      _capacity = newCapacity;
    }

    /// <summary>
    /// Lomuto partition with the last element as pivot: hits with a strictly smaller sqrDistance
    /// are swapped to the front, the pivot lands at num2, and both sides recurse; keys equal to the
    /// pivot end up right of it, and the order is not stable.
    /// </summary>
    unsafe void QuickSort(Hit* A, Int32 lo, Int32 hi) {
      if (lo < hi) {
        Int64 num = (*(A + hi)).sqrDistance;
        Int32 num2 = lo;
        for (Int32 i = lo; i < hi; i++) {
          if ((*(A + i)).sqrDistance < num) {
            Hit value = *(A + num2);
            *(A + num2) = *(A + i);
            *(A + i) = value;
            num2++;
          }
        }
        Hit value2 = (*(A + num2));
        *(A + num2) = (*(A + hi));
        *(A + hi) = value2;
        Int32 arg = num2;
        QuickSort(A, lo, arg - 1);
        QuickSort(A, arg + 1, hi);
      }
    }

    /// <summary>
    /// Same partition scheme keyed on the raw CastDistanceNormalized, which shares storage with
    /// OverlapPenetration in Hit, so the order is meaningful for cast results.
    /// </summary>
    unsafe void QuickSortCastDistance(Hit* hit, Int32 lo, Int32 hi) {
      if (lo >= hi) {
        return;
      }
      Int64 rawValue = hit[hi].CastDistanceNormalized.RawValue;
      Int32 num = lo;
      for (Int32 i = lo; i < hi; i++) {
        if (hit[i].CastDistanceNormalized.RawValue < rawValue) {
          Hit value = *(hit + num);
          hit[num] = *(hit + i);
          *(hit + i) = value;
          num++;
        }
      }
      Hit value2 = *(hit + num);
      hit[num]  = *(hit + hi);
      *(hit + hi) = value2;
      var arg = num;
      QuickSortCastDistance(hit, lo, arg - 1);
      QuickSortCastDistance(hit, arg + 1, hi);
    }

    internal enum Modes {
      None,
      Temp,
      Persistent
    }
  }
}
