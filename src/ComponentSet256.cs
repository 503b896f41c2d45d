namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// A set of up to 256 component types, stored as a fixed array of ulong bit masks.
  /// </summary>
  [Serializable, StructLayout(LayoutKind.Explicit)]
  unsafe partial struct ComponentSet256 {

    /// <summary>
    /// The amount of ulong's used as a fixed array.
    /// </summary>
    public const           int BLOCK_COUNT = 4;

    /// <summary>
    /// The size of a ComponentSet256 in bytes.
    /// </summary>
    public const           int SIZE = 32;
    /// <summary>
    /// 32 byte buffer holding the component bits.
    /// </summary>
    [FieldOffset(0)]
    public fixed ulong      Set[4];

    #region Add / Remove / Contains

    /// <inheritdoc cref="ComponentSet64.IsSupersetOf" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal readonly bool IsSupersetOf(in ComponentSet64 other) {
      // Only the first of four blocks is compared, so this covers component ids 0 to 63 and
      // ignores ids 64 to 255.
      return (Set[0] & other.Set[0]) == other.Set[0];
    }

    /// <inheritdoc cref="ComponentSet64.Remove" />
    internal void Remove(in ComponentSet64 other) {
      // Clears matching bits in block 0 only.
      Set[0] &= ~other.Set[0];
    }

    /// <inheritdoc cref="ComponentSet64.UnionWith" />
    internal void UnionWith(in ComponentSet64 other) {
      // Sets bits in block 0 only, since a ComponentSet64 has nothing above bit 63.
      Set[0] |= other.Set[0];
    }

    /// <inheritdoc cref="ComponentSet64.Add{T}()" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add<T>() where T : unmanaged, IComponent {
      Add(ComponentTypeId<T>.Id);
    }

    /// <inheritdoc cref="ComponentSet64.Remove{T}()" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove<T>() where T : unmanaged, IComponent {
      Remove(ComponentTypeId<T>.Id);
    }

    /// <inheritdoc cref="ComponentSet64.IsSet{T}()" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSet<T>() where T : unmanaged, IComponent {
      return IsSet(ComponentTypeId<T>.Id);
    }
    #endregion
  }
}
