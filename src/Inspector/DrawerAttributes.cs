namespace Quantum.Inspector {
  using UnityEngine;

#pragma warning disable 612, 618

  /// <summary>
  /// Enables flag editors for enum fields, use with [Flags].
  /// </summary>
  [System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = true)]
  [System.Obsolete]
  public class EnumFlagsAttribute : PropertyAttribute {
    /// <summary>
    /// Description. Deprecated.
    /// </summary>
    public readonly string Tooltip;

    /// <summary>
    /// Creates an enum flags attribute. Deprecated.
    /// </summary>
    public EnumFlagsAttribute() {
      // Uses an empty string rather than null, so readers of Tooltip can skip a null check.
      Tooltip = string.Empty;
    }

    /// <summary>
    /// Creates an enum flags attribute with description. Deprecated.
    /// </summary>
    /// <param name="tooltip">Flag description.</param>
    public EnumFlagsAttribute(string tooltip) {
      Tooltip = tooltip;
    }
  }

  /// <summary>
  /// Any list or array can be made reorderable in inspector, adding 'move up' and
  /// 'move down' buttons on each item.
  /// Deprecated: All collections are automatically reorderable. Use NonReorderableAttribute to
  /// disable reordering.
  /// </summary>
  [System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false)]
  [System.Obsolete("All collections are reorderable by default. To disable, use NonReorderableAttribute")]
  public class ReorderableAttribute : PropertyAttribute { }
}
