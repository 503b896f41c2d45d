namespace Quantum {
  using System;
  using System.Text;
  using Photon.Deterministic;
  using Quantum.Physics3D;

  /// <summary>
  /// Two-way serialization on a <see cref="ByteStream"/>: with write set, each method writes value
  /// and returns it unchanged; otherwise it ignores value and returns what it reads. Reader and
  /// writer must make the same calls in the same order.
  /// <para>Packed ints use the zig-zag 7-bit encoding (1 to 5 bytes), others take 4 bytes. A null
  /// array or string is stored as length -1 and read back as null.</para>
  /// </summary>
  public static class ByteStreamExtension {
    public static int Serialize(this ByteStream stream, bool write, int value, bool packed = false) {
      if (write) {
        if (packed) {
          stream.Write7BitEncodedInt(value);
        } else {
          stream.WriteInt(value);
        }
        return value;
      }

      return packed ? stream.Read7BitEncodedInt() : stream.ReadInt();
    }

    public static byte Serialize(this ByteStream stream, bool write, byte value) {
      if (write) {
        stream.WriteByte(value);
        return value;
      }

      return stream.ReadByte();
    }

    internal static void Serialize(this ByteStream stream, bool write, ref FPVector3RawInt value) {
      value = FPVector3RawInt.Serialize(stream, write, value);
    }

    /// <summary>
    /// Transfers only the length of array. On read, the result is a new array of that length
    /// (or null), whose elements the caller then serializes one by one.
    /// </summary>
    public static T[] SerializeArrayLength<T>(this ByteStream stream, bool write, T[] array, bool packed = false) {
      var length = stream.Serialize(write, array == null ? -1 : array.Length, packed);
      if (write) {
        return array;
      }

      return length < 0 ? null : new T[length];
    }

    public static int[] SerializeIntArray(this ByteStream stream, bool write, int[] array, bool packed) {
      array = stream.SerializeArrayLength(write, array, packed);
      if (array != null) {
        for (var i = 0; i < array.Length; ++i) {
          array[i] = stream.Serialize(write, array[i], packed);
        }
      }
      return array;
    }

    /// <summary>
    /// Transfers the full 8-byte raw value, so no precision is lost.
    /// </summary>
    public static FP SerializeRaw(this ByteStream stream, bool write, FP value) {
      if (write) {
        stream.WriteLong(value.RawValue);
        return value;
      }

      FP result = default;
      result.RawValue = stream.ReadLong();
      return result;
    }

    /// <summary>
    /// Stores the UTF-8 byte count followed by the bytes.
    /// </summary>
    public static string SerializeString(this ByteStream stream, bool write, string value) {
      if (write) {
        if (value == null) {
          stream.WriteInt(-1);
        } else {
          stream.WriteByteArray(Encoding.UTF8.GetBytes(value));
        }
        return value;
      }

      var byteCount = stream.ReadInt();
      if (byteCount < 0) {
        return null;
      }

      var result = Encoding.UTF8.GetString(stream.Data, stream.Position, byteCount);
      stream.Position += byteCount;
      return result;
    }
  }
}
