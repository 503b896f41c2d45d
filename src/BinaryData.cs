using System;
using System.IO;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// An asset type to store big blobs in sub-AssetObjects.  Use with <see cref="BinaryDataAttribute"/>.
  /// All methods on this asset type should be called on the main thread.
  /// </summary>
  [Serializable]
  [Migration.IgnoreInAssetObjectCheck]
  public class BinaryData : AssetObject {
    /// <summary>
    /// If this is set to true, the Data will remain as is unless they are modified via
    /// <see cref="SetData"/> again.
    /// <br/>
    /// This flag will be automatically toggled after <see cref="Compress"/> or <see cref="Decompress"/>
    /// was called.
    /// </summary>
    [InlineHelp]
    [ReadOnly]
    public Boolean IsCompressed;

    /// <summary>
    /// Data stored in this BinaryData, usually a gzip compressed nav mesh.
    /// The data can be modified at runtime (not thread-safe!), using <see cref="SetData"/>.
    /// </summary>
    [BinaryDataAttribute]
    [ReadOnly]
    [InlineHelp]
    public Byte[] Data = new Byte[0];

    /// <summary>
    /// These members return the asset itself and only keep old call sites compiling.
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")] public BinaryData Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")] public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")] public BinaryData AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")] public BinaryData GetUnityAsset() => this;
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static BinaryData Create() {
      return AssetObject.Create<BinaryData>();
    }

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static BinaryData Create(Action<BinaryData> initializer) {
      return AssetObject.Create(initializer);
    }

    /// <summary>
    /// Create a new byte stream for reading the data.
    /// The caller is responsible for disposing the byte stream.
    /// If needed, this function will automatically use gzip decompression.
    /// </summary>
    public ByteStream CreateByteStream() {
      // The caller gets a decompressed copy when compressed; when not, the stream wraps the Data
      // array directly.
      if (IsCompressed) {
        return new ByteStream(ByteUtils.GZipDecompressBytes(Data));
      }
      else {
        return new ByteStream(Data);
      }
    }

    /// <summary>
    /// Set new data to the BinaryData.
    /// The compress flag can be manually specified by the caller.
    /// </summary>
    public void SetData(byte[] data, Boolean compress) {
      // The flag always matches the argument, so Data and IsCompressed stay consistent.
      IsCompressed = compress;
      if (compress) {
        // Compressing makes a new array; without compression the caller's array is kept, so later
        // changes to it show through Data.
        Data = ByteUtils.GZipCompressBytes(data);
      }
      else {
        Data = data;
      }
    }


    /// <summary>
    /// Store the BinaryData to the output stream.
    /// If the data is compressed internally, the stream will receive the original uncompressed data.
    /// </summary>
    public void Store(Stream stream) {
      // Data itself is never changed; decompression works on a separate copy.
      var data = Data;

      if (IsCompressed) {
        data = ByteUtils.GZipDecompressBytes(data);
      }

      stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Compress the Data using gzip if it was not already compressed.
    ///
    /// This function changes default values of AssetObject therefore using it on fields will produce a warning
    /// from the Unity serialization system when running tests/builds. It is strongly advised to call it on
    /// dynamically created assets.
    /// </summary>
    /// <returns>True if the data was changed.</returns>
    [DrawIf("IsCompressed", false, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    [EditorButton("Compress", EditorButtonVisibility.Always, 0, false, DirtyObject = true)]
    public Boolean Compress() {
      // Compressing twice would gzip the gzip output, so a second call does nothing and reports
      // false.
      if (IsCompressed) {
        return false;
      }

      SetData(Data, true);
      return true;
    }
    /// <summary>
    /// Decompress the Data using gzip if it was not already decompressed.
    ///
    /// This function changes default values of AssetObject therefore using it on fields will produce a warning
    /// from the Unity serialization system when running tests/builds. It is strongly advised to call it on
    /// dynamically created assets.
    /// </summary>
    /// <returns>True if the data was changed.</returns>
    [EditorButton("Decompress", EditorButtonVisibility.Always, 0, false, DirtyObject = true)]
    [DrawIf("IsCompressed", true, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public Boolean Decompress() {
      // Already raw data is left alone and false is returned.
      if (!IsCompressed) {
        return false;
      }

      // Store writes the uncompressed bytes, which then go back in uncompressed.
      using (var newData = new MemoryStream()) {
        newData.SetLength(0);
        Store(newData);
        SetData(newData.ToArray(), false);
        return true;
      }
    }

  }
}
