namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// Raw memory helpers. Sizes are always in bytes, e.g. <c>Clear(ptr, sizeof(T) * count)</c>.
  /// </summary>
  public static unsafe class Utils {
    /// <summary>
    /// Sets size bytes starting at dst to zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Clear(void* dst, int size) {
      Unsafe.InitBlockUnaligned(dst, 0, (uint)size);
    }

    /// <summary>
    /// Copies size bytes from src to dst; the ranges may overlap.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Copy(void* dst, void* src, int size) {
      Buffer.MemoryCopy(src, dst, size, size);
    }

    /// <summary>
    /// The smallest power of two that is at least value: 17 gives 32, 32 stays 32, 1 gives 1.
    /// Zero and negative values give 0, and values above 2^30 overflow.
    /// </summary>
    public static int GetNextPowerOfTwo(int value) {
      value--;
      value |= value >> 1;
      value |= value >> 2;
      value |= value >> 4;
      value |= value >> 8;
      value |= value >> 16;
      return value + 1;
    }
  }
}
