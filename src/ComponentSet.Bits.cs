namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;

  public unsafe partial struct ComponentSet {

    /// <summary>
    /// True if no component is in the set.
    /// </summary>
    public readonly bool IsEmpty {
      get {
        for (int i = 0; i < BLOCK_COUNT; ++i) {
          if (Set[i] != 0) {
            return false;
          }
        }
        return true;
      }
    }

    /// <summary>
    /// The number of 64-bit blocks up to and including the highest non-empty one, 0 for an empty
    /// set. A set of rank 4 or less only holds ids below 256 and fits a <see cref="ComponentSet256"/>.
    /// </summary>
    public readonly int Rank {
      get {
        for (int i = BLOCK_COUNT - 1; i >= 0; --i) {
          if (Set[i] != 0) {
            return i + 1;
          }
        }
        return 0;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int index) {
      CheckIndex(index);
      Set[index >> 6] |= 1UL << (index & 63);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove(int index) {
      CheckIndex(index);
      Set[index >> 6] &= ~(1UL << (index & 63));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(int index) {
      CheckIndex(index);
      return (Set[index >> 6] & (1UL << (index & 63))) != 0;
    }

    /// <summary>
    /// True if every component of <paramref name="other"/> is also in this set.
    /// </summary>
    public readonly bool IsSupersetOf(in ComponentSet other) {
      for (int i = 0; i < BLOCK_COUNT; ++i) {
        if ((Set[i] & other.Set[i]) != other.Set[i]) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Widens a 256-component set; the upper four blocks are empty.
    /// </summary>
    public static explicit operator ComponentSet(ComponentSet256 set) {
      ComponentSet result = default;
      for (int i = 0; i < ComponentSet256.BLOCK_COUNT; ++i) {
        result.Set[i] = set.Set[i];
      }
      return result;
    }

    private static void CheckIndex(int index) {
      if ((uint)index >= MAX_COMPONENTS) {
        throw new ArgumentOutOfRangeException(nameof(index), index, $"Component index must be below {MAX_COMPONENTS}.");
      }
    }
  }

  public unsafe partial struct ComponentSet256 {
    public const int MAX_COMPONENTS = BLOCK_COUNT * sizeof(ulong) * 8;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int index) {
      CheckIndex(index);
      Set[index >> 6] |= 1UL << (index & 63);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove(int index) {
      CheckIndex(index);
      Set[index >> 6] &= ~(1UL << (index & 63));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(int index) {
      CheckIndex(index);
      return (Set[index >> 6] & (1UL << (index & 63))) != 0;
    }

    private static void CheckIndex(int index) {
      if ((uint)index >= MAX_COMPONENTS) {
        throw new ArgumentOutOfRangeException(nameof(index), index, $"Component index must be below {MAX_COMPONENTS}.");
      }
    }
  }
}
