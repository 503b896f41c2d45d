/*
 * Defines the serializable building blocks of a navigation mesh: triangles, vertices, borders,
 * portals, links, spatial grid nodes and a 128-bit region mask. Every element exposes a
 * `Serialize(stream, write)` method that both writes and reads, passing each field through the
 * stream and assigning it back. Triangle and border normals and triangle centers are stored only
 * for `FullWithMetaData` meshes. Otherwise they are recomputed on read from `navMesh.Vertices`,
 * which must already be loaded at that point. Vertex normals are built on demand by averaging the
 * normals of active borders.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum.Physics3D;

  [Serializable]
  public struct NavMeshPortal {
    public int LeftVertex;
    public int RightVertex;
    public int Neighbor;

    public void Serialize(ByteStream stream, Boolean write) {
      LeftVertex = stream.Serialize(write, LeftVertex, true);
      RightVertex = stream.Serialize(write, RightVertex, true);
      Neighbor = stream.Serialize(write, Neighbor, true);
    }
  }

  [Serializable]
  public struct NavMeshTriangle {
    public Int32 Vertex0;
    public Int32 Vertex1;
    public Int32 Vertex2;
    public NavMeshPortal[] Neighbors;
    public Int32[] Links;
    public Int32[] Borders;
    public Int32 Area;
    public NavMeshRegionMask Regions;
    public FP Cost;

    // optional
    public FPVector3 Normal;
    public FPVector3 Center;

    /// <summary>
    /// If normalizing throws `ArgumentException`, only a warning is logged and `Normal` keeps its
    /// previous value.
    /// </summary>
    public void ComputeNormal(NavMesh navMesh) {
      try {
        FPVector3 v0 = navMesh.Vertices[Vertex0].Point;
        FPVector3 v1 = navMesh.Vertices[Vertex1].Point;
        FPVector3 v2 = navMesh.Vertices[Vertex2].Point;
        FPVector3 v01 = FPVector3.Normalize(v1 - v0);
        FPVector3 v02 = FPVector3.Normalize(v2 - v0);
        FPVector3 cross = (FPVector3.Cross(v01, v02));
        Normal = FPVector3.Normalize(cross);
      } catch (ArgumentException) {
        Log.Warn($"Failed to find triangle normal for triangle: v0 {Vertex0} v1 {Vertex1} v2 {Vertex2}");
      }
    }

    public void ComputeCenter(NavMesh navMesh) {
      // Plain average of the three corner points, e.g. (0,0,0), (3,0,0) and (0,0,3) give (1,0,1).
      Center = (navMesh.Vertices[Vertex0].Point + navMesh.Vertices[Vertex1].Point + navMesh.Vertices[Vertex2].Point) / FP._3;
    }

    public void Serialize(ByteStream stream, Boolean write, NavMesh navMesh) {
      Vertex0 = stream.Serialize(write, Vertex0, true);
      Vertex1 = stream.Serialize(write, Vertex1, true);
      Vertex2 = stream.Serialize(write, Vertex2, true);
      // Only the array length goes through here; each portal is then serialized in place by the
      // loop below.
      Neighbors = stream.SerializeArrayLength(write, Neighbors, true);
      if (Neighbors != null) {
        for (var i = 0; i < Neighbors.Length; ++i)
          Neighbors[i].Serialize(stream, write);
      }
      Links = stream.SerializeIntArray(write, Links, true);
      Borders = stream.SerializeIntArray(write, Borders, true);
      Regions.Serialize(stream, write);

      // Packing non optimal FP as shorts can cause precision problems when deriving floats for raycasting,
      // so we gotta use it at least 32 bit precision - optimized packing can get us this precision in
      // a mostly economical way.

      var cost = (Int32)Cost.RawValue;
      cost = stream.Serialize(write, cost, true);
      Cost.RawValue = cost;

      // The stream layout depends on the mesh's serialize type, so reader and writer must agree on
      // it.
      if (navMesh.SerializeType == NavMeshSerializeType.FullWithMetaData) {
        // both normal vector and center can be recomputed from triangle indices, but we could snapshot
        // them as well.
        var normal = (FPVector3RawInt)Normal;
        normal = FPVector3RawInt.Serialize(stream, write, normal);
        Normal = (FPVector3)normal;
        var center = (FPVector3RawInt)Center;
        center = FPVector3RawInt.Serialize(stream, write, center);
        Center = (FPVector3)center;
      } else if (write == false) {
        // write == false -> we are deserializing partial navmesh data, we need to re-create the normal and center data afterwards
        ComputeNormal(navMesh);
        // Both recompute calls index `navMesh.Vertices`, so vertices have to be deserialized
        // before triangles.
        ComputeCenter(navMesh);
      }
    }
  }

  [Serializable]
  public struct NavMeshVertex {
    public FPVector3 Point;
    public Int32[]   Borders;

    public void Serialize(ByteStream stream, Boolean write) {
      // both Point and borders array must be snapshotted, as they are not computed immediately.
      var point = (FPVector3RawInt)Point;
      point = FPVector3RawInt.Serialize(stream, write, point);
      Point = (FPVector3)point;
      Borders = stream.SerializeIntArray(write, Borders, true);
    }

    /// <summary>
    /// Sums the normals of this vertex's borders that are active for `regionMask`, divides by their
    /// count and renormalizes. For example, borders with normals (1,0,0) and (0,0,1) average to
    /// (0.5,0,0.5), which is then scaled to about (0.707,0,0.707). With no active border the result
    /// stays zero.
    /// </summary>
    public static FPVector3 CalculateNormal(Int32 vertexIndex, NavMesh navmesh, NavMeshRegionMask regionMask) {
      FPVector3 result = FPVector3.Zero;

      int normalCount = 0;
      for (int i = 0; i < navmesh.Vertices[vertexIndex].Borders.Length; ++i) {
        int borderIndex = navmesh.Vertices[vertexIndex].Borders[i];

        if (navmesh.IsBorderActive(borderIndex, regionMask)) {
          FPVector3 normal = navmesh.Borders[borderIndex].Normal;
          // Works on raw fixed-point values to avoid per-operation conversions; 65536 stands for
          // one here.
          result.X.RawValue += normal.X.RawValue;
          result.Y.RawValue += normal.Y.RawValue;
          result.Z.RawValue += normal.Z.RawValue;
          normalCount++;
        }
      }

      if (normalCount > 0) {
        result.X.RawValue /= normalCount;
        result.Y.RawValue /= normalCount;
        result.Z.RawValue /= normalCount;

        // Adding 32768 before shifting by 16 rounds each product to the nearest raw unit.
        long sqrMagnitude = (result.X.RawValue * result.X.RawValue + 32768L) >> 16;
        sqrMagnitude += (result.Y.RawValue * result.Y.RawValue + 32768L) >> 16;
        sqrMagnitude += (result.Z.RawValue * result.Z.RawValue + 32768L) >> 16;

        // Normalize
        if (sqrMagnitude > 0) {
          // Vectors whose squared length is already within `FP.EN3` of one are left as they are.
          if (System.Math.Abs(sqrMagnitude - 65536L) > FP.EN3.RawValue) {
            // 2^32 divided by the raw length gives the raw reciprocal, which then scales each
            // component.
            long inverseMagnitude = 4294967296L / FPMath.SqrtRaw(sqrMagnitude);
            result.X.RawValue = (result.X.RawValue * inverseMagnitude + 32768L) >> 16;
            result.Y.RawValue = (result.Y.RawValue * inverseMagnitude + 32768L) >> 16;
            result.Z.RawValue = (result.Z.RawValue * inverseMagnitude + 32768L) >> 16;
          }
        }
      }
      return result;
    }
  }

  [Serializable]
  public struct NavMeshBorder {
    public Int32 V0;
    public Int32 V1;
    public NavMeshRegionMask Regions;
    public NavMeshRegionMask RegionsOffmesh;

    // optional
    public FPVector3 Normal;

    public void ComputeNormal(NavMesh navMesh) {
      // The edge runs from `V1` to `V0`; crossing it with up gives a horizontal perpendicular,
      // e.g. an edge of (1,0,0) yields (0,0,1). Swapping the vertices flips the normal.
      FPVector3 edge = navMesh.Vertices[V0].Point - navMesh.Vertices[V1].Point;
      edge = edge.Normalized;
      FPVector3 normal = FPVector3.Cross(edge, FPVector3.Up);
      Normal = normal.Normalized;
    }

    public void Serialize(ByteStream stream, Boolean write, NavMesh navMesh) {
      V0 = stream.Serialize(write, V0, true);
      V1 = stream.Serialize(write, V1, true);
      // `RegionsOffmesh` is written before `Regions`, and reads must follow the same order.
      RegionsOffmesh.Serialize(stream, write);
      Regions.Serialize(stream, write);

      if (navMesh.SerializeType == NavMeshSerializeType.FullWithMetaData) {
        var normal = (FPVector3RawInt)Normal;
        normal = FPVector3RawInt.Serialize(stream, write, normal);
        Normal = (FPVector3)normal;
      } else if (write == false) {
        // Recomputes from the vertex points, so vertices must already be deserialized.
        ComputeNormal(navMesh);
      }
    }
  }

  [Serializable]
  public struct NavMeshBorderNode {
    public Int32[] Borders;

    public void Serialize(ByteStream stream, Boolean write) {
      Borders = stream.SerializeIntArray(write, Borders, true);
    }
  }

  [Serializable]
  public struct NavMeshTriangleNode {
    public Int32[] Triangles;

    public void Serialize(ByteStream stream, Boolean write) {
      Triangles = stream.SerializeIntArray(write, Triangles, true);
    }
  }

  [Serializable]
  public struct NavMeshLink {
    public FPVector3 Start;
    public FPVector3 End;
    public Int32     Triangle;
    public FP        CostOverride;
    public NavMeshRegionMask Region;
    public String Name;

    public void Serialize(ByteStream stream, Boolean write) {
      var start = (FPVector3RawInt)Start;
      var end = (FPVector3RawInt)End;

      start = FPVector3RawInt.Serialize(stream, write, start);
      end = FPVector3RawInt.Serialize(stream, write, end);

      Start = (FPVector3)start;
      End = (FPVector3)end;

      Triangle = stream.Serialize(write, Triangle, true);
      // Written as the raw fixed-point value, with no 32-bit packing.
      CostOverride = stream.SerializeRaw(write, CostOverride);
      Region.Serialize(stream, write);
      Name = stream.SerializeString(write, Name);
    }
  }

  [Serializable]
  public struct NavMeshTriangleCenterGridNode {
    public Int32[] Triangles;

    public void Serialize(ByteStream stream, Boolean write) {
      Triangles = stream.SerializeIntArray(write, Triangles, true);
    }
  }

  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe partial struct NavMeshRegionMask : IEquatable<NavMeshRegionMask> {
    /// <summary>
    /// Two 64-bit blocks: 16 bytes, holding up to 128 region bits.
    /// </summary>
    public const int SIZE = NavMeshRegionMask.BLOCK_COUNT * sizeof(UInt64);
    public const int MAX_REGIONS = NavMeshRegionMask.BLOCK_COUNT * NavMeshRegionMask.BITS_PER_BLOCK;

    const int BLOCK_COUNT = 2;
    const int BITS_PER_BLOCK = sizeof(UInt64) * 8;

    [System.Runtime.InteropServices.FieldOffset(0)]
    internal fixed UInt64 _regions[BLOCK_COUNT];

    public static NavMeshRegionMask Default {
      // All 128 bits set, so every region matches.
      get { return new NavMeshRegionMask(UInt64.MaxValue, UInt64.MaxValue); }
    }

    public static NavMeshRegionMask MainArea {
      // Only the lowest bit of the first block is set.
      get { return new NavMeshRegionMask(1, 0); }
    }

    public static NavMeshRegionMask Empty {
      get { return new NavMeshRegionMask(0, 0); }
    }

    public static NavMeshRegionMask Create(Int32 region) {
      var result = new NavMeshRegionMask();
      result.Add(region);

      return result;
    }

    [Obsolete("The underlying data type changed to multiple ulongs and is not accessible like this anymore")]
    public UInt64 Mask {
      // Exposes only the first 64 region bits; the second block is not reachable through it.
      get { return this._regions[0]; }
    }

    public override bool Equals(object obj) {
      return base.Equals(obj);
    }

    public void Serialize(ByteStream stream, Boolean write) {
      fixed (UInt64* b = _regions) {
        // The two `UInt64` blocks are streamed as four `Int32` halves in memory order.
        Int32* ptr = (Int32*)b;
        for (var i = 0; i < BLOCK_COUNT * 2; ++i) {
          ptr[i] = stream.Serialize(write, ptr[i], true);
        }
      }
    }
  }
}
