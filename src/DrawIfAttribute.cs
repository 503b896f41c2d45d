using System;

namespace Quantum {
  /// <summary>
  /// Draws the field (or method button) in the inspector only when the member named by FieldName
  /// compares to Value with Compare; otherwise it is shown read-only or hidden, as Mode says.
  /// Several conditions may be placed on one member.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true)]
  public class DrawIfAttribute : DecoratingPropertyAttribute {
    public string FieldName;
    public long Value;
    public CompareOperator Compare;
    public DrawIfMode Mode;
    /// <summary>
    /// When false, a missing condition member is silently treated as a met condition.
    /// </summary>
    public bool ErrorOnConditionMemberNotFound = true;

    /// <summary>
    /// Shorthand for Mode: true hides the member, false shows it read-only.
    /// </summary>
    public bool Hide {
      get => Mode == DrawIfMode.Hide;
      set => Mode = value ? DrawIfMode.Hide : DrawIfMode.ReadOnly;
    }

    public DrawIfAttribute(string fieldName, long value, CompareOperator compare = CompareOperator.Equal, DrawIfMode mode = DrawIfMode.ReadOnly) {
      FieldName = fieldName;
      Value     = value;
      Compare   = compare;
      Mode      = mode;
    }

    /// <summary>
    /// The same condition with an int value, for callers that name the arguments compareOperator
    /// and drawIfMode.
    /// </summary>
    public DrawIfAttribute(string fieldName, int value, CompareOperator compareOperator = CompareOperator.Equal, DrawIfMode drawIfMode = DrawIfMode.ReadOnly)
      : this(fieldName, (long)value, compareOperator, drawIfMode) {
    }

    /// <summary>
    /// A bool condition: true compares as 1, false as 0.
    /// </summary>
    public DrawIfAttribute(string fieldName, bool value, CompareOperator compare = CompareOperator.Equal, DrawIfMode mode = DrawIfMode.ReadOnly)
      : this(fieldName, value ? 1L : 0L, compare, mode) {
    }
  }
}
