using System;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// This derives from PropertyAttribute directly, not DrawerPropertyAttribute. With no
  /// AttributeUsage, it can be placed on any target.
  /// </summary>
  public class SerializableTypeAttribute : PropertyAttribute {
    /// <summary>
    /// What Type to filter sub-classes from for this field.
    /// If null, the given field Type is used.
    /// </summary>
    public Type BaseType { get; set; }
    /// <summary>
    /// Tells the drawer whether to generate assembly-qualified type names or something simpler.
    /// </summary>
    public Boolean UseFullAssemblyQualifiedName { get; set; }
    /// <summary>
    /// Produces warning during code generation that the serialized <see cref="Type"/> won't be available if IL2CPP code stripping kicks in.
    /// </summary>
    public Boolean WarnIfNoPreserveAttribute { get; set; }
  }
}
