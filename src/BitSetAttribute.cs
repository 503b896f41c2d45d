/*
 * Field attribute holding a bit count, fixed at construction, for a custom property drawer.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class BitSetAttribute : DrawerPropertyAttribute {
    public BitSetAttribute(Int32 bitCount) {
      BitCount = bitCount;
    }

    public Int32 BitCount { get; }
  }
}
