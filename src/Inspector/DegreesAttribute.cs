namespace Quantum.Inspector {
  using UnityEngine;
#pragma warning disable 612, 618

  /// <summary>
  /// Applying this attribute to a field or a property will mark it as an angle in degrees value, and subsequently limit its value to (-180...180) range,
  /// and make it appear as a slider from -180 to 180 in the editor.
  /// </summary>
  [System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false)]
#pragma warning disable
#if QUANTUM_XY
  [System.Obsolete("Use [Unit(Units.Degrees)] and [Rotation2D], if applied on a single FP field", true)]
#else
  [System.Obsolete("Use [Unit(Units.Degrees)], if applied on a single FP field", true)]
#endif
  public sealed class DegreesAttribute : PropertyAttribute {
#pragma warning restore
    /// <summary>
    /// Returns a new instance of a <see cref="DegreesAttribute"/> property attribute.
    /// </summary>
    public DegreesAttribute() { }
  }
}
