/*
 * Keeps one physics bucket's per-step working state in a fixed 312-byte block: two stabbing lists,
 * the endpoint data, and growable buffers of collision, trigger, solver, query, mesh and triangle
 * manifolds. The GetNext…Manifold methods take the next slot from a buffer and stamp it with this
 * bucket's Index. The GetNext…ToProcess methods hand out process indices through atomic counters,
 * so several threads can work through the same bucket's manifolds. ClearAndResetBuffers must run
 * before a bucket is reused, because it puts the counts and counters back to their starting value
 * of 1.
 */
namespace Quantum.Physics3D
{
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Threading;
  using Photon.Deterministic;

  /// <summary>
  /// The offsets tile the struct without gaps: a 16-byte header, two 32-byte stabbing lists up to
  /// 80, four 24-byte buffers up to 176, endpoint data up to 208, two 3D counters up to 216, then
  /// four more 24-byte buffers ending at 312, which is SIZE. Resizing or adding a field means
  /// shifting every later offset and SIZE with it.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal unsafe struct Bucket3D
  {
    public const int SIZE = 312;
    private const int OFFSET_STABBING_LISTS = 16;
    private const int OFFSET_BUFFER = 80;
    private const int OFFSET_ENDPOINTS = 176;
    private const int OFFSET_BUCKET_3D = 208;
    private const int OFFSET_BUFFER_3D = 216;

    [FieldOffset(0)]
    public int Index;
    [FieldOffset(4)]
    public int CollisionManifoldsProcessCount;
    [FieldOffset(8)]
    public int TriggerManifoldsProcessCount;
    /// <summary>
    /// Pads the header to 16 bytes so the stabbing lists start at OFFSET_STABBING_LISTS.
    /// </summary>
    [FieldOffset(12)]
    private readonly int _padding;

    [FieldOffset(OFFSET_STABBING_LISTS + 0)]
    public PhysicsCommon.StabbingList StaticsStabbingList;
    [FieldOffset(OFFSET_STABBING_LISTS + 32)]
    public PhysicsCommon.StabbingList DynamicsStabbingList;

    /// <summary>
    /// Holds all collision manifolds of a bucket.
    /// </summary>
    [FieldOffset(OFFSET_BUFFER)]
    public PhysicsCommon.UnsafeBuffer<CollisionManifold3D> CollisionManifoldsBuffer;

    /// <summary>
    /// The trigger manifold buffer stores all manifolds involving trigger colliders.
    /// </summary>
    [FieldOffset(OFFSET_BUFFER + 24)]
    public PhysicsCommon.UnsafeBuffer<ManifoldData3D> TriggerManifoldsBuffer;

    /// <summary>
    /// Holds pointers into manifold storage rather than manifolds themselves, and
    /// ClearAndResetBuffers resets it with Reset instead of setting Count to 1.
    /// </summary>
    [FieldOffset(OFFSET_BUFFER + 48)]
    public PhysicsCommon.UnsafePointerBuffer<CollisionManifold3D> SolverManifoldsBuffer;

    /// <summary>
    /// Pool array of manifolds for dynamic casts queries.
    /// </summary>
    [FieldOffset(OFFSET_BUFFER + 72)]
    public PhysicsCommon.UnsafeBuffer<QueryManifold3D> QueryManifoldsBuffer;

    /// <summary>
    /// Holds all endpoints that will be processed in a bucket.
    /// </summary>
    [FieldOffset(OFFSET_ENDPOINTS)]
    public PhysicsCommon.BucketEndPointData EndPointData;

    /// <summary>
    /// These two counters fill the 8 bytes between the endpoint data at 208 and the 3D buffers at
    /// OFFSET_BUFFER_3D.
    /// </summary>
    [FieldOffset(OFFSET_BUCKET_3D + 0)]
    public int MeshCollisionManifoldsProcessCount;
    [FieldOffset(OFFSET_BUCKET_3D + 4)]
    public int TriangleCollisionManifoldsProcessCount;

    [FieldOffset(OFFSET_BUFFER_3D)]
    public PhysicsCommon.UnsafeBuffer<CollisionManifold3D> MeshCollisionManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER_3D + 24)]
    public PhysicsCommon.UnsafeBuffer<CollisionManifold3D> TriangleCollisionManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER_3D + 48)]
    public PhysicsCommon.UnsafeBuffer<ManifoldData3D> TriangleTriggerManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER_3D + 72)]
    public PhysicsCommon.UnsafeBuffer<int> EntryMeshManifoldsBuffer;

    /// <summary>
    /// Each pointer property returns the start of its buffer's storage, so callers reach entries by
    /// index, for example CollisionManifolds[i].
    /// </summary>
    public CollisionManifold3D* CollisionManifolds 
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => CollisionManifoldsBuffer.GetBuffer();
    }

    internal ManifoldData3D* TriggerManifolds
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => TriggerManifoldsBuffer.GetBuffer();
    }

    public CollisionManifold3D* MeshCollisionManifolds
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => MeshCollisionManifoldsBuffer.GetBuffer();
    }

    public CollisionManifold3D** SolverManifolds
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => SolverManifoldsBuffer.GetBuffer();
    }

    public CollisionManifold3D* TriangleCollisionManifolds
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => TriangleCollisionManifoldsBuffer.GetBuffer();
    }

    internal ManifoldData3D* TriangleTriggerManifolds
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => TriangleTriggerManifoldsBuffer.GetBuffer();
    }

    public QueryManifold3D* QueryManifolds
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => QueryManifoldsBuffer.GetBuffer();
    }

    internal int* EntryMeshManifolds
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => EntryMeshManifoldsBuffer.GetBuffer();
    }

    /// <summary>
    /// Stamps the new manifold with this bucket's Index so it can later be traced to its bucket;
    /// this is the only GetNext method that discards the slot index.
    /// </summary>
    public CollisionManifold3D* GetNextCollisionManifold(Photon.Deterministic.Native.Allocator allocator)
    {
      var ptr = CollisionManifoldsBuffer.GetNextEntry(allocator, out _);
      ptr->BucketIndex = Index;
      return ptr;
    }

    /// <summary>
    /// Trigger slots are also flagged with IsTrigger, which the plain collision slots are not.
    /// </summary>
    public ManifoldData3D* GetNextTriggerManifold(Photon.Deterministic.Native.Allocator allocator, out int index)
    {
      var ptr = TriggerManifoldsBuffer.GetNextEntry(allocator, out index);
      ptr->IsTrigger = true;
      ptr->BucketIndex = Index;
      return ptr;
    }

    public CollisionManifold3D* GetNextMeshCollisionManifold(Photon.Deterministic.Native.Allocator allocator, out int index)
    {
      var ptr = MeshCollisionManifoldsBuffer.GetNextEntry(allocator, out index);
      ptr->BucketIndex = Index;
      return ptr;
    }

    public CollisionManifold3D* GetNextTriangleCollisionManifold(Photon.Deterministic.Native.Allocator allocator, out int index)
    {
      var ptr = TriangleCollisionManifoldsBuffer.GetNextEntry(allocator, out index);
      ptr->BucketIndex = Index;
      return ptr;
    }

    public ManifoldData3D* GetNextTriangleTriggerManifold(Photon.Deterministic.Native.Allocator allocator, out int index)
    {
      var ptr = TriangleTriggerManifoldsBuffer.GetNextEntry(allocator, out index);
      ptr->IsTrigger = true;
      ptr->BucketIndex = Index;
      return ptr;
    }

    /// <summary>
    /// Query manifolds get no BucketIndex or other stamping; the buffer slot is returned as is.
    /// </summary>
    public QueryManifold3D* GetNextQueryManifold(Photon.Deterministic.Native.Allocator allocator, out int index)
    {
      return QueryManifoldsBuffer.GetNextEntry(allocator, out index);
    }

    /// <summary>
    /// Counts and process counters restart at 1, not 0, so slot 0 is never processed. For example,
    /// after a reset the first GetNextCollisionManifoldToProcess call raises the counter from 1 to
    /// 2 and returns 1.
    /// </summary>
    public void ClearAndResetBuffers()
    {
      CollisionManifoldsBuffer.Clear(true);
      CollisionManifoldsBuffer.Count = 1;
      CollisionManifoldsProcessCount = 1;

      TriggerManifoldsBuffer.Clear(true);
      TriggerManifoldsBuffer.Count = 1;
      TriggerManifoldsProcessCount = 1;

      // Unlike the others, the solver buffer is reset through Reset, and the entry mesh buffer is
      // only cleared, with no Count set afterwards.
      SolverManifoldsBuffer.Clear(true);
      SolverManifoldsBuffer.Reset();

      QueryManifoldsBuffer.Clear(true);
      QueryManifoldsBuffer.Count = 1;

      MeshCollisionManifoldsBuffer.Clear(true);
      MeshCollisionManifoldsBuffer.Count = 1;
      MeshCollisionManifoldsProcessCount = 1;

      TriangleCollisionManifoldsBuffer.Clear(true);
      TriangleCollisionManifoldsBuffer.Count = 1;
      TriangleCollisionManifoldsProcessCount = 1;

      TriangleTriggerManifoldsBuffer.Clear(true);
      TriangleTriggerManifoldsBuffer.Count = 1;

      EntryMeshManifoldsBuffer.Clear(true);
    }

    /// <summary>
    /// Interlocked.Increment minus one gives the value held before the increment, so concurrent
    /// callers each get a distinct index. With the counter at 1, two threads receive 1 and 2 and
    /// the counter ends at 3. No bounds check is made, so the returned index can pass the number of
    /// stored manifolds.
    /// </summary>
    public int GetNextCollisionManifoldToProcess()
    {
      return Interlocked.Increment(ref CollisionManifoldsProcessCount) - 1;
    }
    public int GetNextMeshManifoldToProcess()
    {
      return Interlocked.Increment(ref MeshCollisionManifoldsProcessCount) - 1;
    }
    public int GetNextTriangleManifoldToProcess()
    {
      return Interlocked.Increment(ref TriangleCollisionManifoldsProcessCount) - 1;
    }
    public int GetNextTriggerManifoldToProcess()
    {
      return Interlocked.Increment(ref TriggerManifoldsProcessCount) - 1;
    }
  }
}
