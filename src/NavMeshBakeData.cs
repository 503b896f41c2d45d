namespace Quantum {
  using System;
  using Photon.Deterministic;

  /// <summary>
  /// The input of a navmesh bake: the raw triangle soup, its regions and its off-mesh links. A
  /// NavMesh with <see cref="NavMeshSerializeType.BakeDataOnly"/> stores only this and bakes the
  /// runtime data (triangles with neighbours, borders, grids) from it when loaded. The grid size and
  /// node size are taken from the NavMesh asset that receives the bake.
  /// </summary>
  [Serializable]
  public class NavMeshBakeData {
    /// <summary>
    /// The name of the navmesh, copied to NavMesh.Name.
    /// </summary>
    public String Name;
    /// <summary>
    /// The agent radius the mesh was shrunk by.
    /// </summary>
    public FP AgentRadius;
    /// <summary>
    /// How the baker searches the closest triangle of grid cells that no triangle covers.
    /// </summary>
    public NavMeshBakeDataFindClosestTriangle ClosestTriangleCalculation;
    /// <summary>
    /// Number of grid rings searched by <see cref="NavMeshBakeDataFindClosestTriangle.SpiralOut"/>.
    /// </summary>
    public Int32 ClosestTriangleCalculationDepth = 3;
    /// <summary>
    /// Moves link end points that lie off the mesh onto the closest triangle.
    /// </summary>
    public Boolean LinkErrorCorrection;
    public FPVector3[] Vertices;
    public NavMeshBakeDataTriangle[] Triangles;
    public NavMeshBakeDataLink[] Links;

    /// <summary>
    /// Reads or writes every field in declaration order; reader and writer must agree on it.
    /// </summary>
    public void Serialize(ByteStream stream, Boolean write) {
      Name = stream.SerializeString(write, Name);
      AgentRadius = stream.SerializeRaw(write, AgentRadius);
      ClosestTriangleCalculation = (NavMeshBakeDataFindClosestTriangle)stream.Serialize(write, (Int32)ClosestTriangleCalculation, true);
      ClosestTriangleCalculationDepth = stream.Serialize(write, ClosestTriangleCalculationDepth, true);
      LinkErrorCorrection = SerializeBool(stream, write, LinkErrorCorrection);

      Vertices = stream.SerializeArrayLength(write, Vertices);
      if (Vertices != null) {
        for (var i = 0; i < Vertices.Length; ++i) {
          Vertices[i] = SerializeVector(stream, write, Vertices[i]);
        }
      }

      Triangles = stream.SerializeArrayLength(write, Triangles);
      if (Triangles != null) {
        for (var i = 0; i < Triangles.Length; ++i) {
          Triangles[i].Serialize(stream, write);
        }
      }

      Links = stream.SerializeArrayLength(write, Links);
      if (Links != null) {
        for (var i = 0; i < Links.Length; ++i) {
          Links[i].Serialize(stream, write);
        }
      }
    }

    /// <summary>
    /// The three raw values at full 64-bit precision.
    /// </summary>
    internal static FPVector3 SerializeVector(ByteStream stream, Boolean write, FPVector3 value) {
      value.X = stream.SerializeRaw(write, value.X);
      value.Y = stream.SerializeRaw(write, value.Y);
      value.Z = stream.SerializeRaw(write, value.Z);
      return value;
    }

    internal static Boolean SerializeBool(ByteStream stream, Boolean write, Boolean value) {
      if (write) {
        stream.WriteBool(value);
        return value;
      }

      return stream.ReadBool();
    }
  }

  /// <summary>
  /// One input triangle of a bake.
  /// </summary>
  [Serializable]
  public struct NavMeshBakeDataTriangle {
    /// <summary>
    /// The three indices into <see cref="NavMeshBakeData.Vertices"/>.
    /// </summary>
    public Int32[] VertexIds;
    /// <summary>
    /// The region: index k is bit k + 1 of the NavMeshRegionMask, -1 the main area (bit 0,
    /// <see cref="NavMeshRegionMask.MainArea"/>).
    /// </summary>
    public Int32 RegionIndex;
    /// <summary>
    /// Path cost multiplier of the triangle; zero or less bakes as 1.
    /// </summary>
    public FP Cost;

    public void Serialize(ByteStream stream, Boolean write) {
      VertexIds = stream.SerializeIntArray(write, VertexIds, true);
      RegionIndex = stream.Serialize(write, RegionIndex, true);
      Cost = stream.SerializeRaw(write, Cost);
    }
  }

  /// <summary>
  /// One off-mesh link of a bake.
  /// </summary>
  [Serializable]
  public struct NavMeshBakeDataLink {
    public FPVector3 Start;
    public FPVector3 End;
    /// <summary>
    /// A bidirectional link is baked as two links, one in each direction.
    /// </summary>
    public Boolean Bidirectional;
    public FP CostOverride;
    /// <summary>
    /// The region like <see cref="NavMeshBakeDataTriangle.RegionIndex"/>, or -1 for no region.
    /// </summary>
    public Int32 RegionIndex;
    public String Name;

    public void Serialize(ByteStream stream, Boolean write) {
      Start = NavMeshBakeData.SerializeVector(stream, write, Start);
      End = NavMeshBakeData.SerializeVector(stream, write, End);
      Bidirectional = NavMeshBakeData.SerializeBool(stream, write, Bidirectional);
      CostOverride = stream.SerializeRaw(write, CostOverride);
      RegionIndex = stream.Serialize(write, RegionIndex, true);
      Name = stream.SerializeString(write, Name);
    }
  }
}
