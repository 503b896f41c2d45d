namespace Quantum {
  using System;
  using Photon.Deterministic;

  /// <summary>
  /// A static 3D collider of a <see cref="Map"/>. Its index in <see cref="Map.StaticColliders3D"/>
  /// is <see cref="StaticColliderData.ColliderIndex"/>.
  /// Mesh colliders take their triangles from <see cref="Map.StaticColliders3DMeshTriangles"/>
  /// (the entry whose MeshColliderIndex is this collider's index); terrain colliders refer to their
  /// <see cref="TerrainCollider"/> asset through <see cref="StaticColliderData.Asset"/>.
  /// </summary>
  [Serializable]
  public struct MapStaticCollider3D {
    public FPVector3    Position;
    public FPQuaternion Rotation;
    public AssetRef<PhysicsMaterial> PhysicsMaterial;
    /// <summary>
    /// Mesh colliders only: spheres and capsules slide over the inner edges of the mesh instead of
    /// bumping into them.
    /// </summary>
    public Boolean      SmoothSphereMeshCollisions;

    public Shape3DType  ShapeType;
    public FP           SphereRadius;
    public FPVector3    BoxExtents;
    public FP           CapsuleRadius;
    /// <summary>
    /// Height of the capsule, including the half spheres at the top and bottom.
    /// </summary>
    public FP           CapsuleHeight;

    public StaticColliderData StaticData;

    /// <summary>
    /// Half height of the capsule without the top and bottom radii. Example: a height of 3 and a
    /// radius of 0.5 give 1.
    /// </summary>
    public FP CapsuleExtent => CapsuleHeight / 2 - CapsuleRadius;
  }
}
