using System;
using System.IO;

namespace Quantum.Core {
  /// <summary>
  /// A collection of extension methods to safely handle I/O operations on streams.
  /// </summary>
  public static class StreamUtils {
    /// <summary>
    /// Read 4 bytes as int by forwarding the call to a local <see cref="Stream"/>.
    /// </summary>
    /// <exception cref="Exception" />
    /// <param name="reader">The target reader.</param>
    /// <param name="offset">The offset to start reading at.</param>
    /// <returns>Next int value from the stream.</returns>
    public static int ReadInt(this BinaryReader reader, int offset = 0) {
      if (reader == null) {
        throw new ArgumentNullException("Reader is null");
      }
      byte[] bytes = new byte[sizeof(int)];
      // offset moves the stream position before reading; the buffer is always filled from index 0.
      if (offset != 0) {
        reader.BaseStream.Seek(offset, SeekOrigin.Current);
      }
      var read = reader.Read(bytes, 0, sizeof(int));

      // A short read throws instead of returning a partial value.
      if (read != sizeof(int)) {
        throw new Exception($"Failed to read {sizeof(int)} bytes (bytesRead {read})");
      }

      // Byte order follows the machine, through BitConverter.
      return BitConverter.ToInt32(bytes, 0);
    }

    /// <summary>
    /// Read 4 bytes as int.
    /// </summary>
    /// <exception cref="Exception" />
    /// <param name="stream">The target stream.</param>
    /// <param name="offset">The offset to start reading at.</param>
    /// <returns>Next int value from the stream.</returns>
    public static int ReadInt(this Stream stream, int offset = 0) {
      if (stream == null) {
        throw new ArgumentNullException("Stream is null");
      }

      if (!stream.CanRead) {
        throw new Exception("Stream is not readable");
      }

      // Checks that 4 bytes remain past Position plus offset.
      if (stream.Position + offset > stream.Length - 4) {
        throw new Exception("End of stream, cannot read 4 bytes.");
      }

      byte[] bytes = new byte[sizeof(int)];
      if (offset != 0) {
        stream.Seek(offset, SeekOrigin.Current);
      }
      var read = stream.Read(bytes, 0, sizeof(int));

      if (read != sizeof(int)) {
        throw new Exception($"Failed to read {sizeof(int)} bytes (bytesRead {read})");
      }

      return BitConverter.ToInt32(bytes, 0);
    }


    /// <summary>
    /// Attempt to move the stream position by <paramref name="offset"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException" />
    /// <exception cref="Exception" />
    /// <param name="stream">The target stream.</param>
    /// <param name="offset">The byte offset.</param>
    /// <param name="seekOrigin">The seek origin.</param>
    /// <returns></returns>
    public static long SeekOrThrow(this Stream stream, long offset, SeekOrigin seekOrigin) {
      if (stream == null) {
        throw new ArgumentNullException("Stream is null");
      }

      if (!stream.CanSeek) {
        throw new Exception("Stream is not seek-able");
      }

      // The target position is computed first, so the result of Seek can be checked against it.
      long expected = 0;
      switch (seekOrigin) {
        case SeekOrigin.Begin:
          expected = offset;
          break;
        case SeekOrigin.Current:
          expected = stream.Position + offset;
          break;
        case SeekOrigin.End:
          expected = stream.Length + offset;
          break;
        // For an unknown origin expected stays 0, so any Seek result other than 0 throws.
        default: break;
      }

      var pos = stream.Seek(offset, seekOrigin);

      if (pos != expected) {
        throw new Exception($"Seeking the stream failed with {pos} (expected {offset}, position {stream.Position})");
      }

      return pos;
    }
  }
}
