namespace Quantum {
  using System;
  using System.Collections.Generic;
  using NativeAllocator = Photon.Deterministic.Native.Allocator;

  /// <summary>
  /// The static world of a game: the scene it was made from, the physics broad-phase layout, the
  /// static 2D and 3D colliders (with the triangles of the 3D mesh colliders), the map entities and
  /// the navmeshes and navigation regions.
  /// <para>When loaded, the map creates the runtime data of its static colliders: the native
  /// polygon buffers of 2D polygon colliders and the runtime triangle array of the 3D mesh and
  /// terrain colliders (<see cref="AllRuntimeTriangles"/>, split per collider in
  /// <see cref="CollidersRuntimeTriangles"/>). Disposing the map frees them again.</para>
  /// </summary>
  [Serializable]
  public unsafe partial class Map : AssetObject {

    // -- Scene --

    /// <summary>
    /// An optional asset with game-specific data for this map.
    /// </summary>
    public AssetRef UserAsset;
    /// <summary>
    /// Name of the scene the map was baked from.
    /// </summary>
    public String   Scene;
    /// <summary>
    /// Path of the scene the map was baked from.
    /// </summary>
    public String   ScenePath;
    /// <summary>
    /// Guid of the scene the map was baked from.
    /// </summary>
    public String   SceneGuid;

    // -- Physics broad phase --

    /// <summary>
    /// Width of the square world, centred on the origin, in world units.
    /// </summary>
    public Int32 WorldSize           = 1024;
    /// <summary>
    /// Number of broad-phase buckets the world is split into along <see cref="BucketingAxis"/>;
    /// must be greater than zero.
    /// </summary>
    public Int32 BucketsCount        = 16;
    /// <summary>
    /// Number of subdivisions of each bucket used by the stabbing lists.
    /// </summary>
    public Int32 BucketsSubdivisions = 8;
    public PhysicsCommon.BucketAxis BucketingAxis = PhysicsCommon.BucketAxis.Y;
    public PhysicsCommon.SortAxis   SortingAxis   = PhysicsCommon.SortAxis.X;

    // -- Static colliders --

    public MapStaticCollider2D[] StaticColliders2D = Array.Empty<MapStaticCollider2D>();
    public MapStaticCollider3D[] StaticColliders3D = Array.Empty<MapStaticCollider3D>();

    /// <summary>
    /// Serialized polygon data of the static 2D polygon colliders as exported by the map tools.
    /// The simulation uses the <see cref="MapStaticCollider2D.PolygonCollider"/> of each collider.
    /// </summary>
    public Byte[] StaticPolygonColliderData;

    /// <summary>
    /// Triangles of the static 3D mesh colliders, one entry per mesh collider. The entry's
    /// MeshColliderIndex is the index of its collider in <see cref="StaticColliders3D"/>.
    /// </summary>
    public MeshTriangleVerticesCcw[] StaticColliders3DMeshTriangles = Array.Empty<MeshTriangleVerticesCcw>();

    /// <summary>
    /// Byte size of the static mesh triangle data once serialized
    /// (<see cref="TriangleCCW.SERIALIZED_SIZE"/> per triangle), as recorded by the map tools.
    /// </summary>
    public Int32 SerializedTriangleDataUncompressedSize;

    /// <summary>
    /// Cell size (in world units) of the grid the static triangle mesh of the physics engine uses.
    /// </summary>
    public Int32 TriangleMeshCellSize = 2;

    /// <summary>
    /// All runtime triangles of the static 3D mesh and terrain colliders. Created when the map is
    /// loaded; null for a map without mesh colliders.
    /// </summary>
    [NonSerialized]
    public UnmanagedTriangleArray AllRuntimeTriangles;

    /// <summary>
    /// The block of <see cref="AllRuntimeTriangles"/> of each mesh or terrain collider, keyed by
    /// the collider's index in <see cref="StaticColliders3D"/>.
    /// </summary>
    [NonSerialized]
    public SortedDictionary<Int32, MeshUnmanagedTrianglesRef> CollidersRuntimeTriangles = new SortedDictionary<Int32, MeshUnmanagedTrianglesRef>();

    // -- Entities --

    /// <summary>
    /// The entities placed in the scene. An EntityPrototypeRef to this map with InnerAssetId i
    /// refers to MapEntities[i].
    /// </summary>
    public ComponentPrototypeSet[] MapEntities = Array.Empty<ComponentPrototypeSet>();

    // -- Navigation --

    /// <summary>
    /// The navmeshes of the map by name.
    /// </summary>
    public Dictionary<String, AssetRef<NavMesh>> NavMeshes = new Dictionary<String, AssetRef<NavMesh>>();

    /// <summary>
    /// Off-mesh links placed in the scene.
    /// </summary>
    public NavMeshLink[] NavMeshLinks = Array.Empty<NavMeshLink>();

    /// <summary>
    /// The navmesh region ids of the map; region index k is bit k + 1 of a NavMeshRegionMask (bit 0
    /// is the main area).
    /// </summary>
    public String[] Regions = Array.Empty<String>();

    /// <summary>
    /// Region id to index in <see cref="Regions"/>.
    /// </summary>
    public Dictionary<String, Int32> RegionMap;

    /// <summary>
    /// Number of navigation grid cells in X.
    /// </summary>
    public Int32 GridSizeX    = 100;
    /// <summary>
    /// Number of navigation grid cells in Y (world Z).
    /// </summary>
    public Int32 GridSizeY    = 100;
    /// <summary>
    /// Size of a navigation grid cell in world units.
    /// </summary>
    public Int32 GridNodeSize = 1;

    [NonSerialized]
    private IResourceManager _resourceManager;

    /// <summary>
    /// Polygon data whose runtime buffers this map created in <see cref="Loaded"/> (data shared with
    /// another map that already loaded it is not owned), freed again in <see cref="Disposed"/>.
    /// </summary>
    [NonSerialized]
    private List<MapStaticCollider2DPolygonData> _ownedPolygonData;

    /// <summary>
    /// Finds a navmesh of this map by name. The map has to be loaded, because the navmesh asset is
    /// resolved through the resource manager that loaded it. Returns null for an unknown name.
    /// </summary>
    public NavMesh GetNavMesh(String name) {
      if (name == null || NavMeshes == null || _resourceManager == null) {
        return null;
      }

      if (NavMeshes.TryGetValue(name, out var navMeshRef) == false || navMeshRef.Id.IsValid == false) {
        return null;
      }

      return _resourceManager.GetAsset(navMeshRef.Id) as NavMesh;
    }

    /// <inheritdoc/>
    public override void Loaded(IResourceManager resourceManager, NativeAllocator allocator) {
      _resourceManager = resourceManager;

      if (StaticColliders2D == null) {
        StaticColliders2D = Array.Empty<MapStaticCollider2D>();
      }

      if (StaticColliders3D == null) {
        StaticColliders3D = Array.Empty<MapStaticCollider3D>();
      }

      if (CollidersRuntimeTriangles == null) {
        CollidersRuntimeTriangles = new SortedDictionary<Int32, MeshUnmanagedTrianglesRef>();
      }

      // native polygon data of the 2D polygon colliders
      for (Int32 i = 0; i < StaticColliders2D.Length; ++i) {
        var polygon = StaticColliders2D[i].PolygonCollider;
        if (StaticColliders2D[i].ShapeType != Shape2DType.Polygon || polygon == null || polygon.RuntimeData.IsValid) {
          continue;
        }

        polygon.Loaded(allocator);
        (_ownedPolygonData ??= new List<MapStaticCollider2DPolygonData>()).Add(polygon);
      }

      InitializeStaticTriangles(resourceManager, allocator);
    }

    /// <inheritdoc/>
    public override void Disposed(IResourceManager resourceManager, NativeAllocator allocator) {
      if (_ownedPolygonData != null) {
        foreach (var polygon in _ownedPolygonData) {
          polygon.Disposed(allocator);
        }

        _ownedPolygonData = null;
      }

      AllRuntimeTriangles?.Free(allocator);
      AllRuntimeTriangles = null;
      CollidersRuntimeTriangles?.Clear();

      _resourceManager = null;
    }

    /// <summary>
    /// Creates the runtime triangles of the static mesh and terrain colliders: one block of
    /// <see cref="AllRuntimeTriangles"/> per collider, in collider order, registered in
    /// <see cref="CollidersRuntimeTriangles"/>. Mesh colliders take their triangles from
    /// <see cref="StaticColliders3DMeshTriangles"/>, terrain colliders from the
    /// <see cref="TerrainCollider"/> asset in their StaticData.Asset. Every triangle gets the
    /// collider index as StaticDataIndex, its index in the block as TriIndexInStaticData and its
    /// metadata computed.
    /// </summary>
    protected virtual void InitializeStaticTriangles(IResourceManager resourceManager, NativeAllocator allocator) {
      AllRuntimeTriangles?.Free(allocator);
      AllRuntimeTriangles = null;
      CollidersRuntimeTriangles.Clear();

      // gather the source triangles of every mesh and terrain collider
      var sources = new List<(Int32 ColliderIndex, MeshTriangleVerticesCcw Source)>();
      var total   = 0;

      for (Int32 i = 0; i < StaticColliders3D.Length; ++i) {
        MeshTriangleVerticesCcw source = null;

        switch (StaticColliders3D[i].ShapeType) {
          case Shape3DType.Mesh:
            source = FindMeshTriangles(i);
            break;

          case Shape3DType.Terrain:
            var assetGuid = StaticColliders3D[i].StaticData.Asset.Id;
            if (assetGuid.IsValid && resourceManager?.GetAsset(assetGuid) is TerrainCollider terrain) {
              source = terrain.MeshTriangles;
              if (source?.Triangles == null || source.Triangles.Length == 0) {
                source = terrain.CreateMeshTriangles();
              }
            } else {
              Log.Error($"Map {Path}: static collider {i} is a terrain but its asset ({assetGuid}) is not a TerrainCollider.");
            }
            break;

          default:
            continue;
        }

        if (source?.Triangles == null) {
          continue;
        }

        sources.Add((i, source));
        total += source.Triangles.Length;
      }

      if (sources.Count == 0) {
        return;
      }

      var triangles = new UnmanagedTriangleArray(allocator, total) { UsedCount = total };
      var head      = triangles.GetTriangles(out _);
      var first     = 0;

      foreach (var entry in sources) {
        var colliderIndex = entry.ColliderIndex;
        var source        = entry.Source;
        var count         = source.Triangles.Length;

        for (Int32 t = 0; t < count; ++t) {
          var tri = new TriangleCCW {
            StaticDataIndex      = colliderIndex,
            TriIndexInStaticData = t,
            A                    = source.Vertices[source.Triangles[t].VertexA],
            B                    = source.Vertices[source.Triangles[t].VertexB],
            C                    = source.Vertices[source.Triangles[t].VertexC],
          };
          tri.ComputeMetadata();
          head[first + t] = tri;
        }

        CollidersRuntimeTriangles.Add(colliderIndex, new MeshUnmanagedTrianglesRef(triangles, first, count, count));
        first += count;
      }

      AllRuntimeTriangles = triangles;
    }

    private MeshTriangleVerticesCcw FindMeshTriangles(Int32 colliderIndex) {
      if (StaticColliders3DMeshTriangles == null) {
        return null;
      }

      for (Int32 m = 0; m < StaticColliders3DMeshTriangles.Length; ++m) {
        var mesh = StaticColliders3DMeshTriangles[m];
        if (mesh != null && mesh.MeshColliderIndex == colliderIndex) {
          return mesh;
        }
      }

      return null;
    }
  }
}
