using System;

namespace Quantum {
  /// <summary>
  /// Shows the field in the inspector without letting it be edited.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public class ReadOnlyAttribute : DecoratingPropertyAttribute {
  }
}
