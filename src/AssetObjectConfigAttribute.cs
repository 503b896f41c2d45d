/*
 * An obsolete attribute that only holds settable configuration properties with default values and
 * has no behavior of its own.
 */
using System;

namespace Quantum {
  /// <summary>
  /// <code>
  /// [LastSupportedVersion("3.0")]
  /// [Obsolete("No longer used")]
  /// </code>
  /// </summary>
  /// <seealso cref="Attribute"/>
  [LastSupportedVersion("3.0")]
#pragma warning disable CS0618 // Type or member is obsolete
  [Obsolete("No longer used")]
#pragma warning restore CS0618// Type or member is obsolete
  public class AssetObjectConfigAttribute : Attribute {
    /// <summary>
    /// No initializer, so this stays null unless set where the attribute is applied.
    /// </summary>
    public string CustomCreateAssetMenuName { get; set; }
    public bool GenerateLinkingScripts { get; set; } = true;
    public bool GenerateAssetCreateMenu { get; set; } = true;
    public bool GenerateAssetResetMethod { get; set; } = true;
    public bool GenerateAsMainScript { get; set; } = true;
    /// <summary>
    /// This is the one Generate flag whose default is false.
    /// </summary>
    public bool GenerateAsAbstractScript { get; set; } = false;
    /// <summary>
    /// Defaults to -1 when it is not given where the attribute is applied.
    /// </summary>
    public int CustomCreateAssetMenuOrder { get; set; } = -1;
    public bool GenerateLegacyType { get; set; } = true;
  }
}
