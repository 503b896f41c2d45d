namespace Quantum {
  using System;
  using System.IO;
  using System.IO.Compression;

  /// <summary>
  /// Byte array helpers: GZip compression and little-endian packing of values and blocks.
  /// </summary>
  public static class ByteUtils {
    /// <summary>
    /// A GZip stream that compresses into stream. The target stays open when the GZip stream is
    /// disposed, and only then holds the complete compressed data.
    /// </summary>
    public static GZipStream CreateGZipCompressStream(MemoryStream stream) {
      return new GZipStream(stream, CompressionMode.Compress, true);
    }

    /// <summary>
    /// A GZip stream that reads decompressed data from the compressed bytes in stream, starting at
    /// its current position. The source stays open when the GZip stream is disposed.
    /// </summary>
    public static GZipStream CreateGZipDecompressStream(MemoryStream stream) {
      return new GZipStream(stream, CompressionMode.Decompress, true);
    }

    public static byte[] GZipCompressBytes(byte[] data) {
      using (var output = new MemoryStream()) {
        using (var zip = CreateGZipCompressStream(output)) {
          zip.Write(data, 0, data.Length);
        }
        return output.ToArray();
      }
    }

    public static byte[] GZipDecompressBytes(byte[] data) {
      using (var input = new MemoryStream(data))
      using (var zip = CreateGZipDecompressStream(input))
      using (var output = new MemoryStream()) {
        zip.CopyTo(output);
        return output.ToArray();
      }
    }

    /// <summary>
    /// Writes the 4 bytes of value at offset, in the byte order BitConverter reads back, and
    /// returns the number of bytes written.
    /// </summary>
    public static int WriteBytes(int value, byte[] buffer, int offset) {
      BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, sizeof(int)), value);
      return sizeof(int);
    }

    /// <summary>
    /// Writes the 8 bytes of value at offset, in the byte order BitConverter reads back, and
    /// returns the number of bytes written.
    /// </summary>
    public static int WriteBytes(long value, byte[] buffer, int offset) {
      BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, sizeof(long)), value);
      return sizeof(long);
    }

    /// <summary>
    /// Packs the blocks into one array: the block count, then for each block its length and its
    /// bytes, all counts as 4-byte ints. <see cref="ReadByteBlocks"/> restores the blocks.
    /// </summary>
    public static byte[] PackByteBlocks(byte[][] blocks) {
      var size = sizeof(int);
      for (var i = 0; i < blocks.Length; ++i) {
        size += sizeof(int) + blocks[i].Length;
      }

      var result = new byte[size];
      var offset = WriteBytes(blocks.Length, result, 0);
      for (var i = 0; i < blocks.Length; ++i) {
        offset += WriteBytes(blocks[i].Length, result, offset);
        Array.Copy(blocks[i], 0, result, offset, blocks[i].Length);
        offset += blocks[i].Length;
      }

      return result;
    }

    /// <summary>
    /// Splits an array made by <see cref="PackByteBlocks"/> back into its blocks.
    /// </summary>
    public static byte[][] ReadByteBlocks(byte[] packed) {
      var offset = 0;
      var count  = BitConverter.ToInt32(packed, offset);
      offset += sizeof(int);

      if (count < 0) {
        throw new FormatException($"Invalid block count: {count}");
      }

      var blocks = new byte[count][];
      for (var i = 0; i < count; ++i) {
        var length = BitConverter.ToInt32(packed, offset);
        offset += sizeof(int);
        if (length < 0 || length > packed.Length - offset) {
          throw new FormatException($"Invalid length {length} of block {i}");
        }

        blocks[i] = new byte[length];
        Array.Copy(packed, offset, blocks[i], 0, length);
        offset += length;
      }

      return blocks;
    }
  }
}
