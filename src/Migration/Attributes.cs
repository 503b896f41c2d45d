/*
 * Declares a marker attribute for classes and an obsolete abstract Unity asset wrapper exposing an
 * asset object and a property path.
 */
using System;

namespace Quantum.Migration {
  [AttributeUsage(AttributeTargets.Class)]
  public class IgnoreInAssetObjectCheckAttribute : Attribute {
  }

  [Obsolete]
  [LastSupportedVersion("3.0")]
  public abstract class LegacyAssetObjectWrapper : UnityEngine.ScriptableObject {
    [Obsolete]
    public abstract AssetObject AssetObject { get; }
    public virtual string AssetObjectPropertyPath => "Settings";
  }

}
