using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum {
  /// <summary>
  /// An untyped asset reference.
  /// </summary>
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct AssetRef : IEquatable<AssetRef> {
    /// <summary>
    /// Size of the struct in bytes.
    /// </summary>
    public const Int32 SIZE = 8;
    /// <summary>
    /// The asset ID. <see cref="Quantum.Assets"/>
    /// </summary>
    [FieldOffset(0)] public AssetGuid Id;
    /// <summary>
    /// The guid is copied as is; no validity check is made.
    /// </summary>
    public AssetRef(AssetGuid guid) => Id = guid;

    /// <summary>
    /// Gets if the reference has a valid <see cref="AssetGuid"/>.
    /// </summary>
    public Boolean IsValid { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Id.IsValid; }

#pragma warning disable CS0108
    /// <summary>
    /// Converts an <see cref="AssetObject"/> into an <see cref="AssetRef"/>.
    /// </summary>
    public static implicit operator AssetRef(AssetObject value) {
      // A null asset gives the default reference, whose Id is 0 and therefore not valid.
      if (AssetObjectUtils.IsNotNull(value)) {
        return new AssetRef { Id = value.Guid };
      }
      else {
        return default;
      }
    }

    /// <summary>
    /// Converts an <see cref="AssetGuid" /> into an <see cref="AssetRef"/>.
    /// </summary>
    public static implicit operator AssetRef(AssetGuid value) => new AssetRef { Id = value };
    /// <summary>
    /// Formats as "Id: " plus the guid text, for example "Id: [00000000000000FF]".
    /// </summary>
    public override String ToString() => ToString(Id);
    public static String ToString(AssetGuid Id) {
      return $"Id: {Id}";
    }
    /// <summary>
    /// Equality and hashing depend only on Id, so refs to the same guid are equal whatever asset
    /// they came from.
    /// </summary>
    public override Int32 GetHashCode() => Id.GetHashCode();
    public Boolean Equals(AssetRef other) => Id == other.Id;
    /// <inheritdoc cref="Object.Equals(Object)"/>
    public override Boolean Equals(Object obj) => obj is AssetRef other && Equals(other);
    /// <inheritdoc cref="Equals(AssetRef)"/>
    public static Boolean operator ==(AssetRef a, AssetRef b) => a.Equals(b);
    public static Boolean operator !=(AssetRef a, AssetRef b) => !a.Equals(b);
  }
}
