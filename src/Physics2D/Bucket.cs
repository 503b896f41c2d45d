/*
 * Holds one bucket's per-step physics scratch state in a fixed 208-byte explicit layout: two
 * stabbing lists, four growable manifold buffers and endpoint data. Producers append collision,
 * trigger and query manifolds through the GetNext methods, passing the native allocator the
 * buffers grow from. Workers then claim manifolds by index through the interlocked process
 * counters, so several threads can drain one bucket without receiving the same index.
 * ClearAndResetBuffers puts the buffers and counters back to empty between uses.
 */
namespace Quantum.Physics2D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Allocator = Photon.Deterministic.Native.Allocator;
  using UnsafeBuffer = PhysicsCommon.UnsafeBuffer<CollisionManifold2D>;
  using PointerBuffer = PhysicsCommon.UnsafePointerBuffer<CollisionManifold2D>;
  using StabbingList = PhysicsCommon.StabbingList;
  using Threading = System.Threading;
  using EndPointData = PhysicsCommon.BucketEndPointData;

  [StructLayout(LayoutKind.Explicit)]
  internal struct Bucket {

    /// <summary>
    /// The offsets add up to this total: 16 bytes of ints, two 32-byte stabbing lists ending at 80,
    /// four 24-byte buffers ending at 176, and 32 bytes of endpoint data ending at 208. Resizing
    /// any field type means moving every later offset and this constant.
    /// </summary>
    public const int SIZE = 208;
    const int STABBING_LISTS_OFFSET   = 16;
    const int BUFFERS_OFFSET          = 80;
    const int BUCKET_ENDPOINT_DATA_OFFSET = 176;

    // fields

    [FieldOffset(0)]//int is 4
    public Int32 Index;
    /// <summary>
    /// Claim counter for collision manifolds; it stays a plain field so Interlocked can update it
    /// atomically by ref.
    /// </summary>
    [FieldOffset(4)]//int is 4
    public Int32 CollisionManifoldsProcessCount;
    [FieldOffset(8)]//int is 4
    public Int32 TriggerManifoldsProcessCount;
    [FieldOffset(12)]//int is 4
    readonly Int32 _padding;
    [FieldOffset(STABBING_LISTS_OFFSET)]//StabbingList is 32
    public StabbingList StaticsStabbingList;
    [FieldOffset(STABBING_LISTS_OFFSET + 32)]//StabbingList is 32
    public StabbingList DynamicsStabbingList;
    [FieldOffset(STABBING_LISTS_OFFSET + 64)]//UnsafeBuffer<CollisionManifold2D> is 24
    public UnsafeBuffer CollisionManifoldsBuffer;
    [FieldOffset(STABBING_LISTS_OFFSET + 88)]//UnsafeBuffer<ManifoldData2D> is 24
    public PhysicsCommon.UnsafeBuffer<ManifoldData2D> TriggerManifoldsBuffer;
    [FieldOffset(STABBING_LISTS_OFFSET + 112)]//UnsafePointerBuffer<CollisionManifold2D> is 24
    public PointerBuffer SolverManifoldsBuffer;
    [FieldOffset(STABBING_LISTS_OFFSET + 136)]//UnsafeBuffer<QueryManifold> is 24
    public PhysicsCommon.UnsafeBuffer<QueryManifold> QueryManifoldsBuffer;
    [FieldOffset(BUCKET_ENDPOINT_DATA_OFFSET)]//BucketEndPointData is 32
    public EndPointData EndPointData;

    // properties

    public unsafe  CollisionManifold2D*  CollisionManifolds  { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => CollisionManifoldsBuffer.GetBuffer(); }
    internal unsafe ManifoldData2D*      TriggerManifolds    { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => TriggerManifoldsBuffer.GetBuffer(); }
    public unsafe  CollisionManifold2D** SolverManifolds     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => SolverManifoldsBuffer.GetBuffer(); }
    public unsafe  QueryManifold*        QueryManifolds      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => QueryManifoldsBuffer.GetBuffer(); }

    // methods

    public unsafe CollisionManifold2D* GetNextCollisionManifold(Allocator allocator) => CollisionManifoldsBuffer.GetNextEntry(allocator, out var _);

    /// <summary>
    /// Every entry taken from the trigger buffer is flagged as a trigger at creation, so callers
    /// need not set it.
    /// </summary>
    public unsafe ManifoldData2D* GetNextTriggerManifold(Allocator allocator) {
      var trigger = TriggerManifoldsBuffer.GetNextEntry(allocator, out _);
      trigger->IsTrigger = true;
      return trigger;
    }

    public unsafe QueryManifold* GetNextQueryManifold(Allocator allocator, out Int32 index) => QueryManifoldsBuffer.GetNextEntry(allocator, out index);

    /// <summary>
    /// Interlocked.Increment returns the new value, so subtracting one gives the caller's
    /// zero-based slot: with the counter at 0 the first caller gets 0 and the next gets 1, and no
    /// index is handed out twice until the counter is reset.
    /// </summary>
    public Int32 GetNextCollisionManifoldToProcess() => Threading.Interlocked.Increment(ref CollisionManifoldsProcessCount) - 1;
    public Int32 GetNextTriggerManifoldToProcess() => Threading.Interlocked.Increment(ref TriggerManifoldsProcessCount) - 1;

    /// <summary>
    /// The query buffer is cleared but not Reset, and its count is set to 1 rather than 0; the
    /// stabbing lists, endpoint data and Index are left untouched.
    /// </summary>
    public void ClearAndResetBuffers() {
      CollisionManifoldsBuffer.Clear(true);
      CollisionManifoldsBuffer.Reset();
      CollisionManifoldsProcessCount = 0;
      TriggerManifoldsBuffer.Clear(true);
      TriggerManifoldsBuffer.Reset();
      TriggerManifoldsProcessCount = 0;
      SolverManifoldsBuffer.Clear(true);
      SolverManifoldsBuffer.Reset();
      QueryManifoldsBuffer.Clear(true);
      QueryManifoldsBuffer.Count = 1; // zero is reserved for single hits outside of manifolds (overlaps and sweeps)
    }
  }
}
