namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;

  // This is not intended as a general purpose enum-to-int converter. 
  // For performance, it simply ignores the type of the enum and
  // converts it straight to an int.
  // Only use it for performance-critical scenarios.
  public static class EnumEqualityComparer {
    /// <summary>
    /// Empty marker parameter type that selects the enum-keyed overloads (ResolveDictionary,
    /// TryResolveDictionary) over the IEquatable-keyed ones; its value is never read.
    /// </summary>
    public struct Tag {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe bool Equals<T>(T x, T y) where T : unmanaged, Enum {
      switch (sizeof(T)) {
        case 1:
          // The raw bytes are compared at the enum's own size, so the enum's declared type does
          // not matter, only its width.
          return *(byte*)&x == *(byte*)&y;
        case 2:
          return *(ushort*)&x == *(ushort*)&y;
        case 4:
          return *(uint*)&x == *(uint*)&y;
        default:
          // Every size other than 1, 2 or 4 is read as 8 bytes.
          return *(ulong*)&x == *(ulong*)&y;   // Requires little-endian byte order
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe int GetHashCode<T>(T obj) where T : unmanaged, Enum {
      switch (sizeof(T)) {
        case 1:
          return *(byte*)&obj;
        case 2:
          return *(ushort*)&obj;
        case 4:
          return *(int*)&obj;
        default:
          ulong ul = *(ulong*)&obj;  // Requires little-endian byte order
          // Folds the high and low 32 bits together, e.g. 0x0000000100000002 hashes to 3.
          return (int)ul ^ (int)(ul >> 32);
      }
    }
  }
}
