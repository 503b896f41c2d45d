/*
 * Collects Hit3D records in unmanaged memory that comes either from the frame's temporary
 * allocator (Temp) or from the context allocator. Add doubles the capacity when the buffer is
 * full, copying the old hits into the new buffer. Sort orders the hits by squared distance to a
 * point, and SortCastDistance orders them by normalized cast distance; both run an in-place
 * quicksort. Free releases memory only in Persistent mode. Temp memory is left alone because it
 * belongs to the frame's temporary storage.
 */
namespace Quantum.Physics3D
{
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  [StructLayout(LayoutKind.Explicit)]
  public struct HitCollection3D
  {
    [FieldOffset(0)]
    private Modes _mode;

    [FieldOffset(4)]
    private int _count;

    [FieldOffset(8)]
    private int _capacity;

    [FieldOffset(12)]
    private int _padding;

    [FieldOffset(16)]
    private unsafe Hit3D* _hits3D;

    /// <summary>
    /// Casting to uint makes the assertion reject negative values as well as values above the
    /// capacity.
    /// </summary>
    public int Count 
    {
      get 
      {
        return _count;
      }
      internal set 
      {
        Assert.Check((uint)value <= _capacity);
        _count = value;
      }
    }


    /// <summary>
    /// Returns a copy of the hit, and the uint comparison rejects negative indices along with
    /// indices at or past Count.
    /// </summary>
    public unsafe Hit3D this[int index]
    {
      get 
      {
        if ((uint)index >= (uint)_count)
          throw new System.IndexOutOfRangeException();

        return _hits3D[index];
      }
    }

    public unsafe Hit3D* HitsBuffer 
    {
      get
      {
        return _hits3D;
      }
    }

    internal Modes Mode
    {
      get
      {
        return _mode;
      }
    }

    /// <summary>
    /// The capacity must be positive, because Add grows the buffer by doubling and a capacity of 0
    /// would stay at 0. Memory is zeroed in both allocation paths.
    /// </summary>
    internal unsafe HitCollection3D(int capacity, Modes mode, Core.FrameContext context)
    {
      _padding = 0;
      Assert.Check(capacity > 0);
      _count = 0;
      _mode = mode;
      _capacity = capacity;
      if (_mode == Modes.Temp)
      {
        _hits3D = (Hit3D*)context.TempAllocateAndClear(_capacity * sizeof(Hit3D), 8);
      }
      else
      {
        _hits3D = (Hit3D*)context.Allocator.AllocAndClear(_capacity * sizeof(Hit3D));
      }
    }

    public unsafe Hit3D[] ToArray()
    {
      return UnmanagedUtils.ToManagedArray(_hits3D, _count);
    }

    /// <summary>
    /// Uses fixed-point raw values with 16 fractional bits; adding 32768 before the 16-bit shift
    /// rounds each square. For example, a delta of 2.0 is raw 131072, its square is 2^34, and (2^34
    /// + 32768) &gt;&gt; 16 gives 262144, which is 4.0. The hits then sort in ascending order.
    /// </summary>
    public unsafe void Sort(FPVector3 point)
    {
      if (_count > 1)
      {
        for (int i = 0; i < _count; ++i)
        {
          FPVector3 vector3;
          vector3.X.RawValue = point.X.RawValue - _hits3D[i].Point.X.RawValue;
          vector3.Y.RawValue = point.Y.RawValue - _hits3D[i].Point.Y.RawValue;
          vector3.Z.RawValue = point.Z.RawValue - _hits3D[i].Point.Z.RawValue;
          _hits3D[i].sqrDistance = (vector3.X.RawValue * vector3.X.RawValue + 32768L >> 16) +
                              (vector3.Y.RawValue * vector3.Y.RawValue + 32768L >> 16) +
                              (vector3.Z.RawValue * vector3.Z.RawValue + 32768L >> 16);
        }
        QuickSort(_hits3D, 0, _count - 1);
      }
    }

    /// <summary>
    /// Sorts hits by normalized cast distance from the smallest to largest.
    /// </summary>
    public unsafe void SortCastDistance()
    {
      if (_count > 1)
      {
        QuickSortCastDistance(_hits3D, 0, _count - 1);
      }
    }

    /// <summary>
    /// The allocator passed in should be the one that made the buffer, which is the context
    /// allocator used at construction or in ExpandCapacity.
    /// </summary>
    public unsafe void Free(Photon.Deterministic.Native.Allocator allocator)
    {
      if (_mode == Modes.Persistent)
      {
        if (_hits3D != default)
        {
          allocator.Free(_hits3D);
          _hits3D = default;
        }
        _capacity = 0;
        _count = 0;
      }
    }

    public void Reset()
    {
      _count = 0;
    }

    /// <summary>
    /// Growth replaces _hits3D and _capacity in this struct value only, so Add must be called on
    /// the stored instance and not on a copy. A full buffer of 4 grows to 8.
    /// </summary>
    public unsafe void Add(Hit3D hit, Core.FrameContext context)
    {
      if (_count == _capacity)
      {
        ExpandCapacity(_capacity * 2, context);
      }
      _hits3D[_count++] = hit;
    }

    /// <summary>
    /// Copies the whole old capacity, which equals _count when called from Add, and frees the old
    /// block only outside Temp mode.
    /// </summary>
    private unsafe void ExpandCapacity(int newCapacity, Core.FrameContext context)
    {
      Assert.Check(newCapacity > _capacity);

      Hit3D* hits;
      if (_mode == Modes.Temp)
      {
        hits = (Hit3D*)context.TempAllocateAndClear(newCapacity * sizeof(Hit3D), 8);
      }
      else
      {
        hits = (Hit3D*)context.Allocator.AllocAndClear(newCapacity * sizeof(Hit3D));
      }

      Photon.Deterministic.Native.Utils.Copy(hits, _hits3D, sizeof(Hit3D) * _capacity);
      if (_mode != Modes.Temp)
      {
        context.Allocator.Free(_hits3D);
      }

      _hits3D = hits;
      _capacity = newCapacity;
    }

    /// <summary>
    /// Uses Lomuto partitioning with the last element as the pivot: smaller keys are swapped to the
    /// front, and then the pivot is placed at i. Equal keys can change order.
    /// </summary>
    private unsafe void QuickSort(Hit3D* A, int lo, int hi)
    {
      if (lo < hi)
      {
        var pivot = A[hi].sqrDistance;
        var i = lo;

        for (int j = lo; j < hi; ++j)
        {
          if (A[j].sqrDistance < pivot)
          {
            var t = A[i];
            A[i] = A[j];
            A[j] = t;
            i++;
          }
        }

        var t3 = A[i];
        A[i] = A[hi];
        A[hi] = t3;

        var p = i;
        QuickSort(A, lo, p - 1);
        QuickSort(A, p + 1, hi);
      }
    }

    private unsafe void QuickSortCastDistance(Hit3D* A, int lo, int hi)
    {
      if (lo < hi)
      {
        long pivot = A[hi].CastDistanceNormalized.RawValue;
        int i = lo;

        for (int j = lo; j < hi; ++j)
        {
          if (A[j].CastDistanceNormalized.RawValue < pivot)
          {
            var t = A[i];
            A[i] = A[j];
            A[j] = t;
            i++;
          }
        }

        var t3 = A[i];
        A[i] = A[hi];
        A[hi] = t3;

        var p = i;
        QuickSortCastDistance(A, lo, p - 1);
        QuickSortCastDistance(A, p + 1, hi);
      }
    }

    internal enum Modes
    {
      None,
      Temp,
      Persistent
    }
  }
}
