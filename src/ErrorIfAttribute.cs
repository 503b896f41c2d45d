using System;

namespace Quantum {
  /// <summary>
  /// Shows Message as an error next to the field in the inspector when the member named by
  /// FieldName compares to Value with Compare.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
  public class ErrorIfAttribute : DecoratingPropertyAttribute {
    public string FieldName { get; }
    public long Value { get; }
    public string Message { get; }
    public CompareOperator Compare { get; }

    public ErrorIfAttribute(string fieldName, long value, string message, CompareOperator compare = CompareOperator.Equal) {
      FieldName = fieldName;
      Value     = value;
      Message   = message;
      Compare   = compare;
    }
  }
}
