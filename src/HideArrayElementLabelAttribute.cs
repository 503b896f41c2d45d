/*
 * Field decorator whose order sits 1000 below DecoratingPropertyAttribute.DefaultOrder, giving
 * -11000.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field)]
  public class HideArrayElementLabelAttribute : DecoratingPropertyAttribute {
    private const Int32 DefaultOrder = DecoratingPropertyAttribute.DefaultOrder - 1000;

    public HideArrayElementLabelAttribute() : base(DefaultOrder) { }
  }
}
