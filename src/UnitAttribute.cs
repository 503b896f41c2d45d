using System;

namespace Quantum {
  /// <summary>
  /// Shows the unit of the value next to the field in the inspector.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public class UnitAttribute : DecoratingPropertyAttribute {
    public Units Unit { get; }

    public UnitAttribute(Units unit) {
      Unit = unit;
    }
  }
}
