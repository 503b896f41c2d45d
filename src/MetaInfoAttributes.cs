using System;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Specify the expected type of a component to be added in the editor.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Obsolete("Use ComponentTypeRef instead")]
  public sealed class ComponentTypeNameAttribute : DrawerPropertyAttribute {
  }

  /// <summary>
  /// Display a dictionary in the Unity Editor.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class DictionaryAttribute : DecoratingPropertyAttribute {
  }

  /// <summary>
  /// Display DynamicCollection in the Unity Editor.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class DynamicCollectionAttribute : DecoratingPropertyAttribute {
  }

  /// <summary>
  /// Warn users that some version of Quantum is not supported any more.
  /// </summary>
  public class LastSupportedVersionAttribute : Attribute {
    /// <summary>
    /// The version is accepted but not stored.
    /// </summary>
    public LastSupportedVersionAttribute(string version) {
    }
  }

  /// <summary>
  /// Automatically set the object reference to the object in the scene just by existing.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class LocalReferenceAttribute : PropertyAttribute {
  }

  /// <summary>
  /// Add a checkbox before the object in the drawer.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class OptionalAttribute : DecoratingPropertyAttribute {
    /// <param name="enabledPropertyPath">
    /// The path to a <see cref="Boolean"/> field in the same struct, which is used to determine whether the optional
    /// field is enabled. If omitted, the optional field is enabled by default.
    /// </param>
    public OptionalAttribute(string enabledPropertyPath) {
      // Null or empty means no toggle field; the optional field is then enabled by default.
      this.EnabledPropertyPath = enabledPropertyPath;
    }

    public string EnabledPropertyPath { get; }
  }

  /// <summary>
  /// Display a float or FP value as a 2D-relevant Rotation value.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class Rotation2DAttribute : Attribute {
  }
}
