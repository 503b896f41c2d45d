using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum {
  /// <summary>
  /// A <see cref="AssetRef"/> that references an specific typed <see cref="AssetObject"/>
  /// </summary>
  /// <typeparam name="T">An <see cref="AssetObject"/> that will better describe the asset before its use.</typeparam>
  [Serializable]
  public struct AssetRef<T> : IEquatable<AssetRef<T>> where T : AssetObject {
    /// <summary>
    /// The size of the type in bytes.
    /// </summary>
    public const Int32 SIZE = 8;

    /// <summary>
    /// The asset ID. <see cref="Quantum.Assets"/>
    /// </summary>
    public AssetGuid Id;

    /// <summary>
    /// The typed ref keeps the same 8-byte guid as AssetRef, so converting between the two never
    /// changes the id.
    /// </summary>
    public AssetRef(AssetGuid guid) => Id = guid;

    /// <summary>
    /// No type check is made: the untyped ref's guid is taken even if its asset is not a T.
    /// </summary>
    public AssetRef(AssetRef assetRef) => Id = assetRef.Id;

    /// <summary>
    /// Gets if the reference has a valid <see cref="AssetGuid"/>.
    /// </summary>
    public Boolean IsValid { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Id.IsValid; }

#pragma warning disable CS0108
    /// <summary>
    /// Converts an <see cref="AssetObject"/> into an <see cref="AssetRef{T}"/>.
    /// </summary>
    public static implicit operator AssetRef<T>(T value) => new AssetRef<T> { Id = AssetObjectUtils.IsNotNull(value) ? value.Guid : default };
    /// <summary>
    /// Converts an <see cref="AssetGuid"/> into an <see cref="AssetRef{T}"/>.
    /// </summary>
    public static implicit operator AssetRef<T>(AssetGuid value) => new AssetRef<T> { Id = value };


    /// <summary>
    /// Same format as AssetRef, so typed and untyped refs print the same way.
    /// </summary>
    public override String ToString() => ToString(Id);
    /// <inheritdoc cref="AssetRef.ToString(AssetGuid)"/>
    public static String ToString(AssetGuid Id) {
      return $"Id: {Id}";
    }

    public override Int32 GetHashCode() => Id.GetHashCode();
    /// <summary>
    /// Only the guid is compared, the type argument plays no part.
    /// </summary>
    public Boolean Equals(AssetRef<T> other) => Id == other.Id;
    /// <inheritdoc cref="Object.Equals(Object)"/>
    public override Boolean Equals(Object obj) => obj is AssetRef<T> other && Equals(other);
    /// <inheritdoc cref="Equals(AssetRef{T})"/>
    public static Boolean operator ==(AssetRef<T> a, AssetRef<T> b) => a.Equals(b);
    public static Boolean operator !=(AssetRef<T> a, AssetRef<T> b) => !a.Equals(b);
  }
}
