using System;

namespace Quantum {
  /// <summary>
  /// Replaces the label of the field in the inspector.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  public class DisplayNameAttribute : DecoratingPropertyAttribute {
    public string Text { get; }

    public DisplayNameAttribute(string text) {
      Text = text;
    }
  }
}
