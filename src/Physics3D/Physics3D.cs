/*
 * Lays out the per-task input records for the 3D broad phase and narrow phase as explicit-layout
 * structs of known SIZE. Each record embeds the shared PhysicsCommon task data at offset 0 and
 * adds the 3D-only addresses after it: the triangle data for both phases, and the hit collections
 * for the broad phase. Pointers are stored as 64-bit integers. Create builds the common part from
 * its arguments and then appends these addresses. The broad-phase record can have its bucket range
 * narrowed later through SetBucketsRange.
 */
namespace Quantum.Physics3D
{
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Core;

  internal unsafe class Physics3D
  {
    /// <summary>
    /// The common broad-phase data takes the first 80 bytes, and the two addresses fill 80 to 96,
    /// which matches SIZE.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataBroadPhase
    {
      public const int SIZE = 96;

      [FieldOffset(0)]
      private PhysicsCommon.TaskDataBroadPhase _data;

      [FieldOffset(80)]
      private readonly long _trianglesAddr;

      [FieldOffset(88)]
      private readonly long _hitCollectionsAddr;

      /// <summary>
      /// All arguments except triangles and hitCollections go to the common Create unchanged. With
      /// the defaults, the bucket range is 0 to 0 until SetBucketsRange sets it.
      /// </summary>
      public static TaskDataBroadPhase Create(PhysicsSceneSettings* physicsSceneSettings, 
                                              PhysicsCommon.MapPhysicsData* mapPhysicsData, 
                                              Tls* threadLocalStorage, 
                                              PhysicsCommon.StaticCollidersState.Resolved* staticCollidersState, 
                                              TriangleMesh.Data* triangles,
                                              HitCollection3D* hitCollections,
                                              Entry3D* entries, 
                                              Query3D* queries, 
                                              int queriesCount,
                                              int* queriesPerBucketManifolds,
                                              Bucket3D* buckets, 
                                              int bucketsStartInc = 0,
                                              int bucketsEndExc = 0)
      {
        var data = PhysicsCommon.TaskDataBroadPhase.Create(physicsSceneSettings, 
                                                           mapPhysicsData,
                                                           threadLocalStorage, 
                                                           staticCollidersState,
                                                           entries, 
                                                           queries, 
                                                           queriesCount,
                                                           queriesPerBucketManifolds,
                                                           buckets, 
                                                           bucketsStartInc,
                                                           bucketsEndExc);

        long triangleAddr = (long)triangles;
        long hitCollectionAddr = (long)hitCollections;
        
        return new TaskDataBroadPhase(ref data, triangleAddr, hitCollectionAddr);
      }

      private TaskDataBroadPhase(ref PhysicsCommon.TaskDataBroadPhase data, long trianglesAddr, long hitCollectionsAddr)
      {
        _data = data;
        _trianglesAddr = trianglesAddr;
        _hitCollectionsAddr = hitCollectionsAddr;
      }

      /// <summary>
      /// Forwards to the embedded common data, so the range is kept only there, as a
      /// start-inclusive, end-exclusive pair.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucketsRange(int bucketStartInclusive, int bucketEndExclusive)
      {
        _data.SetBucketsRange(bucketStartInclusive, bucketEndExclusive);
      }
    }

    /// <summary>
    /// The common narrow-phase data takes the first 48 bytes, and the triangle address fills 48 to
    /// 56, which is SIZE.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataNarrowPhase
    {
      public const int SIZE = 56;

      [FieldOffset(0)]
      private readonly PhysicsCommon.TaskDataNarrowPhase _data;

      [FieldOffset(48)]
      private readonly long _trianglesAddr;

      /// <summary>
      /// Triangles arrive as an untyped pointer and are stored only as an address. Every other
      /// argument, including the optional bucket range, goes to the common Create.
      /// </summary>
      public static TaskDataNarrowPhase Create(void* triangles, Entry3D* entries, Tls* tls, 
                                               Bucket3D* buckets, FP deltaTime, PhysicsSceneSettings* settings,
                                               int bucketIndexStartInc = default, int bucketIndexEndExc = default)
      {
        var data = PhysicsCommon.TaskDataNarrowPhase.Create(entries, tls, buckets, deltaTime, settings, bucketIndexStartInc, bucketIndexEndExc);
        long triangleAddr = (long)triangles;

        return new TaskDataNarrowPhase(data, triangleAddr);
      }
      private TaskDataNarrowPhase(PhysicsCommon.TaskDataNarrowPhase data, long trianglesAddr)
      {
        _data = data;
        _trianglesAddr = trianglesAddr;
      }
    }
  }
}
