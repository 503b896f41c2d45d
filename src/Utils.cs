namespace Quantum {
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
      Photon.Deterministic.Native.Utils.Clear(dst, size);
    }

    /// <summary>
    /// Copies size bytes from src to dst; the ranges may overlap.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Copy(void* dst, void* src, int size) {
      Photon.Deterministic.Native.Utils.Move(dst, src, size);
    }

    /// <summary>
    /// The smallest power of two that is at least value: 17 gives 32, 32 stays 32, 1 gives 1.
    /// </summary>
    public static int GetNextPowerOfTwo(int value) {
      return PhysicsCommon.Utils.GetNextPowerOfTwo(value);
    }
  }
}
