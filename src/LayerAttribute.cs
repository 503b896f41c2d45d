/*
 * Marker attribute with no settings, allowed once per field, needing a custom drawer.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class LayerAttribute : DrawerPropertyAttribute {
  }
}
