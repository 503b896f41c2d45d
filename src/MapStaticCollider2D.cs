/*
 * Holds the serialized shape of a static 2D collider in a map. The polygon's vertex data sits in a
 * separate class, whose runtime form is built on load and freed on dispose.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum.Inspector;
  using Quantum.Physics2D;
  
  [Serializable]
  public struct MapStaticCollider2D {
    
    public FP     Rotation;
    public FPVector2   Position;
    public FP     Height;
    public FP     VerticalOffset;
    public AssetRef<PhysicsMaterial> PhysicsMaterial;
    public Int32  Layer;
    public Shape2DType ShapeType;
    public FP           CircleRadius;
    public FPVector2    BoxExtents;
    public FPVector2    CapsuleSize;
    public FP           EdgeExtent;
    public MapStaticCollider2DPolygonData PolygonCollider;
    public StaticColliderData StaticData;

    /// <summary>
    /// For CapsuleSize (2, 6), the radius is 1 and the extent is 6/2 − 1 = 2, the half length of
    /// the straight part.
    /// </summary>
    public FP CapsuleRadius => CapsuleSize.X / 2;
    public FP CapsuleExtent =>  (CapsuleSize.Y / 2) - CapsuleRadius;
  }
  
  [Serializable]
  public class MapStaticCollider2DPolygonData {
    [NonSerialized]
    internal FP Radius;
    [NonSerialized]
    internal PolygonColliderRuntimeData RuntimeData;
    
    public FPVector2[] Vertices = Array.Empty<FPVector2>();
    public FPVector2[] Normals = Array.Empty<FPVector2>();

    /// <summary>
    /// Builds runtime data only when none is valid, so repeated calls do not allocate again. Radius
    /// is computed alongside it.
    /// </summary>
    public void Loaded(Photon.Deterministic.Native.Allocator allocator) {
      if (!RuntimeData.IsValid) {
        RuntimeData = PolygonColliderRuntimeData.Create(Vertices, Normals, allocator);
        Radius = FPVector2.CalculatePolygonRadius(Vertices);
      }
    }

    public void Disposed(Photon.Deterministic.Native.Allocator allocator) {
      if (RuntimeData.IsValid) {
        // Keeps the value returned by Free so that the field no longer reports valid.
        RuntimeData = RuntimeData.Free(allocator);
      }
    }
  }
}
