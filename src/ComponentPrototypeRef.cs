/*
 * Compact, fixed-layout reference to one component prototype, identified by an asset, an inner
 * asset id and a component type. Equality and hashing cover all three fields. The factory methods
 * combine an entity prototype reference with a type, and EntityPrototypeRef reverses this by
 * dropping the type.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// A compact structure to reference a component prototypes.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct ComponentPrototypeRef : IEquatable<ComponentPrototypeRef> {
    /// <summary>
    /// Matches the explicit layout: Asset fills offsets 0 to 7, InnerAssetId 8 to 11 and
    /// ComponentType 12 to 15, so 8 + 4 + 4 = 16 bytes.
    /// </summary>
    public const int SIZE = 8 + 4 + 4;

    [FieldOffset( 0)]
    public AssetRef Asset;
    [FieldOffset( 8)]
    public int InnerAssetId;
    [FieldOffset(12)]
    public ComponentTypeRef ComponentType;

    [Obsolete]
    [LastSupportedVersion("3.0")]
    public AssetGuid AssetId {
      get => Asset.Id;
      set => Asset.Id = value;
    }
    [Obsolete]
    [LastSupportedVersion("3.0")]
    public static ComponentPrototypeRef Invalid => default(ComponentPrototypeRef);

    /// <summary>
    /// InnerAssetId is not checked, so a reference counts as valid once its asset id and component
    /// type are valid.
    /// </summary>
    public bool IsValid => Asset.Id.IsValid && ComponentType.IsValid;

    public EntityPrototypeRef EntityPrototypeRef {
      get { return new EntityPrototypeRef { Asset = Asset, InnerAssetId = InnerAssetId}; }
    }

    public int ComponentTypeIndex => ComponentTypeId.GetComponentIndex(ComponentType);

    public static bool operator ==(ComponentPrototypeRef a, ComponentPrototypeRef b) {
      return a.Equals(b);
    }

    public static bool operator !=(ComponentPrototypeRef a, ComponentPrototypeRef b) {
      return !a.Equals(b);
    }

    public bool Equals(ComponentPrototypeRef other) {
      return Asset == other.Asset && InnerAssetId == other.InnerAssetId && ComponentType == other.ComponentType;
    }

    public override bool Equals(object obj) {
      return obj is ComponentPrototypeRef && base.Equals((ComponentPrototypeRef) obj);
    }

    public override int GetHashCode() {
      // Hashes the same three fields that Equals compares, so equal references get equal hash
      // codes.
      return HashCodeUtils.CombineHashCodes(HashCodeUtils.CombineHashCodes(Asset.GetHashCode(), InnerAssetId), ComponentType.GetHashCode());
    }

    public override string ToString() {
      return $"[ComponentPrototypeRef {nameof(Asset)}: {Asset}, {nameof(InnerAssetId)}: {InnerAssetId}, {nameof(ComponentType)}: {ComponentType}]";
    }

    /// <summary>
    /// Maps the type index to a ComponentTypeRef and copies the asset and inner id unchanged from
    /// the entity prototype reference.
    /// </summary>
    public static ComponentPrototypeRef FromEntityPrototypeRefAndTypeIndex(EntityPrototypeRef prototypeRef, int typeIndex) {
      return new ComponentPrototypeRef { Asset = prototypeRef.Asset, ComponentType = ComponentTypeId.GetComponentTypeRef(typeIndex), InnerAssetId = prototypeRef.InnerAssetId };
    }

    public static ComponentPrototypeRef FromEntityPrototypeRefAndType(EntityPrototypeRef prototypeRef, ComponentTypeRef type) {
      return new ComponentPrototypeRef { Asset = prototypeRef.Asset, ComponentType = type, InnerAssetId = prototypeRef.InnerAssetId };
    }

    public static ComponentPrototypeRef FromEntityPrototypeRefAndType(EntityPrototypeRef prototypeRef, System.Type type) {
      return FromEntityPrototypeRefAndType(prototypeRef, ComponentTypeRef.FromType(type));
    }
  }
}
