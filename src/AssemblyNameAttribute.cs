using System;

namespace Quantum {
  /// <summary>
  /// Add assembly name property drawer, sets PropertyDrawer to use a dropdown field to select assembly from.
  /// If added to a <see cref="string"/> field then the string field will contain the name of the selected assembly.
  /// If added to a <see cref="System.Type"/> field then the type field will contain a type from the selected assembly.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class AssemblyNameAttribute : DrawerPropertyAttribute {
    /// <summary>
    /// Defaults to false. The attribute only stores the flag for the drawer to read.
    /// </summary>
    public Boolean RequiresUnsafeCode { get; set; }
  }
}
