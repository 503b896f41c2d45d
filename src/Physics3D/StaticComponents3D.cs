namespace Quantum.Physics3D {
  /// <summary>
  /// Component storage for one map static collider. Static colliders are not entities, so the scene
  /// keeps their transform and collider in an array of these, and the static entries point into it
  /// the same way dynamic entries point at frame components. The physics material data of the
  /// collider is resolved once when the map is loaded and kept here for the entry's Material
  /// pointer.
  /// </summary>
  internal struct StaticComponents3D {
    public Transform3D         Transform;
    public PhysicsCollider3D   Collider;
    public PhysicsMaterialData Material;
  }
}
