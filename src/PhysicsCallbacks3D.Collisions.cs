namespace Quantum {
  using Core;

  public unsafe partial struct PhysicsCallbacks3D {
    /// <summary>
    /// Records an ongoing collision or trigger overlap with another entity. The entry starts
    /// active, because the pair was seen in the current frame.
    /// </summary>
    internal void AddCollision(FrameBase f, EntityRef other) {
      var entries = EnsureListCapacity(f);
      var info = default(PhysicsCommon.CollisionCallbackInfo);
      info.IsActive = true;
      info.Entity = other;
      entries[_listCount++] = info;
    }

    /// <summary>
    /// Records an ongoing collision or trigger overlap with the static collider of index
    /// <paramref name="staticColliderIndex"/> in the map <paramref name="mapGuid"/>. The entry
    /// starts active.
    /// </summary>
    internal void AddCollision(FrameBase f, AssetGuid mapGuid, int staticColliderIndex, bool isTrigger) {
      var entries = EnsureListCapacity(f);
      var info = default(PhysicsCommon.CollisionCallbackInfo);
      info.IsActive = true;
      info.IsStatic = true;
      if (isTrigger) {
        info.IsStaticTrigger = true;
      }
      info.StaticColliderIndex = staticColliderIndex;
      info.MapGuid = mapGuid;
      entries[_listCount++] = info;
    }
  }
}
