namespace Quantum {
  using System.Runtime.CompilerServices;

  public class HashCodeUtils {
    //! Provides a good hash code combination https://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode#263416
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int CombineHashCodes(int a, int b) {
      // (a << 5) + a is a * 33 without overflow checking, followed by an XOR with b.
      return ((a << 5) + a) ^ b;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int CombineHashCodes(int a, int b, int c) {
      var ab = ((a << 5) + a) ^ b;
      return ((ab << 5) + ab) ^ c;
    }

    public static int Int64HashCode(long value) {
      // Folds the upper 32 bits into the lower 32 bits so that both halves affect the hash.
      return (int)value ^ (int)(value >> 32);
    }

    public static int UInt64HashCode(ulong value) {
      return (int)value ^ (int)(value >> 32);
    }

    /// <summary>
    /// Combines the hash codes of count elements starting at ptr, in order; zero elements give 0.
    /// </summary>
    public static unsafe int GetArrayHashCode<T>(T* ptr, int count) where T : unmanaged {
      unchecked {
        var hash = 0;
        for (var i = 0; i < count; ++i) {
          hash = hash * 31 + ptr[i].GetHashCode();
        }
        return hash;
      }
    }
  }
}
