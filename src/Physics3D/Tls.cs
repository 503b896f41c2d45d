/*
 * Holds one thread's physics scratch state at fixed offsets: buffers for sorting end points,
 * eleven active entry lists, working copies of an entry, transform, collider, manifold and
 * simplex, triangle mailboxes, and an overlap sequence value. Init must run first; it clears the
 * block and allocates the radix tables and temp end points. EnsureTempEndPointsCapacity can grow
 * the temp buffer later. Free returns the allocations to the allocator and nulls the pointers.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using NativeAllocator = Photon.Deterministic.Native.Allocator;
  using static PhysicsCommon;
  using static Radix;

  [StructLayoutAttribute(LayoutKind.Explicit)]
  unsafe struct Tls {
    public const int SIZE = 3408;

    /// <summary>
    /// Counts EndPoint elements, not bytes, and only grows until Free resets it.
    /// </summary>
    [FieldOffsetAttribute(0)] int    _endPointsSortTempCapacity;
    [FieldOffsetAttribute(4)] int    _padding;
    private const int OFFSET_ADDR = 8;
    /// <summary>
    /// Addresses are kept as long so each pointer slot is 8 bytes wide on any platform; the
    /// properties below cast them back.
    /// </summary>
    [FieldOffsetAttribute(8)] long   _endPointsSortTempAddr;
    [FieldOffsetAttribute(16)] long  _radixPrefAddr;
    [FieldOffsetAttribute(24)] long  _radixCountAddr;
    private const int OFFSET_ENTRY_LISTS = 32;
    /// <summary>
    /// Eleven 32-byte lists fill bytes 32 to 384.
    /// </summary>
    [FieldOffsetAttribute(32)] public ActiveEntryList QueryAll;
    [FieldOffsetAttribute(64)] public ActiveEntryList QueryDynamic;
    [FieldOffsetAttribute(96)] public ActiveEntryList QueryKinematic;
    [FieldOffsetAttribute(128)] public ActiveEntryList QueryKinematicTrigger;
    [FieldOffsetAttribute(160)] public ActiveEntryList QueryStatic;
    [FieldOffsetAttribute(192)] public ActiveEntryList QueryStaticTrigger;
    [FieldOffsetAttribute(224)] public ActiveEntryList Dynamic;
    [FieldOffsetAttribute(256)] public ActiveEntryList Kinematic;
    [FieldOffsetAttribute(288)] public ActiveEntryList KinematicTrigger;
    [FieldOffsetAttribute(320)] public ActiveEntryList Static;
    [FieldOffsetAttribute(352)] public ActiveEntryList StaticTrigger;
    private const int OFFSET_ENTRY_DATA = 384;
    [FieldOffsetAttribute(384)] public Entry3D Entry;
    private const int OFFSET_TRANSFORM_DATA = 2608;
    [FieldOffsetAttribute(2608)] public Transform3D Transform3D;
    private const int OFFSET_COLLIDER_DATA = 2672;
    [FieldOffsetAttribute(2672)] public PhysicsCollider3D Collider3D;
    private const int OFFSET_MANIFOLD_DATA = 2792;
    [FieldOffsetAttribute(2792)] public CollisionManifold3D Manifold;
    private const int OFFSET_SIMPLEX_DATA = 3000;
    [FieldOffsetAttribute(3000)] public Gjk3D.SimplexData3D SimplexData;
    private const int OFFSET_SIMPLEX_DATA_PTR = 3320;
    [FieldOffsetAttribute(3320)] public Gjk3D.SimplexDataPointers3D SimplexPointers;
    private const int OFFSET_TRIANGLE_MAIL = 3376;
    [FieldOffsetAttribute(3376)] internal UnsafeBuffer<UInt64> TrianglesMailboxes;
    private const int OFFSET_OVERLAP_SEQUENCE = 3400;
    /// <summary>
    /// Ends at 3400 + 8 = 3408, the declared SIZE.
    /// </summary>
    [FieldOffsetAttribute(3400)] public UInt64 OverlapSequence;

    public int EndPointsSortTempCapacity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _endPointsSortTempCapacity;
    }

    /// <summary>
    /// This pointer is null until Init runs, and again after Free.
    /// </summary>
    public EndPoint* EndPointsSortTemp {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (EndPoint*)_endPointsSortTempAddr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _endPointsSortTempAddr = (long)value;
    }

    public Int32* RadixPref {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Int32*)_radixPrefAddr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _radixPrefAddr = (long)value;
    }

    public Int32* RadixCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Int32*)_radixCountAddr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _radixCountAddr = (long)value;
    }

    /// <summary>
    /// Clears the thread storage and allocates its sort buffers: the radix prefix (256 ints) and
    /// count (1024 ints) tables Radix.SortEndPoints needs, and room for
    /// <paramref name="tempEndPointsCapacity"/> temporary end points. The entry lists and the
    /// triangle mailboxes start empty and grow when the scene is reset.
    /// </summary>
    public static void Init(Tls* tls, NativeAllocator allocator, int tempEndPointsCapacity) {
      // Clearing first leaves the capacity at zero and every pointer null, so
      // EnsureTempEndPointsCapacity below allocates without freeing an old buffer.
      Photon.Deterministic.Native.Utils.Clear(tls, sizeof(Tls));

      tls->RadixPref  = (Int32*)allocator.AllocAndClear(sizeof(Int32) * (1 << R));
      tls->RadixCount = (Int32*)allocator.AllocAndClear(sizeof(Int32) * (1 << 10));
      tls->EnsureTempEndPointsCapacity(allocator, tempEndPointsCapacity);
      tls->TrianglesMailboxes = new UnsafeBuffer<UInt64>(allocator, 0);
    }

    public void Free(NativeAllocator allocator) {
      // Each member that owns memory goes back to the allocator passed in, which has to be the one
      // given to Init.
      QueryStaticTrigger.Free(allocator);
      QueryStatic.Free(allocator);
      QueryKinematicTrigger.Free(allocator);
      QueryKinematic.Free(allocator);
      QueryDynamic.Free(allocator);
      QueryAll.Free(allocator);

      StaticTrigger.Free(allocator);
      Static.Free(allocator);
      KinematicTrigger.Free(allocator);
      Kinematic.Free(allocator);
      Dynamic.Free(allocator);

      // The null checks let Free run on storage whose Init did not finish. Nulling the pointers
      // keeps a second Free from releasing these buffers again.
      if (RadixCount != null) {
        allocator.Free(RadixCount);
        RadixCount = null;
      }

      if (RadixPref != null) {
        allocator.Free(RadixPref);
        RadixPref = null;
      }

      TrianglesMailboxes.Dispose(allocator);

      if (EndPointsSortTemp != null) {
        allocator.Free(EndPointsSortTemp);
        EndPointsSortTemp = null;
      }

      // Zero capacity makes the next EnsureTempEndPointsCapacity allocate a fresh buffer.
      _endPointsSortTempCapacity = 0;
    }

    public void EnsureTempEndPointsCapacity(NativeAllocator allocator, int capacity) {
      // The buffer only grows: with capacity 100, a request for 150 frees the old buffer and
      // allocates 150 cleared end points, while a request for 80 does nothing. Old contents are
      // not copied over.
      if (_endPointsSortTempCapacity < capacity) {
        if (EndPointsSortTemp != null) {
          allocator.Free(EndPointsSortTemp);
        }
        _endPointsSortTempCapacity = capacity;
        EndPointsSortTemp = (EndPoint*)allocator.AllocAndClear(sizeof(EndPoint) * capacity);
      }
    }
  }
}
