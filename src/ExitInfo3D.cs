namespace Quantum
{
  using System;
  using Physics3D;

  /// <summary>
  /// Information about a 3D trigger exit
  /// </summary>
  public unsafe struct ExitInfo3D
  {
    /// <summary>
    /// Kept only so StaticData can look up the static collider table on demand.
    /// </summary>
    private Map     _map;
    /// <summary>
    /// Negative means the other side is a dynamic entity; IsStatic and StaticData both test the
    /// sign.
    /// </summary>
    private int     _staticIndex;

    /// <summary>
    /// The entity that has exited the trigger
    /// </summary>
    public EntityRef Entity { get; }

    /// <summary>
    /// The other dynamic entity that the trigger has interacted with
    /// <para /> This is empty if the other object is static.
    /// </summary>
    public EntityRef Other { get; }

    /// <summary>
    /// Trigger has interacted with static collider
    /// </summary>
    public Boolean IsStatic => _staticIndex >= 0;

    /// <summary>
    /// Get static collider data
    /// <para /> This is the default value if the other object is not a static collider.
    /// </summary>
    public StaticColliderData StaticData => _staticIndex < 0 ? default(StaticColliderData) : _map.StaticColliders3D[_staticIndex].StaticData;

    /// <summary>
    /// Static exit: Other stays None and the index must be non-negative for IsStatic to report
    /// true.
    /// </summary>
    internal ExitInfo3D(Map map, EntityRef entity, Int32 staticIndex)
    {
      _map = map;
      Entity = entity;
      Other = EntityRef.None;
      _staticIndex = staticIndex;
    }

    /// <summary>
    /// Dynamic exit: the index is forced to -1 so StaticData returns the default value.
    /// </summary>
    internal ExitInfo3D(Map map, EntityRef entity, EntityRef other)
    {
      _map = map;
      Entity = entity;
      Other = other;
      _staticIndex = -1;
    }
  }
}
