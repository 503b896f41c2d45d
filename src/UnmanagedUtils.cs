namespace Quantum {
  using System;
  using System.Text;

  /// <summary>
  /// Debugging helpers for unmanaged memory.
  /// </summary>
  public static unsafe class UnmanagedUtils {
    /// <summary>
    /// Copies count elements starting at ptr into a new managed array, e.g. to show a native
    /// buffer in a debugger. A null pointer or a count of zero or less gives an empty array.
    /// </summary>
    public static T[] ToManagedArray<T>(T* ptr, int count) where T : unmanaged {
      if (ptr == null || count <= 0) {
        return Array.Empty<T>();
      }

      var result = new T[count];
      for (var i = 0; i < count; ++i) {
        result[i] = ptr[i];
      }
      return result;
    }

    /// <summary>
    /// Prints bitCount bits starting at bytes as '0'/'1' characters, bitsPerLine on each line.
    /// Bit i is bit (i % 8) of byte (i / 8), so each line reads from the lowest bit upwards; each
    /// line starts with the index of its first bit.
    /// </summary>
    public static void PrintBytesBits(byte* bytes, int bitCount, int bitsPerLine, FramePrinter printer) {
      if (bitsPerLine <= 0) {
        bitsPerLine = bitCount;
      }

      var sb = new StringBuilder(bitsPerLine + 16);
      for (var lineStart = 0; lineStart < bitCount; lineStart += bitsPerLine) {
        sb.Clear();
        sb.Append('[').Append(lineStart).Append("]: ");
        var lineEnd = Math.Min(bitCount, lineStart + bitsPerLine);
        for (var i = lineStart; i < lineEnd; ++i) {
          sb.Append(((bytes[i >> 3] >> (i & 7)) & 1) != 0 ? '1' : '0');
        }
        printer.AddLine(sb.ToString());
      }
    }
  }
}
