namespace Quantum {
  /// <summary>
  /// Integer helpers.
  /// </summary>
  public static class Maths {
    /// <summary>
    /// Maps signed to unsigned so that small magnitudes stay small: 0, -1, 1, -2, 2 become
    /// 0, 1, 2, 3, 4.
    /// </summary>
    public static uint ZigZagEncode(int value) {
      return (uint)((value << 1) ^ (value >> 31));
    }

    /// <summary>
    /// The inverse of <see cref="ZigZagEncode"/>.
    /// </summary>
    public static int ZigZagDecode(uint value) {
      return (int)(value >> 1) ^ -(int)(value & 1);
    }
  }
}
