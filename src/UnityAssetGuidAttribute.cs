/*
 * Sealed, settings-free field marker that acts only through a custom drawer.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class UnityAssetGuidAttribute : DrawerPropertyAttribute {
  }
}
