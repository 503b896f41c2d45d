/*
 * Settings-free field marker that acts only through a custom drawer.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field)]
  public class ToggleLeftAttribute : DrawerPropertyAttribute {
  }
}
