/*
 * Field attribute recording a byte limit and an encoding name, both fixed at construction, for a
 * custom drawer.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class MaxStringByteCountAttribute : DrawerPropertyAttribute {
    public MaxStringByteCountAttribute(Int32 count, String encoding) {
      ByteCount = count;
      Encoding = encoding;
    }

    public Int32 ByteCount { get; }
    public String Encoding  { get; }
  }
}
