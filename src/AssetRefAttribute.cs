using System;

namespace Quantum {
  /// <summary>
  /// Obsolete: No longer used
  /// </summary>
  /// <seealso cref="System.Attribute"/>
  /// <code>
  /// [AttributeUsage(AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
  /// [Obsolete("No longer used")]
  /// [LastSupportedVersion("3.0")]
  /// </code>
  [AttributeUsage(AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
#pragma warning disable CS0618 // Type or member is obsolete
  [Obsolete("No longer used")]
#pragma warning restore CS0618 // Type or member is obsolete
  [LastSupportedVersion("3.0")]
  public class AssetRefAttribute : Attribute {
    /// <summary>
    /// Holds the type given to the constructor; the attribute is obsolete and kept only so old code
    /// still compiles.
    /// </summary>
    private Type _type;

    public Type Type => _type;

    public AssetRefAttribute(Type type) {
      _type = type;
    }
  }
}
