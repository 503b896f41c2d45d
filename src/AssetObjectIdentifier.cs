using System;

namespace Quantum {

  /// <summary>
  /// An identifier for a <see cref="Quantum.AssetObject"/>.
  /// </summary>
  [Serializable]
  public struct AssetObjectIdentifier {
    /// <summary>
    /// Serializable asset path.
    /// </summary>
    public String Path;
    /// <summary>
    /// Asset guid.
    /// </summary>
    public AssetGuid Guid;

    /// <summary>
    /// Gets if the <see cref="Path"/> is not null or empty.
    /// </summary>
    public readonly bool HasPath => !String.IsNullOrEmpty(Path);

    /// <summary>
    /// Path and guid joined by a space; a null Path prints as an empty string.
    /// </summary>
    public override String ToString() {
      return String.Format("{0} {1}", Path, Guid);
    }
  }
}
