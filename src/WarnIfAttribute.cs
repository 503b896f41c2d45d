using System;

namespace Quantum {
  /// <summary>
  /// Shows Message as a warning next to the field in the inspector when the member named by
  /// FieldName compares to Value with Compare.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
  public class WarnIfAttribute : DecoratingPropertyAttribute {
    public string FieldName { get; }
    public long Value { get; }
    public string Message { get; }
    public CompareOperator Compare { get; }

    public WarnIfAttribute(string fieldName, long value, string message, CompareOperator compare = CompareOperator.Equal) {
      FieldName = fieldName;
      Value     = value;
      Message   = message;
      Compare   = compare;
    }
  }
}
