using System;

namespace Quantum {
  using Photon.Deterministic;

  /// <summary>
  /// Asset storing the necessary collider information to use custom polygon colliders (convex polygons) in the built-in Quantum 2D physics engine.
  /// 
  /// <para>A polygon collider has to be a convex and simple polygon (no holes). The config asset setting that refer to such
  /// a collider asset offer an editor interface to draw a polygon collider comfortably.</para>
  /// </summary>
  [Migration.IgnoreInAssetObjectCheck]
  [System.Serializable]
  public class PolygonCollider : AssetObject {
    /// <summary>
    /// The list of polygon colider vertices. The colliders center is defined as the average.
    /// </summary>
    public FPVector2[] Vertices;

    /// <summary>
    /// These values are computed in Loaded and are not serialized, so they stay default until
    /// Loaded runs.
    /// </summary>
    [NonSerialized] internal FP Radius;
    [NonSerialized] internal FPVector2 Centroid;
    [NonSerialized] internal PolygonColliderRuntimeData RuntimeData;
    /// <summary>
    /// The normals of the sides of the polygon.
    /// </summary>
    public FPVector2[] Normals;
    
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PolygonCollider Settings => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PolygonCollider AssetObjectT => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PolygonCollider GetUnityAsset() { return this; }

    /// <summary>
    /// Creates a new instance of the <see cref="PolygonCollider"/> asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PolygonCollider Create() {
      return AssetObject.Create<PolygonCollider>();
    }
  
    /// <summary>
    /// Creates a new instance of the <see cref="PolygonCollider"/> asset and runs the initializer before <see cref="PolygonCollider.Loaded"/> is invoked on the asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PolygonCollider Create(Action<PolygonCollider> initializer) {
      return AssetObject.Create(initializer);
    }

    /// <inheritdoc cref="AssetObject.Loaded"/>
    public override void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // The winding is normalized in place before anything is derived, since the normals and the
      // runtime data depend on counter-clockwise order. This means Vertices is mutated.
      FPVector2.MakeCounterClockWise(Vertices);
      Radius = FPVector2.CalculatePolygonRadius(Vertices);
      // Normals is a public serialized field, but it is overwritten on every load.
      Normals = FPVector2.CalculatePolygonNormals(Vertices);
      Centroid = FPVector2.CalculatePolygonCentroid(Vertices);

      // Native runtime data is built only when a resource manager is supplied; the IsValid check
      // stops a repeated Loaded from allocating twice.
      if (assets != null) {
        if (RuntimeData.IsValid == false) {
          RuntimeData = PolygonColliderRuntimeData.Create(Vertices, Normals, allocator);
        }
      }
    }

    /// <inheritdoc cref="AssetObject.Disposed"/>
    public override void Disposed(IResourceManager assets, Native.Allocator allocator) {
      // This mirrors Loaded: runtime data is freed only when a manager is present, and the
      // returned value replaces the field so it no longer reads as valid.
      if (assets != null) {
        if (RuntimeData.IsValid) {
          RuntimeData = RuntimeData.Free(allocator);
        }
      }
    }
  }
}
