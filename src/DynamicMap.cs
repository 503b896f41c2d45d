namespace Quantum {
  using System;
  using System.Linq;
  using System.Collections.Generic;
  using Photon.Deterministic;
  using UnityEngine;
  using Quantum.Core;
  using Quantum.Physics3D;
  using Quantum.Collections;
  using static Photon.Deterministic.Native;
  
  /// <summary>
  /// WIP
  /// </summary>
  [Serializable]
  public unsafe class DynamicMap : Map, ISerializationCallbackReceiver 
  {

    // #unity.type_hint.Triangles
    public byte[] DynamicTriangleData;

    public AssetRef<Map> SourceMap;

    [NonSerialized]
    private ByteStream _stream = new ByteStream();

    /// <inheritdoc/>
    public override void Loaded(IResourceManager resourceManager, Native.Allocator allocator )
    {
      // Only maps with a dynamic Guid may load as a DynamicMap.
      Assert.Check(Guid.IsDynamic, $"DynamicMap.Loaded() called on a non-dynamic map. Guid: {Guid}, Path: {Path}");
      base.Loaded(resourceManager, allocator);
    }

    /// <summary>
    /// Opens a scope where a mesh collider can be edited. The mesh collider indices returned by <see cref="AddMeshCollider"/> are the same as the index that this map has in StaticColliders3D array.
    /// When disposing the map edit scope, the underlying mesh will be back in sync with this map triangles.
    /// </summary>
    /// <param name="meshColliderIndex">Index of the mesh collider to be edited.</param>
    public EditMeshScope EditMeshTriangles(Core.FrameBase f, int meshColliderIndex) {

      return new EditMeshScope(f, this, meshColliderIndex);
    }

    // used by the dynamic map for the initial allocation of the runtime triangle data
    protected override void InitializeStaticTriangles(IResourceManager resourceManager, Native.Allocator allocator) {
      // With no serialized data, the runtime triangle collections are left unchanged.
      var triSerializeData = DynamicTriangleData;
      if (triSerializeData is { Length: > 0 }) {
        ReadRuntimeTriangles(_stream, CollidersRuntimeTriangles, allocator, ref AllRuntimeTriangles);
      }
    }

    /// <summary>
    /// Example: 2 colliders and a source capacity of 10 give a 12 + 32 = 44 byte header, plus 440
    /// bytes of triangles, for 484 in total. Every slot up to Capacity is counted, not just the
    /// used ones.
    /// </summary>
    private static int GetSerializationSize(SortedDictionary<int, MeshUnmanagedTrianglesRef> dict, UnmanagedTriangleArray source) {
      if (dict.Count == 0 || source == null) {
        // no dynamic data, we are done
        return 0;
      } else {

        // capacity + used count + dict count, (index, first, capacity, used) per collider
        var headerSize = (sizeof(int) * 3) + (dict.Count * (sizeof(int) * 4));

        // all triangle data
        var trianglesSize = source.Capacity * TriangleCCW.SERIALIZED_SIZE;

        return headerSize + trianglesSize;
      }
    }

    /// <summary>
    /// Replaces DynamicTriangleData on every call. Layout: capacity, used count, collider count,
    /// then one (key, first, capacity, used) entry per collider in ascending key order, then the
    /// triangles. ReadRuntimeTriangles must read in the same order.
    /// </summary>
    protected virtual unsafe void WriteRuntimeTriangles(ByteStream stream, UnmanagedTriangleArray source, SortedDictionary<int, MeshUnmanagedTrianglesRef> runtimeTriangles) {

      DynamicTriangleData = new byte[GetSerializationSize(runtimeTriangles, source)];

      if (DynamicTriangleData.Length == 0) {
        return;
      }

      stream.Data = DynamicTriangleData;
      stream.Position = 0;

      var capacity = source?.Capacity ?? 0;
      var usedCount = source?.UsedCount ?? 0;
      var count = runtimeTriangles.Count;

      stream.WriteInt(capacity);
      stream.WriteInt(usedCount);
      stream.WriteInt(count);

      foreach (var kvp in runtimeTriangles) {
        var colliderData = kvp.Value;
        stream.WriteInt(kvp.Key);
        stream.WriteInt(colliderData.First);
        stream.WriteInt(colliderData.Capacity);
        stream.WriteInt(colliderData.UsedCount);
      }

      if (source == null) {
        return;
      }

      TriangleCCW* head = source.GetTriangles(out var length);
      for (int i = 0; i < capacity; ++i) {
        head[i].Serialize(stream, true);
      }

    }

    /// <summary>
    /// Frees the existing array and clears the dictionary before rebuilding. Every collider
    /// reference created here points into the new array.
    /// </summary>
    protected virtual unsafe void ReadRuntimeTriangles(ByteStream stream, SortedDictionary<int, MeshUnmanagedTrianglesRef> dict, Native.Allocator allocator, ref UnmanagedTriangleArray dest) {

      dest?.Free(allocator);
      dict.Clear();

      if (DynamicTriangleData?.Length == 0) {
        return;
      }

      stream.Data = DynamicTriangleData;
      stream.Position = 0;

      var capacity = stream.ReadInt();
      var usedCount = stream.ReadInt();
      var count = stream.ReadInt();

      dest = new UnmanagedTriangleArray(allocator, capacity) { UsedCount = usedCount };

      for (int i = 0; i < count; ++i) {
        var index = stream.ReadInt();
        var first = stream.ReadInt();
        var coliderCapacity = stream.ReadInt();
        var colliderUsed = stream.ReadInt();

        var collider = new MeshUnmanagedTrianglesRef(dest, first, coliderCapacity, colliderUsed);
        dict.Add(index, collider);
      }

      TriangleCCW* head = dest.GetTriangles(out var length);
      for (int i = 0; i < usedCount; ++i) {
        head[i].Serialize(_stream, false);
      }
    }

    /// <summary>
    /// Adds a new collider to be tested in the physics engine using the static <paramref name="vertices"/> provided.
    /// A <paramref name="additionalCapacity"/> can be given where extra triangle data will be "reserved" so you can push new triangles later.
    /// </summary>
    /// <param name="vertices">A list of vertices for which triangles will be computed in groups of three: [0,1,2] are the indices for the first triangle, [3,4,5] are the indices for the second triangle and so on.</param>
    /// <param name="additionalCapacity">Extra reserved space for the number of triangles added by vertices. After the reserved amount is met, AddMeshCollider can't be used anymore but the triangles can be still change using <see cref="EditMeshScope"/>.</param>
    public int AddMeshCollider(Core.FrameBase f, IList<FPVector3> vertices, IList<int> indices = default, int additionalCapacity = 0, StaticColliderData? staticData = null, bool resetPhysics = true) {

      // Returns -1 on frames that are not verified, so only verified frames change the map.
      if (!f.IsVerified) {
        return -1;
      }

      var triangleCapacity = AllRuntimeTriangles?.Capacity ?? 0;

      // Counts one triangle per three indices, or per three vertices when no indices are given.
      var currentTriangles = indices == null ? vertices.Count / 3 : indices.Count / 3;
      var currentUsedTrianglesCount = currentTriangles;
      var totalTriangleCount = currentTriangles + additionalCapacity;
      // The new block is appended after the existing capacity. For example, capacity 10 plus 4
      // triangles and 2 extra gives the block [10, 16) and a new capacity of 16.
      var newCapacity = triangleCapacity + totalTriangleCount;

      var runtimeTriangles = AllRuntimeTriangles ?? new UnmanagedTriangleArray();
      runtimeTriangles.ReserveCapacity(f.Context.Allocator, newCapacity);
      // The whole array counts reserved slots as used, while the collider's own block counts only
      // the triangles built here.
      runtimeTriangles.UsedCount = newCapacity;
      
      // The new collider's index is the current length. It is both the key in
      // CollidersRuntimeTriangles and the index in StaticColliders3D.
      var colliderIndex = StaticColliders3D.Length;

      // make sure colliders references array is big enough too
      f.Physics3D.SceneMesh.StaticColliderReferences.EnsureCapacity(f.Context.Allocator, colliderIndex + 1);

      // create new sub-block
      var runtimeTrianglesForCollider = new MeshUnmanagedTrianglesRef(runtimeTriangles, triangleCapacity, totalTriangleCount, currentUsedTrianglesCount);

      // set triangle data
      var head = runtimeTrianglesForCollider.GetTriangles(out int length);
      var indicesAreGiven = indices != null;
      var iterationToProcess = indicesAreGiven ? indices.Count : vertices.Count;

      for (int i = 0; i < iterationToProcess; i += 3) {
        var localIndex = i / 3;

        FPVector3 a, b, c;

        if (indicesAreGiven) {
          a = vertices[indices[0 + i]];
          b = vertices[indices[1 + i]];
          c = vertices[indices[2 + i]];
        } else {
          a = vertices[0 + i];
          b = vertices[1 + i];
          c = vertices[2 + i];
        }

        var tri = new TriangleCCW() {
          A = a,
          B = b,
          C = c,
          TriIndexInStaticData = localIndex,
          StaticDataIndex = colliderIndex
        };
        tri.ComputeMetadata();

        head[localIndex] = tri;
      }
      
      
      // store runtime triangle collider collection
      CollidersRuntimeTriangles.Add(colliderIndex, runtimeTrianglesForCollider);
      AllRuntimeTriangles = runtimeTriangles;

      var staticCollider = new MapStaticCollider3D() {
        ShapeType = Shape3DType.Mesh
      };

      if (staticData != null) {
        staticCollider.StaticData = staticData.Value;
      }

      // Forced even when staticData is given, overriding any mode the caller passed.
      staticCollider.StaticData.MutableMode = PhysicsCommon.StaticColliderMutableMode.ToggleableStartOn;
      staticCollider.StaticData.ColliderIndex = colliderIndex;

      // attach static collider
      ArrayUtils.Add(ref StaticColliders3D, staticCollider);

      // add into the scene directly
      f.Physics3D.SceneMesh.InitializeFromMap(f, this);
      f.Physics3D.SceneMesh.InsertMeshColliderUnchecked(runtimeTrianglesForCollider);

      // The physics reset only happens when this map is the one the frame has loaded.
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        // trigger reset of collider set
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      }

      return colliderIndex;
    }

    public int AddCollider2D(Core.FrameBase f, MapStaticCollider2D collider, bool resetPhysics = true) {

      if (!f.IsVerified) {
        return -1;
      }

      // Colliders with no shape are rejected with -1.
      if (collider.ShapeType == Shape2DType.None) {
        return -1;
      }

      // Polygon runtime data must exist before the collider joins the map. Loaded does nothing if
      // it is already valid.
      if (collider.ShapeType == Shape2DType.Polygon) {
        collider.PolygonCollider.Loaded(f.Context.Allocator);
      }

      var colliderIndex = StaticColliders2D.Length;
      collider.StaticData.ColliderIndex = colliderIndex;

      ArrayUtils.Add(ref StaticColliders2D, collider);

      // trigger reset of collider set
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics2D.ResetMap();
        f.Physics2D.Init();
      }

      return colliderIndex;
    }

    public int AddCollider3D(Core.FrameBase f, MapStaticCollider3D collider, bool resetPhysics = true) {
      
      if (!f.IsVerified) {
        return -1;
      }
      
      // Mesh colliders need triangle data, so they must go through AddMeshCollider.
      if (collider.ShapeType == Shape3DType.Mesh) {
        Log.Warn("Use AddMeshCollider instead of AddCollider3D for mesh colliders.");
        return -1;
      }
      
      var colliderIndex = StaticColliders3D.Length;
      
      // Override this default value depending on your game design after calling this method
      collider.StaticData.MutableMode = PhysicsCommon.StaticColliderMutableMode.ToggleableStartOn;
      
      collider.StaticData.ColliderIndex = colliderIndex;

      ArrayUtils.Add(ref StaticColliders3D, collider);

      // trigger reset of collider set
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      }

      return colliderIndex;
    }

    /// <summary>
    /// Remove the collider with the given id that was added before.
    /// </summary>
    public bool RemoveCollider3D(Core.FrameBase f, int colliderId, bool resetPhysics = true) {

      if (!f.IsVerified) {
        return false;
      }

      if (colliderId < 0 || colliderId >= StaticColliders3D.Length) {
        return false;
      }

      // Removal swaps in the last collider, so that collider's index changes to colliderId. For
      // example, removing index 1 out of 5 moves collider 4 to index 1. Earlier indices held for
      // the moved collider become stale.
      var last = StaticColliders3D.Length - 1;

      // The triangles of a removed mesh collider leave the map (their block stays unused in
      // AllRuntimeTriangles); a moved mesh collider takes its block along to the new index.
      CollidersRuntimeTriangles.Remove(colliderId);
      if (colliderId != last) {
        StaticColliders3D[colliderId] = StaticColliders3D[last];
        StaticColliders3D[colliderId].StaticData.ColliderIndex = colliderId;

        if (CollidersRuntimeTriangles.TryGetValue(last, out var moved)) {
          CollidersRuntimeTriangles.Remove(last);
          var head = moved.GetTriangles(out _);
          for (int i = 0; head != null && i < moved.Capacity; ++i) {
            head[i].StaticDataIndex = colliderId;
          }
          CollidersRuntimeTriangles.Add(colliderId, moved);
        }
      }

      Array.Resize(ref StaticColliders3D, last);

      // trigger reset of collider set
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics3D.ResetMap();
        f.Physics3D.Init();
      }

      return true;
    }
    
    public bool RemoveCollider2D(Core.FrameBase f, int colliderId, bool resetPhysics = true) {
      if (!f.IsVerified) {
        return false;
      }

      if (colliderId < 0 || colliderId >= StaticColliders2D.Length) {
        return false;
      }

      // Removal swaps in the last collider, so that collider's index changes to colliderId.
      var last = StaticColliders2D.Length - 1;
      if (colliderId != last) {
        StaticColliders2D[colliderId] = StaticColliders2D[last];
        StaticColliders2D[colliderId].StaticData.ColliderIndex = colliderId;
      }

      Array.Resize(ref StaticColliders2D, last);

      // trigger reset of collider set
      if (resetPhysics && AssetObjectUtils.AreSame(f.Map, this)) {
        f.Physics2D.ResetMap();
        f.Physics2D.Init();
      }

      return true;
    }

    /// <summary>
    /// The collider arrays are copied, so adding or removing colliders leaves the source map's
    /// arrays alone. The other fields share references with the source, including polygon data,
    /// which is a class.
    /// </summary>
    public static DynamicMap FromStaticMap(Map map) {
      
      var dyn = Create<DynamicMap>();
      
      dyn.UserAsset               = map.UserAsset;
      dyn.Scene                   = map.Scene;
      dyn.ScenePath               = map.ScenePath;
      dyn.SceneGuid               = map.SceneGuid;
      dyn.WorldSize               = map.WorldSize;
      dyn.BucketsCount            = map.BucketsCount;
      dyn.BucketsSubdivisions     = map.BucketsSubdivisions;
      dyn.BucketingAxis           = map.BucketingAxis;
      dyn.SortingAxis             = map.SortingAxis;
      dyn.TriangleMeshCellSize    = map.TriangleMeshCellSize;
      dyn.StaticPolygonColliderData = map.StaticPolygonColliderData;
      dyn.GridSizeX               = map.GridSizeX;
      dyn.GridSizeY               = map.GridSizeY;
      dyn.GridNodeSize            = map.GridNodeSize;
      dyn.NavMeshLinks            = map.NavMeshLinks;
      dyn.Regions                 = map.Regions;
      
      dyn.StaticColliders2D       = map.StaticColliders2D.ToArray();
      dyn.StaticColliders3D       = map.StaticColliders3D.ToArray();
      
      dyn.SerializedTriangleDataUncompressedSize = map.SerializedTriangleDataUncompressedSize;
      dyn.NavMeshes                               = map.NavMeshes;
      dyn.RegionMap                               = map.RegionMap;

      // setting mutable static mesh objects to toggleable by default
      for (int i = 0; i < dyn.StaticColliders3D.Length; i++) {
        var c = dyn.StaticColliders3D[i];
        if (c.ShapeType == Shape3DType.Mesh && c.StaticData.MutableMode == PhysicsCommon.StaticColliderMutableMode.Immutable) {
          c.StaticData.MutableMode = PhysicsCommon.StaticColliderMutableMode.ToggleableStartOn;
          dyn.StaticColliders3D[i] = c;
        }
      }

      dyn.WriteRuntimeTriangles(dyn._stream, map.AllRuntimeTriangles, map.CollidersRuntimeTriangles);

      dyn.SourceMap = map;

      return dyn;
    }

    /// <summary>
    /// Unity calls this before serializing, so the byte array always reflects the live triangle
    /// references.
    /// </summary>
    public void OnBeforeSerialize() {
      // make the serialized array match the triangle references
      WriteRuntimeTriangles(_stream, AllRuntimeTriangles, CollidersRuntimeTriangles);
    }

    public void OnAfterDeserialize() {
      
    }
  }
}
