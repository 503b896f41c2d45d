using System;
using Photon.Deterministic;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Terrain collider is a simply heightmap plane collider deterministic asset.
  /// </summary>
  [Migration.IgnoreInAssetObjectCheck]
  [System.Serializable]
  public class TerrainCollider : AssetObject {
    /// <summary>
    /// This is rebuilt by Bake on every Loaded and is not serialized.
    /// </summary>
    [NonSerialized] public MeshTriangleVerticesCcw MeshTriangles = new MeshTriangleVerticesCcw();

    /// <summary>
    /// Terrain height data. Recommended length is the terrain data resolution squared.
    /// <para> Note that this array is sorted by heights[COLUMNS][ROWS]-style. </para>
    /// </summary>
    [HideInInspector]
    public FP[] HeightMap;
    /// <summary>
    /// Terrain hole data. Holes are active if a 64-bit mask bit at 'x*resolution+y' is set.
    /// </summary>
    [HideInInspector]
    public ulong[] HoleMask;

    /// <summary>
    /// Each ulong in HoleMask stores 64 tile flags, so for example tile index 130 is block 2, bit
    /// 2.
    /// </summary>
    const int HoleMaskBitsPerBlock = 64;

    /// <summary>
    /// Terrain world position.
    /// </summary>
    public FPVector3 Position;
    /// <summary>
    /// Terrain vertex scale.
    /// </summary>
    public FPVector3 Scale;
    /// <summary>
    /// Terrain vertex resolution.
    /// </summary>
    public Int32 Resolution;
    /// <summary>
    /// Terrains physics material.
    /// </summary>
    public AssetRef<PhysicsMaterial> PhysicsMaterial;
    
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public TerrainCollider Settings => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public TerrainCollider AssetObjectT => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public TerrainCollider GetUnityAsset() { return this; }

    /// <summary>
    /// Creates a new instance of the <see cref="TerrainCollider"/> asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static TerrainCollider Create() {
      return AssetObject.Create<TerrainCollider>();
    }
  
    /// <summary>
    /// Creates a new instance of the <see cref="TerrainCollider"/> asset and runs the initializer before <see cref="TerrainCollider.Loaded"/> is invoked on the asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static TerrainCollider Create(Action<TerrainCollider> initializer) {
      return AssetObject.Create(initializer);
    }

    [Obsolete("Terrains colliders no longer store TriangleCCW[], but arrays of vertices and triangles' vertex-indices, which are computed and cached during Bake.")]
    public MeshTriangleVerticesCcw Triangles => MeshTriangles;

    /// <summary>
    /// Check if a terrain quad is a hole.
    /// </summary>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    /// <returns>True if hole is active.</returns>
    public Boolean IsHole(Int32 x, Int32 y) {
      // The tile index uses the same x*Resolution+z layout as the vertex grid. A null mask or an
      // out-of-range index counts as "no hole" instead of throwing.
      var tileIndex = x * Resolution + y;
      if (HoleMask == null || tileIndex < 0 || tileIndex >= HoleMask.Length * HoleMaskBitsPerBlock) {
        return false;
      }
      return (HoleMask[tileIndex / HoleMaskBitsPerBlock] & (1ul << (tileIndex % HoleMaskBitsPerBlock))) != 0;
    }
    /// <summary>
    /// Set active hole on terrain quad.
    /// </summary>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    public void SetHole(Int32 x, Int32 y) {
      // Unlike IsHole, this throws on an out-of-range index, and a null HoleMask fails with a
      // NullReferenceException.
      int tileIndex = x * Resolution + y;
      if (tileIndex < 0 || tileIndex >= (HoleMask.Length * HoleMaskBitsPerBlock)) {
        throw new ArgumentOutOfRangeException(String.Format("Index '{0}' and '{1}' are outside of the terrain hole data. " +
          "Resolution: {2}. Hole data length: {3}", x, y, Resolution, HoleMask.Length));
      }
      HoleMask[tileIndex / HoleMaskBitsPerBlock] |= 1ul << (tileIndex % HoleMaskBitsPerBlock);
    }
    /// <summary>
    /// Remove hole from terrain quad.
    /// </summary>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    public void ClearHole(Int32 x, Int32 y) {
      int tileIndex = x * Resolution + y;
      if (tileIndex < 0 || tileIndex >= (HoleMask.Length * HoleMaskBitsPerBlock)) {
        throw new ArgumentOutOfRangeException(String.Format("Index '{0}' and '{1}' are outside of the terrain hole data. " +
          "Resolution: {2}. Hole data length: {3}", x, y, Resolution, HoleMask.Length));
      }
      // This clears only the one bit; the other tiles in the same 64-bit block are kept.
      HoleMask[tileIndex / HoleMaskBitsPerBlock] &= ~(1ul << (tileIndex % HoleMaskBitsPerBlock));
    }

    /// <inheritdoc cref="AssetObject.Loaded"/>
    public override void Loaded(IResourceManager resourceManager, Native.Allocator allocator) {
      // Loaded bakes with -1, so no mesh collider index is assigned until Bake is called with a
      // real id.
      Bake(-1);
    }

    /// <summary>
    /// Builds the cached triangle mesh of the terrain and assigns the given mesh collider index.
    /// </summary>
    /// <param name="staticId"></param>
    public  void Bake(Int32 staticId) {
      // The mesh is fully rebuilt, so hole changes made after loading appear only after Bake runs
      // again.
      MeshTriangles = CreateMeshTriangles();
      MeshTriangles.MeshColliderIndex = staticId;
    }

    public MeshTriangleVerticesCcw CreateMeshTriangles() {
      var result = new MeshTriangleVerticesCcw();

      // The heightmap must hold exactly Resolution² samples, one per vertex, which the assertion
      // below checks.
      var verticesCount = Resolution * Resolution;

      result.Vertices = new FPVector3[verticesCount];
      Assert.Check(HeightMap.Length == result.Vertices.Length, HeightMap.Length, result.Vertices.Length);

      for (Int32 x = 0; x < Resolution; x++) {
        var fpPosX = x * Scale.X;
        var rowIndex = Resolution * x;

        for (Int32 z = 0; z < Resolution; z++) {
          var fpPosZ = z * Scale.Z;
          var vertexIndex = rowIndex + z;

          // Vertices are laid out column-major, with index x*Resolution+z matching the heightmap
          // order. Scale applies to X and Z only; heights are used unscaled, and then Position is
          // added.
          result.Vertices[vertexIndex] = new FPVector3(fpPosX, HeightMap[vertexIndex], fpPosZ) + Position;
        }
      }

      // A grid of N×N vertices has (N-1)×(N-1) quads. For example, Resolution 5 gives 16 quads and
      // 32 triangles.
      var max = Resolution - 1;

      var triangleCount = max * max * 2; // 2 triangles per terrain quad
      result.Triangles = new TriangleVerticesCcw[triangleCount];

      Int32 fillIndex = 0;
      for (Int32 x = 0; x < max; x++) {
        for (Int32 z = 0; z < max; z++) {
          // Holes are checked per quad using the quad's lower corner, and a hole removes both of
          // its triangles.
          if (IsHole(x, z)) {
            continue;
          }

          var vi0 = x * Resolution + z;
          var vi1 = x * Resolution + z + 1;
          var vi2 = (x + 1) * Resolution + z;
          var vi3 = (x + 1) * Resolution + z + 1;

          // The two triangles split each quad along the vi0–vi3 diagonal, in the order the
          // counter-clockwise triangle type expects.
          result.Triangles[fillIndex++] = new TriangleVerticesCcw(vi0, vi2, vi3);
          result.Triangles[fillIndex++] = new TriangleVerticesCcw(vi3, vi1, vi0);
        }
      }

      if (fillIndex < result.Triangles.Length) {
        // Holes leave unused slots, so the triangle array is trimmed to the filled part
        Array.Resize(ref result.Triangles, fillIndex);
      }

      Assert.Check(fillIndex == result.Triangles.Length, fillIndex, result.Triangles.Length);

      return result;
    }
  }
}
