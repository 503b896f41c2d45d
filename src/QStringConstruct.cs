namespace Quantum {
  using System.Text;

  public static partial class QStringUtf8 {
    /// <summary>
    /// Builds qstr from the first charCount characters of str, UTF-8 encoded. The caller must make
    /// sure they fit in maxByteCount bytes (see <see cref="GetFittingCharacterCount(string, int)"/>)
    /// and that T holds the 2-byte count plus maxByteCount bytes. Bytes past the string are zero.
    /// </summary>
    public static unsafe void ConstructNoByteCountCheck<T>(string str, int charCount, int maxByteCount, out T qstr) where T : unmanaged, IQStringUtf8 {
      Assert.Check(sizeof(T) >= sizeof(ushort) + maxByteCount, "{0} can't hold {1} bytes", typeof(T), maxByteCount);
      qstr = default;
      fixed (T* ptr = &qstr) {
        var common    = (QStringCommonLayout*)ptr;
        var byteCount = 0;
        if (charCount > 0) {
          fixed (char* chars = str) {
            byteCount = Encoding.UTF8.GetBytes(chars, charCount, common->bytes, maxByteCount);
          }
        }
        common->byteCount = (ushort)byteCount;
      }
    }

    /// <summary>
    /// Counts the leading characters of str whose UTF-8 encoding fits in maxByteCount bytes,
    /// never splitting a surrogate pair, and writes their byte count to actualByteCount unless it
    /// is null.
    /// </summary>
    static unsafe int GetFittingCharacterCount(string str, int maxByteCount, int* actualByteCount) {
      var charCount = 0;
      var byteCount = 0;
      var length    = str?.Length ?? 0;

      while (charCount < length) {
        var c = str[charCount];
        int chars = 1;
        int bytes;
        if (c < 0x80) {
          bytes = 1;
        } else if (c < 0x800) {
          bytes = 2;
        } else if (char.IsHighSurrogate(c) && charCount + 1 < length && char.IsLowSurrogate(str[charCount + 1])) {
          chars = 2;
          bytes = 4;
        } else {
          // Other chars, including lone surrogates (encoded as U+FFFD), take 3 bytes.
          bytes = 3;
        }

        if (byteCount + bytes > maxByteCount) {
          break;
        }

        byteCount += bytes;
        charCount += chars;
      }

      if (actualByteCount != null) {
        *actualByteCount = byteCount;
      }
      return charCount;
    }
  }

  public static partial class QString {
    /// <summary>
    /// Builds qstr from the first charCount characters of str, stored as UTF-16. The caller must
    /// make sure 2 * charCount fits in maxByteCount bytes and that T holds the 2-byte count plus
    /// maxByteCount bytes. Bytes past the string are zero.
    /// </summary>
    public static unsafe void ConstructNoByteCountCheck<T>(string str, int charCount, int maxByteCount, out T qstr) where T : unmanaged, IQString {
      Assert.Check(sizeof(T) >= sizeof(ushort) + maxByteCount, "{0} can't hold {1} bytes", typeof(T), maxByteCount);
      var byteCount = charCount * sizeof(char);
      Assert.Check(byteCount <= maxByteCount, "{0} bytes exceed the maximum of {1}", byteCount, maxByteCount);

      qstr = default;
      fixed (T* ptr = &qstr) {
        var common = (QStringCommonLayout*)ptr;
        if (charCount > 0) {
          fixed (char* chars = str) {
            System.Buffer.MemoryCopy(chars, common->bytes, maxByteCount, byteCount);
          }
        }
        common->byteCount = (ushort)byteCount;
      }
    }
  }
}
