using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Base class for custom property attributes, where a custom <see cref="PropertyDrawer"/> 
  /// MUST be used in order for the specified attribute to have any effect.
  /// </summary>
  public abstract class DrawerPropertyAttribute : PropertyAttribute {
    /// <summary>
    /// Protected, so only subclasses can create instances.
    /// </summary>
    protected DrawerPropertyAttribute() {
    }
  }
}
