using System;

namespace Quantum {
  /// <summary>
  /// Shows a button in the inspector that calls the method it is placed on.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
  public class EditorButtonAttribute : Attribute {
    /// <summary>
    /// The button text; null uses the method name.
    /// </summary>
    public string Label { get; }
    public EditorButtonVisibility Visibility { get; }
    /// <summary>
    /// Buttons are sorted by priority.
    /// </summary>
    public int Priority { get; }
    /// <summary>
    /// Whether the button is shown when several objects are selected.
    /// </summary>
    public bool AllowMultipleTargets { get; }
    /// <summary>
    /// Whether the edited object is marked as changed after the call.
    /// </summary>
    public bool DirtyObject { get; set; }

    public EditorButtonAttribute(string label = null, EditorButtonVisibility visibility = EditorButtonVisibility.Always, int priority = 0, bool allowMultipleTargets = false) {
      Label                = label;
      Visibility           = visibility;
      Priority             = priority;
      AllowMultipleTargets = allowMultipleTargets;
    }
  }
}
