namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// A set of up to 512 component types, stored as a fixed array of ulong bit masks.
  /// </summary>
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct ComponentSet {

    /// <summary>
    /// The maximum number of components this ComponentSet type supports.
    /// </summary>
    public const           int MAX_COMPONENTS = BLOCK_COUNT * sizeof(ulong) * 8;

    /// <summary>
    /// The amount of ulong's used as a fixed array.
    /// </summary>
    public const           int BLOCK_COUNT    = 8;

    /// <summary>
    /// The size of a ComponentSet in bytes.
    /// </summary>
    public const           int SIZE           = 64;

    /// <summary>
    /// 64 byte buffer holding the component bits.
    /// </summary>
    [FieldOffset(0)]
    public fixed ulong      Set[8];

    #region Factory & Aggregate

    
    /// <summary>
    /// Creates a new ComponentSet containing the given component type.
    /// </summary>
    public static ComponentSet Create<T0>()
      where T0 : unmanaged, IComponent {
      // Starts from an all-zero set, so only the listed types are present.
      ComponentSet set = default;
      set.Add<T0>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet containing the 2 given component types.
    /// </summary>
    public static ComponentSet Create<T0,T1>()
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent {
      ComponentSet set = default;
      set.Add<T0>();
      set.Add<T1>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet containing the 3 given component types.
    /// </summary>
    public static ComponentSet Create<T0,T1,T2>()
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent {
      ComponentSet set = default;
      set.Add<T0>();
      set.Add<T1>();
      set.Add<T2>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet containing the 4 given component types.
    /// </summary>
    public static ComponentSet Create<T0,T1,T2,T3>()
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent {
      ComponentSet set = default;
      set.Add<T0>();
      set.Add<T1>();
      set.Add<T2>();
      set.Add<T3>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet containing the 5 given component types.
    /// </summary>
    public static ComponentSet Create<T0,T1,T2,T3,T4>()
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent {
      ComponentSet set = default;
      set.Add<T0>();
      set.Add<T1>();
      set.Add<T2>();
      set.Add<T3>();
      set.Add<T4>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet containing the 6 given component types.
    /// </summary>
    public static ComponentSet Create<T0,T1,T2,T3,T4,T5>()
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent
      where T5 : unmanaged, IComponent {
      ComponentSet set = default;
      set.Add<T0>();
      set.Add<T1>();
      set.Add<T2>();
      set.Add<T3>();
      set.Add<T4>();
      set.Add<T5>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet containing the 7 given component types.
    /// </summary>
    public static ComponentSet Create<T0,T1,T2,T3,T4,T5,T6>()
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent
      where T5 : unmanaged, IComponent
      where T6 : unmanaged, IComponent {
      ComponentSet set = default;
      set.Add<T0>();
      set.Add<T1>();
      set.Add<T2>();
      set.Add<T3>();
      set.Add<T4>();
      set.Add<T5>();
      set.Add<T6>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet containing the 8 given component types.
    /// </summary>
    public static ComponentSet Create<T0,T1,T2,T3,T4,T5,T6,T7>()
      where T0 : unmanaged, IComponent
      where T1 : unmanaged, IComponent
      where T2 : unmanaged, IComponent
      where T3 : unmanaged, IComponent
      where T4 : unmanaged, IComponent
      where T5 : unmanaged, IComponent
      where T6 : unmanaged, IComponent
      where T7 : unmanaged, IComponent {
      ComponentSet set = default;
      set.Add<T0>();
      set.Add<T1>();
      set.Add<T2>();
      set.Add<T3>();
      set.Add<T4>();
      set.Add<T5>();
      set.Add<T6>();
      set.Add<T7>();
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet from the provided <see cref="ComponentTypeRef"/>.
    /// </summary>
    /// <param name="componentTypeRef">The <see cref="ComponentTypeRef"/> to create the set from.</param>
    public static ComponentSet Create(ComponentTypeRef componentTypeRef) {
      ComponentSet set = default;
      // Converts the type reference to an index; a duplicate Add just sets the same bit again.
      set.Add(ComponentTypeId.GetComponentIndex(componentTypeRef));
      return set;
    }

    /// <summary>
    /// Creates a new ComponentSet from the provided array of <see cref="ComponentTypeRef"/>.
    /// </summary>
    /// <param name="componentTypeRefs">The array of <see cref="ComponentTypeRef"/> to create the set from.</param>
    public static ComponentSet Create(ReadOnlySpan<ComponentTypeRef> componentTypeRefs) {
      ComponentSet set = default;
      // An empty span gives an empty set, and repeated references collapse to one bit.
      for (int i = 0; i < componentTypeRefs.Length; i++) {
        set.Add(ComponentTypeId.GetComponentIndex(componentTypeRefs[i]));
      }

      return set;
    }
    #endregion
    #region Add / Remove / Contains

    /// <inheritdoc cref="ComponentSet64.IsSupersetOf" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal readonly bool IsSupersetOf(in ComponentSet64 other) {
      // Only the first ulong is compared, so a ComponentSet64 covers component ids 0 to 63 only.
      // Bits in Set[1] to Set[7] are ignored.
      return (Set[0] & other.Set[0]) == other.Set[0];
    }

    /// <inheritdoc cref="ComponentSet64.Remove" />
    internal void Remove(in ComponentSet64 other) {
      // Clears only the first 64 bits that are set in other; higher blocks are left unchanged.
      Set[0] &= ~other.Set[0];
    }

    /// <inheritdoc cref="ComponentSet64.UnionWith" />
    internal void UnionWith(in ComponentSet64 other) {
      // A union reaches only the first block, because a ComponentSet64 has no bits above 63.
      Set[0] |= other.Set[0];
    }

    /// <inheritdoc cref="ComponentSet64.Add{T}()" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add<T>() where T : unmanaged, IComponent {
      // The id is resolved per type through ComponentTypeId<T>.Id, so the same type always maps to
      // the same bit.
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
