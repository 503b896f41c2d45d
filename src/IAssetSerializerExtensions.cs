/*
 * Adds stream and byte-array helpers on IAssetSerializer for runtime configs, runtime players,
 * game results and asset objects. Each helper serializes into a MemoryStream and then copies the
 * bytes out, or wraps the given bytes in a MemoryStream and deserializes them. Config and player
 * objects can also be written into a BitStream as a length-prefixed byte array, or cloned by a
 * serialize-then-deserialize round trip. When the optional gzip flag is used, the reading side
 * must be given the same flag as the writing side.
 */
using System.IO;
using System.IO.Compression;
using Photon.Deterministic;

namespace Quantum {
  public static class IAssetSerializerExtensions {

    /// <summary>
    /// A null config is written as a single false flag instead of an array, and DeserializeConfig
    /// returns default whenever the array it reads is null.
    /// </summary>
    public static void SerializeConfig<T>(this IAssetSerializer serializer, BitStream bitStream, T config) where T : IRuntimeConfig {
      if (config != null) {
        using (var memoryStream = new MemoryStream()) {
          serializer.SerializeConfig(memoryStream, config);
          // byte array with length
          bitStream.WriteByteArrayLengthPrefixed(memoryStream.ToArray());
        }
      } else {
        bitStream.WriteBool(false);
      }
    }

    public static T DeserializeConfig<T>(this IAssetSerializer serializer, BitStream bitStream) where T : IRuntimeConfig {
      // get byte array with length
      var data = bitStream.ReadByteArrayLengthPrefixed();
      if (data != null) {
        using (var memoryStream = new MemoryStream(data)) {
          return (T)serializer.DeserializeConfig(memoryStream);
        }
      }
      return default;
    }

    public static T CloneConfig<T>(this IAssetSerializer serializer, T obj) where T : IRuntimeConfig {
      using (var memoryStream = new MemoryStream()) {
        serializer.SerializeConfig(memoryStream, obj);
        // SerializeConfig leaves the stream positioned at its end, so rewinding is needed or the
        // deserializer would read from the end.
        memoryStream.Position = 0;
        return (T)serializer.DeserializeConfig(memoryStream);
      }
    }

    public static byte[] ConfigToByteArray<T>(this IAssetSerializer serializer, T obj, bool compress = false) where T : IRuntimeConfig {
      using (var memoryStream = new MemoryStream()) {
        if (compress) {
          // Leaving this block closes the compression stream, which flushes its remaining output
          // into memoryStream before ToArray copies it.
          using (var zipStream = ByteUtils.CreateGZipCompressStream(memoryStream)) {
            serializer.SerializeConfig(zipStream, obj);
          }
        } else {
          serializer.SerializeConfig(memoryStream, obj);
        }
        return memoryStream.ToArray();
      }
    }

    public static T ConfigFromByteArray<T>(this IAssetSerializer serializer, byte[] data, bool compressed = false) where T : IRuntimeConfig {
      // Covers the whole array, so a null data throws at data.Length before any stream is made.
      return serializer.ConfigFromByteArray<T>(data, 0, data.Length, compressed);
    }

    public static T ConfigFromByteArray<T>(this IAssetSerializer serializer, byte[] data, int offset, int length, bool compressed = false) where T : IRuntimeConfig {
      // Only the slice from offset to offset + length is read, and compressed must match the
      // compress flag used when the bytes were produced.
      using (var memoryStream = new MemoryStream(data, offset, length)) {
        if (compressed) {
          using (var zipStream = ByteUtils.CreateGZipDecompressStream(memoryStream)) {
            return (T)serializer.DeserializeConfig(zipStream);
          }
        } else {
          return (T)serializer.DeserializeConfig(memoryStream);
        }
      }
    }

    /// <summary>
    /// Follows the same layout as SerializeConfig: a length-prefixed payload, or a false flag when
    /// player is null.
    /// </summary>
    public static void SerializePlayer<T>(this IAssetSerializer serializer, BitStream bitStream, T player) where T : IRuntimePlayer {
      if (player != null) {
        using (var memoryStream = new MemoryStream()) {
          serializer.SerializePlayer(memoryStream, player);
          // byte array with length
          bitStream.WriteByteArrayLengthPrefixed(memoryStream.ToArray());
        }
      } else {
        bitStream.WriteBool(false);
      }
    }

    public static T DeserializePlayer<T>(this IAssetSerializer serializer, BitStream bitStream) where T : IRuntimePlayer {
      // get byte array with length
      var data = bitStream.ReadByteArrayLengthPrefixed();
      if (data != null) {
        using (var memoryStream = new MemoryStream(data)) {
          return (T)serializer.DeserializePlayer(memoryStream);
        }
      }
      return default;
    }

    public static T ClonePlayer<T>(this IAssetSerializer serializer, T obj) where T : IRuntimePlayer {
      using (var memoryStream = new MemoryStream()) {
        serializer.SerializePlayer(memoryStream, obj);
        memoryStream.Position = 0;
        // Reading back the bytes just written returns a separate object of the same type.
        return (T)serializer.DeserializePlayer(memoryStream);
      }
    }

    public static byte[] PlayerToByteArray<T>(this IAssetSerializer serializer, T obj, bool compress = false) where T : IRuntimePlayer {
      using (var memoryStream = new MemoryStream()) {
        if (compress) {
          using (var zipStream = ByteUtils.CreateGZipCompressStream(memoryStream)) {
            serializer.SerializePlayer(zipStream, obj);
          }
        } else {
          serializer.SerializePlayer(memoryStream, obj);
        }
        return memoryStream.ToArray();
      }
    }

    public static T PlayerFromByteArray<T>(this IAssetSerializer serializer, byte[] data, bool compressed = false) where T : IRuntimePlayer {
      return serializer.PlayerFromByteArray<T>(data, 0, data.Length, compressed);
    }

    public static T PlayerFromByteArray<T>(this IAssetSerializer serializer, byte[] data, int offset, int length, bool compressed = false) where T : IRuntimePlayer {
      using (var memoryStream = new MemoryStream(data, offset, length)) {
        if (compressed) {
          using (var zipStream = ByteUtils.CreateGZipDecompressStream(memoryStream)) {
            return (T)serializer.DeserializePlayer(zipStream);
          }
        } else {
          return (T)serializer.DeserializePlayer(memoryStream);
        }
      }
    }

    /// <summary>
    /// Game results have byte-array helpers only, with no BitStream or clone variant.
    /// </summary>
    public static byte[] ResultToByteArray<T>(this IAssetSerializer serializer, T obj, bool compress = false) where T : IGameResult {
      using (var memoryStream = new MemoryStream()) {
        if (compress) {
          using (var zipStream = ByteUtils.CreateGZipCompressStream(memoryStream)) {
            serializer.SerializeResult(zipStream, obj);
          }
        } else {
          serializer.SerializeResult(memoryStream, obj);
        }
        return memoryStream.ToArray();
      }
    }

    public static T ResultFromByteArray<T>(this IAssetSerializer serializer, byte[] data, bool compressed = false) where T : IGameResult {
      return serializer.ResultFromByteArray<T>(data, 0, data.Length, compressed);
    }

    public static T ResultFromByteArray<T>(this IAssetSerializer serializer, byte[] data, int offset, int length, bool compressed = false) where T : IGameResult {
      using (var memoryStream = new MemoryStream(data, offset, length)) {
        if (compressed) {
          using (var zipStream = ByteUtils.CreateGZipDecompressStream(memoryStream)) {
            return (T)serializer.DeserializeResult(zipStream);
          }
        } else {
          return (T)serializer.DeserializeResult(memoryStream);
        }
      }
    }

    /// <summary>
    /// Returns every asset stored in data, in whatever order DeserializeAssets gives them.
    /// </summary>
    public static AssetObject[] AssetsFromByteArray(this IAssetSerializer serializer, byte[] data) {
      using (var memoryStream = new MemoryStream(data)) {
        return serializer.DeserializeAssets(memoryStream);
      }
    }

    public static byte[] AssetsToByteArray(this IAssetSerializer serializer, AssetObject[] assets) {
      using (var memoryStream = new MemoryStream()) {
        serializer.SerializeAssets(memoryStream, assets);
        return memoryStream.ToArray();
      }
    }

    public static T AssetFromByteArray<T>(this IAssetSerializer serializer, byte[] data) where T : AssetObject {
      using (var memoryStream = new MemoryStream(data)) {
        var assets = serializer.DeserializeAssets(memoryStream);
        // AssetToByteArray writes a one-element array, so a payload for a single asset must hold
        // exactly one entry.
        Assert.Check(assets.Length == 1);
        // The cast throws InvalidCastException if the stored asset is not a T.
        return (T)assets[0];
      }
    }

    public static byte[] AssetToByteArray(this IAssetSerializer serializer, AssetObject asset) {
      using (var memoryStream = new MemoryStream()) {
        serializer.SerializeAssets(memoryStream, new[] { asset });
        return memoryStream.ToArray();
      }
    }
  }
}
