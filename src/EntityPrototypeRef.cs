namespace Quantum {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Names the prototype an entity was materialized from: either an <see cref="EntityPrototype"/>
  /// asset (InnerAssetId is negative) or the entity at index InnerAssetId of a map's
  /// MapEntities. FrameBase.FindPrototype resolves it back to the component set.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct EntityPrototypeRef : IEquatable<EntityPrototypeRef> {
    // 8 bytes for Asset and 4 for InnerAssetId, the same leading layout as ComponentPrototypeRef.
    [FieldOffset(0)]
    public AssetRef Asset;
    [FieldOffset(8)]
    public int InnerAssetId;

    /// <summary>
    /// A reference to a stand-alone prototype asset.
    /// </summary>
    public static EntityPrototypeRef FromPrototypeAsset(EntityPrototype prototype) {
      return new EntityPrototypeRef { Asset = prototype, InnerAssetId = -1 };
    }

    /// <summary>
    /// A reference to map entity number <paramref name="index"/> of <paramref name="master"/>.
    /// </summary>
    public static EntityPrototypeRef FromMasterAsset(Map master, int index) {
      if (index < 0) {
        throw new ArgumentOutOfRangeException(nameof(index), index, "Map entity index must not be negative.");
      }
      return new EntityPrototypeRef { Asset = master, InnerAssetId = index };
    }

    public bool Equals(EntityPrototypeRef other) => Asset == other.Asset && InnerAssetId == other.InnerAssetId;
    public override bool Equals(object obj) => obj is EntityPrototypeRef other && Equals(other);
    public override int GetHashCode() => HashCodeUtils.CombineHashCodes(Asset.GetHashCode(), InnerAssetId);

    public override string ToString() {
      return $"[EntityPrototypeRef {nameof(Asset)}: {Asset}, {nameof(InnerAssetId)}: {InnerAssetId}]";
    }
  }
}
