/*
 * Data-free field marker, allowed once per field, for a custom drawer.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
  public class DrawInlineAttribute : DrawerPropertyAttribute {
  }
}
