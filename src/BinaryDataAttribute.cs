using System;

namespace Quantum {
  /// <summary>
  /// Put on a byte[] to display a HexEditor instead of list of byte values.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class BinaryDataAttribute : DrawerPropertyAttribute {
  }
}
