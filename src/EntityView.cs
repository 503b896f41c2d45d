using System;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Defines an asset type that links a unity view with an Entity Prototype so tie Logic to unity rendering.
  /// </summary>
  [Serializable]
  [Migration.IgnoreInAssetObjectCheck]
  public class EntityView : AssetObject {
    /// <summary>
    /// The Unity prefab used as the view.
    /// </summary>
    public GameObject Prefab;

    /// <summary>
    /// These members return the asset itself and only keep old call sites compiling.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")] public EntityView Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")] public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")] public EntityView AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")] public EntityView GetUnityAsset() => this;
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityView Create() {
      return AssetObject.Create<EntityView>();
    }
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityView Create(Action<EntityView> initializer) {
      return AssetObject.Create(initializer);
    }

  }
}
