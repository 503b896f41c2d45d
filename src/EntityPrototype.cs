using System;

namespace Quantum {
  /// <summary>
  /// The asset type to define an entity by means of its components.
  /// </summary>
  [Serializable]
  [Migration.IgnoreInAssetObjectCheck]
  public class EntityPrototype : AssetObject {
    /// <summary>
    /// Hidden in the inspector unless a member named Parent equals 0; if no Parent member exists no
    /// error is raised.
    /// </summary>
    [DrawInline]
    [DrawIf("Parent", 0L, CompareOperator.Equal, DrawIfMode.Hide, ErrorOnConditionMemberNotFound = false)]
    /// <summary>
    /// Defines an component inside an <see cref="EntityPrototype"/>
    /// </summary>
    public ComponentPrototypeSet Container;

    [Obsolete("No longer needed, access asset properties directly.")] public EntityPrototype Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")] public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")] public EntityPrototype AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")] public EntityPrototype GetUnityAsset() => this;
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityPrototype Create() {
      return AssetObject.Create<EntityPrototype>();
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static EntityPrototype Create(Action<EntityPrototype> initializer) {
      return AssetObject.Create(initializer);
    }
    /// <summary>
    /// A true result from Initialize (the components had to be sorted) only produces a trace log;
    /// loading carries on.
    /// </summary>
    public override void Loaded(IResourceManager resourceManager, Photon.Deterministic.Native.Allocator allocator) {
      if (Container.Initialize()) {
        Log.Trace($"EntityPrototype {this} had unsorted components");
      }
    }
  }
}
