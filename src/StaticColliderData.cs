using System;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// Describes a static collider of a map.
  /// </summary>
  [Serializable]
  public struct StaticColliderData {
    public String Name;
    public String Tag;
    /// <summary>
    /// Layer can be used for various filtering tasks.
    /// </summary>
    public Int32 Layer;
    public AssetRef Asset;
    public Boolean IsTrigger;

    /// <summary>
    /// Index of the collider among the map's static colliders.
    /// </summary>
    public Int32 ColliderIndex;
    public PhysicsCommon.StaticColliderMutableMode MutableMode;
  }
}
