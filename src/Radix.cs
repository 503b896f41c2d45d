/*
 * Sorts endpoints with a least-significant-byte radix sort and keeps a list of active endpoints
 * with constant-time add and remove. An EndPoint packs an owner index, with flag bits in its high
 * bits, together with a 32-bit Value, and both are overlaid with the byte views the sort reads.
 * ActiveEndPointList keeps its items densely packed and maps each entry index to its slot.
 */
namespace Quantum {
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  internal static class Radix {
    public const int R = 8;
    public const int ENDPOINT_MAX_VALUE = 0x7FFFFFFF;
    public const int ENDPOINT_OFFSET_RAW = 0x3FFFFFFF;

    /// <summary>
    /// Six stable counting passes over IndexByte0, IndexByte1 and ValueByte0 to ValueByte3 order
    /// entries by the four Value bytes, least significant first, with ties broken by the low 16
    /// bits of Index. Flag bits above those are ignored. Swapping after the first five passes
    /// leaves the sorted data in the caller's a buffer, with t used as scratch. p needs 256 ints,
    /// and c is cleared before every pass.
    /// </summary>
    public static unsafe void SortEndPoints(Radix.EndPoint* a, Radix.EndPoint* t, int aLength, int* p, int* c) {
      Photon.Deterministic.Native.Utils.Clear(c, 1 << 0x0A);

      /* Scan for values */
      for (int i = 0; i < aLength; i++) {
        c[a[i].IndexByte0]++;
      }

      p[0] = 0;
      // Prefix sums turn counts into start slots: counts 2 and 1 for buckets 0 and 1 give starts
      // 0, 2 and 3.
      for (int i = 1; i < 256; i++) {
        p[i] = p[i - 1] + c[i - 1];
      }
      for (int i = 0; i < aLength; i++) {
        // The post-increment advances the bucket's next free slot, and scanning a in order keeps
        // each pass stable, which the later passes rely on.
        t[p[a[i].IndexByte0]++] = a[i];
      }


      {
        var tmp = a;
        a = t;
        t = tmp;
      }

      Photon.Deterministic.Native.Utils.Clear(c, 1 << 0x0A);
      /* Scan for values */
      for (int i = 0; i < aLength; i++) {
        c[a[i].IndexByte1]++;
      }

      p[0] = 0;
      for (int i = 1; i < 256; i++) {
        p[i] = p[i - 1] + c[i - 1];
      }
      for (int i = 0; i < aLength; i++) {
        t[p[a[i].IndexByte1]++] = a[i];
      }


      {
        var tmp = a;
        a = t;
        t = tmp;
      }

      Photon.Deterministic.Native.Utils.Clear(c, 1 << 0x0A);
      /* Scan for values */
      for (int i = 0; i < aLength; i++) {
        c[a[i].ValueByte0]++;
      }

      p[0] = 0;
      for (int i = 1; i < 256; i++) {
        p[i] = p[i - 1] + c[i - 1];
      }
      for (int i = 0; i < aLength; i++) {
        t[p[a[i].ValueByte0]++] = a[i];
      }


      {
        var tmp = a;
        a = t;
        t = tmp;
      }

      Photon.Deterministic.Native.Utils.Clear(c, 1 << 0x0A);
      /* Scan for values */
      for (int i = 0; i < aLength; i++) {
        c[a[i].ValueByte1]++;
      }

      p[0] = 0;
      for (int i = 1; i < 256; i++) {
        p[i] = p[i - 1] + c[i - 1];
      }
      for (int i = 0; i < aLength; i++) {
        t[p[a[i].ValueByte1]++] = a[i];
      }

      {
        var tmp = a;
        a = t;
        t = tmp;
      }

      Photon.Deterministic.Native.Utils.Clear(c, 1 << 0x0A);
      /* Scan for values */
      for (int i = 0; i < aLength; i++) {
        c[a[i].ValueByte2]++;
      }

      p[0] = 0;
      for (int i = 1; i < 256; i++) {
        p[i] = p[i - 1] + c[i - 1];
      }
      for (int i = 0; i < aLength; i++) {
        t[p[a[i].ValueByte2]++] = a[i];
      }

      {
        var tmp = a;
        a = t;
        t = tmp;
      }

      Photon.Deterministic.Native.Utils.Clear(c, 1 << 0x0A);
      /* Scan for values */
      for (int i = 0; i < aLength; i++) {
        c[a[i].ValueByte3]++;
      }

      p[0] = 0;
      for (int i = 1; i < 256; i++) {
        p[i] = p[i - 1] + c[i - 1];
      }
      for (int i = 0; i < aLength; i++) {
        t[p[a[i].ValueByte3]++] = a[i];
      }

    }

    #region Nested type: ActiveEndPointList

    public struct ActiveEndPointList {
      public unsafe ActiveEndPoint* Items;
      public unsafe int* IndexLookup;
      public int Capacity;
      public int Count;

      public unsafe void Free(Photon.Deterministic.Native.Allocator allocator) {
        if (Items != null) {
          allocator.Free(Items);
          Items = null;
        }
        if (IndexLookup != null) {
          allocator.Free(IndexLookup);
          IndexLookup = null;
        }
      }

      [Conditional("DEBUG")]
      public void AssertCountInRange() {
        Assert.Check(Count >= 0);
        Assert.Check(Count <= Capacity);
      }

      /// <summary>
      /// Removes an active point at a specific entry index.
      /// </summary>
      /// <param name="entryIndex"></param>
      public unsafe void Remove(int entryIndex) {
        Assert.Check(Count > 0);
        Assert.Check(Count <= Capacity);
        Assert.Check(entryIndex >= 0);
        Assert.Check(entryIndex < Capacity);

        --Count;

        // Swap-remove: the last item fills the vacated slot. Removing entry 5 from [5, 2, 7]
        // copies 7 into slot 0 and sets IndexLookup[7] to 0. IndexLookup[entryIndex] itself is
        // left as it was.
        int index = IndexLookup[entryIndex];

        if (index < Count) {
          var last = Items[Count];

          // move last active endpoint over the deleted one
          Items[index] = last;

          // update index lookup of that moved active endpoint
          IndexLookup[last.Index] = index;
        }
      }

      public unsafe void Add(ActiveEndPoint endPoint) {
        Assert.Check(Count < Capacity);
        Assert.Check(endPoint.Index < Capacity);


        Items[Count] = endPoint;
        // Records the slot so that Remove can find this entry by its Index.
        IndexLookup[endPoint.Index] = Count;
        ++Count;
      }

      public unsafe void ResetAndEnsureCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        // Buffers are reallocated, zeroed, only when growing or missing, so Capacity never
        // shrinks; Count is reset in every case.
        if (Capacity < capacity || Items == null || IndexLookup == null) {
          if (Items != null) {
            allocator.Free(Items);
            Items = null;
          }
          if (IndexLookup != null) {
            allocator.Free(IndexLookup);
            IndexLookup = null;
          }

          Capacity = capacity;
          IndexLookup = (int*)allocator.AllocAndClear((sizeof(int) * Capacity));
          Items = (ActiveEndPoint*)allocator.AllocAndClear(
            (sizeof(ActiveEndPoint) * Capacity)
            );
        }

        Count = 0;
      }
    }

    #endregion

    #region Nested type: EndPoint

    /// <summary>
    /// Stores the index of the rigidbody owner.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct EndPoint {
      public const int MIN_FLAG = 1 << 31;
      public const int STATIC_FLAG = 1 << 30;
      public const int TRIGGER_FLAG = 1 << 29;
      public const int KINEMATIC_FLAG = 1 << 28;
      public const int QUERY_FLAG = 1 << 27;
      /// <summary>
      /// -(1 &lt;&lt; 27) sets bits 27 to 31, covering all five flags, so Index &amp; ~ALL_FLAGS
      /// leaves only the owner index.
      /// </summary>
      public const int ALL_FLAGS = -(1 << 27);

      // only the 27 first bits are stored 
      [FieldOffset(0)] int _Index;

      // max numColliders = 65 536
      public int Index {
        get {
          return _Index;
        }
        set {
          // Only the low 27 bits are checked, and they must fit in 16 bits, matching the two index
          // bytes the sort reads.
          Assert.Check((value & 0x7FFFFFF) >= 0 && (value & 0x7FFFFFF) <= 0xFFFF);
          _Index = value;
        }
      }

      [FieldOffset(4)] public int Value;

      // numbered LSB -> MSB
      [FieldOffset(0)] public byte IndexByte0;

      [FieldOffset(1)] public byte IndexByte1;

      [FieldOffset(4)] public byte ValueByte0;

      [FieldOffset(5)] public byte ValueByte1;

      [FieldOffset(6)] public byte ValueByte2;

      [FieldOffset(7)] public byte ValueByte3;
    }

    #endregion

    /// <summary>
    /// Only stores the entry index and the min and max endpoint value on 1 axis.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ActiveEndPoint {
      /// <summary>
      /// The entry index, which ActiveEndPointList uses as the key into IndexLookup.
      /// </summary>
      [FieldOffset(0)] public int Index;
      [FieldOffset(4)] public int Min;
      [FieldOffset(8)] public int Max;
    }
  }
}
