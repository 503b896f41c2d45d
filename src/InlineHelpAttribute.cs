using System;

namespace Quantum {
  /// <summary>
  /// Shows the documentation of the field as help text below it in the inspector.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public class InlineHelpAttribute : DecoratingPropertyAttribute {
  }
}
