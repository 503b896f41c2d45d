using System;

namespace Quantum {
  /// <summary>
  /// Adds a button below the field in the inspector that calls the named method of the owning
  /// object. Several buttons may be placed on one field.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
  public class FieldEditorButtonAttribute : DecoratingPropertyAttribute {
    public string Label { get; }
    public string TargetMethod { get; }

    public FieldEditorButtonAttribute(string label, string targetMethod) {
      Label        = label;
      TargetMethod = targetMethod;
    }
  }
}
