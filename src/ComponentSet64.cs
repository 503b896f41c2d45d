namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// A set of the component types with ids 0 to 63, the range that holds the built-in components.
  /// It is a single ulong mask and can be compared against the first block of an entity's
  /// component mask (see ComponentSet.IsSupersetOf and FrameBase.IsSupersetOf).
  /// </summary>
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public unsafe struct ComponentSet64 {
    public const int MAX_COMPONENTS = 64;

    [FieldOffset(0)]
    public fixed ulong Set[1];

    public readonly bool IsEmpty {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Set[0] == 0;
    }

    /// <summary>
    /// Adds the component with the given id, which must be below 64.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int componentIndex) {
      if ((uint)componentIndex >= MAX_COMPONENTS) {
        throw new ArgumentOutOfRangeException(nameof(componentIndex), componentIndex, $"A {nameof(ComponentSet64)} only holds component ids below {MAX_COMPONENTS}.");
      }
      Set[0] |= 1UL << componentIndex;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add<T>() where T : unmanaged, IComponent {
      Add(ComponentTypeId<T>.Id);
    }
  }
}
