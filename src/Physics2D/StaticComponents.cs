namespace Quantum.Physics2D {
  /// <summary>
  /// Component storage for one map static collider. Static colliders are not entities, so the scene
  /// keeps their transform, vertical transform and collider in an array of these, and the static
  /// entries point into it the same way dynamic entries point at frame components.
  /// </summary>
  internal struct StaticComponents {
    public Transform2D         Transform;
    public Transform2DVertical TransformVertical;
    public PhysicsCollider2D   Collider;
  }
}
